/*
 * Drives a ragdoll of jointed rigidbodies (the muscles) toward an animated target skeleton, and
 * writes the physical pose back onto those targets. Initiate caches per-muscle rotation frames and
 * joint anchors, and builds a parent, child and tree-distance table. That table later decides
 * which body pairs ignore collisions and how far a hit spreads. UpdateMusclePhysics pins each body
 * to its target with velocity changes and turns the same target into slerp-drive settings.
 * Collisions lower pin weights through UnPin, while the behaviour methods move between the Puppet,
 * Unpinned and GetUp substates and the stagger balance routine. Fracture checks, Kill and
 * HealAndResurrect change the shared muscle multipliers and joint drives that all of these steps
 * read.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Playables;
using Il2CppRootMotion.FinalIK;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes.Fields;

namespace KinetosNPC
{
    /// <summary>
    /// Muscle-spring Inverse Dynamics physics, bone fractures, and ragdoll behavior states.
    /// </summary>
    public sealed partial class KinetosPuppetEngine
    {
        // ── Constants & Defaults ──
        public const float DefaultBoneBreakForce = 18500f;
        public const float DefaultBoneBreakTorque = 5200f;
        /// <summary>
        /// Neck thresholds are far below the defaults, and breaking a neck bone kills the puppet.
        /// CheckBoneFractures divides every threshold by the fracture-sensitivity preference
        /// clamped to 0.25..3, so at a sensitivity of 2 the neck force limit becomes 2200.
        /// </summary>
        public const float NeckBoneBreakForce = 4400f;
        public const float NeckBoneBreakTorque = 1650f;

        // ── Core References & Muscles ──
        private readonly KinetosNpcBrain _owner;
        /// <summary>
        /// Root of the animated target hierarchy. The fall, unpinned and regain-balance code moves
        /// it to follow the pelvis body and snaps its height to the ground below.
        /// </summary>
        private readonly Transform _targetRoot;
        private readonly Animator _animator;
        private readonly FullBodyBipedIK _fbbik;
        private readonly LookAtIK _lookAtIk;
        /// <summary>
        /// Index 0 is used as the pelvis: it is never broken and it drives the root tracking.
        /// Indices 3 and 6 are read as the two feet for the centre of pressure and step choice, so
        /// the array order is fixed.
        /// </summary>
        public readonly KinetosMuscleRuntime[] Muscles;

        // ── Active States ──
        public KinetosPuppetState State { get; private set; }
        public KinetosBehaviourMode ActiveBehaviour { get; private set; }
        public KinetosSubState SubState { get; private set; }
        /// <summary>
        /// Set only when a critical leg bone breaks. It keeps the puppet unpinned and makes stagger
        /// switch to falling, until HealAndResurrect clears it.
        /// </summary>
        public bool PermanentLegDamage { get; private set; }

        // Tuning Parameters
        public float MappingWeight = 1f;
        /// <summary>
        /// Besides its name, this value gates knock-outs in FixedUpdateBehaviourPuppet. Any value
        /// below 1, such as the default, lets large offsets unpin the body even without a recent
        /// collision.
        /// </summary>
        public float PinWeight = 0.772f;
        public float MuscleWeight = 1f;
        public float MuscleSpring = 70f;
        public float MuscleDamper = 22.63f;
        /// <summary>
        /// Combined pin strength is raised to this power, so with 4 a pin of 0.5 acts as 0.0625 and
        /// weak pins fade out quickly.
        /// </summary>
        public float PinPow = 4f;
        /// <summary>
        /// The pin correction is divided by 1 + offset² × this value. With 5 and a 0.5 m offset the
        /// push drops to 1/2.25 of full strength.
        /// </summary>
        public float PinDistanceFalloff = 5f;
        public bool AngularPinning = true;

        // Kill sequence
        public float KillDuration = 0.5f;
        public float DeadMuscleWeight = 0.01f;
        public float DeadMuscleDamper = 2.0f;
        /// <summary>
        /// Divisor for every unpin amount in UnPinSingleMuscle, multiplied by the muscle group's
        /// own resistance factor.
        /// </summary>
        public float CollisionResistance = 3f;
        /// <summary>
        /// Its square root, floored at √0.05, scales each group's knock-out threshold. That
        /// threshold is compared against the squared position offset.
        /// </summary>
        public float KnockOutDistance = 0.5f;

        // Unpin & GetUp State Machine
        public float UnpinnedMuscleWeightMlp = 0.4f;
        public float MaxRigidbodyVelocity = 12.0f;

        public float RegainPinSpeed = 1.0f;
        public float GetUpDelay = 0.35f;
        public float MaxGetUpVelocity = 0.45f;
        public float MinGetUpDuration = 1.55f;
        /// <summary>
        /// During GetUp these three multipliers apply in full at zero pin weight and lerp to 1 as
        /// that muscle's pin weight reaches 1. The rising body therefore resists hits more, regains
        /// pin faster and tolerates far larger offsets before it is knocked out again.
        /// </summary>
        public float GetUpCollisionResistanceMlp = 2f;
        public float GetUpRegainPinSpeedMlp = 3f;
        public float GetUpKnockOutDistanceMlp = 20f;

        // Stagger & Balance Recovery
        public float StaggerMaxDuration = 3f;
        public float StaggerFinishTime = 0.35f;
        public float StaggerUnbalancedMuscleWeightMlp = 0.08f;
        /// <summary>
        /// The predicted lean angle from the centre of pressure that triggers a step.
        /// StaggerMaxAngle is the lean beyond which balance is lost, and StaggerRegainBalanceAngle
        /// is the lean under which recovery may start.
        /// </summary>
        public float StaggerMinAngle = 15f;
        public float StaggerMaxAngle = 65f;
        public float StaggerStepHeight = 0.12f;
        public float StaggerSpeedMlp = 0.22f;
        public float StaggerSpineMuscleWeightMlp = 0.2f;
        public float StaggerRegainBalanceAngle = 28f;
        public float StaggerRegainMinTime = 0.65f;

        // Hip & Axis tracking
        private Vector3 _hipsForward;
        private Vector3 _hipsUp;
        private Vector3 _pelvisForwardInTarget;

        // Get Up delta states
        private Vector3 _getUpPosition;
        private float _unpinnedTimer;
        private float _getUpTimer;
        private float _getUpAnimBlendWeight;
        /// <summary>
        /// Set to true only in OnReadBehaviourPuppet in this class. While it is false during GetUp,
        /// large offsets do not knock the puppet out.
        /// </summary>
        private bool _getUpTargetFixed;
        private bool _hasCollidedSinceGetUp;
        private float _lastCollisionTime;

        // Collision cap per step
        private int _collisionsThisStep;

        // Kill & stagger timers
        private bool _isKilling;
        private float _killTimer;
        private float _staggerTimer;
        /// <summary>
        /// Ramps from 0 to 1 at 5 per second while balance holds. It scales how hard each step
        /// pushes the foot effectors.
        /// </summary>
        private float _staggerWeight;
        private float _staggerFinishTimer;
        private bool _staggerBalanceLost;
        private bool _isRegainingBalance;
        private float _regainBalanceWeight;
        private float _windmillAngle;

        // Fall state blend animation support
        private float _fallTimer;
        private float _fallBlendParam;
        private int _simFrames;
        private static readonly int HashFallBlend = Animator.StringToHash("FallBlend");

        // Foot stepping cycles
        private int _lastStepLegIndex = -1;
        private float _lastStepTime = -10f;
        /// <summary>
        /// Per-leg step progress from 0 to 1, where 1 means idle. Setting an entry to 0 starts a
        /// step that UpdateSingleFootstep then advances.
        /// </summary>
        private readonly float[] _footStepProgress = new float[] { 1f, 1f };

        /// <summary>
        /// False both while a kill is in progress and once the state is no longer Alive.
        /// </summary>
        public bool IsAlive => State == KinetosPuppetState.Alive && !_isKilling;

        // Callbacks
        public Action<KinetosMuscleRuntime, float, bool> OnBoneFractured;
        public Action OnFootstepStepped;

        /// <summary>
        /// Only stores references. No joint or muscle is configured until Initiate runs.
        /// </summary>
        public KinetosPuppetEngine(KinetosNpcBrain owner, Transform targetRoot, Animator animator, FullBodyBipedIK fbbik, LookAtIK lookAtIk, KinetosMuscleRuntime[] muscles)
        {
            _owner = owner;
            _targetRoot = targetRoot;
            _animator = animator;
            _fbbik = fbbik;
            _lookAtIk = lookAtIk;
            Muscles = muscles;
        }

        public void Initiate()
        {
            // Setup muscle configurations and rotation anchors
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];

                // Resolve parent target reference
                if (m.Joint.connectedBody != null)
                {
                    // Finds which muscle owns the joint's connected rigidbody by comparing native
                    // pointers. That muscle's target becomes the parent target; with no match, the
                    // target's own transform parent is used instead.
                    for (int j = 0; j < Muscles.Length; j++)
                    {
                        if (Muscles[j].Rigidbody.Pointer == m.Joint.connectedBody.Pointer)
                        {
                            m.ConnectedBodyTarget = Muscles[j].Target;
                            break;
                        }
                    }
                }
                m.TargetParent = m.ConnectedBodyTarget != null ? m.ConnectedBodyTarget : m.Target.parent;

                // Calculate Default Local Rotation
                m.DefaultLocalRotation = GetMuscleLocalRotation(m);

                // Builds an orthonormal frame from the joint's axis and secondary axis. If the two
                // are parallel or zero the cross products vanish, and a plain forward/up frame is
                // used instead.
                Vector3 axis = Vector3.Cross(m.Joint.axis, m.Joint.secondaryAxis).normalized;
                Vector3 normal = Vector3.Cross(axis, m.Joint.axis).normalized;
                if (axis.sqrMagnitude < 0.001f || normal.sqrMagnitude < 0.001f)
                {
                    axis = Vector3.forward;
                    normal = Vector3.up;
                }

                // Every relative rotation and offset here is taken from the pose at the moment
                // Initiate runs. That pose becomes the reference for pinning and mapping.
                m.RotationRelativeToTarget = Quaternion.Inverse(m.Target.rotation) * m.Transform.rotation;
                m.DefaultTargetPosRelToMuscle = m.Transform.InverseTransformPoint(m.Target.position);
                m.DefaultTargetRotRelToMuscle = Quaternion.Inverse(m.Transform.rotation) * m.Target.rotation;
                m.DefaultTargetRotRelToMuscleInverse = Quaternion.Inverse(m.DefaultTargetRotRelToMuscle);
                m.DefaultMuscleRotRelToTarget = FromToRotation(m.Target.rotation, m.Transform.rotation);

                // The drive target is built as ToJointSpaceInverse · inverse(animated local
                // rotation) · ToJointSpaceDefault. In the Initiate pose, the animated local
                // rotation equals DefaultLocalRotation, so the joint target is exactly identity.
                Quaternion jointSpaceRot = Quaternion.LookRotation(axis, normal);
                m.ToJointSpaceInverse = Quaternion.Inverse(jointSpaceRot);
                m.ToJointSpaceDefault = m.DefaultLocalRotation * jointSpaceRot;
                m.ToParentSpace = Quaternion.Inverse(GetTargetParentRotation(m)) * GetMuscleParentRotation(m);
                // Converts a target-space local rotation into the matching muscle-space local
                // rotation. ReadMuscle applies it to every animated sample.
                m.LocalRotationConvert = Quaternion.Inverse(GetTargetLocalRotation(m)) * GetMuscleLocalRotation(m);

                if (m.Joint.connectedBody != null)
                {
                    // Automatic anchoring is turned off so UpdateAnchor can place connectedAnchor
                    // from the target hierarchy instead of the current physical pose.
                    m.Joint.autoConfigureConnectedAnchor = false;
                    m.ConnectedBodyTransform = m.Joint.connectedBody.transform;
                    m.DirectTargetParent = m.Target.parent == m.ConnectedBodyTarget;
                    UpdateAnchor(m, true);
                }

                m.TargetRotationRelative = Quaternion.Inverse(m.Transform.rotation) * m.Target.rotation;
                m.DefaultTargetLocalPosition = m.Target.localPosition;
                m.DefaultTargetLocalRotation = m.Target.localRotation;

                // Set drives
                m.Joint.rotationDriveMode = RotationDriveMode.Slerp;
                m.Joint.configuredInWorldSpace = false;
                m.Joint.projectionMode = JointProjectionMode.None;
                m.Joint.breakForce = float.PositiveInfinity;
                m.Joint.breakTorque = float.PositiveInfinity;

                // The original limits are kept so HealAndResurrect can restore them after
                // BreakMuscle opens them to ±177°.
                m.OrigLowXLimit = m.Joint.lowAngularXLimit;
                m.OrigHighXLimit = m.Joint.highAngularXLimit;
                m.OrigYLimit = m.Joint.angularYLimit;
                m.OrigZLimit = m.Joint.angularZLimit;

                // Robust fracture thresholds
                m.BaseBreakForce = m.Spec.IsNeckBone ? NeckBoneBreakForce : DefaultBoneBreakForce;
                m.BaseBreakTorque = m.Spec.IsNeckBone ? NeckBoneBreakTorque : DefaultBoneBreakTorque;

                // Six solver iterations and a 35 rad/s angular cap on every body.
                m.Rigidbody.solverIterations = 6;
                m.Rigidbody.solverVelocityIterations = 6;
                m.Rigidbody.maxAngularVelocity = 35f;

                // Seeds the animated samples and the read/write timestamps from the current pose.
                // The first velocity estimates therefore start from zero change rather than from
                // default values.
                m.TargetAnimatedPosition = m.Target.position;
                m.TargetAnimatedCenterOfMass = m.Rigidbody.worldCenterOfMass;
                m.TargetAnimatedWorldRotation = m.Target.rotation;
                m.TargetAnimatedRotation = GetTargetLocalRotation(m) * m.LocalRotationConvert;
                m.LastReadTime = Time.time;
                m.LastWriteTime = Time.time;
                m.LastMappedPosition = m.Target.position;
                m.LastMappedRotation = m.Target.rotation;
            }

            // Build kinship tables
            BuildKinshipTable();

            // Internal collision bypass
            SetupInternalCollisions(false);

            // Root forward and up are stored in the pelvis body's local space. IsProne can then
            // rebuild the world forward from the pelvis rotation alone.
            _hipsForward = Quaternion.Inverse(Muscles[0].Transform.rotation) * _targetRoot.forward;
            _hipsUp = Quaternion.Inverse(Muscles[0].Transform.rotation) * _targetRoot.up;
            _pelvisForwardInTarget = Quaternion.Inverse(Muscles[0].Target.rotation) * _targetRoot.forward;

            if (_animator != null)
            {
                _animator.enabled = false;
            }

            if (_fbbik != null)
            {
                // The FBBIK component is disabled, its iterations are set to 0 and leg rotation
                // maintenance is removed. Any exception from the solver fields is swallowed so
                // Initiate still completes.
                _fbbik.enabled = false;
                try
                {
                    _fbbik.solver.iterations = 0;
                    _fbbik.solver.leftLegMapping.maintainRotationWeight = 0f;
                    _fbbik.solver.rightLegMapping.maintainRotationWeight = 0f;
                }
                catch { }
            }

            if (_lookAtIk != null)
            {
                _lookAtIk.enabled = false;
            }

            for (int i = 0; i < Muscles.Length; i++)
            {
                ReadMuscle(Muscles[i]);
            }

            // Records the target pose, which FixTargetToSampledState later blends back toward.
            SampleTargetMappedState();

            SubState = KinetosSubState.Puppet;
            ActiveBehaviour = KinetosBehaviourMode.Puppet;
        }

        /// <summary>
        /// Resolves each muscle's parent by matching connected-body pointers, then fills
        /// ParentIndexes, ChildIndexes and the pairwise tree distance. Example: for pelvis 0 →
        /// thigh 1 → calf 2, the calf's ParentIndexes is {1, 0} and its distance to the pelvis is
        /// 2.
        /// </summary>
        private void BuildKinshipTable()
        {
            int count = Muscles.Length;
            for (int i = 0; i < count; i++)
            {
                Muscles[i].KinshipDegrees = new int[count];
            }

            int[] parentIdx = new int[count];
            for (int i = 0; i < count; i++)
            {
                parentIdx[i] = -1;
                if (Muscles[i].Joint.connectedBody != null)
                {
                    var pPtr = Muscles[i].Joint.connectedBody.Pointer;
                    for (int j = 0; j < count; j++)
                    {
                        if (Muscles[j].Rigidbody.Pointer == pPtr)
                        {
                            parentIdx[i] = j;
                            break;
                        }
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                var plist = new List<int>();
                int curr = parentIdx[i];
                while (curr >= 0)
                {
                    plist.Add(curr);
                    curr = parentIdx[curr];
                }
                // Ancestors are stored nearest first. The walk assumes the connections form a
                // tree, because a cycle in parentIdx would never end it.
                Muscles[i].ParentIndexes = plist.ToArray();
            }

            for (int i = 0; i < count; i++)
            {
                var clist = new List<int>();
                for (int j = 0; j < count; j++)
                {
                    if (j == i) continue;
                    // A muscle counts as a child when i appears anywhere in its ancestor chain, so
                    // ChildIndexes holds all descendants, not only direct children.
                    if (Array.IndexOf(Muscles[j].ParentIndexes, i) >= 0)
                    {
                        clist.Add(j);
                    }
                }
                Muscles[i].ChildIndexes = clist.ToArray();
            }

            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    if (i == j)
                    {
                        Muscles[i].KinshipDegrees[j] = 0;
                        continue;
                    }

                    Muscles[i].KinshipDegrees[j] = FindTreeDistance(i, j, parentIdx);
                }
            }
        }

        /// <summary>
        /// Stores every ancestor of a with its depth, then climbs from b until it reaches one of
        /// them. The sum of the two depths is the edge count through the lowest common ancestor.
        /// Example: a's chain {a:0, p:1, root:2} and b whose parent is p gives 1 + 1 = 2.
        /// </summary>
        private static int FindTreeDistance(int a, int b, int[] parentIdx)
        {
            var pathsA = new Dictionary<int, int>();
            int curr = a;
            int dist = 0;
            while (curr >= 0)
            {
                pathsA[curr] = dist++;
                curr = parentIdx[curr];
            }

            curr = b;
            dist = 0;
            while (curr >= 0)
            {
                if (pathsA.TryGetValue(curr, out int common))
                {
                    return common + dist;
                }
                dist++;
                curr = parentIdx[curr];
            }

            // With no shared ancestor, such as two separate root bodies, the distance is a fixed
            // 6.
            return 6;
        }

        /// <summary>
        /// Pairs at most two joints apart ignore each other's collisions, or every pair does when
        /// fullSelfIgnore is true. Colliders that are null or whose native pointer is zero are
        /// skipped.
        /// </summary>
        private void SetupInternalCollisions(bool fullSelfIgnore)
        {
            for (int i = 0; i < Muscles.Length; i++)
            {
                for (int j = i + 1; j < Muscles.Length; j++)
                {
                    bool ignore = fullSelfIgnore || (Muscles[i].KinshipDegrees[j] <= 2);
                    foreach (var c1 in Muscles[i].Colliders)
                    {
                        if (c1 == null || c1.Pointer == IntPtr.Zero) continue;
                        foreach (var c2 in Muscles[j].Colliders)
                        {
                            if (c2 == null || c2.Pointer == IntPtr.Zero) continue;
                            Physics.IgnoreCollision(c1, c2, ignore);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the physical rig muscle poses back onto the animation target transforms.
        /// </summary>
        public void StepLateUpdate(float dt)
        {
            // Sync target container with physical rigidbodies when falling/unbalanced
            if (ActiveBehaviour == KinetosBehaviourMode.Fall && IsAlive && Muscles[0].MappingWeightMlp >= 0.99f)
            {
                // While falling alive with the pelvis fully mapped, the target root is shifted by
                // the pelvis offset and then grounded. This keeps the target container under the
                // tumbling body.
                _targetRoot.position += Muscles[0].Transform.position - Muscles[0].Target.position;
                GroundTargetRoot();
            }

            float mw = Mathf.Clamp01(MappingWeight);
            if (mw > 0f)
            {
                for (int i = 0; i < Muscles.Length; i++)
                {
                    MapMuscle(Muscles[i], mw);
                }
            }

            // Mapped velocities are updated on every call, even when MappingWeight is 0 and no
            // target was moved.
            for (int i = 0; i < Muscles.Length; i++)
            {
                CalculateMappedVelocity(Muscles[i]);
            }
        }

        /// <summary>
        /// Returns per-group tuning: falloff bases for spreading unpin to parents, children and the
        /// same group, plus pin regain speed, collision resistance and knock-out distance. Example:
        /// a Leg hit passes 0.5² = 0.25 to a leg muscle two joints away.
        /// </summary>
        private static void GetGroupProps(KinetosMuscleGroup grp, out float unpinParents, out float unpinChildren, out float unpinGroup, out float regainSpeed, out float colRes, out float koDist)
        {
            switch (grp)
            {
                case KinetosMuscleGroup.Hips:
                case KinetosMuscleGroup.Spine:
                    unpinParents = 0.65f;
                    unpinChildren = 0.85f;
                    unpinGroup = 0.7f;
                    regainSpeed = 0.85f;
                    colRes = 1.15f;
                    koDist = 0.45f;
                    break;
                case KinetosMuscleGroup.Head:
                    unpinParents = 0.75f;
                    unpinChildren = 0.85f;
                    unpinGroup = 1f;
                    regainSpeed = 0.75f;
                    colRes = 0.85f;
                    koDist = 0.42f;
                    break;
                case KinetosMuscleGroup.Leg:
                case KinetosMuscleGroup.Foot:
                    unpinParents = 0.55f;
                    unpinChildren = 0.9f;
                    unpinGroup = 0.5f;
                    regainSpeed = 0.65f;
                    colRes = 1.0f;
                    koDist = 0.38f;
                    break;
                default:
                    unpinParents = 0.3f;
                    unpinChildren = 0.9f;
                    unpinGroup = 0.3f;
                    regainSpeed = 0.9f;
                    colRes = 1.0f;
                    koDist = 0.55f;
                    break;
            }
        }

        private void FixedUpdateBehaviourPuppet(float fdt)
        {
            // Permanent leg damage forces the puppet out of its pinned substate at once.
            if (PermanentLegDamage && SubState == KinetosSubState.Puppet)
            {
                SetPuppetSubState(KinetosSubState.Unpinned, false);
                return;
            }

            if (SubState == KinetosSubState.Unpinned)
            {
                _unpinnedTimer += fdt;
                // Getting up needs the preference enabled, no permanent leg damage, a live puppet
                // and at least GetUpDelay seconds spent unpinned.
                bool canGetUp = KinetosPreferences.CanGetUp.Value && !PermanentLegDamage && IsAlive;
                if (_unpinnedTimer >= GetUpDelay && canGetUp)
                {
                    KinetosGrips.IsLimbHeldByPlayer(_owner, null, out int grabScore);
                    // The puppet also has to be ungrabbed (score 0) with the pelvis moving slower
                    // than MaxGetUpVelocity. The comparison is done on squared speed: 0.45² =
                    // 0.2025.
                    if (grabScore == 0 && Muscles[0].Rigidbody.velocity.sqrMagnitude < (MaxGetUpVelocity * MaxGetUpVelocity))
                    {
                        SetPuppetSubState(KinetosSubState.GetUp, false);
                        return;
                    }
                }

                for (int i = 0; i < Muscles.Length; i++)
                {
                    var m = Muscles[i];
                    if (m.IsBroken) continue;

                    m.PinWeightMlp = 0f;
                    m.MuscleWeightMlp = UnpinnedMuscleWeightMlp;
                    // While unpinned, bodies have no pin and weakened muscles, and mapping climbs
                    // toward full at 15 per second.
                    m.MappingWeightMlp = Mathf.MoveTowards(m.MappingWeightMlp, 1f, fdt * 15f);
                }
                return;
            }

            // Clear collision memory after 3 seconds
            if (_hasCollidedSinceGetUp && Time.time > _lastCollisionTime + 3f)
            {
                _hasCollidedSinceGetUp = false;
            }

            // With KnockOutDistance 0.5 this is ≈0.707. A Leg muscle (koDist 0.38) is knocked out
            // when offset² exceeds ≈0.269, which is about 0.52 m. At zero pin during GetUp, koLerp
            // 20 raises that to about 2.3 m.
            float maxOffset = Mathf.Sqrt(Mathf.Max(0.05f, KnockOutDistance));
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;

                GetGroupProps(m.Spec.Group, out float unpinParents, out float unpinChildren, out float unpinGroup, out float regainSpeed, out float colRes, out float koDist);

                float koLerp = SubState == KinetosSubState.GetUp ? Mathf.Lerp(GetUpKnockOutDistanceMlp, 1f, m.PinWeightMlp) : 1f;
                float offsetSq = m.PositionOffset.sqrMagnitude;

                // Knock-out is only tested after a hit within the last 3 s, or whenever PinWeight
                // is below 1, which includes the default 0.772.
                if (_hasCollidedSinceGetUp || PinWeight < 1f)
                {
                    if (offsetSq > (koDist * maxOffset * koLerp))
                    {
                        if (SubState != KinetosSubState.GetUp || _getUpTargetFixed)
                        {
                            SetPuppetSubState(KinetosSubState.Unpinned, SubState == KinetosSubState.Puppet);
                            return;
                        }
                    }
                }

                // Muscle weight follows the current pin weight
                m.MuscleWeightMlp = Mathf.Lerp(UnpinnedMuscleWeightMlp, 1f, m.PinWeightMlp);
                if (SubState == KinetosSubState.GetUp)
                {
                    m.MuscleDamperAdd = 0f;
                }

                float regainLerp = SubState == KinetosSubState.GetUp ? Mathf.Lerp(GetUpRegainPinSpeedMlp, 1f, m.PinWeightMlp) : 1f;
                // Pin regains at regainSpeed × RegainPinSpeed per second. A Hips muscle goes from
                // 0 to 1 in about 1.18 s, and three times faster at zero pin during GetUp.
                m.PinWeightMlp = Mathf.Clamp01(m.PinWeightMlp + (fdt * regainSpeed * RegainPinSpeed * regainLerp));
            }

            // Check for foot pinning
            float pinMin = 1f;
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.Spec.Group == KinetosMuscleGroup.Leg || m.Spec.Group == KinetosMuscleGroup.Foot)
                {
                    if (m.IsBroken)
                    {
                        pinMin = 0f;
                        break;
                    }
                    if (m.PinWeightMlp < pinMin)
                    {
                        pinMin = m.PinWeightMlp;
                    }
                }
            }

            for (int i = 0; i < Muscles.Length; i++)
            {
                // Caps every pin at five times the weakest leg pin. A leg at 0.1 limits the whole
                // body to 0.5, and a broken leg keeps every pin at 0.
                Muscles[i].PinWeightMlp = Mathf.Clamp(Muscles[i].PinWeightMlp, 0f, pinMin * 5f);
            }

            if (SubState == KinetosSubState.GetUp)
            {
                // The get-up ends after MinGetUpDuration seconds, returning the puppet to the
                // normal Puppet substate.
                _getUpTimer += fdt;
                if (_getUpTimer > MinGetUpDuration)
                {
                    _getUpTimer = 0;
                    SetPuppetSubState(KinetosSubState.Puppet, false);
                }
            }
        }

        private void OnReadBehaviourPuppet(float fdt)
        {
            // While unpinned and fully mapped, the root follows the pelvis body and is grounded.
            // That spot is stored as where a get-up will start.
            if (SubState == KinetosSubState.Unpinned && Muscles[0].MappingWeightMlp >= 0.99f)
            {
                _targetRoot.position = Muscles[0].Rigidbody.position;
                GroundTargetRoot();
                _getUpPosition = _targetRoot.position;
            }

            // Early in a get-up (the first 12% of MinGetUpDuration, ≈0.19 s by default) or while
            // blending, the root keeps the stored horizontal position. Only its height follows the
            // current root height.
            if ((SubState == KinetosSubState.GetUp && _getUpTimer < MinGetUpDuration * 0.12f) || _getUpAnimBlendWeight > 0f)
            {
                Vector3 proj = Vector3.Project(_targetRoot.position - _getUpPosition, Vector3.up);
                _getUpPosition += proj;
                _targetRoot.position = _getUpPosition;
            }

            if (_getUpAnimBlendWeight > 0f)
            {
                // The blend weight decays at 2.5 per second, taking 0.4 s from 1, and snaps to 0
                // below 0.01. The cubic ease makes the return to the sampled pose start and end
                // softly.
                _getUpAnimBlendWeight = Mathf.MoveTowards(_getUpAnimBlendWeight, 0f, fdt * 2.5f);
                if (_getUpAnimBlendWeight < 0.01f)
                {
                    _getUpAnimBlendWeight = 0f;
                }
                float smoothBlend = SmoothInOutCubic(_getUpAnimBlendWeight);
                FixTargetToSampledState(smoothBlend);
            }

            _getUpTargetFixed = true;
        }

        private bool IsProne()
        {
            // Rebuilds the root's forward direction from the pelvis rotation. A forward vector
            // pointing below the horizon means the body is face down.
            Vector3 worldForward = Muscles[0].Transform.rotation * _hipsForward;
            return Vector3.Dot(worldForward, Vector3.up) < 0f;
        }

        // ── Stagger & Balance Recovery ──
        private void ActivateStaggerBehaviour()
        {
            // Resets all stagger timers and step state, and drops every pin so only the muscles
            // hold the pose. Spine and head muscles are weakened to StaggerSpineMuscleWeightMlp
            // while the limbs stay at full strength.
            ActiveBehaviour = KinetosBehaviourMode.Stagger;
            _staggerTimer = 0f;
            _staggerFinishTimer = 0f;
            _staggerWeight = 0f;
            _staggerBalanceLost = false;
            _isRegainingBalance = false;
            _regainBalanceWeight = 0f;
            _lastStepLegIndex = -1;
            _lastStepTime = Time.time;
            _footStepProgress[0] = 1f;
            _footStepProgress[1] = 1f;

            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;

                m.PinWeightMlp = 0f;
                if (m.Spec.Group == KinetosMuscleGroup.Spine || m.Spec.Group == KinetosMuscleGroup.Head)
                {
                    m.MuscleWeightMlp = StaggerSpineMuscleWeightMlp;
                }
                else
                {
                    m.MuscleWeightMlp = 1f;
                }
            }
        }

        private void DeactivateStaggerToPuppet()
        {
            // Undoes the foot drive changes made during stagger, including the balance angular
            // velocity, before the puppet returns to its normal pinned state.
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (!m.IsBroken && m.Spec.Group == KinetosMuscleGroup.Foot)
                {
                    m.MuscleDamperMlp = 1f;
                    m.MuscleDamperAdd = 0f;
                    m.MaxForceMlp = 1f;
                    m.Joint.targetAngularVelocity = Vector3.zero;
                }
            }
            SetPuppetSubState(KinetosSubState.Puppet, false);
        }

        private void FixedUpdateBehaviourStagger(float fdt)
        {
            // A dead, dying or leg-damaged body cannot keep its balance, so it switches to
            // falling.
            if (!IsAlive || PermanentLegDamage)
            {
                ActivateFallBehaviour();
                return;
            }

            if (!_staggerBalanceLost)
            {
                _staggerWeight = Mathf.MoveTowards(_staggerWeight, 1f, fdt * 5f);
            }

            _staggerTimer += fdt;

            // The centre of mass is mass-weighted over all bodies, and the centre of pressure is
            // the midpoint of muscles 3 and 6. The predicted direction looks half a second ahead
            // along the centre-of-mass velocity.
            ComputeComAndCop(out Vector3 com, out Vector3 comVel, out Vector3 cop);
            Vector3 balanceDir = com - cop;
            Vector3 predictedDir = (com + comVel * 0.5f) - cop;

            // Foot spring manipulation - foot frame alignment
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken) continue;

                m.MappingWeightMlp = Mathf.MoveTowards(m.MappingWeightMlp, 1f, fdt * 5f);

                if (m.Spec.Group == KinetosMuscleGroup.Foot)
                {
                    // Feet lose their normal damping in favour of a fixed damping equal to spring
                    // × their muscle weight, with only 5% maximum force. This turns the slerp
                    // drive into a gentle velocity tracker on targetAngularVelocity.
                    m.MuscleDamperMlp = 0f;
                    m.MuscleDamperAdd = m.PropMuscleWeight * MuscleSpring;
                    m.MaxForceMlp = 0.05f;

                    // Only a foot that touched ground within the last 0.14 s pushes. It asks for
                    // the angular velocity that would turn the predicted lean upright in one step,
                    // minus the parent's spin, scaled by 0.15 and capped at 45.
                    if ((Time.time - m.LastGroundTouchTime) <= 0.14f && m.Joint.connectedBody != null)
                    {
                        var parent = m.Joint.connectedBody;
                        Vector3 ang = GetFromToAcceleration(predictedDir, Vector3.up, fdt) - parent.angularVelocity;
                        Vector3 accel = Vector3.ClampMagnitude(ang / fdt * 0.15f, 45f);
                        // The world-space request is rotated into the foot's local frame and then
                        // into joint space, the frame in which the joint reads
                        // targetAngularVelocity.
                        m.Joint.targetAngularVelocity = m.ToJointSpaceInverse * Quaternion.Inverse(m.Transform.rotation) * accel;
                    }
                    else
                    {
                        m.Joint.targetAngularVelocity = Vector3.zero;
                    }
                }
            }

            float angle = Vector3.Angle(balanceDir, Vector3.up);
            if (!_isRegainingBalance && !_staggerBalanceLost)
            {
                // Recovery starts only when the lean is within StaggerRegainBalanceAngle, the
                // stagger has lasted at least StaggerRegainMinTime, and no step began in the last
                // 0.2 s.
                if (angle <= StaggerRegainBalanceAngle && _staggerTimer >= StaggerRegainMinTime && Time.time >= _lastStepTime + 0.2f)
                {
                    _isRegainingBalance = true;
                    _regainBalanceWeight = 0f;
                }
            }

            if (_isRegainingBalance)
            {
                // Recovery weight grows 1.35 per second, so it completes in about 0.74 s.
                // Meanwhile the root is pulled horizontally toward the pelvis and pins are
                // regained at the same rate.
                _regainBalanceWeight += fdt * 1.35f;
                var pos = Muscles[0].Rigidbody.position;
                pos.y = _targetRoot.position.y;
                _targetRoot.position = Vector3.Lerp(_targetRoot.position, pos, fdt * 4f);
                GroundTargetRoot();

                // Each step removes the fraction 18 × fdt × weight of every body's velocity. At
                // fdt 0.02 and full weight, that is 36% per step.
                float damp = 18f * fdt * _regainBalanceWeight;
                for (int i = 0; i < Muscles.Length; i++)
                {
                    var m = Muscles[i];
                    if (!m.IsBroken)
                    {
                        m.Rigidbody.AddForce(-m.Rigidbody.velocity * damp, ForceMode.VelocityChange);
                        m.PinWeightMlp = Mathf.Clamp01(m.PinWeightMlp + fdt * 1.35f);
                    }
                }

                if (_regainBalanceWeight >= 1f)
                {
                    DeactivateStaggerToPuppet();
                    return;
                }
            }
        }

        private void SolveStaggerIK(float fdt)
        {
            ComputeComAndCop(out Vector3 com, out Vector3 comVel, out Vector3 cop);
            Vector3 balanceDir = com - cop;
            Vector3 predictedDir = (com + comVel * 0.5f) - cop;
            Vector3 predictedHorizDir = new Vector3(predictedDir.x, 0f, predictedDir.z);

            float angle = Vector3.Angle(balanceDir, Vector3.up);
            float predictedAngle = Vector3.Angle(predictedDir, Vector3.up);

            Vector3 worldForward = Muscles[0].Transform.rotation * _pelvisForwardInTarget;
            float forwardDot = Vector3.Dot(worldForward, predictedHorizDir);

            // Failing conditions
            if (angle > StaggerMaxAngle || _staggerTimer >= StaggerMaxDuration)
            {
                _staggerFinishTimer += fdt;
                if (!_staggerBalanceLost)
                {
                    if (_staggerFinishTimer > 0.08f && !_isRegainingBalance)
                    {
                        _staggerBalanceLost = true;
                        for (int i = 0; i < Muscles.Length; i++)
                        {
                            if (!Muscles[i].IsBroken)
                            {
                                Muscles[i].MuscleWeightMlp = StaggerUnbalancedMuscleWeightMlp;
                            }
                        }
                        ActivateFallBehaviour();
                        return;
                    }
                }
            }
            else
            {
                _staggerFinishTimer = 0f;
            }

            // A new step may only begin once both feet are at least 80% through their current
            // steps.
            bool isStepping = (_footStepProgress[0] < 0.8f || _footStepProgress[1] < 0.8f);

            if (!_staggerBalanceLost && !_isRegainingBalance)
            {
                if (!isStepping && predictedAngle >= StaggerMinAngle)
                {
                    // Step fallback for balancing
                    int stepIdx;
                    // For the first step, the foot farther from the projected landing point moves.
                    // If muscle 3 is nearer, leg 1 steps, and later steps simply alternate.
                    if (_lastStepLegIndex == -1)
                    {
                        var footCenter = com + comVel + predictedDir;
                        float distL = Vector3.Distance(footCenter, Muscles[3].Transform.position);
                        float distR = Vector3.Distance(footCenter, Muscles[6].Transform.position);
                        stepIdx = distL < distR ? 1 : 0;
                    }
                    else
                    {
                        stepIdx = _lastStepLegIndex == 0 ? 1 : 0;
                    }

                    _footStepProgress[stepIdx] = 0f;
                    _lastStepLegIndex = stepIdx;
                    _lastStepTime = Time.time;
                }
            }

            // Align feet with the balance direction
            Quaternion rotOffset = Quaternion.FromToRotation(balanceDir, Vector3.up);
            Quaternion rotFinal = Muscles[0].Target.rotation * (Quaternion.Inverse(Muscles[0].Transform.rotation) * rotOffset);

            // Step speed rises from 13.5 to 22 as the lean goes from 0° to 60°, then is scaled by
            // StaggerSpeedMlp × 4.2. At 30° and default tuning that gives ≈16.4 progress per
            // second, a step of about 0.06 s.
            float dynamicSpeed = Mathf.Lerp(13.5f, 22f, Mathf.Clamp01(angle / 60f)) * StaggerSpeedMlp * 4.2f;
            // Lift ranges from 0.85 to 1.35 times StaggerStepHeight as the pelvis faces away from
            // or toward the predicted fall direction. The clamp bounds the factor because the
            // horizontal direction is not normalised.
            float dynamicLift = StaggerStepHeight * Mathf.Lerp(0.85f, 1.35f, Mathf.Clamp01((forwardDot + 1f) * 0.5f));

            UpdateSingleFootstep(0, _fbbik.solver.leftFootEffector, _fbbik.references.leftThigh, fdt, dynamicSpeed, rotFinal, dynamicLift);
            UpdateSingleFootstep(1, _fbbik.solver.rightFootEffector, _fbbik.references.rightThigh, fdt, dynamicSpeed, rotFinal, dynamicLift);

            SolveWindmillArms(fdt, angle);
        }

        private void UpdateSingleFootstep(int legIdx, IKEffector effector, Transform thigh, float fdt, float speed, Quaternion rotOffset, float liftHeight)
        {
            float prog = _footStepProgress[legIdx];
            if (prog >= 1f || effector == null || thigh == null) return;

            // The push follows a sine over the step, using progress from before this advance. It
            // peaks at mid-step and fades as balance is regained.
            float pushWeight = Mathf.Sin(prog * Mathf.PI) * _staggerWeight * (1f - _regainBalanceWeight);
            prog = Mathf.MoveTowards(prog, 1f, fdt * speed);
            _footStepProgress[legIdx] = prog;

            if (prog >= 1f)
            {
                // Fires once per step: after progress reaches 1, the early return skips this foot
                // until a new step resets it.
                OnFootstepStepped?.Invoke();
            }

            // Raises the foot by the lift height, then swings that point about the thigh by the
            // balance rotation. The weighted difference is added to the effector's position
            // offset.
            Vector3 stepArrivalPos = effector.bone.position + Vector3.up * liftHeight;
            stepArrivalPos = thigh.position + rotOffset * (stepArrivalPos - thigh.position);
            Vector3 deltaOffset = (stepArrivalPos - effector.bone.position) * pushWeight;
            effector.positionOffset += deltaOffset;
        }

        private void SolveWindmillArms(float fdt, float angle)
        {
            try
            {
                var lUpperArm = _fbbik.references.leftUpperArm;
                var rUpperArm = _fbbik.references.rightUpperArm;
                var lHand = _fbbik.references.leftHand;
                var rHand = _fbbik.references.rightHand;

                if (lUpperArm == null || rUpperArm == null || lHand == null || rHand == null)
                    return;

                Vector3 lpPos = lUpperArm.position;
                Vector3 rpPos = rUpperArm.position;
                Vector3 shoulderDir = (lpPos - rpPos).normalized;
                Vector3 armForward = Vector3.Cross(Vector3.up, shoulderDir);
                if (armForward.sqrMagnitude < 0.001f)
                {
                    armForward = _targetRoot.forward;
                }
                armForward.Normalize();

                // Advances the arm circle by 11 rad/s expressed in degrees, about 630° per second,
                // wrapped at 360.
                _windmillAngle += fdt * 11f * Mathf.Rad2Deg;
                if (_windmillAngle > 360f) _windmillAngle -= 360f;

                // Arms start moving at a 12° lean and reach their full 0.75 weight at 50°, fading
                // out as balance is regained.
                float armWeight = Mathf.Clamp01((angle - 12f) / 38f) * 0.75f * (1f - _regainBalanceWeight);
                if (armWeight <= 0.01f) return;

                // Each hand aims at a circle of radius 0.2688 m, centred 0.42 m outward from its
                // shoulder along the shoulder line. The right arm turns the opposite way with a
                // 92° phase offset.
                Vector3 targetPosL = lpPos + shoulderDir * 0.42f + Quaternion.AngleAxis(_windmillAngle, shoulderDir) * armForward * 0.2688f;
                Vector3 targetPosR = rpPos - shoulderDir * 0.42f + Quaternion.AngleAxis(-_windmillAngle + 92f, -shoulderDir) * armForward * 0.2688f;

                Quaternion rotArmL = Quaternion.FromToRotation(lHand.position - lUpperArm.position, targetPosL - lUpperArm.position);
                Quaternion rotArmR = Quaternion.FromToRotation(rHand.position - rUpperArm.position, targetPosR - rUpperArm.position);

                // Rotates each upper arm part of the way toward the rotation that points
                // shoulder-to-hand at its circle target. Any exception in this block is swallowed.
                lUpperArm.rotation = Quaternion.Lerp(Quaternion.identity, rotArmL, armWeight) * lUpperArm.rotation;
                rUpperArm.rotation = Quaternion.Lerp(Quaternion.identity, rotArmR, armWeight) * rUpperArm.rotation;
            }
            catch { }
        }

        public void OnMuscleCollision(int muscleIndex, Collision collision, bool isStay)
        {
            if (muscleIndex < 0 || muscleIndex >= Muscles.Length || collision == null) return;

            var muscle = Muscles[muscleIndex];
            int numContacts = collision.contactCount;

            // Any contact with a normal whose upward component is at least 0.55 marks the muscle
            // as touching ground. Stay events update this too.
            for (int i = 0; i < numContacts; i++)
            {
                var contact = collision.GetContact(i);
                if (contact.normal.y >= 0.55f)
                {
                    muscle.LastGroundTouchTime = Time.time;
                    break;
                }
            }

            // Only enter events on a live, pinned body can unpin it. Once the per-step counter
            // exceeds 6, further hits are ignored.
            if (isStay || !IsAlive || SubState == KinetosSubState.Unpinned || _collisionsThisStep > 6)
                return;

            var other = collision.collider;
            if (other == null || other.isTrigger) return;

            // Landing on static, fairly flat ground (normal y ≥ 0.65) is ignored for feet, and for
            // every muscle during a get-up.
            if (other.attachedRigidbody == null && numContacts > 0 && collision.GetContact(0).normal.y >= 0.65f)
            {
                if (muscle.Spec.Group == KinetosMuscleGroup.Foot || SubState == KinetosSubState.GetUp)
                {
                    return;
                }
            }

            // Unpin strength is the squared impulse divided by mass (at least 1), times 0.3. An
            // impulse of 5 on a 2 kg body gives 25 / 2 × 0.3 = 3.75, well above the 0.25 cutoff.
            float mag = collision.impulse.sqrMagnitude / Mathf.Max(1f, muscle.Rigidbody.mass) * 0.3f;
            if (mag <= 0.25f) return;

            _collisionsThisStep++;
            UnPin(muscleIndex, mag);
        }

        public void UnPin(int muscleIndex, float unpinAmount)
        {
            // Spreads the hit across every muscle using the struck muscle's group falloffs, and
            // records the time for the 3 s knock-out window.
            if (muscleIndex < 0 || muscleIndex >= Muscles.Length || unpinAmount <= 0f) return;

            GetGroupProps(Muscles[muscleIndex].Spec.Group, out float up, out float uc, out float ug, out _, out _, out _);

            for (int i = 0; i < Muscles.Length; i++)
            {
                float falloff = GetUnpinFalloff(i, muscleIndex, up, uc, ug);
                UnPinSingleMuscle(i, unpinAmount * falloff);
            }

            _hasCollidedSinceGetUp = true;
            _lastCollisionTime = Time.time;
        }

        /// <summary>
        /// Checks in this order: same group, then descendant, then ancestor, then unrelated at
        /// parents × 0.65. The base is raised to the tree distance, floored at 1. Example: an arm
        /// hit reaching a torso muscle two joints up gives 0.3² = 0.09.
        /// </summary>
        private float GetUnpinFalloff(int i, int hitIdx, float uParents, float uChildren, float uGroup)
        {
            if (i == hitIdx) return 1f;
            int deg = Mathf.Max(1, Muscles[hitIdx].KinshipDegrees[i]);

            if (Muscles[i].Spec.Group == Muscles[hitIdx].Spec.Group && uGroup > 0f)
            {
                return Mathf.Pow(uGroup, deg);
            }
            if (Array.IndexOf(Muscles[hitIdx].ChildIndexes, i) >= 0)
            {
                return Mathf.Pow(uChildren, deg);
            }
            if (Array.IndexOf(Muscles[hitIdx].ParentIndexes, i) >= 0)
            {
                return Mathf.Pow(uParents, deg);
            }
            return Mathf.Pow(uParents * 0.65f, deg);
        }

        private void UnPinSingleMuscle(int idx, float unpin)
        {
            if (unpin <= 0f || Muscles[idx].IsBroken) return;

            GetGroupProps(Muscles[idx].Spec.Group, out _, out _, out _, out _, out float colRes, out _);
            var m = Muscles[idx];
            float colLerp = SubState == KinetosSubState.GetUp ? Mathf.Lerp(GetUpCollisionResistanceMlp, 1f, m.PinWeightMlp) : 1f;
            // The reduction is the amount divided by group resistance × CollisionResistance × the
            // get-up factor, floored at 0.2. A Spine muscle with defaults divides by 3.45, so 3.75
            // removes ≈1.09 and empties the pin.
            float reduction = unpin / Mathf.Max(0.2f, colRes * CollisionResistance * colLerp);
            m.PinWeightMlp = Mathf.Max(0f, m.PinWeightMlp - reduction);
        }

        /// <summary>
        /// Breaking Bone joints on high impact forces.
        /// </summary>
        private void CheckBoneFractures()
        {
            // Sensitivity divides the thresholds. Joint readings are scaled by the fixed step
            // relative to 1/90 s, clamped to 0.5..2, so a 0.02 s step counts forces 1.8 times.
            float mul = Mathf.Clamp(KinetosPreferences.FractureSensitivity.Value, 0.25f, 3f);
            float div = 1f / mul;
            float factor = Mathf.Clamp(Time.fixedDeltaTime / 0.0111111f, 0.5f, 2f);

            // Starts at 1, so the pelvis body is never checked.
            for (int i = 1; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken || m.Joint == null || m.Joint.Pointer == IntPtr.Zero) continue;

                float force = m.Joint.currentForce.magnitude * factor;
                float torque = m.Joint.currentTorque.magnitude * factor;

                float thresholdForce = m.BaseBreakForce * div;
                float thresholdTorque = m.BaseBreakTorque * div;

                bool heldBreak = false;
                // A held neck also breaks when twisted more than 74° from its rest rotation
                // relative to its parent, if grab score is at least 2 or torque exceeds 42% of its
                // threshold.
                if (m.Spec.IsNeckBone && m.ConnectedBodyTransform != null)
                {
                    if (KinetosGrips.IsLimbHeldByPlayer(_owner, m.Rigidbody, out int score) && score >= 1)
                    {
                        var relRot = Quaternion.Inverse(m.ConnectedBodyTransform.rotation) * m.Transform.rotation;
                        if (Quaternion.Angle(m.DefaultLocalRotation, relRot) > 74f)
                        {
                            if (score >= 2 || torque > thresholdTorque * 0.42f)
                            {
                                heldBreak = true;
                            }
                        }
                    }
                }

                if (force > thresholdForce || torque > thresholdTorque || heldBreak)
                {
                    BreakMuscle(i, Mathf.Max(force, torque));
                    continue;
                }
            }
        }

        public bool BreakMuscle(int muscleIdx, float impactMagnitude)
        {
            // Returns false for the pelvis, an out-of-range index or a muscle that is already
            // broken, so the fracture callback fires at most once per break.
            if (muscleIdx <= 0 || muscleIdx >= Muscles.Length) return false; // Do not break Pelvis in integrated rig

            var m = Muscles[muscleIdx];
            if (m.IsBroken) return false;

            m.IsBroken = true;
            m.PropMuscleWeight = 0f;
            m.PropPinWeight = 0f;
            m.PropMuscleDamper = 0f;
            m.PinWeightMlp = 0f;
            m.MuscleWeightMlp = 0f;
            m.MuscleDamperMlp = 0f;
            m.MuscleDamperAdd = 0f;

            // Zeroes every drive so the joint stops holding any pose.
            var baseZeroDrive = new JointDrive
            {
                positionSpring = 0f,
                positionDamper = 0f,
                maximumForce = 0f
            };
            m.Joint.angularXDrive = baseZeroDrive;
            m.Joint.angularYZDrive = baseZeroDrive;
            m.Joint.slerpDrive = baseZeroDrive;

            // Keep joint attached but loose when bone breaks
            m.Joint.lowAngularXLimit = new SoftJointLimit { limit = -177f };
            var highLimit = new SoftJointLimit { limit = 177f };
            m.Joint.highAngularXLimit = highLimit;
            m.Joint.angularYLimit = highLimit;
            m.Joint.angularZLimit = highLimit;

            bool isNeck = m.Spec.IsNeckBone;

            if (m.Spec.IsCriticalLegBone)
            {
                PermanentLegDamage = true;
                if (IsAlive && SubState != KinetosSubState.Unpinned)
                {
                    SetPuppetSubState(KinetosSubState.Unpinned, false);
                }
            }

            if (isNeck)
            {
                // Setting the shared damper to 0 affects every muscle's drive, not only the broken
                // one. HealAndResurrect restores it.
                MuscleDamper = 0f;
                Kill();
            }

            OnBoneFractured?.Invoke(m, impactMagnitude, isNeck);
            return true;
        }

        public void Kill()
        {
            // Repeated calls do nothing while a kill is in progress or the puppet is dead.
            if (State == KinetosPuppetState.Dead || _isKilling) return;

            _isKilling = true;
            _killTimer = 0f;
            ActiveBehaviour = KinetosBehaviourMode.Puppet; // Cut target animations
            SubState = KinetosSubState.Unpinned;
            for (int i = 0; i < Muscles.Length; i++)
            {
                Muscles[i].PinWeightMlp = 0f;
                if (Muscles[i].Spec.Group == KinetosMuscleGroup.Foot)
                {
                    Muscles[i].Joint.targetAngularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Restores every broken joint to its saved limits and full properties, and resets all
        /// multipliers. The puppet is left unpinned and weak, not standing.
        /// </summary>
        public void HealAndResurrect()
        {
            PermanentLegDamage = false;
            _isKilling = false;
            _killTimer = 0f;
            MuscleDamper = 22.63f;
            State = KinetosPuppetState.Alive;
            _simFrames = 0;

            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                if (m.IsBroken)
                {
                    m.IsBroken = false;
                    m.PropMuscleWeight = 1f;
                    m.PropPinWeight = 1f;
                    m.PropMuscleDamper = 1f;

                    m.Joint.lowAngularXLimit = m.OrigLowXLimit;
                    m.Joint.highAngularXLimit = m.OrigHighXLimit;
                    m.Joint.angularYLimit = m.OrigYLimit;
                    m.Joint.angularZLimit = m.OrigZLimit;

                    // Setting these to -1 makes UpdateMusclePhysics see a change and rewrite the
                    // zeroed slerp drive on its next call.
                    m.LastJointDriveWeight = -1f;
                    m.LastRotationDamper = -1f;
                }

                m.PinWeightMlp = 0f;
                m.MuscleWeightMlp = UnpinnedMuscleWeightMlp;
                m.MuscleDamperMlp = 1f;
                m.MuscleDamperAdd = 0f;
                m.MaxForceMlp = 1f;
                m.MappingWeightMlp = 1f;
                // A heal mid-stagger ends the stagger, so its balance drive on the feet stops too.
                if (m.Spec.Group == KinetosMuscleGroup.Foot) m.Joint.targetAngularVelocity = Vector3.zero;
            }

            ActiveBehaviour = KinetosBehaviourMode.Puppet;
            SubState = KinetosSubState.Unpinned;
            // Starting the timer at GetUpDelay lets the get-up begin on the next puppet step, if
            // the other get-up conditions hold.
            _unpinnedTimer = GetUpDelay;
        }

        // ── Private State Synchronization ──

        private static void ReadMuscle(KinetosMuscleRuntime m)
        {
            // Samples the animated target: its centre of mass, position and rotations, plus a
            // finite-difference velocity.
            float time = Time.time;
            float dtime = time - m.LastReadTime;
            m.LastReadTime = time;

            // The body's local centre of mass is carried into the target frame through the default
            // target-to-muscle rotation.
            Vector3 targetAnimatedCOM = TransformPointUnscaled(m.Target, m.DefaultTargetRotRelToMuscleInverse * m.Rigidbody.centerOfMass);
            // A second call within the same Time.time keeps the previous velocity instead of
            // dividing by zero.
            if (dtime > 0.0001f)
            {
                m.TargetVelocity = (targetAnimatedCOM - m.TargetAnimatedCenterOfMass) / dtime;
            }

            m.TargetAnimatedCenterOfMass = targetAnimatedCOM;
            m.TargetAnimatedPosition = m.Target.position;
            m.TargetAnimatedWorldRotation = m.Target.rotation;

            // A root muscle keeps the animated local rotation computed in Initiate.
            if (m.Joint.connectedBody != null)
            {
                m.TargetAnimatedRotation = GetTargetLocalRotation(m) * m.LocalRotationConvert;
            }
        }

        private void UpdateMusclePhysics(KinetosMuscleRuntime m, float pinMaster, float muscleMaster, float spring, float damper, float fdt)
        {
            if (m.IsBroken) return;

            // Offset from the body's centre of mass to the animated one. A NaN here is replaced by
            // zero so it cannot reach the forces.
            m.PositionOffset = m.TargetAnimatedCenterOfMass - m.Rigidbody.worldCenterOfMass;
            if (float.IsNaN(m.PositionOffset.x))
            {
                m.PositionOffset = Vector3.zero;
            }

            float pin = Mathf.Clamp01(pinMaster * m.PropPinWeight * m.PinWeightMlp);
            if (pin > 0f)
            {
                pin = Mathf.Pow(pin, PinPow);
                // The velocity change is sized to close the offset in one step, to match target
                // velocity and to cancel a step of gravity. With a 0.1 m offset at fdt 0.02, the
                // offset term alone is 5 m/s before pin scaling.
                Vector3 linAccel = m.PositionOffset / fdt;
                Vector3 counter = -m.Rigidbody.velocity + m.TargetVelocity + linAccel;
                if (m.Rigidbody.useGravity)
                {
                    counter -= Physics.gravity * fdt;
                }
                counter *= pin;

                if (PinDistanceFalloff > 0f)
                {
                    counter /= (1 + m.PositionOffset.sqrMagnitude * PinDistanceFalloff);
                }

                m.Rigidbody.AddForce(counter, ForceMode.VelocityChange);

                if (AngularPinning)
                {
                    // The angular pin similarly asks for the spin that reaches the pinned rotation
                    // in one step, minus current spin, scaled by the same pin.
                    Vector3 angAccel = GetAngularAcceleration(m.Rigidbody.rotation, m.DefaultMuscleRotRelToTarget * m.TargetAnimatedWorldRotation, fdt);
                    angAccel = (angAccel - m.Rigidbody.angularVelocity) * pin;
                    m.Rigidbody.AddTorque(angAccel, ForceMode.VelocityChange);
                }
            }

            // The spring is scaled by 10, so the default 70 becomes 700 at full weight. A body
            // with no connected body gets no drive.
            float driveWeight = muscleMaster * m.PropMuscleWeight * spring * m.MuscleWeightMlp * 10f;
            if (m.Joint.connectedBody == null)
            {
                driveWeight = 0f;
            }
            else if (driveWeight > 0f)
            {
                m.Joint.targetRotation = m.ToJointSpaceInverse * Quaternion.Inverse(m.TargetAnimatedRotation) * m.ToJointSpaceDefault;
            }

            float dm = (m.PropMuscleDamper * damper * m.MuscleDamperMlp) + m.MuscleDamperAdd;
            // The JointDrive is rebuilt only when spring or damper moves by more than 0.01.
            if (Mathf.Abs(driveWeight - m.LastJointDriveWeight) > 0.01f || Mathf.Abs(dm - m.LastRotationDamper) > 0.01f)
            {
                m.LastJointDriveWeight = driveWeight;
                m.LastRotationDamper = dm;
                var drive = new JointDrive
                {
                    positionSpring = driveWeight,
                    positionDamper = dm,
                    maximumForce = Mathf.Max(driveWeight, dm) * m.MaxForceMlp
                };
                m.Joint.slerpDrive = drive;
            }
        }

        private static void MapMuscle(KinetosMuscleRuntime m, float mappingMaster)
        {
            // Mapping blends the target toward the physical body by the combined weight. Zero
            // leaves the target untouched.
            float weight = Mathf.Clamp01(m.PropMappingWeight * mappingMaster * m.MappingWeightMlp);
            if (weight <= 0f) return;

            Vector3 muscPos = m.Transform.position;
            Quaternion muscRot = m.Transform.rotation;

            if (weight >= 0.999f)
            {
                Quaternion tgtRot = muscRot * m.TargetRotationRelative;
                Vector3 tgtPos = muscPos;

                if (m.ConnectedBodyTransform != null && m.ConnectedBodyTarget != null)
                {
                    // The muscle position is taken in the frame of its parent body and re-applied
                    // to the parent target, so the target keeps its offset from the parent target.
                    Vector3 localMusc = InverseTransformPointUnscaled(m.ConnectedBodyTransform.position, m.ConnectedBodyTransform.rotation, muscPos);
                    tgtPos = m.ConnectedBodyTarget.position + m.ConnectedBodyTarget.rotation * localMusc;
                }

                m.Target.SetPositionAndRotation(tgtPos, tgtRot);
            }
            else
            {
                Quaternion tgtRot = Quaternion.Lerp(m.Target.rotation, muscRot * m.TargetRotationRelative, weight);
                Vector3 tgtPos;

                if (m.ConnectedBodyTransform != null && m.ConnectedBodyTarget != null)
                {
                    Vector3 localMusc = InverseTransformPointUnscaled(m.ConnectedBodyTransform.position, m.ConnectedBodyTransform.rotation, muscPos);
                    tgtPos = Vector3.Lerp(m.Target.position, m.ConnectedBodyTarget.position + m.ConnectedBodyTarget.rotation * localMusc, weight);
                }
                else
                {
                    tgtPos = Vector3.Lerp(m.Target.position, muscPos, weight);
                }

                m.Target.SetPositionAndRotation(tgtPos, tgtRot);
            }
        }

        private static void CalculateMappedVelocity(KinetosMuscleRuntime m)
        {
            float tm = Time.time;
            // Velocities are only refreshed once Time.time has advanced. The last pose is still
            // recorded on every call.
            float dtm = tm - m.LastWriteTime;

            if (dtm > 0.0001f)
            {
                m.MappedVelocity = (m.Target.position - m.LastMappedPosition) / dtm;
                m.MappedAngularVelocity = GetAngularVelocity(m.LastMappedRotation, m.Target.rotation, dtm);
                m.LastWriteTime = tm;
            }

            m.LastMappedPosition = m.Target.position;
            m.LastMappedRotation = m.Target.rotation;
        }

        private void SampleTargetMappedState()
        {
            for (int i = 0; i < Muscles.Length; i++)
            {
                Muscles[i].TargetSampledPosition = Muscles[i].Target.position;
                Muscles[i].TargetSampledRotation = Muscles[i].Target.rotation;
            }
        }

        private void FixTargetToSampledState(float weight)
        {
            if (weight <= 0f) return;
            for (int i = 0; i < Muscles.Length; i++)
            {
                var m = Muscles[i];
                // Only muscle 0's position is blended. Every target's rotation is blended by the
                // same weight.
                if (i == 0)
                {
                    m.Target.position = Vector3.Lerp(m.Target.position, m.TargetSampledPosition, weight);
                }
                m.Target.rotation = Quaternion.Lerp(m.Target.rotation, m.TargetSampledRotation, weight);
            }
        }

        private void GroundTargetRoot()
        {
            // The ray starts 0.85 m above the root and reaches 3.5 m down, so ground up to 0.85 m
            // above and 2.65 m below is found. With no hit the root stays where it is.
            if (Physics.Raycast(_targetRoot.position + Vector3.up * 0.85f, Vector3.down, out RaycastHit hit, 3.5f, KinetosGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
            {
                _targetRoot.position = new Vector3(_targetRoot.position.x, hit.point.y, _targetRoot.position.z);
            }
        }

        private void ComputeComAndCop(out Vector3 com, out Vector3 comVel, out Vector3 cop)
        {
            com = Vector3.zero;
            comVel = Vector3.zero;
            float totalMass = 0f;

            for (int i = 0; i < Muscles.Length; i++)
            {
                var rb = Muscles[i].Rigidbody;
                float mass = rb.mass;
                com += rb.worldCenterOfMass * mass;
                comVel += rb.velocity * mass;
                totalMass += mass;
            }

            // With near-zero total mass the sums are left unnormalised.
            if (totalMass > 0.001f)
            {
                com /= totalMass;
                comVel /= totalMass;
            }

            cop = (Muscles[3].Transform.position + Muscles[6].Transform.position) * 0.5f;
        }

        private static void UpdateAnchor(KinetosMuscleRuntime m, bool supportTrans)
        {
            // Places connectedAnchor at the target's position in the parent target frame,
            // corrected by ToParentSpace and divided by the parent's x scale. With supportTrans
            // false, muscles whose target sits directly under the parent target are skipped.
            if (m.Joint.connectedBody == null || m.ConnectedBodyTarget == null) return;

            if (m.DirectTargetParent && !supportTrans)
            {
                return;
            }

            Vector3 anchor = InverseTransformPointUnscaled(m.ConnectedBodyTarget.position, m.ConnectedBodyTarget.rotation * m.ToParentSpace, m.Target.position);
            float sizeFactor = 1f / Mathf.Max(0.01f, m.ConnectedBodyTransform.lossyScale.x);
            m.Joint.connectedAnchor = anchor * sizeFactor;
        }

        private static Quaternion GetMuscleParentRotation(KinetosMuscleRuntime m)
        {
            if (m.Joint.connectedBody != null) return m.Joint.connectedBody.rotation;
            if (m.Transform.parent != null) return m.Transform.parent.rotation;
            return Quaternion.identity;
        }

        private static Quaternion GetMuscleLocalRotation(KinetosMuscleRuntime m)
        {
            return Quaternion.Inverse(GetMuscleParentRotation(m)) * m.Transform.rotation;
        }

        private static Quaternion GetTargetParentRotation(KinetosMuscleRuntime m)
        {
            if (m.TargetParent != null) return m.TargetParent.rotation;
            return Quaternion.identity;
        }

        private static Quaternion GetTargetLocalRotation(KinetosMuscleRuntime m)
        {
            return Quaternion.Inverse(GetTargetParentRotation(m) * m.ToParentSpace) * m.Target.rotation;
        }

        private static Vector3 TransformPointUnscaled(Transform t, Vector3 point)
        {
            return t.position + (t.rotation * point);
        }

        private static Vector3 InverseTransformPointUnscaled(Vector3 pos, Quaternion rot, Vector3 point)
        {
            return Quaternion.Inverse(rot) * (point - pos);
        }

        private static Quaternion FromToRotation(Quaternion from, Quaternion to)
        {
            // Returns the rotation that takes from to to, in world order: to × inverse(from).
            if (to == from) return Quaternion.identity;
            return to * Quaternion.Inverse(from);
        }

        private static Vector3 GetAngularAcceleration(Quaternion fromR, Quaternion toR, float fdt)
        {
            // Approximates the rotation axis from the crossings of the forward and up vectors. The
            // angle divided by the step gives the angular velocity that closes the gap in one
            // step.
            Vector3 fCross = Vector3.Cross(fromR * Vector3.forward, toR * Vector3.forward);
            Vector3 uCross = Vector3.Cross(fromR * Vector3.up, toR * Vector3.up);
            Vector3 axis = fCross + uCross;

            if (axis.sqrMagnitude < 0.00000001f) return Vector3.zero;

            float angle = Quaternion.Angle(fromR, toR);
            return axis.normalized * (angle * Mathf.Deg2Rad / Mathf.Max(0.001f, fdt));
        }

        private static Vector3 GetFromToAcceleration(Vector3 fromV, Vector3 toV, float fdt)
        {
            var rot = Quaternion.FromToRotation(fromV, toV);
            rot.ToAngleAxis(out float angle, out var axis);
            if (float.IsNaN(axis.x)) return Vector3.zero;
            // Angles above 180° are wrapped to their negative equivalent, so the shorter way round
            // is used.
            if (angle > 180f) angle -= 360f;
            return axis * (angle * Mathf.Deg2Rad / Mathf.Max(0.001f, fdt));
        }

        private static Vector3 GetAngularVelocity(Quaternion lastRot, Quaternion curRot, float dt)
        {
            var rot = curRot * Quaternion.Inverse(lastRot);
            rot.ToAngleAxis(out float angle, out var axis);
            // A near-identity rotation can yield a NaN or infinite axis, which is reported as zero
            // velocity.
            if (float.IsNaN(axis.x) || float.IsInfinity(axis.x)) return Vector3.zero;
            if (angle > 180f) angle -= 360f;
            return axis * (angle * Mathf.Deg2Rad / dt);
        }

        private static float SmoothInOutCubic(float t)
        {
            // Cubic ease-in-out: 0.25 maps to 0.0625, 0.5 to 0.5 and 0.75 to 0.9375.
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2 * t + 2, 3) * 0.5f;
        }
    }
}
