/*
 * Drives a scripted world with menu, hit and frame commands and checks how the puppet engine
 * responds: stagger steps, falling, lying down, getting up, healing, killing, fractures, muscle
 * strength and head aim. Each test sends commands through Run, which returns the collected output
 * text. RunUntil polls a condition until it holds or its bound runs out, and reports which
 * happened. Menu toggles are always sent before the spawn or hit whose outcome depends on them.
 */
using KinetosNPC;
using UnityEngine;
using Xunit;

namespace KinetosNPC.Tests
{
    public class EngineTests : WorldTest
    {
        /// <summary>
        /// Expression-bodied, so every read queries Engine(0) again; lambdas passed to RunUntil see
        /// each new frame's sub-state, not a value captured once.
        /// </summary>
        private static KinetosSubState Sub => Engine(0).SubState;

        [Fact]
        public void HardHitWithoutStaggerKnocksTheBodyDown()
        {
            // With stagger steps off, the hard hit has no stepping response; 40 frames pass
            // between spawn and hit.
            Run("menu Euphoria Stagger Steps false", "menu Spawn Kinetos NPC", "frames 40", "hit 0 0 7");
            Assert.True(RunUntil(() => Sub == KinetosSubState.Unpinned, 60));
            Assert.NotEqual(KinetosBehaviourMode.Stagger, Engine(0).ActiveBehaviour);
            // A pelvis below 0.4 is these tests' mark for lying on the floor, against roughly 1
            // when standing.
            Assert.True(RunUntil(() => Pelvis(0).y < 0.4f, 120));
        }

        [Fact]
        public void StaggerStepsThenFallsLiesAndGetsUp()
        {
            Run("menu Spawn Kinetos NPC", "frames 40");
            // The same hit with stepping left on must print footstep output within the next 40
            // frames, which is how the stagger is detected from Run's returned text.
            Assert.Contains("kinetos_footstep", Run("hit 0 11 9", "frames 40"));
            Assert.Equal(KinetosBehaviourMode.Stagger, Engine(0).ActiveBehaviour);

            // The cycle is checked in order: Unpinned with the pelvis low, then GetUp, then Puppet
            // with the pelvis above 0.9; each wait has its own bound, so a stall fails at the
            // phase where it happens.
            Assert.True(RunUntil(() => Sub == KinetosSubState.Unpinned, 200));
            Assert.True(Pelvis(0).y < 0.4f);
            Assert.True(RunUntil(() => Sub == KinetosSubState.GetUp, 300));
            Assert.True(RunUntil(() => Sub == KinetosSubState.Puppet && Pelvis(0).y > 0.9f, 300));
        }

        [Fact]
        public void HealLeavesAStandingBodyStandingWhereItIs()
        {
            // The expected pelvis (20, 1, 22.2) sits 2.2 past 20 along z, inside the 2.0–2.4 band
            // the plain-spawn test allows.
            Run("player 20 20 0", "menu Spawn Kinetos NPC", "frames 30", "menu Heal & Revive All NPCs");
            // The minimum over 100 single frames is tracked, so even a brief dip below 0.5 fails,
            // which one final check would miss.
            float lowest = float.MaxValue;
            for (int i = 0; i < 100; i++)
            {
                Run("frames 1");
                lowest = Mathf.Min(lowest, Pelvis(0).y);
            }
            Assert.True(lowest > 0.5f);
            Assert.True(Vector3.Distance(Pelvis(0), new Vector3(20f, 1f, 22.2f)) < 0.3f);
        }

        [Fact]
        public void HealDuringStaggerStopsTheFeetBalanceDrive()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "hit 0 11 9");
            // Heal is sent only once muscle 3's joint has a non-zero target angular velocity,
            // proving the feet drive is active first; afterwards muscles 3 and 6 must both be
            // exactly zero.
            Assert.True(RunUntil(() => Engine(0).Muscles[3].Joint.targetAngularVelocity.sqrMagnitude > 0f, 60));
            Run("menu Heal & Revive All NPCs", "frames 200");
            Assert.Equal(KinetosSubState.Puppet, Sub);
            Assert.Equal(Vector3.zero, Engine(0).Muscles[3].Joint.targetAngularVelocity);
            Assert.Equal(Vector3.zero, Engine(0).Muscles[6].Joint.targetAngularVelocity);
        }

        [Fact]
        public void LightHandHitEndsStanding()
        {
            // Equal with precision 1 rounds both sides to one decimal, so any pelvis height that
            // rounds to 1.0 passes after 900 frames.
            Run("menu Spawn Kinetos NPC", "frames 30", "hit 0 12 3", "frames 900");
            Assert.Equal(KinetosPuppetState.Alive, Engine(0).State);
            Assert.Equal(KinetosSubState.Puppet, Sub);
            Assert.Equal(1f, Pelvis(0).y, 1);
        }

        [Fact]
        public void StaysDownWithAutoGetUpOff()
        {
            // With auto get-up off, the body must still be Unpinned and low 600 frames after the
            // knockdown.
            Run("menu Auto Get Up From Floor false", "menu Euphoria Stagger Steps false", "menu Spawn Kinetos NPC", "frames 40", "hit 0 0 7", "frames 600");
            Assert.Equal(KinetosSubState.Unpinned, Sub);
            Assert.True(Pelvis(0).y < 0.4f);
        }

        [Fact]
        public void BrokenThighKeepsTheBodyDown()
        {
            // The body stays down with PermanentLegDamage yet remains alive, so this leg break
            // alone is not lethal.
            Run("menu Spawn Kinetos NPC", "frames 40", "hit 0 1 8", "frames 600");
            Assert.True(Engine(0).PermanentLegDamage);
            Assert.NotEqual(KinetosSubState.Puppet, Sub);
            Assert.True(Pelvis(0).y < 0.4f);
            Assert.True(Npc(0).IsAlive);
        }

        [Fact]
        public void KillEndsDeadAfterKillDurationAndHealRevives()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "menu Kill / Ragdoll All NPCs");
            KinetosPuppetEngine engine = Engine(0);
            Assert.False(engine.IsAlive);
            // The kill lands in stages: IsAlive is false at once, State is still Alive after 40
            // frames and Dead after 50, so the kill duration lies between those counts.
            Run("frames 40");
            Assert.Equal(KinetosPuppetState.Alive, engine.State);
            Run("frames 10");
            Assert.Equal(KinetosPuppetState.Dead, engine.State);
            // Once Dead, the engine damper and muscle 5's weight multiplier must match the dead
            // values to three decimals.
            Assert.Equal(engine.DeadMuscleDamper, engine.MuscleDamper, 3);
            Assert.Equal(engine.DeadMuscleWeight, engine.Muscles[5].MuscleWeightMlp, 3);
            Run("frames 200");
            Assert.True(Pelvis(0).y < 0.4f);

            // Heal reports through a toast line and restores IsAlive at once, while standing up
            // again may take up to 600 frames.
            string output = Run("menu Heal & Revive All NPCs");
            Assert.Contains("[toast] Kinetos NPCs Healed!", output);
            Assert.True(engine.IsAlive);
            Assert.True(RunUntil(() => engine.SubState == KinetosSubState.Puppet && Pelvis(0).y > 0.9f, 600));
        }

        [Theory]
        [InlineData(1f, false)]
        [InlineData(3f, true)]
        public void FractureSensitivityDecidesWhetherAnImpactBreaks(float sensitivity, bool breaks)
        {
            // Only the sensitivity differs between cases: the same hit breaks muscle 12 at 3 but
            // not at 1, checked 3 frames after the hit.
            Run($"menu Fracture Sensitivity {sensitivity}", "menu Spawn Kinetos NPC", "frames 40", "hit 0 12 7", "frames 3");
            Assert.Equal(breaks, Engine(0).Muscles[12].IsBroken);
        }

        [Fact]
        public void MuscleStrengthScalesTheJointDrives()
        {
            Run("menu Spawn Kinetos NPC", "frames 40");
            // The spring is read before the multiplier changes; with 2 set, a spring of 500 must
            // become 1000, to one decimal.
            float normal = Engine(0).Muscles[2].Joint.slerpDrive.positionSpring;
            Run("menu Muscle Strength Mult 2", "frames 2");
            Assert.True(normal > 0f);
            Assert.Equal(2f * normal, Engine(0).Muscles[2].Joint.slerpDrive.positionSpring, 1);
        }

        [Fact]
        public void HeadLooksAtThePlayerOnlyWhenEnabled()
        {
            Run("menu Spawn Kinetos NPC", "player 3 0 0", "frames 90");
            // The head-to-player direction is captured once: with head IK on the head must face
            // within 30 degrees of it, and after disabling IK and 90 more frames it must be over
            // 45 degrees off.
            Transform head = Engine(0).Muscles[14].Target;
            Vector3 toPlayer = BoneLib.Player.Head.position - head.position;
            Assert.True(Vector3.Angle(head.forward, toPlayer) < 30f);

            Run("menu Look At Player (Head IK) false", "frames 90");
            Assert.True(Vector3.Angle(head.forward, toPlayer) > 45f);
        }
    }
}
