using System;
using System.IO;
using BoneLib;
using KinetosExample;
using KinetosNPC;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KinetosNPC.Tests
{
    /// <summary>
    /// Every test runs in a fresh scene of the example host. The mod is loaded once per run, as the
    /// loader would, since its patches and menu are process-wide.
    /// </summary>
    public abstract class WorldTest
    {
        private static ExampleHost _host;

        protected static ExampleHost Host => _host;

        protected WorldTest()
        {
            if (_host == null)
            {
                _host = new ExampleHost();
                _host.Start();
            }
            else
            {
                Hooking.FireLevelUnloaded();
                _host.BuildScene();
                Hooking.FireLevelLoaded(new LevelInfo { title = "Test" });
            }
            // Preferences are saved between tests too; each test starts from the defaults.
            foreach (var prop in typeof(KinetosPreferences).GetProperties())
            {
                if (prop.GetValue(null) is not MelonPreferences_Entry entry) continue;
                Type type = entry.GetType();
                type.GetProperty("Value").SetValue(entry, type.GetProperty("DefaultValue").GetValue(entry));
            }
        }

        protected static KinetosNpcBrain Npc(int index) => KinetosNpcBrain.ActiveNpcs[index];

        protected static KinetosPuppetEngine Engine(int index) => Npc(index).Engine;

        protected static Vector3 Pelvis(int index) => Engine(index).Muscles[0].Transform.position;

        protected static float Forward(int index) => Npc(index).GetComponentInChildren<Animator>().GetFloat("Forward");

        protected static Color BodyColor(int index) => Npc(index).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.color;

        /// <summary>Runs commands and returns what was printed meanwhile (toasts, logs, sounds).</summary>
        protected static string Run(params string[] lines)
        {
            var output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                foreach (string line in lines) Host.Run(line);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>Runs frames until the condition holds; false if it never did.</summary>
        protected static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Host.Frames(1);
            }
            return condition();
        }
    }
}
