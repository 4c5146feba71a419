/*
 * Checks where spawned NPCs appear and which AI mode and colour they take: preferences for plain
 * spawns, fixed values for mode spawns, squad layout, turning from a wall, and refusing to spawn
 * without the rig prefab.
 */
using System.Linq;
using KinetosNPC;
using UnityEngine;
using Xunit;

namespace KinetosNPC.Tests
{
    public class SpawnTests : WorldTest
    {
        [Fact]
        public void PlainSpawnStandsInFrontWithTheSavedModeAndColour()
        {
            // Preferences are set before spawning; the pelvis must land 2.0–2.4 ahead on z at
            // standing height, with muscle 3's transform 0.05–0.15 above the floor.
            Run("menu Behavior Mode Docile", "menu Color Style CrashTestYellow", "menu Spawn Kinetos NPC", "frames 30");

            Assert.Single(KinetosNpcBrain.ActiveNpcs);
            Assert.Equal(KinetosAiMode.Docile, Npc(0).AiMode);
            Assert.Equal(KinetosAssets.ResolveStyleColor(KinetosColorStyle.CrashTestYellow), BodyColor(0));
            Vector3 pelvis = Pelvis(0);
            Assert.InRange(pelvis.z, 2.0f, 2.4f);
            Assert.InRange(pelvis.y, 0.95f, 1.1f);
            Assert.InRange(Engine(0).Muscles[3].Transform.position.y, 0.05f, 0.15f);
            Assert.True(Npc(0).IsAlive);
        }

        [Fact]
        public void ColorStyleChangesOnlyLaterSpawns()
        {
            // Colour changes apply only to later spawns: the first keeps the grey default, the
            // second takes NeonGreen, and two RandomColor spawns must differ.
            Run("menu Spawn Kinetos NPC", "menu Color Style NeonGreen", "menu Spawn Kinetos NPC",
                "menu Color Style RandomColor", "menu Spawn Kinetos NPC", "menu Spawn Kinetos NPC");

            Assert.Equal(KinetosAssets.ResolveStyleColor(KinetosColorStyle.OriginalKinetosGrey), BodyColor(0));
            Assert.Equal(KinetosAssets.ResolveStyleColor(KinetosColorStyle.NeonGreen), BodyColor(1));
            Assert.NotEqual(BodyColor(2), BodyColor(3));
        }

        [Fact]
        public void SquadSpawnsFourSideBySide()
        {
            Run("menu Spawn Squad (4x)", "frames 10");

            Assert.Equal(4, KinetosNpcBrain.ActiveNpcs.Count);
            float[] xs = Enumerable.Range(0, 4).Select(i => Pelvis(i).x).ToArray();
            // The x positions must already be in ascending order and more than 1 apart, with every
            // pelvis in front and standing.
            Assert.Equal(xs.OrderBy(x => x), xs);
            for (int i = 1; i < 4; i++) Assert.True(xs[i] - xs[i - 1] > 1f);
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(Pelvis(i).z > 1.5f && Pelvis(i).y > 0.95f));
        }

        [Theory]
        [InlineData("Spawn Hostile Brawler", KinetosAiMode.HostileBrawler, KinetosColorStyle.TacticalRed)]
        [InlineData("Spawn Friendly Follower", KinetosAiMode.FriendlyFollower, KinetosColorStyle.CyberBlue)]
        public void ModeSpawnsIgnoreThePreferences(string item, KinetosAiMode mode, KinetosColorStyle style)
        {
            // PanicFlee is set first so the test shows these spawns ignore it and use their own
            // mode and colour.
            Run("menu Behavior Mode PanicFlee", "menu " + item);

            Assert.Equal(mode, Npc(0).AiMode);
            Assert.Equal(KinetosAssets.ResolveStyleColor(style), BodyColor(0));
        }

        [Fact]
        public void SpawnTurnsAsideFromAWallAhead()
        {
            // With a box in front, the NPC must appear 2.0–2.4 to one side on x with z near 0.
            Run("box 0 1 1.2 6 2 0.2", "menu Spawn Kinetos NPC");

            Vector3 pelvis = Pelvis(0);
            Assert.InRange(Mathf.Abs(pelvis.x), 2.0f, 2.4f);
            Assert.InRange(pelvis.z, -0.2f, 0.2f);
        }

        [Fact]
        public void NoSpawnWithoutTheRigPrefab()
        {
            // RigPrefab is set to null through reflection; the finally block restores the loaded
            // value so later tests can still spawn.
            var prefab = typeof(KinetosAssets).GetProperty(nameof(KinetosAssets.RigPrefab));
            object loaded = prefab.GetValue(null);
            prefab.SetValue(null, null);
            try
            {
                string output = Run("menu Spawn Kinetos NPC");
                Assert.Empty(KinetosNpcBrain.ActiveNpcs);
                Assert.Contains("rig prefab is not loaded", output);
            }
            finally
            {
                prefab.SetValue(null, loaded);
            }
        }
    }
}
