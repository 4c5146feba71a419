/*
 * Checks start-up wiring: the MelonLoader info attribute, a single Harmony postfix on
 * ImpactProperties.ReceiveAttack, the exact order of both BoneMenu pages, menu settings written to
 * the MelonPreferences file, and the Quest build run as a separate example process fed commands on
 * standard input.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using KinetosExample;
using Il2CppSLZ.Marrow;
using MelonLoader;
using Xunit;

namespace KinetosNPC.Tests
{
    public class StartTests : WorldTest
    {
        [Fact]
        public void LoaderFindsPatchesAndInitializesTheModWithBothMenuPages()
        {
            var info = typeof(KinetosNpcMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Assert.Equal(typeof(KinetosNpcMod), info.SystemType);
            Assert.Equal("Kinetos NPC", info.Name);

            var patches = Harmony.GetPatchInfo(typeof(ImpactProperties).GetMethod(nameof(ImpactProperties.ReceiveAttack)));
            // Exactly one postfix is allowed, so a second patch on ReceiveAttack fails.
            Assert.Single(patches.Postfixes);

            var mainLink = (PageLinkElement)Page.Root.FindElement("Kinetos NPC");
            string[] main = { "Spawn Kinetos NPC", "Spawn Squad (4x)", "Spawn Hostile Brawler", "Spawn Friendly Follower",
                              "Behavior Mode", "Color Style", "Heal & Revive All NPCs", "Kill / Ragdoll All NPCs",
                              "Clear All Kinetos NPCs", "Fracture & Physics Tuning" };
            // Names are compared as ordered sequences, so reordering either page fails.
            Assert.Equal(main, mainLink.LinkedPage.Elements.Select(e => e.ElementName));

            var tuningLink = (PageLinkElement)Page.Root.FindElement("Fracture & Physics Tuning");
            string[] tuning = { "Bone Fractures (Crack!)", "Fracture Sensitivity", "Head/Chest Vital Kill", "Euphoria Stagger Steps",
                                "Auto Get Up From Floor", "Look At Player (Head IK)", "Muscle Strength Mult",
                                "Walk / Run Speed Mult", "Sound Volume" };
            Assert.Equal(tuning, tuningLink.LinkedPage.Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void MenuSettingsAreSavedToThePreferencesFile()
        {
            // A file left by an earlier run must not pass for this one's saves.
            if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
            // Each change must reach the file under the KinetosNPC_v1 section with no separate
            // save step, the enum stored as a quoted name.
            Run("menu Sound Volume 0.4", "menu Behavior Mode PanicFlee", "menu Bone Fractures (Crack!) false");

            string saved = File.ReadAllText(MelonPreferences.FilePath);
            Assert.Contains("[KinetosNPC_v1]", saved);
            Assert.Contains("SoundVolume = 0.4", saved);
            Assert.Contains("AiMode = \"PanicFlee\"", saved);
            Assert.Contains("EnableBoneFractures = false", saved);
        }

        [Fact]
        public void QuestBuildStartsOnItsBundleAndSpawns()
        {
            // The platform is read once at start, so the Quest build runs as its own example process.
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(ExampleHost).Assembly.Location}\" --quest")
            {
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process example = Process.Start(start);
            // Closing standard input ends the commands; output is read to the end before
            // WaitForExit so a full output pipe cannot block the child.
            example.StandardInput.WriteLine("menu Spawn Kinetos NPC");
            example.StandardInput.WriteLine("status");
            example.StandardInput.Close();
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            // The output must name the Quest platform and bundle and list at least the first NPC's
            // position from status.
            Assert.Contains("Platform=Meta Quest (Android)", output);
            Assert.Contains("Loaded assets from KinetosNPC.Resources.kinetos_npc_quest.bundle", output);
            Assert.Contains("npc 0 pos=", output);
        }
    }
}
