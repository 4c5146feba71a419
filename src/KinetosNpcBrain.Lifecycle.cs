/*
 * Ties a spawned NPC into the frame loop and into hit routing. Initialize keeps the parts SpawnNpc
 * built and adds the brain to the static active list. It also maps each limb's ImpactProperties
 * native pointer to (brain, muscle index), so TryGetByImpact can turn a hit into a muscle;
 * OnDestroy removes both. Each physics tick, FixedUpdate runs the AI's walking before the engine's
 * step, while Update fades the red hit flash.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace KinetosNPC
{
    public partial class KinetosNpcBrain
    {
        /// <summary>
        /// The length of the hit flash. Update maps the time left onto the fade, for example 0.11 s
        /// left gives t = 0.5, halfway between red and the body colour.
        /// </summary>
        private const float HitFlashSeconds = 0.22f;

        [HideFromIl2Cpp]
        public KinetosAiMode AiMode => _aiMode;

        /// <summary>
        /// Called once by KinetosNpcBuilder.SpawnNpc after the engine is initiated. The impact
        /// list is in muscle order, so a weapon hit maps back to its muscle index.
        /// </summary>
        [HideFromIl2Cpp]
        public void Initialize(KinetosPuppetEngine engine, Transform targetRoot, Animator animator, KinetosAiMode aiMode,
                               SkinnedMeshRenderer humanSmr, Material instanceMat, Color baseColor, AudioSource audioSource,
                               List<Rigidbody> rigidbodies, List<Collider> solidColliders, List<InteractableHost> hosts,
                               List<ImpactProperties> impacts)
        {
            _engine = engine;
            _targetRoot = targetRoot;
            _animator = animator;
            _aiMode = aiMode;
            _humanSmr = humanSmr;
            _instanceMat = instanceMat;
            _baseColor = baseColor;
            _audioSource = audioSource;
            _rigidbodies.AddRange(rigidbodies);
            _solidColliders.AddRange(solidColliders);
            _hosts.AddRange(hosts);

            for (int i = 0; i < impacts.Count; i++)
            {
                // Keyed by native pointer rather than by wrapper object, so any managed wrapper of
                // the same ImpactProperties finds the entry.
                nint ptr = impacts[i].Pointer;
                _impactLookup[ptr] = (this, i);
                // The brain keeps its own pointers, so OnDestroy removes exactly its entries from
                // the shared lookup.
                _registeredImpactPtrs.Add(ptr);
            }
            _activeNpcs.Add(this);

            // The engine events are subscribed last, after every field they might use has been
            // set.
            _engine.OnBoneFractured += OnBoneFracturedCallback;
            _engine.OnFootstepStepped += PlayFootstepSound;
        }

        private void FixedUpdate()
        {
            if (_engine == null) return;
            float fdt = Time.fixedDeltaTime;
            // The AI only walks a living body that stands pinned; falls, stagger and get-up are
            // left to the engine.
            if (_engine.IsAlive && _engine.ActiveBehaviour == KinetosBehaviourMode.Puppet && _engine.SubState == KinetosSubState.Puppet)
            {
                // The AI runs before the engine step, so the step already uses this tick's
                // locomotion.
                UpdateAiLocomotion(fdt);
            }
            _engine.StepFixedUpdate(fdt);
        }

        private void Update()
        {
            // While the timer is at 0 the material is not touched at all.
            if (_hitFlashTimer <= 0f) return;
            _hitFlashTimer = Mathf.Max(0f, _hitFlashTimer - Time.deltaTime);
            // The flash fades from red back to the body colour as the timer runs out.
            float t = _hitFlashTimer / HitFlashSeconds;
            KinetosAssets.ApplySurfaceProps(_instanceMat, Color.Lerp(_baseColor, new Color(0.92f, 0.16f, 0.16f, 1f), t), 0.08f, 0f,
                Color.Lerp(Color.black, new Color(0.25f, 0.02f, 0.02f, 1f), t));
        }

        private void OnDestroy()
        {
            _activeNpcs.Remove(this);
            for (int i = 0; i < _registeredImpactPtrs.Count; i++)
                _impactLookup.Remove(_registeredImpactPtrs[i]);
            _registeredImpactPtrs.Clear();
        }

        [HideFromIl2Cpp]
        public static bool TryGetByImpact(ImpactProperties impact, out KinetosNpcBrain brain, out int muscleIndex)
        {
            brain = null;
            muscleIndex = -1;
            // Gives false, with brain null and index -1, for a null impact, a pointer that was
            // never registered, or an entry whose brain no longer exists.
            if (impact == null || !_impactLookup.TryGetValue(impact.Pointer, out var entry) || entry.Brain == null) return false;
            brain = entry.Brain;
            muscleIndex = entry.MuscleIdx;
            return true;
        }

        [HideFromIl2Cpp]
        public static void ClearAllNpcs()
        {
            // Iterates over a copy because each Destroy can run OnDestroy, which removes the NPC
            // from _activeNpcs during the loop. The Clear calls after the loop leave both tables
            // empty even when destruction is deferred.
            var npcs = new List<KinetosNpcBrain>(_activeNpcs);
            for (int i = 0; i < npcs.Count; i++)
            {
                if (npcs[i] != null) Destroy(npcs[i].gameObject);
            }
            _activeNpcs.Clear();
            _impactLookup.Clear();
        }
    }
}
