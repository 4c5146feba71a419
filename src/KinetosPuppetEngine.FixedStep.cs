using UnityEngine;

namespace KinetosNPC
{
    public sealed partial class KinetosPuppetEngine
    {
        /// <summary>
        /// Joint forces while a spawned or healed body settles onto its targets are not impacts,
        /// so fractures are only checked after this many steps.
        /// </summary>
        private const int FractureSettleFrames = 30;

        /// <summary>
        /// The physics-step half of the engine, called by the brain every FixedUpdate. The
        /// behaviour runs first, while the targets still hold the pose StepLateUpdate mapped, so
        /// a get-up samples the body where it lies.
        /// </summary>
        public void StepFixedUpdate(float fdt)
        {
            _simFrames++;

            if (State == KinetosPuppetState.Dead || _isKilling)
            {
                UpdateKillSequence(fdt);
            }
            else
            {
                switch (ActiveBehaviour)
                {
                    case KinetosBehaviourMode.Puppet:
                        FixedUpdateBehaviourPuppet(fdt);
                        break;
                    case KinetosBehaviourMode.Stagger:
                        FixedUpdateBehaviourStagger(fdt);
                        break;
                    case KinetosBehaviourMode.Fall:
                        FixedUpdateBehaviourFall(fdt);
                        break;
                }
            }

            // Initiate disabled the animator and the IK, so they run here by hand. Targets first go
            // back to their rest pose, which mapping overwrote in the last LateUpdate.
            for (int i = 0; i < Muscles.Length; i++)
            {
                Muscles[i].Target.localPosition = Muscles[i].DefaultTargetLocalPosition;
                Muscles[i].Target.localRotation = Muscles[i].DefaultTargetLocalRotation;
            }
            if (_animator != null) _animator.Update(fdt);

            if (ActiveBehaviour == KinetosBehaviourMode.Puppet) OnReadBehaviourPuppet(fdt);
            else if (ActiveBehaviour == KinetosBehaviourMode.Stagger && _fbbik != null) SolveStaggerIK(fdt);

            UpdateLookAt(fdt);
            if (_fbbik != null) _fbbik.solver.Update();

            for (int i = 0; i < Muscles.Length; i++)
            {
                ReadMuscle(Muscles[i]);
            }

            float spring = MuscleSpring * KinetosPreferences.MuscleStrengthMult.Value;
            float maxSq = MaxRigidbodyVelocity * MaxRigidbodyVelocity;
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                UpdateMusclePhysics(m, PinWeight, MuscleWeight, spring, MuscleDamper, fdt);
                if (m.Rigidbody.velocity.sqrMagnitude > maxSq)
                {
                    m.Rigidbody.velocity = m.Rigidbody.velocity.normalized * MaxRigidbodyVelocity;
                }
            }

            if (KinetosPreferences.EnableBoneFractures.Value && _simFrames > FractureSettleFrames)
            {
                CheckBoneFractures();
            }

            // Collisions of the coming physics step are counted afresh.
            _collisionsThisStep = 0;
        }

        private void UpdateLookAt(float fdt)
        {
            if (_lookAtIk == null) return;
            Transform playerHead = BoneLib.Player.Head;
            bool look = KinetosPreferences.LookAtPlayer.Value && playerHead != null && IsAlive
                        && ActiveBehaviour == KinetosBehaviourMode.Puppet && SubState == KinetosSubState.Puppet;
            // The head turns toward the player over half a second and lets go just as smoothly.
            _lookAtIk.solver.IKPositionWeight = Mathf.MoveTowards(_lookAtIk.solver.IKPositionWeight, look ? 1f : 0f, fdt * 2f);
            if (playerHead != null) _lookAtIk.solver.IKPosition = playerHead.position;
            _lookAtIk.solver.Update();
        }

        /// <summary>
        /// Over KillDuration the muscles fade to DeadMuscleWeight and the damper to
        /// DeadMuscleDamper; then the body is Dead until healed.
        /// </summary>
        private void UpdateKillSequence(float fdt)
        {
            float step = 1f;
            if (_isKilling)
            {
                float remaining = KillDuration - _killTimer;
                step = remaining > fdt ? fdt / remaining : 1f;
                _killTimer += fdt;
            }

            MuscleDamper = Mathf.Lerp(MuscleDamper, DeadMuscleDamper, step);
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;
                m.PinWeightMlp = 0f;
                m.MuscleWeightMlp = Mathf.Lerp(m.MuscleWeightMlp, DeadMuscleWeight, step);
                m.MappingWeightMlp = Mathf.MoveTowards(m.MappingWeightMlp, 1f, fdt * 15f);
            }

            if (_isKilling && _killTimer >= KillDuration)
            {
                _isKilling = false;
                State = KinetosPuppetState.Dead;
            }
        }

        private void SetPuppetSubState(KinetosSubState subState, bool staggerIfPossible)
        {
            switch (subState)
            {
                case KinetosSubState.Unpinned:
                    // A standing body that can still step catches itself with stagger steps
                    // instead of dropping.
                    if (staggerIfPossible && KinetosPreferences.EnableStaggerStepping.Value && IsAlive && !PermanentLegDamage
                        && !Muscles[3].IsBroken && !Muscles[6].IsBroken)
                    {
                        ActivateStaggerBehaviour();
                        return;
                    }
                    ActiveBehaviour = KinetosBehaviourMode.Puppet;
                    SubState = KinetosSubState.Unpinned;
                    _unpinnedTimer = 0f;
                    _getUpTimer = 0f;
                    _getUpAnimBlendWeight = 0f;
                    for (int i = 0; i < Muscles.Length; i++)
                    {
                        var m = Muscles[i];
                        if (m.IsBroken) continue;
                        m.PinWeightMlp = 0f;
                        m.MuscleWeightMlp = UnpinnedMuscleWeightMlp;
                        m.MuscleDamperAdd = 0f;
                    }
                    break;

                case KinetosSubState.GetUp:
                    ActiveBehaviour = KinetosBehaviourMode.Puppet;
                    SubState = KinetosSubState.GetUp;
                    _getUpTimer = 0f;
                    _getUpTargetFixed = false;
                    _hasCollidedSinceGetUp = false;

                    // The root turns along the lying body: a prone body rises facing where its head
                    // points, a supine one facing its feet.
                    Vector3 towardHead = Muscles[0].Transform.rotation * _hipsUp;
                    Vector3 facing = Vector3.ProjectOnPlane(IsProne() ? towardHead : -towardHead, Vector3.up);
                    if (facing.sqrMagnitude > 0.001f)
                    {
                        _targetRoot.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
                    }
                    // The get-up spot is the ground under the body now; a heal can start a
                    // get-up before the unpinned step has grounded the root.
                    _targetRoot.position = Muscles[0].Rigidbody.position;
                    GroundTargetRoot();
                    _getUpPosition = _targetRoot.position;

                    // The targets still hold the lying pose; it is blended out over the get-up.
                    SampleTargetMappedState();
                    _getUpAnimBlendWeight = 1f;
                    break;

                default:
                    ActiveBehaviour = KinetosBehaviourMode.Puppet;
                    SubState = KinetosSubState.Puppet;
                    _getUpTimer = 0f;
                    for (int i = 0; i < Muscles.Length; i++)
                    {
                        Muscles[i].MuscleDamperAdd = 0f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Lets the body drop: no pins, the muscles as weak as the caller left them. Once it lies
        /// still on the ground, the puppet takes over unpinned, and gets up from there.
        /// </summary>
        public void ActivateFallBehaviour()
        {
            if (ActiveBehaviour == KinetosBehaviourMode.Fall) return;

            ActiveBehaviour = KinetosBehaviourMode.Fall;
            _fallTimer = 0f;
            _fallBlendParam = 0f;
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;
                m.PinWeightMlp = 0f;
                m.MuscleDamperMlp = 1f;
                m.MuscleDamperAdd = 0f;
                m.MaxForceMlp = 1f;
                if (m.Spec.Group == KinetosMuscleGroup.Foot)
                {
                    m.Joint.targetAngularVelocity = Vector3.zero;
                }
            }
        }

        private void FixedUpdateBehaviourFall(float fdt)
        {
            _fallTimer += fdt;
            Rigidbody pelvis = Muscles[0].Rigidbody;

            // FallBlend goes from 0 in the air to 1 once the hips are within 0.6 m of the ground.
            float height = float.PositiveInfinity;
            if (Physics.Raycast(pelvis.position, Vector3.down, out RaycastHit hit, 3.5f, KinetosGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
            {
                height = hit.distance;
            }
            bool down = height < 0.6f;
            _fallBlendParam = Mathf.MoveTowards(_fallBlendParam, down ? 1f : 0f, fdt * 3f);
            if (_animator != null) _animator.SetFloat(HashFallBlend, _fallBlendParam);

            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;
                m.PinWeightMlp = 0f;
                m.MappingWeightMlp = Mathf.MoveTowards(m.MappingWeightMlp, 1f, fdt * 15f);
            }

            if (_fallTimer > 0.3f && down && pelvis.velocity.sqrMagnitude < 4f * MaxGetUpVelocity * MaxGetUpVelocity)
            {
                SetPuppetSubState(KinetosSubState.Unpinned, false);
            }
        }
    }
}
