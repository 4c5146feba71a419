/*
 * Holds the live state of one simulated muscle of a ragdoll, as a plain mutable record with no
 * behaviour of its own. It groups four kinds of data: references to the physical joint, its body
 * and its animation target; the joint's original break thresholds and limits; cached rest-pose
 * rotations and positions; and per-muscle weights plus the last sampled and mapped transform
 * values. Every field is public, so whatever owns an instance reads and writes it directly.
 */
using System;
using UnityEngine;

namespace KinetosNPC
{
    public sealed class KinetosMuscleRuntime
    {
        public int Index;
        public KinetosMuscleSpec Spec;
        public ConfigurableJoint Joint;
        public Transform Transform;
        public Rigidbody Rigidbody;
        public Transform Target;
        public Transform TargetParent;
        public Transform ConnectedBodyTransform;
        public Transform ConnectedBodyTarget;
        public float MuscleDamperAdd;
        public bool IsBroken;
        public float BaseBreakForce;
        public float BaseBreakTorque;
        /// <summary>
        /// The four original joint limits are kept as copies of the SoftJointLimit structs, so
        /// later edits to the joint's limits do not change these saved values.
        /// </summary>
        public SoftJointLimit OrigLowXLimit;
        public SoftJointLimit OrigHighXLimit;
        public SoftJointLimit OrigYLimit;
        public SoftJointLimit OrigZLimit;
        /// <summary>
        /// The index and collider arrays start as shared empty arrays rather than null, so a loop
        /// over them before setup runs zero times instead of throwing.
        /// </summary>
        public Collider[] Colliders = Array.Empty<Collider>();
        public int[] ParentIndexes = Array.Empty<int>();
        public int[] ChildIndexes = Array.Empty<int>();
        public int[] KinshipDegrees = Array.Empty<int>();
        /// <summary>
        /// Quaternion fields with no initializer hold the default all-zero struct, not identity,
        /// until something assigns them.
        /// </summary>
        public Quaternion DefaultLocalRotation;
        public Quaternion RotationRelativeToTarget;
        public Vector3 DefaultTargetPosRelToMuscle;
        public Quaternion DefaultTargetRotRelToMuscle;
        public Quaternion DefaultTargetRotRelToMuscleInverse;
        public Quaternion DefaultMuscleRotRelToTarget;
        public Quaternion ToJointSpaceInverse;
        public Quaternion ToJointSpaceDefault;
        public Quaternion ToParentSpace;
        public Quaternion LocalRotationConvert;
        public Quaternion TargetRotationRelative;
        public Vector3 DefaultTargetLocalPosition;
        public Quaternion DefaultTargetLocalRotation;
        public bool DirectTargetParent;
        /// <summary>
        /// All weights and multipliers start at 1, so a value multiplied by any of them is
        /// unchanged until it is set otherwise.
        /// </summary>
        public float PropMappingWeight = 1f;
        public float PropPinWeight = 1f;
        public float PropMuscleWeight = 1f;
        public float PropMuscleDamper = 1f;
        public float MappingWeightMlp = 1f;
        public float PinWeightMlp = 1f;
        public float MuscleWeightMlp = 1f;
        public float MuscleDamperMlp = 1f;
        public float MaxForceMlp = 1f;
        public Vector3 PositionOffset;
        public Vector3 TargetAnimatedPosition;
        /// <summary>
        /// These rotations start at Quaternion.identity, so reading them before the first sample
        /// gives a valid rotation rather than a zero quaternion.
        /// </summary>
        public Quaternion TargetAnimatedWorldRotation = Quaternion.identity;
        public Quaternion TargetAnimatedRotation = Quaternion.identity;
        public Vector3 TargetAnimatedCenterOfMass;
        public Vector3 TargetVelocity;
        public Vector3 MappedVelocity;
        public Vector3 MappedAngularVelocity;
        public Vector3 TargetSampledPosition;
        public Quaternion TargetSampledRotation = Quaternion.identity;
        public Vector3 LastMappedPosition;
        public Quaternion LastMappedRotation = Quaternion.identity;
        public float LastReadTime;
        public float LastWriteTime;
        public float LastJointDriveWeight = -1f;
        public float LastRotationDamper = -1f;
        public float LastGroundTouchTime = -10f;
    }
}
