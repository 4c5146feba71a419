/*
 * Drives spawned NPCs through scripted commands and checks their movement, combat, sound, colour
 * and damage. Each test sends commands through Run, steps frames with "frames" or RunUntil, and
 * then reads state back through Forward, Pelvis, Npc and Engine, which take the NPC's spawn index.
 * Menu settings such as behaviour mode or speed multiplier are set before spawning when a test
 * depends on them. Later commands see whatever state the earlier ones left.
 */
using System;
using KinetosNPC;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using Xunit;

namespace KinetosNPC.Tests
{
    public class BrainTests : WorldTest
    {
        /// <summary>
        /// Height is dropped so only the horizontal gap to the player's head counts, e.g. an offset
        /// of (1.2, -0.8, 1.6) gives 2.0.
        /// </summary>
        private static float FlatDistanceToPlayer(int npc)
        {
            Vector3 d = Pelvis(npc) - BoneLib.Player.Head.position;
            return new Vector3(d.x, 0f, d.z).magnitude;
        }

        [Fact]
        public void BrawlerChargesThenPunchesWithItsRightHand()
        {
            Run("menu Spawn Hostile Brawler", "frames 30");
            Assert.True(Forward(0) > 0.5f);

            Animator animator = Npc(0).GetComponentInChildren<Animator>();
            Rigidbody hand = Engine(0).Muscles[12].Rigidbody;
            // Muscles[12] speed is sampled on every polled frame, and once more after the action
            // index turns 1, so a peak just before or after that frame is still caught.
            float fastestHand = 0f;
            bool punched = RunUntil(() =>
            {
                fastestHand = Mathf.Max(fastestHand, hand.velocity.magnitude);
                return animator.GetInteger("ActionIndex") == 1;
            }, 300);
            Host.Frames(1);
            fastestHand = Mathf.Max(fastestHand, hand.velocity.magnitude);

            // Passes only if the action starts within 300 frames, the NPC is within 1.35 of the
            // player and the hand speed has exceeded 4.
            Assert.True(punched);
            Assert.True(FlatDistanceToPlayer(0) < 1.35f);
            Assert.True(fastestHand > 4f);
        }

        [Fact]
        public void FollowerSprintsWhenFarWalksAndIdlesNear()
        {
            Run("menu Spawn Friendly Follower", "frames 60");
            // Spawned beside the player, the follower's forward value must be zero to two
            // decimals.
            Assert.Equal(0f, Forward(0), 2);

            // Moving the player away should make it sprint above 0.8, then pass through the 0.4 to
            // 0.6 walking band and finally stop 1.5 to 2.3 away.
            Run("player 0 -6 0", "frames 90");
            Assert.True(Forward(0) > 0.8f);

            Assert.True(RunUntil(() => Forward(0) > 0.4f && Forward(0) < 0.6f, 400));
            Assert.True(RunUntil(() => Forward(0) < 0.01f, 600));
            Assert.InRange(FlatDistanceToPlayer(0), 1.5f, 2.3f);
        }

        [Fact]
        public void WandererRoamsAndTurnsAwayFromWalls()
        {
            Run("menu Behavior Mode WanderExplorer", "menu Spawn Kinetos NPC", "frames 300");
            // After 300 frames the pelvis must be more than 1 unit from the point (0, 1, 2.2).
            Assert.True(Vector3.Distance(Pelvis(0), new Vector3(0f, 1f, 2.2f)) > 1f);

            // Four thin boxes enclose a roughly 2.6 by 2.6 pen centred at x 0, z -8, and the
            // pelvis must still be inside it at the end.
            Run("menu Clear All Kinetos NPCs", "player 0 -10 0", "menu Spawn Kinetos NPC",
                "box 0 1 -6.7 3 2 0.2", "box 0 1 -9.3 3 2 0.2", "box 1.3 1 -8 0.2 2 3", "box -1.3 1 -8 0.2 2 3");
            Transform root = Npc(0).transform.Find(KinetosRigData.AnimationControllerPath);
            float turned = 0f;
            Vector3 facing = root.forward;
            // Total heading change adds up the angle between successive forward vectors of the
            // controller root, and the callback always returns false so all 300 frames run.
            RunUntil(() =>
            {
                turned += Vector3.Angle(facing, root.forward);
                facing = root.forward;
                return false;
            }, 300);
            // Boxed in, a wall ahead turns it away again and again; pressing on would leave it still.
            Assert.True(turned > 180f, $"turned {turned}");
            Vector3 pelvis = Pelvis(0);
            Assert.InRange(pelvis.x, -1.2f, 1.2f);
            Assert.InRange(pelvis.z, -9.2f, -6.8f);
        }

        [Fact]
        public void BehaviorModeSwitchesLiveNpcsAndFleeRunsAway()
        {
            Run("menu Spawn Kinetos NPC", "frames 60");
            Assert.Equal(0f, Forward(0));
            // In the default mode the NPC stays still about 2.2 units from the player, to one
            // decimal.
            Assert.Equal(2.2f, FlatDistanceToPlayer(0), 1);

            // The mode change must reach the already live NPC, which then gets more than 4 units
            // away.
            Run("menu Behavior Mode PanicFlee", "frames 120");
            Assert.Equal(KinetosAiMode.PanicFlee, Npc(0).AiMode);
            Assert.True(FlatDistanceToPlayer(0) > 4f);
        }

        [Theory]
        [InlineData(KinetosAiMode.Docile)]
        [InlineData(KinetosAiMode.OriginalKinetosDummy)]
        public void DocileAndDummyStandStill(KinetosAiMode mode)
        {
            // The mode is set before spawning, and after the player moves both modes must leave
            // forward at zero and the pelvis at z 2.2.
            Run($"menu Behavior Mode {mode}", "menu Spawn Kinetos NPC", "player 0 -6 0", "frames 200");
            Assert.Equal(0f, Forward(0));
            Assert.Equal(2.2f, Pelvis(0).z, 1);
        }

        [Fact]
        public void SpeedMultScalesHowFarAFleeGets()
        {
            Run("menu Behavior Mode PanicFlee", "menu Spawn Kinetos NPC", "frames 90");
            float normal = FlatDistanceToPlayer(0);
            Run("menu Clear All Kinetos NPCs", "menu Walk / Run Speed Mult 2", "menu Spawn Kinetos NPC", "frames 90");
            // Compares the distance gained beyond the 2.2 spawn gap: with a normal gain of 2.0,
            // speed 2 must gain more than 3.2.
            Assert.True(FlatDistanceToPlayer(0) - 2.2f > 1.6f * (normal - 2.2f));
        }

        [Fact]
        public void SoundVolumeScalesAndMutesHitSounds()
        {
            Run("menu Spawn Kinetos NPC", "frames 40");
            // Default hit volume is 0.85 and 0.5 gives 0.43, which is 0.425 rounded, while volume
            // 0 emits no sound line.
            Assert.Contains("kinetos_vital_hit volume=0.85", Run("hit 0 8 1"));
            Assert.Contains("kinetos_vital_hit volume=0.43", Run("menu Sound Volume 0.5", "hit 0 8 1"));
            Assert.DoesNotContain("[sound]", Run("menu Sound Volume 0", "hit 0 8 1"));
        }

        [Fact]
        public void HitFlashesRedAndFadesBackToTheBodyColour()
        {
            Run("menu Spawn Kinetos NPC", "frames 40", "hit 0 8 1");
            Color grey = KinetosAssets.ResolveStyleColor(KinetosColorStyle.OriginalKinetosGrey);
            // Just after the hit the body is strongly red, 10 frames later red is partway back but
            // still above the grey's red channel, and after 30 frames it equals the grey exactly.
            Assert.True(BodyColor(0).r > 0.9f && BodyColor(0).g < 0.2f);
            Run("frames 10");
            Assert.True(BodyColor(0).r < 0.9f && BodyColor(0).r > grey.r);
            Run("frames 20");
            Assert.Equal(grey, BodyColor(0));
        }

        [Theory]
        [InlineData(true, 7, "Stabbing", true)]   // fracture intent by attack type
        [InlineData(true, 8, "Blunt", true)]      // or by damage of 8 and more
        [InlineData(true, 7, "Blunt", false)]
        [InlineData(false, 8, "Stabbing", false)] // "Bone Fractures" off
        public void LimbHitsFractureOnlyWithIntentAndFracturesOn(bool fractures, int damage, string type, bool breaks)
        {
            Run($"menu Bone Fractures (Crack!) {fractures}", "menu Spawn Kinetos NPC", "frames 40");
            string output = Run($"hit 0 1 {damage} {type}");
            Assert.Equal(breaks, Engine(0).Muscles[1].IsBroken);
            Assert.Equal(breaks, output.Contains("kinetos_bone_crack"));
        }

        [Fact]
        public void HeadHitBreaksTheNeckAndChestHitKills()
        {
            // Commands run in order, so NPC 2 is hit only after fractures are off and dies without
            // Muscles[14] breaking.
            Run("menu Spawn Squad (4x)", "frames 40", "hit 0 14 4", "hit 1 7 4", "menu Bone Fractures (Crack!) false", "hit 2 14 4");
            Assert.True(Engine(0).Muscles[14].IsBroken);
            Assert.False(Npc(0).IsAlive);
            Assert.False(Npc(1).IsAlive);
            Assert.False(Engine(1).Muscles[7].IsBroken);
            Assert.False(Npc(2).IsAlive);
            Assert.False(Engine(2).Muscles[14].IsBroken);

            // With vital kill off, the same head hit leaves NPC 3 alive.
            Run("menu Head/Chest Vital Kill false", "hit 3 14 4");
            Assert.True(Npc(3).IsAlive);
        }

        [Fact]
        public void DamageUnpinsThenKillsWhenHealthRunsOut()
        {
            // One hit of 3 lowers PinWeightMlp below 1 without killing, 33 hits in total still
            // leave the NPC alive, and the 34th kills it.
            Run("menu Spawn Kinetos NPC", "frames 40", "hit 0 10 3");
            Assert.True(Engine(0).Muscles[10].PinWeightMlp < 1f);
            Assert.True(Npc(0).IsAlive);

            for (int i = 0; i < 32; i++) Run("hit 0 10 3");
            Assert.True(Npc(0).IsAlive);
            Run("hit 0 10 3");
            Assert.False(Npc(0).IsAlive);
        }

        [Fact]
        public void ClearAndUnloadLeaveNoNpcsAndStaleHitsDoNothing()
        {
            Run("menu Spawn Squad (4x)", "frames 5");
            // The impact is captured before clearing, so the later lookup checks that a reference
            // from a removed NPC no longer resolves.
            var impact = Engine(0).Muscles[0].Transform.GetComponent<ImpactProperties>();
            Run("menu Clear All Kinetos NPCs");
            Assert.Empty(KinetosNpcBrain.ActiveNpcs);
            Assert.False(KinetosNpcBrain.TryGetByImpact(impact, out _, out _));

            // Unloading must also leave the active list empty.
            Run("menu Spawn Kinetos NPC", "unload");
            Assert.Empty(KinetosNpcBrain.ActiveNpcs);
        }
    }
}
