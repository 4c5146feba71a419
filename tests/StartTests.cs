using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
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
            Assert.Single(patches.Postfixes);

            var mainLink = (PageLinkElement)Page.Root.FindElement("Kinetos NPC");
            string[] main = { "Spawn Kinetos NPC", "Spawn Squad (4x)", "Spawn Hostile Brawler", "Spawn Friendly Follower",
                              "Behavior Mode", "Color Style", "Heal & Revive All NPCs", "Kill / Ragdoll All NPCs",
                              "Clear All Kinetos NPCs", "Fracture & Physics Tuning" };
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
            Run("menu Sound Volume 0.4", "menu Behavior Mode PanicFlee", "menu Bone Fractures (Crack!) false");

            string saved = File.ReadAllText(MelonPreferences.FilePath);
            Assert.Contains("[KinetosNPC_v1]", saved);
            Assert.Contains("SoundVolume = 0.4", saved);
            Assert.Contains("AiMode = \"PanicFlee\"", saved);
            Assert.Contains("EnableBoneFractures = false", saved);
        }

        [Theory]
        [InlineData(KinetosAssets.PcBundleResource)]
        [InlineData(KinetosAssets.QuestBundleResource)]
        public void EachPlatformBundleHoldsTheRigAndItsSounds(string resource)
        {
            using Stream stream = typeof(KinetosAssets).Assembly.GetManifestResourceStream(resource);
            var data = new MemoryStream();
            stream.CopyTo(data);
            AssetBundle bundle = AssetBundle.LoadFromMemory(data.ToArray());

            var rig = (GameObject)bundle.LoadAsset(KinetosRigData.RigPrefabName, Il2CppType.Of<GameObject>());
            foreach (KinetosMuscleSpec spec in KinetosRigData.Muscles)
            {
                Assert.NotNull(rig.transform.Find(spec.TargetPath));
                Assert.NotNull(rig.transform.Find(spec.BodyPath).GetComponent<Rigidbody>());
            }
            Assert.NotNull(bundle.LoadAsset("kinetos_bone_crack", Il2CppType.Of<AudioClip>()));
        }

        [Fact]
        public void LevelLoadFillsThePrefabAndClips()
        {
            Assert.NotNull(KinetosAssets.RigPrefab);
            Assert.NotNull(KinetosAssets.BoneCrackClip);
            Assert.NotNull(KinetosAssets.VitalHitClip);
            Assert.Equal(3, KinetosAssets.FootstepClips.Length);
        }
    }
}
