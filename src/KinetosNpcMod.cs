/*
 * Serves as the MelonLoader entry point for an active-ragdoll NPC mod. On start-up it registers
 * two IL2CPP-injected component types, builds the saved preferences and then the BoneMenu pages,
 * and subscribes to level load and unload. Each menu control writes its preference entry, saves
 * it, and in some cases pushes the change to live NPCs. A Harmony postfix sends Marrow attacks on
 * NPC colliders to the owning brain. Preferences must be initialised before the menu is built,
 * because every control reads an entry's current Value as its starting state.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(KinetosNPC.KinetosNpcMod), KinetosNPC.KinetosNpcMod.ModName, KinetosNPC.KinetosNpcMod.ModVersion, KinetosNPC.KinetosNpcMod.ModAuthor)]
[assembly: MelonGame(null, null)]

namespace KinetosNPC
{
    public class KinetosNpcMod : MelonMod
    {
        /// <summary>
        /// These must be constants because the assembly-level MelonInfo attribute takes them as
        /// compile-time arguments.
        /// </summary>
        public const string ModName = "Kinetos NPC";
        public const string ModVersion = "1.0.0";
        public const string ModAuthor = "ExampleAuthor";

        /// <summary>
        /// The page references are static and set once in SetupBoneMenu; the tuning page is nested
        /// under the main page.
        /// </summary>
        private static Page _mainPage;
        private static Page _tuningPage;

        public override void OnInitializeMelon()
        {
            // Register types
            try
            {
                // Registration sits in a try so that a failure is only logged, and preferences,
                // menu and hooks are still set up afterwards.
                ClassInjector.RegisterTypeInIl2Cpp<KinetosNpcBrain>();
                ClassInjector.RegisterTypeInIl2Cpp<KinetosMuscleSensor>();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[KinetosNPC] Failed registering Il2Cpp types: {ex}");
            }

            // This must run before SetupBoneMenu: the menu reads each entry's Value, and the entry
            // properties are null until Initialize assigns them.
            KinetosPreferences.Initialize();
            SetupBoneMenu();

            // Subscribe to level loaded/unloaded events to clean scene dynamic objects
            Hooking.OnLevelLoaded += OnLevelLoaded;
            Hooking.OnLevelUnloaded += OnLevelUnloaded;

            // The platform label comes from IsQuestDevice, which Initialize has just set.
            MelonLogger.Msg($"[KinetosNPC] v{ModVersion} initialized! Platform={(KinetosPreferences.IsQuestDevice ? "Meta Quest (Android)" : "PCVR (Windows)")}");
        }

        private static void OnLevelLoaded(LevelInfo info)
        {
            // This runs on every level load, not only the first, so assets are checked again after
            // each scene change.
            KinetosAssets.EnsureLoaded();
        }

        private static void OnLevelUnloaded()
        {
            // Live NPCs are cleared before the grip state is reset for the unloaded level.
            KinetosNpcBrain.ClearAllNpcs();
            KinetosGrips.OnLevelUnloaded();
        }

        public override void OnUpdate()
        {
            // Grip handling is driven from the mod's per-frame update rather than from a
            // component.
            KinetosGrips.OnUpdate();
        }

        /// <summary>Sends an in-game BoneLib toast notification.</summary>
        public static void SendToast(string title, string message, NotificationType type = NotificationType.Information, float length = 2.0f)
        {
            try
            {
                // Any exception from the notifier is swallowed, so a failed toast never interrupts
                // the caller, such as a menu callback.
                Notifier.Send(new Notification()
                {
                    Title = title,
                    Message = message,
                    Type = type,
                    PopupLength = length,
                    ShowTitleOnPopup = true
                });
            }
            catch { }
        }

        private static void SetupBoneMenu()
        {
            var colorMain = new Color(0.24f, 0.86f, 1.0f);       // Cyber Blue
            var colorCyan = new Color(0.28f, 0.90f, 0.45f);      // Green
            var colorGold = new Color(1.0f, 0.82f, 0.20f);       // Friendly gold/yellow
            var colorOrange = new Color(1.0f, 0.54f, 0.18f);     // Neutral orange
            var colorRed = new Color(0.96f, 0.28f, 0.28f);       // Fracture red
            var colorPurple = new Color(0.76f, 0.42f, 1.0f);     // Settings purple

            _mainPage = Page.Root.CreatePage(ModName, colorMain, 0, true);

            // Spawning Functions
            _mainPage.CreateFunction("Spawn Kinetos NPC", colorCyan, () =>
            {
                // Named arguments make the defaults explicit: a null AI mode and a null colour are
                // passed to the builder unchanged, with the NPC placed 2.2 units ahead and
                // straight on.
                KinetosNpcBuilder.SpawnInFrontOfPlayer(aiOverride: null, colorOverride: null, distanceAhead: 2.2f, angleOffsetDeg: 0f);
            });

            _mainPage.CreateFunction("Spawn Squad (4x)", colorGold, () =>
            {
                for (int i = 0; i < 4; i++)
                {
                    // This spaces four NPCs 32 degrees apart, centred on the player's line: i = 0..3
                    // gives -48, -16, 16 and 48 degrees.
                    float lateralOffset = (i - 1.5f) * 32.0f; // Spread them out side-by-side
                    KinetosNpcBuilder.SpawnInFrontOfPlayer(aiOverride: null, colorOverride: null, distanceAhead: 2.7f, angleOffsetDeg: lateralOffset);
                }
            });

            _mainPage.CreateFunction("Spawn Hostile Brawler", colorRed, () =>
            {
                KinetosNpcBuilder.SpawnInFrontOfPlayer(KinetosAiMode.HostileBrawler, KinetosColorStyle.TacticalRed, 2.2f, 0f);
            });

            _mainPage.CreateFunction("Spawn Friendly Follower", colorMain, () =>
            {
                KinetosNpcBuilder.SpawnInFrontOfPlayer(KinetosAiMode.FriendlyFollower, KinetosColorStyle.CyberBlue, 2.2f, 0f);
            });

            // Configurations
            _mainPage.CreateEnum("Behavior Mode", colorGold, KinetosPreferences.AiMode.Value, (val) =>
            {
                // The enum callback hands over the chosen value, which is cast back to the AI
                // mode. It is then stored and saved, and also applied to every existing NPC, so
                // the change takes effect immediately.
                var mode = (KinetosAiMode)val;
                KinetosPreferences.AiMode.Value = mode;
                KinetosPreferences.Save();
                KinetosNpcBrain.SetAiModeOnAll(mode);
            });

            _mainPage.CreateEnum("Color Style", colorPurple, KinetosPreferences.ColorStyle.Value, (val) =>
            {
                // Unlike the behaviour mode, the colour style is only stored and saved here; no
                // live NPC is updated by this callback.
                KinetosPreferences.ColorStyle.Value = (KinetosColorStyle)val;
                KinetosPreferences.Save();
            });

            // Cleanup / Healing
            _mainPage.CreateFunction("Heal & Revive All NPCs", colorCyan, () =>
            {
                KinetosNpcBrain.HealAllActiveNpcs();
                // The success toast is sent without checking the result of the heal call, so it
                // appears even when no NPCs exist.
                SendToast("Kinetos NPCs Healed!", "Healed all fractured bones and revived all Kinetos NPCs.", NotificationType.Success);
            });

            _mainPage.CreateFunction("Kill / Ragdoll All NPCs", colorOrange, () =>
            {
                KinetosNpcBrain.KillAllActiveNpcs();
            });

            _mainPage.CreateFunction("Clear All Kinetos NPCs", Color.white, () =>
            {
                KinetosNpcBrain.ClearAllNpcs();
            });

            // Advanced Settings Menu
            _tuningPage = _mainPage.CreatePage("Fracture & Physics Tuning", colorOrange, 0, true);

            // Each toggle on the tuning page writes its entry and saves at once, so a change
            // survives a restart without a separate save step.
            _tuningPage.CreateBool("Bone Fractures (Crack!)", colorRed, KinetosPreferences.EnableBoneFractures.Value, (val) =>
            {
                KinetosPreferences.EnableBoneFractures.Value = val;
                KinetosPreferences.Save();
            });

            // The float arguments are increment 0.25, minimum 0.25 and maximum 3.0. Rounding to
            // two decimals removes float drift from repeated steps: for example, 1.2500001 times
            // 100 is 125.00001, which rounds to 125 and gives 1.25.
            _tuningPage.CreateFloat("Fracture Sensitivity", colorGold, KinetosPreferences.FractureSensitivity.Value, 0.25f, 0.25f, 3.0f, (val) =>
            {
                KinetosPreferences.FractureSensitivity.Value = Mathf.Round(val * 100f) / 100f;
                KinetosPreferences.Save();
            });

            _tuningPage.CreateBool("Head/Chest Vital Kill", colorRed, KinetosPreferences.VitalHeadChestKill.Value, (val) =>
            {
                KinetosPreferences.VitalHeadChestKill.Value = val;
                KinetosPreferences.Save();
            });

            _tuningPage.CreateBool("Euphoria Stagger Steps", colorMain, KinetosPreferences.EnableStaggerStepping.Value, (val) =>
            {
                KinetosPreferences.EnableStaggerStepping.Value = val;
                KinetosPreferences.Save();
            });

            _tuningPage.CreateBool("Auto Get Up From Floor", colorCyan, KinetosPreferences.CanGetUp.Value, (val) =>
            {
                KinetosPreferences.CanGetUp.Value = val;
                KinetosPreferences.Save();
            });

            _tuningPage.CreateBool("Look At Player (Head IK)", colorPurple, KinetosPreferences.LookAtPlayer.Value, (val) =>
            {
                KinetosPreferences.LookAtPlayer.Value = val;
                KinetosPreferences.Save();
            });

            // The step is 0.1 over the range 0.3 to 2.5, with the same two-decimal rounding as the
            // other float controls.
            _tuningPage.CreateFloat("Muscle Strength Mult", colorMain, KinetosPreferences.MuscleStrengthMult.Value, 0.1f, 0.3f, 2.5f, (val) =>
            {
                KinetosPreferences.MuscleStrengthMult.Value = Mathf.Round(val * 100f) / 100f;
                KinetosPreferences.Save();
            });

            _tuningPage.CreateFloat("Walk / Run Speed Mult", colorCyan, KinetosPreferences.MoveSpeedMult.Value, 0.1f, 0.3f, 2.5f, (val) =>
            {
                KinetosPreferences.MoveSpeedMult.Value = Mathf.Round(val * 100f) / 100f;
                KinetosPreferences.Save();
            });

            // The volume range runs from 0 to 1.5, so values above 1 are allowed.
            _tuningPage.CreateFloat("Sound Volume", Color.white, KinetosPreferences.SoundVolume.Value, 0.1f, 0.0f, 1.5f, (val) =>
            {
                KinetosPreferences.SoundVolume.Value = Mathf.Round(val * 100f) / 100f;
                KinetosPreferences.Save();
            });
        }
    }

    // Patch Marrow's hit receiver to forward attacks on a Kinetos NPC to its brain
    [HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack))]
    internal static class KinetosImpactReceiveAttackPatch
    {
        /// <summary>
        /// As a postfix, this runs after the game's own ReceiveAttack has finished. TryGetByImpact
        /// returns false for impacts that belong to no Kinetos NPC, so ordinary hits pass through
        /// untouched. The empty catch keeps any exception from this code out of the game's hit
        /// handling.
        /// </summary>
        private static void Postfix(ImpactProperties __instance, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            try
            {
                if (KinetosNpcBrain.TryGetByImpact(__instance, out var brain, out int muscleIndex))
                {
                    brain.ReceiveMarrowAttack(muscleIndex, attack);
                }
            }
            catch { }
        }
    }

    // ==========================================================
    // SAVED PREFERENCES & CONFIGURATIONS
    // ==========================================================
    public static class KinetosPreferences
    {
        public static bool IsQuestDevice { get; private set; }

        public static MelonPreferences_Category Category { get; private set; }
        public static MelonPreferences_Entry<KinetosAiMode> AiMode { get; private set; }
        public static MelonPreferences_Entry<KinetosColorStyle> ColorStyle { get; private set; }
        public static MelonPreferences_Entry<bool> EnableBoneFractures { get; private set; }
        public static MelonPreferences_Entry<float> FractureSensitivity { get; private set; }
        public static MelonPreferences_Entry<bool> VitalHeadChestKill { get; private set; }
        public static MelonPreferences_Entry<bool> CanGetUp { get; private set; }
        public static MelonPreferences_Entry<bool> EnableStaggerStepping { get; private set; }
        public static MelonPreferences_Entry<bool> LookAtPlayer { get; private set; }
        public static MelonPreferences_Entry<float> MoveSpeedMult { get; private set; }
        public static MelonPreferences_Entry<float> MuscleStrengthMult { get; private set; }
        public static MelonPreferences_Entry<float> SoundVolume { get; private set; }

        public static void Initialize()
        {
            bool isAndroid = false;
            // Either check reporting Android counts as Quest. If the checks throw, isAndroid stays
            // false and the mod runs as PCVR.
            try { isAndroid = HelperMethods.IsAndroid() || Application.platform == RuntimePlatform.Android; }
            catch { }
            IsQuestDevice = isAndroid;

            // Entries are created with the defaults shown; if the category already holds saved
            // values, the entries take those instead.
            Category = MelonPreferences.CreateCategory("KinetosNPC_v1", "Kinetos Active Ragdoll NPC");
            AiMode = Category.CreateEntry("AiMode", KinetosAiMode.OriginalKinetosDummy);
            ColorStyle = Category.CreateEntry("ColorStyle", KinetosColorStyle.OriginalKinetosGrey);
            EnableBoneFractures = Category.CreateEntry("EnableBoneFractures", true);
            FractureSensitivity = Category.CreateEntry("FractureSensitivity", 1.0f);
            VitalHeadChestKill = Category.CreateEntry("VitalHeadChestKill", true);
            CanGetUp = Category.CreateEntry("CanGetUp", true);
            EnableStaggerStepping = Category.CreateEntry("EnableStaggerStepping", true);
            LookAtPlayer = Category.CreateEntry("LookAtPlayer", true);
            MoveSpeedMult = Category.CreateEntry("MoveSpeedMult", 1.0f);
            MuscleStrengthMult = Category.CreateEntry("MuscleStrengthMult", 1.0f);
            SoundVolume = Category.CreateEntry("SoundVolume", 1.0f);
        }

        public static void Save()
        {
            // Errors while writing are swallowed. The in-memory Value still holds the new setting
            // even when the file write fails.
            try { MelonPreferences.Save(); } catch { }
        }
    }
}
