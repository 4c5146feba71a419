/*
 * Builds one NPC from the bundle's rig prefab. It resolves the AI mode and colour from the
 * overrides or the preferences, gives the body its own material and sets up the IK. It then walks
 * KinetosRigData.Muscles in order, and for each ragdoll body collects the rigidbody and colliders
 * and adds the sensor, grip, Marrow host and body, and ImpactProperties. The loop index ties the
 * engine muscle, sensor, grip and impact entry to one another. Grips are finalised once every limb
 * exists, then the engine is created and initiated, and the brain is initialized last.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppRootMotion.FinalIK;
using UnityEngine;
using MelonLoader;

namespace KinetosNPC
{
    public static partial class KinetosNpcBuilder
    {
        /// <summary>
        /// Instantiates the rig prefab and wires every muscle to the engine, the brain, the grips
        /// and Marrow's hit routing. Returns null while the bundle is not loaded.
        /// </summary>
        public static KinetosNpcBrain SpawnNpc(Vector3 position, Quaternion rotation, KinetosAiMode? aiOverride = null, KinetosColorStyle? colorOverride = null)
        {
            if (KinetosAssets.RigPrefab == null)
            {
                MelonLogger.Warning("[KinetosNPC] Cannot spawn Kinetos NPC: rig prefab is not loaded.");
                return null;
            }

            GameObject root = Object.Instantiate(KinetosAssets.RigPrefab, position, rotation);
            // The counter is incremented before use, so the first NPC is "KinetosNPC_1" and names
            // never repeat within a session.
            root.name = "KinetosNPC_" + (++_spawnCounter);
            Transform rootTf = root.transform;
            Transform animCtrlTf = rootTf.Find(KinetosRigData.AnimationControllerPath);
            Animator animator = animCtrlTf.GetComponent<Animator>();

            // A null override falls back to the preference value that is current at spawn time.
            KinetosAiMode aiMode = aiOverride ?? KinetosPreferences.AiMode.Value;
            Color baseColor = KinetosAssets.ResolveStyleColor(colorOverride ?? KinetosPreferences.ColorStyle.Value);
            SkinnedMeshRenderer smr = rootTf.Find(KinetosRigData.BodyRendererPath).GetComponent<SkinnedMeshRenderer>();
            // Each NPC gets its own material, so its hit flash tints only this body.
            Material instanceMat = KinetosAssets.CreateUniqueSurfaceMaterial(baseColor);
            smr.sharedMaterial = instanceMat;

            FullBodyBipedIK fbbik = SetupFullBodyBipedIK(rootTf, animCtrlTf);
            LookAtIK lookIk = SetupLookAtIK(rootTf, animCtrlTf);

            // One low-bounce material is shared by every ragdoll collider of every NPC.
            _ragdollPhysMat ??= new PhysicMaterial("KinetosRagdoll")
            {
                dynamicFriction = 0.6f,
                staticFriction = 0.7f,
                bounciness = 0f,
                frictionCombine = PhysicMaterialCombine.Average,
                bounceCombine = PhysicMaterialCombine.Minimum
            };

            KinetosNpcBrain brain = root.AddComponent<KinetosNpcBrain>();
            // The entity sits on the root only, so every limb host reports the same one.
            MarrowEntity entity = root.AddComponent<MarrowEntity>();
            AudioSource audioSource = root.AddComponent<AudioSource>();
            // Silent until something plays a one-shot. A spatialBlend of 1 makes those sounds
            // fully positional.
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;

            KinetosMuscleSpec[] specs = KinetosRigData.Muscles;
            var muscles = new KinetosMuscleRuntime[specs.Length];
            var rigidbodies = new List<Rigidbody>(specs.Length);
            var solidColliders = new List<Collider>(specs.Length);
            var hosts = new List<InteractableHost>(specs.Length);
            var impacts = new List<ImpactProperties>(specs.Length);
            // Pairs each host with its body transform, because FinalizeHostGrips needs all limbs
            // at once after the loop.
            var hostEntries = new List<(InteractableHost, Transform)>(specs.Length);

            for (int i = 0; i < specs.Length; i++)
            {
                KinetosMuscleSpec spec = specs[i];
                Transform bodyTf = rootTf.Find(spec.BodyPath);
                GameObject bodyObj = bodyTf.gameObject;
                Rigidbody rb = bodyTf.GetComponent<Rigidbody>();
                // Every collider on the body gets the shared physic material and joins
                // solidColliders. colliders[0] is later the grip collider, so each ragdoll body
                // needs at least one collider.
                Collider[] colliders = bodyTf.GetComponents<Collider>();
                foreach (Collider col in colliders)
                {
                    col.sharedMaterial = _ragdollPhysMat;
                    solidColliders.Add(col);
                }
                rigidbodies.Add(rb);

                muscles[i] = new KinetosMuscleRuntime
                {
                    Index = i,
                    Spec = spec,
                    Joint = bodyTf.GetComponent<ConfigurableJoint>(),
                    Transform = bodyTf,
                    Rigidbody = rb,
                    Target = rootTf.Find(spec.TargetPath),
                    Colliders = colliders
                };

                // The sensor learns its muscle index, and whether it is a foot, which is true only
                // for the Foot group (muscles 3 and 6).
                bodyObj.AddComponent<KinetosMuscleSensor>().Setup(brain, i, spec.Group == KinetosMuscleGroup.Foot);

                // The limb is registered with KinetosGrips before its grip is attached.
                KinetosGrips.RegisterLimb(rb, brain);
                var host = bodyObj.AddComponent<InteractableHost>();
                var marrowBody = bodyObj.AddComponent<MarrowBody>();
                // Hands and the head win over the larger limb grips they overlap.
                bool highPriority = spec.Group == KinetosMuscleGroup.Hand || spec.Group == KinetosMuscleGroup.Head;
                KinetosGrips.AttachLimbGrip(rb, entity, marrowBody, host, colliders[0], highPriority, out _);
                hosts.Add(host);
                hostEntries.Add((host, bodyTf));

                // Added in muscle order, so the list position in Initialize is the muscle index.
                impacts.Add(bodyObj.AddComponent<ImpactProperties>());
            }
            // Runs only after the loop, once every host and body transform has been collected.
            KinetosGrips.FinalizeHostGrips(hostEntries);

            var engine = new KinetosPuppetEngine(brain, animCtrlTf, animator, fbbik, lookIk, muscles);
            // Initiate runs before brain.Initialize, as Initialize expects an initiated engine.
            engine.Initiate();
            brain.Initialize(engine, animCtrlTf, animator, aiMode, smr, instanceMat, baseColor, audioSource,
                             rigidbodies, solidColliders, hosts, impacts);
            return brain;
        }
    }
}
