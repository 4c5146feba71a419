/*
 * Checks how player hands holding NPC limbs act on the puppet: hold counts, unpinning, ignored
 * hand collisions, throws, lifting, dragging and neck breaks. The grab, hand and release commands
 * move and close the player's hands in the scripted world, and the tests then read engine and
 * physics state. Holds returns only the out count from KinetosGrips.IsLimbHeldByPlayer, so tests
 * can tell one hand from two.
 */
using KinetosNPC;
using UnityEngine;
using Xunit;

namespace KinetosNPC.Tests
{
    public class GripTests : WorldTest
    {
        /// <summary>
        /// Supplies the limb argument that Holds passes to IsLimbHeldByPlayer.
        /// </summary>
        private static Rigidbody Limb(int npc, int muscle) => Engine(npc).Muscles[muscle].Rigidbody;

        private static int Holds(int npc, Rigidbody limb = null)
        {
            // The bool result is discarded; with a null limb the count covers the whole NPC, with
            // a limb only that limb.
            KinetosGrips.IsLimbHeldByPlayer(Npc(npc), limb, out int count);
            return count;
        }

        /// <summary>
        /// The right hand's collider is the one tested against NPC colliders through
        /// Physics.GetIgnoreCollision.
        /// </summary>
        private static Collider HandCollider => BoneLib.Player.RightHand.GetComponent<Collider>();

        [Fact]
        public void GrabUnpinsTheLimbAndIgnoresHandCollisionsWhileHeld()
        {
            Run("menu Spawn Squad (4x)", "frames 40", "grab right 0 12", "frames 2");

            Assert.Equal(1, Holds(0));
            Assert.Equal(1, Holds(0, Limb(0, 12)));
            Assert.Equal(0, Holds(0, Limb(0, 11)));
            Assert.Equal(0, Holds(1));
            Assert.True(Engine(0).Muscles[12].PinWeightMlp < 1f);
            // Ignoring applies only to the held NPC: the hand ignores NPC 0's muscle 5 collider
            // but not NPC 1's, though both come from the same squad.
            Assert.True(Physics.GetIgnoreCollision(HandCollider, Engine(0).Muscles[5].Colliders[0]));
            Assert.False(Physics.GetIgnoreCollision(HandCollider, Engine(1).Muscles[5].Colliders[0]));
        }

        [Fact]
        public void TwoHandsOnOneLimbCountTwice()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "grab left 0 14", "grab right 0 14", "frames 1");
            // Moving the left hand from limb 14 to limb 9 drops limb 14 from 2 to 1 while the NPC
            // total stays 2, so counts follow each hand rather than accumulate.
            Assert.Equal(2, Holds(0, Limb(0, 14)));
            Run("grab left 0 9", "frames 1");
            Assert.Equal(1, Holds(0, Limb(0, 14)));
            Assert.Equal(2, Holds(0));
        }

        [Fact]
        public void HeldNpcNeitherWalksNorGetsUp()
        {
            Run("menu Spawn Friendly Follower", "player 0 -6 0", "frames 60");
            // Forward above 0.5 shows the follower walking; while held it must fall to 0 to two
            // decimals.
            Assert.True(Forward(0) > 0.5f);
            Run("grab right 0 12", "frames 60");
            Assert.Equal(0f, Forward(0), 2);

            // Healing while held keeps the body Unpinned; only after release and 120 frames may it
            // leave that state.
            Run("menu Kill / Ragdoll All NPCs", "frames 120", "menu Heal & Revive All NPCs", "frames 120");
            Assert.Equal(KinetosSubState.Unpinned, Engine(0).SubState);
            Run("release right", "frames 120");
            Assert.NotEqual(KinetosSubState.Unpinned, Engine(0).SubState);
        }

        [Fact]
        public void ReleaseThrowsAndCollisionsComeBackAfterTheLinger()
        {
            // Release carries a velocity of (0, 2, 9); the limb must leave with z speed above 5
            // and muscle 0's pin weight below 0.5.
            Run("menu Spawn Kinetos NPC", "frames 40", "grab right 0 12", "frames 2", "release right 0 2 9", "frames 1");
            Collider npcCol = Engine(0).Muscles[5].Colliders[0];

            Assert.Equal(0, Holds(0));
            Assert.True(Limb(0, 12).velocity.z > 5f);
            Assert.True(Engine(0).Muscles[0].PinWeightMlp < 0.5f);
            // Hand collisions stay ignored just after release and must be restored within 25
            // frames.
            Assert.True(Physics.GetIgnoreCollision(HandCollider, npcCol));
            Run("frames 25");
            Assert.False(Physics.GetIgnoreCollision(HandCollider, npcCol));
        }

        [Fact]
        public void ThrownBodyDropsLiesAndGetsUp()
        {
            Run("menu Euphoria Stagger Steps false", "menu Spawn Kinetos NPC", "frames 40", "grab right 0 13", "frames 2", "release right 8 0 0");
            Assert.True(RunUntil(() => Engine(0).SubState == KinetosSubState.Unpinned && Pelvis(0).y < 0.4f, 300));
            Assert.True(RunUntil(() => Engine(0).SubState == KinetosSubState.GetUp, 300));
            Assert.True(RunUntil(() => Engine(0).SubState == KinetosSubState.Puppet && Pelvis(0).y > 0.9f, 300));
        }

        [Fact]
        public void LiftedBodyHangsUnderTheHandAndFallsWhenLetGo()
        {
            Run("menu Euphoria Stagger Steps false", "menu Spawn Kinetos NPC", "grab right 0 14", "hand right 0 3 0.5", "frames 20",
                "hand right 0 6 0.5", "frames 60");
            Assert.True(Pelvis(0).y < Engine(0).Muscles[14].Transform.position.y - 0.5f);

            float released = Pelvis(0).y;
            Run("release right");
            // Waits for the pelvis to either rise by more than 0.01 or drop below 0.5; the next
            // assert requires the drop.
            Assert.True(RunUntil(() => Pelvis(0).y > released + 0.01f || Pelvis(0).y < 0.5f, 120));
            Assert.True(Pelvis(0).y < 0.5f);
        }

        [Fact]
        public void SlowReleaseIsNoThrow()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "grab right 0 12", "frames 2", "release right 0 0 1", "frames 1");
            // Against the throw test, a release of (0, 0, 1) leaves muscle 0's pin weight above
            // 0.5, so a slow release does not unpin like a throw.
            Assert.True(Engine(0).Muscles[0].PinWeightMlp > 0.5f);
        }

        [Fact]
        public void MovingAHandDragsTheHeldBodyOver()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "grab right 0 12", "frames 2", "hand right 0.3 1.2 -1.5", "frames 30");
            // Either outcome passes: the drag may fully unpin the body or only push it into a
            // stagger.
            Assert.True(Engine(0).SubState == KinetosSubState.Unpinned || Engine(0).ActiveBehaviour == KinetosBehaviourMode.Stagger);
        }

        [Theory]
        [InlineData(2, 95f, true)]   // two hands on a bent neck
        [InlineData(1, 95f, false)]  // one hand needs torque too
        [InlineData(2, 40f, false)]  // not bent far enough
        public void HeldNeckBreaksOnlyWhenBentPastTheLimitWithEnoughGrip(int hands, float roll, bool breaks)
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "grab right 0 14");
            // The second hand is added only for two-hand cases; a roll of 95 breaks the neck with
            // two hands, while one hand or 40 degrees leave it intact, and a break must also kill
            // the NPC.
            if (hands == 2) Run("grab left 0 14");
            Run("frames 2", $"hand right 0.3 1.2 0.3 0 0 {roll}", "frames 5");

            Assert.Equal(breaks, Engine(0).Muscles[14].IsBroken);
            Assert.Equal(!breaks, Npc(0).IsAlive);
        }
    }
}
