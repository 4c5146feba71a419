/*
 * Runs the KinetosNPC mod outside the game from a script of text commands. Start builds a small
 * scene (a ground box, the player's rig with a head, a pelvis and two kinematic hands), loads the
 * mod assembly the way MelonLoader does, then fires the level-loaded hook. Main then feeds each
 * input line to Run, which parses it and either drives the frame loop or pokes the scene, the menu
 * or one NPC. Nothing moves between commands: time only advances on "frames", and each frame
 * passes the mod's OnUpdate to HostLoop. NPCs are addressed by their index in
 * KinetosNpcBrain.ActiveNpcs and limbs by their muscle index, so the numbers shift whenever an NPC
 * is removed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using KinetosNPC;
using MelonLoader;
using UnityEngine;

namespace KinetosExample
{
    /// <summary>
    /// Does the host's part around the mod: a ground box and the player's rig, the loader that
    /// finds and starts the mod, the level hooks, and one command a line for the player.
    /// </summary>
    public sealed class ExampleHost
    {
        /// <summary>
        /// Every number in a command is parsed with the invariant culture, so "1.5" reads the same
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Set by Start; Frames hands its OnUpdate to every frame, so Start has to run before any
        /// "frames" command.
        /// </summary>
        private MelonMod _mod;
        private Transform _playerRoot;
        private Hand _leftHand;
        private Hand _rightHand;

        /// <summary>Builds the scene, loads the mod as MelonLoader would and fires level load.</summary>
        public void Start()
        {
            BuildScene();
            // The mod is found by assembly name, so the KinetosNPC assembly must be loadable from
            // the host's directory.
            _mod = LoadMod(Assembly.Load("KinetosNPC"));
            // Fired only after LoadMod, so anything the mod sets up in OnInitializeMelon is in
            // place when the level-loaded hook runs.
            Hooking.FireLevelLoaded(new LevelInfo { title = "Example Level" });
        }

        /// <summary>A fresh scene: the ground, 200 m square with its top at y = 0, and the player.</summary>
        public void BuildScene()
        {
            // Reset destroys every root scene object and restarts time, physics and Random, so
            // BuildScene can be called again for a clean run; prefab assets from a loaded bundle
            // survive it.
            HostLoop.Reset();
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            var rigObj = new GameObject("PlayerRig");
            _playerRoot = rigObj.transform;
            Player.RigManager = rigObj.AddComponent<RigManager>();

            var head = new GameObject("Head").transform;
            head.SetParent(_playerRoot, false);
            // The head is 1.7 m above the rig root; Hit aims every strike from this point.
            head.localPosition = new Vector3(0f, 1.7f, 0f);

            var pelvis = new GameObject("Pelvis");
            pelvis.transform.SetParent(_playerRoot, false);
            pelvis.transform.localPosition = new Vector3(0f, 1.0f, 0f);
            var pelvisRb = pelvis.AddComponent<Rigidbody>();
            // Kinematic, so the physics step never moves the pelvis: it stays where the rig root
            // puts it.
            pelvisRb.isKinematic = true;

            var physicsRig = rigObj.AddComponent<PhysicsRig>();
            physicsRig.m_head = head;
            physicsRig.torso = new PhysTorso { rbPelvis = pelvisRb };
            Player.PhysicsRig = physicsRig;
            Player.Head = head;
            _leftHand = BuildHand("LeftHand", -0.3f);
            _rightHand = BuildHand("RightHand", 0.3f);
            Player.LeftHand = _leftHand;
            Player.RightHand = _rightHand;

            // The game ships these poses once; AttachLimbGrip looks them up by name.
            if (Resources.FindObjectsOfTypeAll<HandPose>().Length > 0) return;
            // Reset destroys only GameObjects, so HandPose objects made by an earlier BuildScene
            // still exist; the check above keeps a second call from making the four poses twice.
            foreach (string pose in new[] { "BoxFaceGrip", "BoxEdgeGrip", "BoxCornerGrip", "BoxSandwichGrip" })
            {
                ScriptableObject.CreateInstance<HandPose>().name = pose;
            }
        }

        /// <summary>
        /// Builds one hand as a child of the rig root, x metres to the side (negative is left), 1.2
        /// m up and 0.3 m forward. Its rigidbody is kinematic, so the hand holds whatever local
        /// pose the "hand" command gives it, and hand.rb is set so Release can give it a throw
        /// velocity.
        /// </summary>
        private Hand BuildHand(string name, float x)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(_playerRoot, false);
            obj.transform.localPosition = new Vector3(x, 1.2f, 0.3f);
            var rb = obj.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            obj.AddComponent<BoxCollider>().size = new Vector3(0.09f, 0.04f, 0.18f);
            var hand = obj.AddComponent<Hand>();
            hand.rb = rb;
            return hand;
        }

        /// <summary>What the loader does: the assembly's MelonInfo names the mod type.</summary>
        private static MelonMod LoadMod(Assembly assembly)
        {
            // The type to create comes only from the MelonInfo attribute. An assembly without one
            // fails here, before any instance is made or any patch is applied.
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo attribute");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // Harmony patches from the mod assembly are applied before OnInitializeMelon, so they
            // are already active while the mod initialises.
            new Harmony(info.Name).PatchAll(assembly);
            MelonLogger.Msg($"Loaded {info.Name} v{info.Version} by {info.Author}");
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>
        /// Each frame is one 90 Hz frame with one physics step, so "frames 90" simulates one
        /// second.
        /// </summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) HostLoop.Frame(_mod.OnUpdate);
        }

        /// <summary>Runs one command line; a bad command is answered with one line.</summary>
        public void Run(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of spaces. A blank line or one starting with # does nothing.
            string[] args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || args[0].StartsWith("#")) return;
            try
            {
                switch (args[0])
                {
                    // "menu" takes the raw text after the word rather than args, because labels
                    // contain spaces. For example, "menu  Spawn NPC" passes "Spawn NPC".
                    case "menu": Menu(line.Substring(line.IndexOf("menu", StringComparison.Ordinal) + 4).Trim()); break;
                    case "frames": Frames(int.Parse(args[1], Inv)); break;
                    // hit NPC MUSCLE DAMAGE [TYPE]: the type defaults to Blunt, and Hit parses it
                    // without regard to case.
                    case "hit": Hit(Npc(args[1]), int.Parse(args[2], Inv), F(args[3]), args.Length > 4 ? args[4] : "Blunt"); break;
                    case "grab": Grab(HandOf(args[1]), Npc(args[2]), int.Parse(args[3], Inv)); break;
                    // With three more numbers the hand is given that velocity as it lets go, which
                    // throws whatever it held. Otherwise it lets go at rest.
                    case "release": Release(HandOf(args[1]), args.Length >= 5 ? new Vector3(F(args[2]), F(args[3]), F(args[4])) : Vector3.zero); break;
                    case "hand":
                        Transform hand = HandOf(args[1]).transform;
                        hand.localPosition = new Vector3(F(args[2]), F(args[3]), F(args[4]));
                        // The Euler angles are optional; with fewer than eight words the hand's
                        // rotation goes back to identity.
                        hand.localRotation = args.Length >= 8 ? Quaternion.Euler(F(args[5]), F(args[6]), F(args[7])) : Quaternion.identity;
                        break;
                    case "player":
                        // The player stays on the ground: y is always 0 and only the yaw is taken.
                        _playerRoot.position = new Vector3(F(args[1]), 0f, F(args[2]));
                        _playerRoot.rotation = Quaternion.Euler(0f, F(args[3]), 0f);
                        break;
                    case "box":
                        var box = new GameObject("Box");
                        box.transform.position = new Vector3(F(args[1]), F(args[2]), F(args[3]));
                        box.AddComponent<BoxCollider>().size = new Vector3(F(args[4]), F(args[5]), F(args[6]));
                        break;
                    case "status": Status(); break;
                    case "unload": Hooking.FireLevelUnloaded(); break;
                    case "load": Hooking.FireLevelLoaded(new LevelInfo { title = "Example Level" }); break;
                    default: Console.WriteLine("unknown command: " + args[0]); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                // Only parse, overflow, index and argument errors are answered with one line.
                // Missing words give IndexOutOfRangeException, and unknown NPCs, muscles, hands
                // and attack types give ArgumentException. Any other exception leaves Run and ends
                // Main.
                Console.WriteLine($"bad command '{line}': {ex.Message}");
            }
        }

        private static float F(string s) => float.Parse(s, Inv);

        /// <summary>Labels contain spaces, so a last word that is not part of one is the value.</summary>
        private static void Menu(string rest)
        {
            // The whole text is tried as a label first, and the last word is split off as the
            // value only when that misses. For example, "Spawn Count 3": "Spawn Count 3" is not
            // found, so "Spawn Count" is looked up with value "3". A label that matches whole is
            // pressed with a null value.
            Element element = Page.Root.FindElement(rest);
            string value = null;
            int split = rest.LastIndexOf(' ');
            if (element == null && split > 0)
            {
                element = Page.Root.FindElement(rest.Substring(0, split));
                value = rest.Substring(split + 1);
            }
            if (element == null)
            {
                Console.WriteLine("no menu element: " + rest);
                return;
            }
            element.Press(value);
        }

        /// <summary>
        /// Only the exact words "left" and "right" are accepted; anything else is an
        /// ArgumentException, which Run answers with one line.
        /// </summary>
        private Hand HandOf(string side) => side == "left" ? _leftHand : side == "right" ? _rightHand
            : throw new ArgumentException("hand is left or right");

        private static KinetosNpcBrain Npc(string index)
        {
            int i = int.Parse(index, Inv);
            // ActiveNpcs loses an NPC when it is destroyed, so the index of every later NPC drops
            // by one.
            if (i < 0 || i >= KinetosNpcBrain.ActiveNpcs.Count) throw new ArgumentException($"no NPC {i}");
            return KinetosNpcBrain.ActiveNpcs[i];
        }

        private static KinetosMuscleRuntime Muscle(KinetosNpcBrain npc, int index)
        {
            // The index follows KinetosRigData.Muscles, for example 0 for the pelvis and 14 for
            // the head.
            if (index < 0 || index >= npc.Engine.Muscles.Length) throw new ArgumentException($"no muscle {index}");
            return npc.Engine.Muscles[index];
        }

        /// <summary>A weapon strike from the player's head toward the limb, through Marrow.</summary>
        private void Hit(KinetosNpcBrain npc, int muscle, float damage, string type)
        {
            Transform limb = Muscle(npc, muscle).Transform;
            // The strike direction runs from the player's head to the limb. The origin sits 5 cm
            // short of the limb along that line, and the normal points back toward the player.
            Vector3 dir = (limb.position - Player.Head.position).normalized;
            var attack = new Attack
            {
                damage = damage,
                direction = dir,
                normal = -dir,
                origin = limb.position - dir * 0.05f,
                attackType = Enum.Parse<AttackType>(type, true)
            };
            // The attack goes to the ImpactProperties that SpawnNpc put on this limb, which is the
            // component an ordinary weapon hit would reach.
            limb.GetComponent<ImpactProperties>().ReceiveAttack(attack);
        }

        private static void Grab(Hand hand, KinetosNpcBrain npc, int muscle)
        {
            // A grab is simulated by setting the hand's attached object to the limb's grip child,
            // found by KinetosGrips.GripObjectName.
            hand.m_CurrentAttachedGO = Muscle(npc, muscle).Transform.Find(KinetosGrips.GripObjectName).gameObject;
        }

        private static void Release(Hand hand, Vector3 velocity)
        {
            // The hand gets the velocity before its attachment is cleared, so the speed is already
            // on the hand when it lets go.
            hand.rb.velocity = velocity;
            hand.m_CurrentAttachedGO = null;
        }

        private static void Status()
        {
            var npcs = KinetosNpcBrain.ActiveNpcs;
            if (npcs.Count == 0) Console.WriteLine("no NPCs");
            for (int i = 0; i < npcs.Count; i++)
            {
                KinetosNpcBrain npc = npcs[i];
                KinetosPuppetEngine engine = npc.Engine;
                // Lists the names of the muscles that report IsBroken, comma-separated; it is
                // empty when none are.
                string broken = string.Join(",", engine.Muscles.Where(m => m.IsBroken).Select(m => m.Spec.Name));
                // The colour is read from the body's material, so a recent hit shows as a redder
                // colour. Forward is the animator float, which stays 0 when nothing has set it.
                Color color = npc.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.color;
                float forward = npc.GetComponentInChildren<Animator>().GetFloat("Forward");
                // pos is the position of muscle 0, the pelvis.
                Console.WriteLine(string.Format(Inv,
                    "npc {0} pos={1} mode={2} state={3}/{4}/{5} alive={6} broken=[{7}] color={8} forward={9:0.00}",
                    i, engine.Muscles[0].Transform.position, npc.AiMode, engine.State, engine.SubState,
                    engine.ActiveBehaviour, npc.IsAlive, broken, color, forward));
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // --quest plays the Quest build: the host then reports Android.
            bool quest = args.Length > 0 && args[0] == "--quest";
            // Set before Start, so the mod already sees Android while it loads.
            if (quest) Application.platform = RuntimePlatform.Android;
            var host = new ExampleHost();
            host.Start();
            // The script file is the first argument, or the second after --quest. Without one,
            // commands are read from standard input until it ends.
            TextReader input = args.Length > (quest ? 1 : 0) ? new StreamReader(args[quest ? 1 : 0]) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                // Each line is echoed before it runs, so every answer in the output follows its
                // command.
                Console.WriteLine("> " + line);
                host.Run(line);
            }
            return 0;
        }
    }
}
