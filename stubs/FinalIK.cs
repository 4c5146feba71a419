// Stand-in for FinalIK (RootMotion's IK package, as Il2CppInterop exposes it): biped references,
// FullBodyBipedIK and LookAtIK. The solvers are deliberately simple: foot effectors move their bone
// by the offset, and the look-at turns the head toward its target by its weight. The mod builds
// both on each NPC and runs their solvers from its engine step.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppRootMotion
{
    /// <summary>The bones of a humanoid rig, as FullBodyBipedIK takes them.</summary>
    public class BipedReferences
    {
        public Transform root;
        public Transform pelvis;
        public Transform leftThigh, leftCalf, leftFoot;
        public Transform rightThigh, rightCalf, rightFoot;
        public Transform leftUpperArm, leftForearm, leftHand;
        public Transform rightUpperArm, rightForearm, rightHand;
        public Transform head;
        public Il2CppReferenceArray<Transform> spine;
        public Il2CppReferenceArray<Transform> eyes;
    }
}

namespace Il2CppRootMotion.FinalIK
{
    public class IKEffector
    {
        public Transform bone;
        /// <summary>World-space offset added to the bone on the next solve, then cleared.</summary>
        public Vector3 positionOffset;
    }

    public class IKMappingLimb
    {
        public float maintainRotationWeight = 1f;
    }

    public class IKSolverFullBodyBiped
    {
        public int iterations = 4;
        public Transform rootNode;
        public IKMappingLimb leftLegMapping = new();
        public IKMappingLimb rightLegMapping = new();
        public IKEffector leftFootEffector = new();
        public IKEffector rightFootEffector = new();

        public void Update()
        {
            Apply(leftFootEffector);
            Apply(rightFootEffector);
        }

        // The offset is consumed by each solve, as FinalIK expects it to be set again every frame.
        private static void Apply(IKEffector effector)
        {
            if (effector.bone != null) effector.bone.position += effector.positionOffset;
            effector.positionOffset = Vector3.zero;
        }
    }

    public class IKSolverLookAt
    {
        public float bodyWeight;
        public float headWeight = 1f;
        public float clampWeight = 0.5f;
        public float clampWeightHead = 0.5f;
        public float IKPositionWeight;
        public Vector3 IKPosition;
        private Transform _head;

        // Only the head is solved; spine, eyes and root are taken but not used.
        public void SetChain(Il2CppReferenceArray<Transform> spine, Transform head, Il2CppReferenceArray<Transform> eyes, Transform root) => _head = head;

        /// <summary>Turns the head toward IKPosition by its weight, keeping world up.</summary>
        public void Update()
        {
            if (_head == null) return;
            float weight = System.Math.Clamp(IKPositionWeight * headWeight, 0f, 1f);
            Vector3 toTarget = IKPosition - _head.position;
            if (weight <= 0f || toTarget.sqrMagnitude < 1e-8f) return;
            _head.rotation = Quaternion.Slerp(_head.rotation, Quaternion.LookRotation(toTarget, Vector3.up), weight);
        }
    }

    public class FullBodyBipedIK : MonoBehaviour
    {
        public BipedReferences references = new();
        public IKSolverFullBodyBiped solver = new();

        public void SetReferences(BipedReferences references, Transform rootNode)
        {
            this.references = references;
            solver.rootNode = rootNode;
            solver.leftFootEffector.bone = references.leftFoot;
            solver.rightFootEffector.bone = references.rightFoot;
        }
    }

    public class LookAtIK : MonoBehaviour
    {
        public IKSolverLookAt solver = new();
    }
}
