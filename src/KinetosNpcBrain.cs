/*
 * Drives one NPC: each LateUpdate hands the frame to its KinetosPuppetEngine, which does the
 * physics stepping, while this class owns AI locomotion, hit reactions and feedback.
 * UpdateAiLocomotion reads the player head and picks a forward speed, facing and action for the
 * current AI mode. It eases the animator parameters toward those values, then turns and moves the
 * target root directly, using raycasts to keep it on the ground and out of walls.
 * ReceiveMarrowAttack turns a combat attack into an impulse, a flash and a sound, then ends in a
 * kill, a fracture, or a health loss with a timed unpin. Static helpers apply heal, kill or mode
 * changes to every brain in the shared active list.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppRootMotion.FinalIK;
using UnityEngine;
using MelonLoader;

namespace KinetosNPC
{
    /// <summary>
    /// AI state-machine brain for a Kinetos NPC.
    /// Drives the animator locomotion parameters and root movement, applies physics forces
    /// in reaction to hits, plays hit, bone-crack and footstep sounds, flashes the body
    /// material on damage, and triggers bone fractures.
    /// </summary>
    public partial class KinetosNpcBrain : MonoBehaviour
    {
        /// <summary>
        /// Layer mask used by every raycast in this class; the builder declares the same value, so
        /// spawn probes and locomotion probes test the same layers.
        /// </summary>
        private const int WorldHitMask = -2081194553;
        /// <summary>
        /// ANDed with the attack's type bits in ReceiveMarrowAttack; any overlap counts as intent
        /// to fracture, whatever the damage.
        /// </summary>
        private const int FractureAttackMask = 57;

        /// <summary>
        /// Null until the engine is set; LateUpdate and the collision and attack handlers return
        /// early while it is null.
        /// </summary>
        private KinetosPuppetEngine _engine;
        private Transform _targetRoot;
        private Animator _animator;

        // Animator parameter hashes
        private static readonly int HashForward = Animator.StringToHash("Forward");
        private static readonly int HashTurn = Animator.StringToHash("Turn");
        private static readonly int HashOnGround = Animator.StringToHash("OnGround");
        private static readonly int HashIsStrafing = Animator.StringToHash("IsStrafing");
        /// <summary>
        /// ActionIndex -1 means no action; the brawler writes 1 for a punch.
        /// </summary>
        private static readonly int HashActionIndex = Animator.StringToHash("ActionIndex");

        // ===================================================================
        // Visual customization, audio triggers, and pain state
        // ===================================================================
        private SkinnedMeshRenderer _humanSmr;
        /// <summary>
        /// Per-NPC material that TriggerHitFlash recolors; if it is null or its native pointer is
        /// zero, the flash is skipped.
        /// </summary>
        private Material _instanceMat;
        private Color _baseColor;
        private AudioSource _audioSource;

        private KinetosAiMode _aiMode;
        /// <summary>
        /// Lowered only in ReceiveMarrowAttack; reset to 100 by HealAllBonesAndRevive and set to 0
        /// by ForceKill.
        /// </summary>
        private float _bodyHealth = 100f;

        // Pain-flash material timers
        private float _hitFlashTimer = 0f;

        // AI Movement state tracking
        private float _nextWanderPickTime = 0f;
        /// <summary>
        /// Accumulated degrees, never wrapped; Quaternion.Euler accepts values past 360, so
        /// unbounded growth still gives a valid heading.
        /// </summary>
        private float _wanderYaw = 0f;
        private float _nextFootstepAudioTime = 0f;

        // Brawler aggression timers
        private float _nextBrawlerAttackTime = 0f;
        /// <summary>
        /// While Time.time is below this, ActionIndex stays at 1, even on frames that did not start
        /// the punch.
        /// </summary>
        private float _punchActiveUntil = 0f;

        // Cached physics
        private readonly List<Rigidbody> _rigidbodies = new List<Rigidbody>(14);
        private readonly List<Collider> _solidColliders = new List<Collider>(16);
        private readonly List<InteractableHost> _hosts = new List<InteractableHost>(14);
        private readonly List<nint> _registeredImpactPtrs = new List<nint>(16);

        // Global registries
        private static readonly List<KinetosNpcBrain> _activeNpcs = new List<KinetosNpcBrain>(24);
        private static readonly Dictionary<nint, (KinetosNpcBrain Brain, int MuscleIdx)> _impactLookup =
            new Dictionary<nint, (KinetosNpcBrain, int)>();

        /// <summary>
        /// Injected IL2CPP types need this IntPtr constructor so the runtime can wrap an existing
        /// native instance.
        /// </summary>
        public KinetosNpcBrain(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// HideFromIl2Cpp keeps members with managed-only signatures out of the injected IL2CPP
        /// class.
        /// </summary>
        [HideFromIl2Cpp]
        public static IReadOnlyList<KinetosNpcBrain> ActiveNpcs => _activeNpcs;

        [HideFromIl2Cpp]
        public IReadOnlyList<Collider> SolidColliders => _solidColliders;

        [HideFromIl2Cpp]
        public bool IsAlive => _engine != null && _engine.IsAlive;

        [HideFromIl2Cpp]
        public KinetosPuppetEngine Engine => _engine;

        // -------------------------------------------------------------------
        // Main LateUpdate tick
        // -------------------------------------------------------------------
        private void LateUpdate()
        {
            if (_engine == null) return;
            // Runs in LateUpdate, after Unity's animation update, so the engine works from this
            // frame's animated pose.
            _engine.StepLateUpdate(Time.deltaTime);
        }

        [HideFromIl2Cpp]
        private void UpdateAiLocomotion(float fdt)
        {
            // A zero Pointer means the native Animator is gone even though the managed wrapper
            // still exists.
            if (_animator == null || _animator.Pointer == IntPtr.Zero) return;

            // Force grounded, non-strafing animator state
            _animator.SetBool(HashOnGround, true);
            _animator.SetBool(HashIsStrafing, false);

            // Physical ground safety raycast
            if (!Physics.Raycast(_targetRoot.position + Vector3.up * 0.55f, Vector3.down, out RaycastHit groundHit, 1.4f, WorldHitMask, QueryTriggerInteraction.Ignore))
            {
                // The probe starts 0.55 above the root and reaches 1.4, so ground must lie within
                // 0.85 below the root; otherwise the engine switches to falling and no AI runs
                // this frame.
                _engine.ActivateFallBehaviour(); // Over a cliff edge—let natural gravity take hold
                return;
            }

            // Smoothly snap root to terrain surface
            _targetRoot.position = new Vector3(_targetRoot.position.x, Mathf.Lerp(_targetRoot.position.y, groundHit.point.y, fdt * 16f), _targetRoot.position.z);

            // If player is holding the NPC by its limbs, freeze AI walking velocities and action register
            KinetosGrips.IsLimbHeldByPlayer(this, null, out int heldCount);
            // Before this, the root's height eases toward the ground hit by fdt*16 of the gap,
            // about 0.27 per frame at 60 fps. Any held limb, or Docile mode, eases Forward and
            // Turn to zero at 5 units per second and clears the action, returning before any
            // turning or movement.
            if (heldCount > 0 || _aiMode == KinetosAiMode.Docile)
            {
                _animator.SetFloat(HashForward, Mathf.MoveTowards(_animator.GetFloat(HashForward), 0f, fdt * 5f));
                _animator.SetFloat(HashTurn, Mathf.MoveTowards(_animator.GetFloat(HashTurn), 0f, fdt * 5f));
                _animator.SetInteger(HashActionIndex, -1);
                return;
            }

            // Get target player head position
            Transform playerHead = BoneLib.Player.Head;
            // With no player head, the target is 4 m straight ahead, so dirToPlayer equals the
            // current forward.
            Vector3 targetPos = playerHead != null ? playerHead.position : _targetRoot.position + _targetRoot.forward * 4f;
            Vector3 flatDelta = new Vector3(targetPos.x - _targetRoot.position.x, 0f, targetPos.z - _targetRoot.position.z);
            float distToPlayer = flatDelta.magnitude;
            // Below 1 cm, dividing by the distance would blow up, so the root's forward is used
            // instead.
            Vector3 dirToPlayer = distToPlayer > 0.01f ? flatDelta / distToPlayer : _targetRoot.forward;

            float desiredFwd = 0f;
            Vector3 desiredFacing = _targetRoot.forward;
            int desiredActionIndex = -1;

            switch (_aiMode)
            {
                case KinetosAiMode.WanderExplorer:
                    if (Time.time >= _nextWanderPickTime)
                    {
                        // A new heading is picked every 2.4–5.2 s, shifting the yaw by up to ±85°.
                        _nextWanderPickTime = Time.time + UnityEngine.Random.Range(2.4f, 5.2f);
                        _wanderYaw += UnityEngine.Random.Range(-85f, 85f);
                    }
                    
                    // Built from world forward rather than the root's heading, so the wander
                    // direction is absolute.
                    desiredFacing = Quaternion.Euler(0f, _wanderYaw, 0f) * Vector3.forward;
                    // Obstacle avoidance test
                    if (Physics.Raycast(_targetRoot.position + Vector3.up * 1.0f, desiredFacing, 1.35f, WorldHitMask, QueryTriggerInteraction.Ignore))
                    {
                        _wanderYaw += 115f; // Hit a wall! Spin around to explore elsewhere
                        desiredFacing = Quaternion.Euler(0f, _wanderYaw, 0f) * Vector3.forward;
                    }
                    desiredFwd = 0.52f;
                    break;

                case KinetosAiMode.FriendlyFollower:
                    desiredFacing = dirToPlayer;
                    // Bands: over 4.5 m sprints, 2.15–4.5 m walks, and within 2.15 m stands; for
                    // example, at 3 m Forward targets 0.52.
                    if (distToPlayer > 4.5f) desiredFwd = 0.95f; // Sprint
                    else if (distToPlayer > 2.15f) desiredFwd = 0.52f; // Walk
                    else desiredFwd = 0f; // Idle standing at heels
                    break;

                case KinetosAiMode.HostileBrawler:
                    desiredFacing = dirToPlayer;
                    // Over 2.6 m charges at 1.0, 1.35–2.6 m approaches at 0.65, and within 1.35 m
                    // creeps at 0.1 while punching at most once every 1.35 s.
                    if (distToPlayer > 1.35f)
                    {
                        desiredFwd = distToPlayer > 2.6f ? 1.0f : 0.65f; // Charge player
                    }
                    else
                    {
                        desiredFwd = 0.1f;
                        if (Time.time >= _nextBrawlerAttackTime)
                        {
                            _nextBrawlerAttackTime = Time.time + 1.35f;
                            _punchActiveUntil = Time.time + 0.35f;
                            desiredActionIndex = 1; // Trigger punch action
                            // Propel hand forward
                            Rigidbody handRb = _engine.Muscles[12].Rigidbody;
                            if (!_engine.Muscles[12].IsBroken && handRb != null)
                            {
                                handRb.AddForce((_targetRoot.forward + Vector3.up * 0.15f).normalized * 7.5f, ForceMode.VelocityChange);
                            }
                        }
                    }
                    break;

                case KinetosAiMode.PanicFlee:
                    // Beyond 10.5 m, desiredFwd stays 0 and the facing stays the current forward,
                    // so the NPC settles to a stop.
                    if (distToPlayer < 10.5f)
                    {
                        desiredFacing = -dirToPlayer; // Run in opposite direction
                        // Dodge around walls
                        if (Physics.Raycast(_targetRoot.position + Vector3.up * 1.0f, desiredFacing, 1.4f, WorldHitMask, QueryTriggerInteraction.Ignore))
                        {
                            // A single 75° swerve that is not re-tested, so a second wall in that
                            // direction is not avoided here.
                            desiredFacing = Quaternion.Euler(0f, 75f, 0f) * desiredFacing;
                        }
                        desiredFwd = 1.0f; // Panic Sprint
                    }
                    break;
            }

            // Signed yaw delta towards the desired facing
            float yawDelta = Vector3.SignedAngle(_targetRoot.forward, desiredFacing, Vector3.up);
            // Maps the yaw error onto the Turn range; for example, 30° gives 0.4, and 75° or more
            // saturates at ±1.
            float desiredTurn = Mathf.Clamp(yawDelta / 75f, -1f, 1f);

            // User preference multiplier for walk speed
            float speedMult = Mathf.Clamp(KinetosPreferences.MoveSpeedMult.Value, 0.2f, 2.5f);

            // Smooth transitions into Animator parameters
            float targetFwd = Mathf.MoveTowards(_animator.GetFloat(HashForward), desiredFwd, fdt * 4f);
            float targetTurn = Mathf.MoveTowards(_animator.GetFloat(HashTurn), desiredTurn, fdt * 5f);

            _animator.SetFloat(HashForward, targetFwd);
            _animator.SetFloat(HashTurn, targetTurn);
            // The punch window keeps the action at 1 for 0.35 s after a punch starts.
            _animator.SetInteger(HashActionIndex, (Time.time < _punchActiveUntil) ? 1 : desiredActionIndex);

            // Apply turn while moving forward/standing
            if (Mathf.Abs(yawDelta) > 2f)
            {
                // Caps rotation at 210°/s when moving and 150°/s when standing (3.5° or 2.5° per
                // frame at 60 fps); the clamp stops small errors from overshooting.
                float turnSpeed = (targetFwd > 0.1f ? 210f : 150f) * fdt;
                _targetRoot.Rotate(0f, Mathf.Clamp(yawDelta, -turnSpeed, turnSpeed), 0f, Space.World);
            }

            // Step world forward displacement
            if (targetFwd > 0.05f)
            {
                // Forward 1 gives 3.6 m/s before the preference multiplier, which is clamped to
                // 0.2–2.5.
                float moveSpeedMps = Mathf.Lerp(0f, 3.6f, targetFwd) * speedMult;
                Vector3 nextPos = _targetRoot.position + _targetRoot.forward * (moveSpeedMps * fdt);
                
                // Check forward collision
                if (!Physics.Raycast(_targetRoot.position + Vector3.up * 0.9f, _targetRoot.forward, moveSpeedMps * fdt + 0.38f, WorldHitMask, QueryTriggerInteraction.Ignore))
                {
                    // The probe at 0.9 m height covers this frame's step plus a 0.38 m margin; on
                    // a hit the root stays put while the animator keeps its walk values.
                    _targetRoot.position = nextPos;
                }

                // Footstep sounds rhythm
                float stepInterval = Mathf.Lerp(0.52f, 0.28f, targetFwd) / Mathf.Max(0.5f, speedMult);
                // For example, Forward 1 with multiplier 1 gives a 0.28 s interval; the 0.5 floor
                // on the divisor means slow multipliers at most double the interval.
                if (Time.time >= _nextFootstepAudioTime)
                {
                    _nextFootstepAudioTime = Time.time + stepInterval;
                    PlayFootstepSound();
                }
            }
        }

        // -------------------------------------------------------------------
        // Physics reaction and damage handling
        // -------------------------------------------------------------------

        [HideFromIl2Cpp]
        public void HandleMuscleCollision(int muscleIdx, Collision collision, bool isStay)
        {
            if (_engine == null) return;
            // Collision handling is left entirely to the engine.
            _engine.OnMuscleCollision(muscleIdx, collision, isStay);
        }

        [HideFromIl2Cpp]
        public void ReceiveMarrowAttack(int muscleIdx, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            // Out-of-range muscle indices are ignored.
            if (_engine == null || muscleIdx < 0 || muscleIdx >= _engine.Muscles.Length) return;
            KinetosMuscleRuntime limb = _engine.Muscles[muscleIdx];

            // Prominent kinetic recoil force push based on strike attack origin
            Vector3 kineticDir = attack.direction.sqrMagnitude > 0.001f ? attack.direction.normalized : -attack.normal;
            float damage = Mathf.Max(0.5f, attack.damage);
            // For example, damage 5 gives 70; damage below about 1.29 hits the floor of 18, and
            // above about 9.64 is capped at 135.
            float blowForce = Mathf.Clamp(damage * 14f, 18f, 135f);
            
            // An impulse at the strike origin rather than the center of mass also spins the limb.
            limb.Rigidbody.AddForceAtPosition(kineticDir * blowForce, attack.origin, ForceMode.Impulse);

            // Flash the material and play the hit sound
            TriggerHitFlash();
            PlaySound(KinetosAssets.VitalHitClip, 0.85f, UnityEngine.Random.Range(0.92f, 1.08f));

            bool fractureIntent = ((int)attack.attackType & FractureAttackMask) != 0 || damage >= 8f;

            // A dead NPC still gets the push, flash and sound, but no damage logic.
            if (_engine.IsAlive)
            {
                // Vital zones need fracture intent or damage of at least 4. A neck bone breaks if
                // fractures are enabled; otherwise the damper is zeroed and the NPC is killed.
                // Both paths return, so no health is deducted.
                if (KinetosPreferences.VitalHeadChestKill.Value && limb.Spec.IsVitalKillZone)
                {
                    if (fractureIntent || damage >= 4f)
                    {
                        if (limb.Spec.IsNeckBone && KinetosPreferences.EnableBoneFractures.Value)
                        {
                            _engine.BreakMuscle(muscleIdx, blowForce * 500f);
                        }
                        else
                        {
                            _engine.MuscleDamper = 0f;
                            _engine.Kill();
                        }
                        return;
                    }
                }

                if (KinetosPreferences.EnableBoneFractures.Value && fractureIntent)
                {
                    // Only leg, foot and arm muscles fracture here; other groups fall through to
                    // health loss.
                    if (limb.Spec.Group == KinetosMuscleGroup.Leg || limb.Spec.Group == KinetosMuscleGroup.Foot || limb.Spec.Group == KinetosMuscleGroup.Arm)
                    {
                        _engine.BreakMuscle(muscleIdx, blowForce * 450f);
                        _engine.UnPin(muscleIdx, 3.2f);
                        return;
                    }
                }

                // Vital zones lose 2.2 times the damage; for example, 10 damage to a vital zone
                // costs 22 health.
                _bodyHealth -= damage * (limb.Spec.IsVitalKillZone ? 2.2f : 1f);
                if (_bodyHealth <= 0f)
                {
                    _engine.Kill();
                }
                else
                {
                    // The unpin duration scales with damage: damage 5 gives 2.25 s, clamped to
                    // 1.1–6.5 s.
                    _engine.UnPin(muscleIdx, Mathf.Clamp(damage * 0.45f, 1.1f, 6.5f));
                }
            }
        }

        [HideFromIl2Cpp]
        public void OnGrabbedByPlayerHand(Rigidbody limbRb)
        {
            if (_engine == null || limbRb == null) return;
            // Muscles are matched by native pointer; only the first match is unpinned, for 1.35 s.
            nint rbPtr = limbRb.Pointer;
            for (int i = 0; i < _engine.Muscles.Length; i++)
            {
                if (_engine.Muscles[i].Rigidbody.Pointer == rbPtr)
                {
                    _engine.UnPin(i, 1.35f);
                    break;
                }
            }
        }

        [HideFromIl2Cpp]
        public void OnReleasedByPlayerHand(Rigidbody limbRb, Vector3 releaseVel)
        {
            if (_engine == null || limbRb == null) return;
            float speed = releaseVel.magnitude;
            // Releases faster than 3.2 m/s are boosted by 1.15 and capped at 18 m/s on that limb.
            // Muscle 0 is then unpinned for speed×0.65, so a release at 8 m/s gives 5.2 s.
            if (speed > 3.2f)
            {
                limbRb.velocity = Vector3.ClampMagnitude(releaseVel * 1.15f, 18f);
                _engine.UnPin(0, speed * 0.65f);
            }
        }

        [HideFromIl2Cpp]
        public void SetAiMode(KinetosAiMode mode) { _aiMode = mode; }

        [HideFromIl2Cpp]
        public void HealAllBonesAndRevive()
        {
            _bodyHealth = 100f;
            // Health resets even when there is no engine.
            _engine?.HealAndResurrect();
        }

        [HideFromIl2Cpp]
        public void ForceKill()
        {
            _bodyHealth = 0f;
            _engine?.Kill();
        }

        [HideFromIl2Cpp]
        private void OnBoneFracturedCallback(KinetosMuscleRuntime brokenMuscle, float impact, bool fatalNeckBreak)
        {
            TriggerHitFlash();
            // A fatal neck break always plays at pitch 0.92; other fractures get a random pitch.
            PlaySound(KinetosAssets.BoneCrackClip, 1.0f, fatalNeckBreak ? 0.92f : UnityEngine.Random.Range(0.95f, 1.08f));
        }

        [HideFromIl2Cpp]
        private void TriggerHitFlash()
        {
            if (_instanceMat == null || _instanceMat.Pointer == IntPtr.Zero) return;
            // Arms the flash timer before recoloring the material red with a dark red emission.
            _hitFlashTimer = HitFlashSeconds;
            KinetosAssets.ApplySurfaceProps(_instanceMat, new Color(0.92f, 0.16f, 0.16f, 1f), 0.12f, 0f,
                new Color(0.25f, 0.02f, 0.02f, 1f));
        }

        [HideFromIl2Cpp]
        private void PlayFootstepSound()
        {
            PlaySound(KinetosAssets.GetRandomFootstepClip(), 0.42f, UnityEngine.Random.Range(0.92f, 1.08f));
        }

        [HideFromIl2Cpp]
        private void PlaySound(AudioClip clip, float baseVol, float pitch)
        {
            if (clip == null || clip.Pointer == IntPtr.Zero || _audioSource == null || _audioSource.Pointer == IntPtr.Zero) return;
            // Volume is scaled by the user preference and capped at 1.5; a result of 0.005 or less
            // plays nothing.
            float actualVol = Mathf.Clamp(baseVol * KinetosPreferences.SoundVolume.Value, 0f, 1.5f);
            if (actualVol <= 0.005f) return;

            // Pitch is set on the shared source before each one-shot.
            _audioSource.pitch = pitch;
            _audioSource.PlayOneShot(clip, actualVol);
        }

        [HideFromIl2Cpp]
        public static void HealAllActiveNpcs()
        {
            // Null entries in the active list are skipped; the three static helpers share this
            // pattern.
            for (int i = 0; i < _activeNpcs.Count; i++)
                _activeNpcs[i]?.HealAllBonesAndRevive();
        }

        [HideFromIl2Cpp]
        public static void KillAllActiveNpcs()
        {
            for (int i = 0; i < _activeNpcs.Count; i++)
                _activeNpcs[i]?.ForceKill();
        }

        [HideFromIl2Cpp]
        public static void SetAiModeOnAll(KinetosAiMode mode)
        {
            for (int i = 0; i < _activeNpcs.Count; i++)
                _activeNpcs[i]?.SetAiMode(mode);
        }
    }
}
