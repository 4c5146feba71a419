// Stand-in for the Marrow SDK (SLZ's game framework, as Il2CppInterop exposes it): the player rig,
// hands, combat attacks and the hit receiver the mod patches, and the grip / interactable types the
// mod configures on NPC limbs. Only fields the mod touches; of the game's grab logic, only a held body
// following its hand. The mod configures these; the example host builds the rig and hands and
// sends the attacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    /// <summary>Combinable attack kinds, own values (the mod's fracture mask 57 = Piercing | Stabbing | Fire | Explosive).</summary>
    [Flags]
    public enum AttackType
    {
        None = 0,
        Piercing = 1,
        Blunt = 2,
        Slicing = 4,
        Stabbing = 8,
        Fire = 16,
        Explosive = 32,
        Electric = 64,
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    /// <summary>One weapon hit as Marrow hands it to ImpactProperties.</summary>
    public class Attack
    {
        public float damage;
        public Vector3 direction;
        public Vector3 normal;
        public Vector3 origin;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    /// <summary>Only here so the mod's `using Il2CppSLZ.Marrow.SceneStreaming;` compiles.</summary>
    public static class SceneStreamer { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }

    public class MarrowBody : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour { }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
        public PhysTorso torso;
    }

    public class PhysTorso
    {
        public Rigidbody rbPelvis;
    }

    public class Hand : MonoBehaviour
    {
        /// <summary>The grip object this hand holds now; null when empty. The host sets it.</summary>
        public GameObject m_CurrentAttachedGO;
        /// <summary>The hand's own body, whose velocity a release throws with.</summary>
        public Rigidbody rb;

        // The game's grip joint: each step the held body keeps the pose relative to the hand it had at the grab,
        // with the velocity that move implies. Of two hands on one body, the one that moved (or grabbed) last leads.
        private static readonly Dictionary<Rigidbody, Hand> _leaders = new();
        private GameObject _gripped;
        private Vector3 _heldPos, _lastPos, _placedPos;
        private Quaternion _heldRot, _lastRot, _placedRot;

        private void Update()
        {
            Transform hand = transform;
            Rigidbody body = m_CurrentAttachedGO != null ? m_CurrentAttachedGO.transform.parent?.GetComponent<Rigidbody>() : null;
            bool grabbed = m_CurrentAttachedGO != _gripped, moved = !hand.position.Equals(_lastPos) || hand.rotation != _lastRot;
            _gripped = m_CurrentAttachedGO;
            _lastPos = hand.position;
            _lastRot = hand.rotation;
            if (body == null) return;
            if (grabbed)
            {
                _heldPos = Quaternion.Inverse(hand.rotation) * (body.position - hand.position);
                _heldRot = Quaternion.Inverse(hand.rotation) * body.rotation;
            }
            if (grabbed || moved)
            {
                // A hand that takes the lead moves the body on from where it is now.
                if (grabbed || _leaders.GetValueOrDefault(body) != this) (_placedPos, _placedRot) = (body.position, body.rotation);
                _leaders[body] = this;
            }
            if (_leaders[body] != this) return;

            // The velocity is the hand's move since it last placed the body, not the sag physics gave it since.
            Vector3 pos = hand.position + hand.rotation * _heldPos;
            Quaternion rot = hand.rotation * _heldRot;
            (rot * Quaternion.Inverse(_placedRot)).ToAngleAxis(out float angle, out Vector3 axis);
            body.velocity = (pos - _placedPos) / Time.deltaTime;
            body.angularVelocity = axis * ((angle > 180f ? angle - 360f : angle) * Mathf.Deg2Rad / Time.deltaTime);
            body.transform.SetPositionAndRotation(pos, rot);
            (_placedPos, _placedRot) = (pos, rot);
        }
    }

    /// <summary>Marrow's hit receiver on a collider's object.</summary>
    public class ImpactProperties : MonoBehaviour
    {
        // Never inlined, so the mod's Harmony postfix on it always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { }
    }

    /// <summary>A hand pose asset; the stand-in carries no pose data.</summary>
    public class HandPose : ScriptableObject { }

    [Flags]
    public enum InteractionOptions
    {
        Grippable = 1,
        Hoverable = 2,
    }

    public class Grip : MonoBehaviour
    {
        public MarrowEntity _marrowEntity;
        public Transform targetTransform;
        public bool isThrowable;
        public bool ignoreGripTargetOnAttach;
        public InteractionOptions gripOptions;
        public float priority = 1f;
        public float minBreakForce;
        public float maxBreakForce;
        public float defaultGripDistance;
        public HandPose handPose;
        public Il2CppReferenceArray<Collider> gripColliders;
        public Il2CppReferenceArray<Collider> additionalGripColliders;
        public AnimationCurve handleAmplifyCurve;
    }

    public class BoxGrip : Grip
    {
        [Flags]
        public enum Faces { Forward = 1, Up = 4, All = 63 }

        [Flags]
        public enum Edges { All = 15 }

        [Flags]
        public enum Corners { All = 15 }

        public Vector3 primaryMovementAxis;
        public Vector3 secondaryMovementAxis;
        public float rotationLimit;
        public float rotationPriorityBuffer;
        public bool targetFlipOnPrimaryAxis;
        public bool targetFlipOnTertiaryAxis;
        public float sandwichSize;
        public float edgePadding;

        public HandPose sandwichHandPose;
        public bool canBeSandwichedGrabbed;
        public HandPose edgeHandPose;
        public float edgeHandPoseRadius;
        public bool canBeEdgeGrabbed;
        public HandPose cornerHandPose;
        public float cornerHandPoseRadius;
        public bool canBeCornerGrabbed;
        public HandPose faceHandPose;
        public float faceHandPoseRadius;
        public bool canBeFaceGrabbed;

        public Faces enabledFaces;
        public Edges enabledEdges;
        public Corners enabledCorners;
        public Faces forceGrabFace;
        public Faces forceGrabTop;

        // Cached copies of the BoxCollider's shape.
        public BoxCollider _boxCollider;
        public Vector3 _boxCenter;
        public Vector3 _boxSize;
        public Vector3 _boxExtents;
        public Bounds _bounds;
    }

    /// <summary>Lets a grip be pulled to the hand from a distance.</summary>
    public class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip;
        public float maxSpeed;
    }

    /// <summary>The interactable a set of grips belongs to.</summary>
    public class InteractableHost : MonoBehaviour
    {
        public MarrowEntity marrowEntity;
        public MarrowBody _marrowBody;
        public bool ignoreBodyOnGrab;
        public List<Grip> _grips = new();

        /// <summary>Collects the Grip components under parent (itself included) into _grips.</summary>
        public void DecorateHostOnChildGrips(Transform parent)
        {
            if (parent == null) return;
            foreach (Grip grip in parent.GetComponentsInChildren<Grip>())
                if (!_grips.Contains(grip)) _grips.Add(grip);
        }
    }
}
