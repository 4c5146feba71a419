/*
 * Makes NPC limbs grabbable and tracks what each hand is holding. AttachLimbGrip builds an
 * inactive child object on a limb rigidbody, with a trigger box sized from the limb's solid
 * collider. It configures a BoxGrip and a ForcePullGrip on it, then activates the object.
 * FinalizeHostGrips has hosts collect their child grips when none are registered yet. OnUpdate
 * runs every frame and tracks both hands through the shared _passes entries. EndPass and
 * OnLevelUnloaded reset that per-hand state, and unloading also clears the limb-to-NPC map.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.SceneStreaming;
using UnityEngine;

namespace KinetosNPC;

/// <summary>
/// Hand-rooted grips on limb ragdoll rigidbodies (authoritative). The <see cref="MarrowEntity"/>
/// must come from the root <see cref="InteractableHost"/> only; never promote child hosts, or
/// SLZ and this mod will each tag a different host (2-body grab bug).
/// </summary>
public static partial class KinetosGrips
{
    public const string GripObjectName = "KinetosBoxGrip";

    /// <summary>
    /// Layer used when the project defines no layer named Interactable.
    /// </summary>
    private const int DefaultInteractableLayer = 15;

    private const float ReleasePassLingerSeconds = 0.25f;

    public const int SolidRayMask = -2081194553;

    /// <summary>
    /// True while either hand holds an NPC and is not in a release window. It is recomputed every
    /// OnUpdate and cleared on level unload.
    /// </summary>
    private static bool _anyActiveHold;

    /// <summary>
    /// Both pose sets compare names case-insensitively, so names that differ only in letter case
    /// share one entry.
    /// </summary>
    private static readonly Dictionary<string, HandPose> _poseCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _missingPoses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by native pointer. Emptied on level unload.
    /// </summary>
    private static readonly Dictionary<nint, KinetosNpcBrain> _limbRbToNpc = new();
    /// <summary>
    /// Entry 0 serves the left hand and entry 1 the right, as OnUpdate passes them.
    /// </summary>
    private static readonly HandCollisionPass[] _passes = { new HandCollisionPass(), new HandCollisionPass() };

    private sealed class HandCollisionPass
    {
        public nint HeldGripPtr;
        public Rigidbody? HeldLimbBody;
        public KinetosNpcBrain? HeldNpc;
        /// <summary>
        /// A value of -1 means no release is under way, and OnUpdate then counts a set HeldNpc as
        /// an active hold.
        /// </summary>
        public float ReleaseEndTime = -1f;
        public readonly List<Collider> HandSolids = new(12);
        public readonly List<Collider> NpcSolids = new(24);
    }

    public static BoxGrip? AttachLimbGrip(
        Rigidbody limbRb,
        MarrowEntity entity,
        MarrowBody marrowBody,
        InteractableHost host,
        Collider solidCollider,
        bool highPriority,
        out Transform? gripTransform)
    {
        // The out value is set first, so every early return leaves it null. A null argument
        // returns before the host is touched.
        gripTransform = null;
        if (limbRb == null || entity == null || marrowBody == null || host == null || solidCollider == null)
            return null;

        // Parent grip targets under the limb so they move with the ragdoll.
        host.marrowEntity = entity;
        host._marrowBody = marrowBody;
        host.ignoreBodyOnGrab = false;

        Transform rbTf = limbRb.transform;
        ComputeColliderRelativeBox(rbTf, solidCollider, out Vector3 localCenter, out Vector3 localSize);
        // The grip box is the collider box enlarged by 28%, with at least 0.13 per axis. For
        // example, (0.08, 0.4, 0.08) becomes (0.13, 0.512, 0.13).
        Vector3 gripSize = Vector3.Max(localSize * 1.28f, new Vector3(0.13f, 0.13f, 0.13f));
        int interactableLayer = LayerMask.NameToLayer("Interactable");
        if (interactableLayer < 0) interactableLayer = DefaultInteractableLayer;

        var gripObj = new GameObject(GripObjectName);
        // Stays inactive while components are added and configured, so enable handlers first run
        // with the full setup in place.
        gripObj.SetActive(false);
        gripObj.layer = interactableLayer;
        // worldPositionStays is false, so the local position set next is in rigidbody space.
        gripObj.transform.SetParent(rbTf, false);
        gripObj.transform.localPosition = localCenter;
        gripObj.transform.localRotation = Quaternion.identity;
        gripObj.transform.localScale = Vector3.one;

        var box = gripObj.AddComponent<BoxCollider>();
        // Trigger only, so the grab volume never pushes against other bodies.
        box.isTrigger = true;
        box.center = Vector3.zero;
        box.size = gripSize;

        var grip = gripObj.AddComponent<BoxGrip>();
        grip._marrowEntity = entity;
        grip.targetTransform = gripObj.transform;
        grip.isThrowable = true;
        // Must be false for SLZ to call Attach() → Attachments.Create → body swap.
        grip.ignoreGripTargetOnAttach = false;
        grip.primaryMovementAxis = Vector3.forward;
        grip.secondaryMovementAxis = Vector3.up;
        // Leave CanGripOnAwake off OnEnable. SLZ Grip.OnEnable() subscribes
        // PhysicsPass() for automatic grabs when that flag is set; OnPhysicsUpdate()
        // then dereferences the Player Transform (can be null on quit) and crashes.
        grip.gripOptions = InteractionOptions.Grippable
                         | InteractionOptions.Hoverable;
        // Higher priority when two limb grips overlap.
        grip.priority = highPriority ? 1.35f : 1f;
        // Break forces and the default grip distance are infinite, so no finite threshold applies
        // to them.
        grip.minBreakForce = float.PositiveInfinity;
        grip.maxBreakForce = float.PositiveInfinity;
        grip.defaultGripDistance = float.PositiveInfinity;
        grip.rotationLimit = 180f;
        grip.rotationPriorityBuffer = 20f;
        grip.targetFlipOnPrimaryAxis = true;
        grip.targetFlipOnTertiaryAxis = false;
        grip.sandwichSize = 0.12f;

        float minDimension = Mathf.Min(gripSize.x, Mathf.Min(gripSize.y, gripSize.z));
        // edgePadding is a quarter of the smallest grip dimension, clamped to 0.01–0.03. A minimum
        // of 0.13 gives 0.0325, clamped to 0.03.
        grip.edgePadding = Mathf.Clamp(minDimension * 0.25f, 0.01f, 0.03f);

        // Prefer the face pose; the other box poses fall back to it.
        HandPose? faceValue = ResolveHandPose("BoxFaceGrip");
        // Missing edge, corner and sandwich poses borrow the face pose. If the face pose is also
        // missing, edge and corner grabs are disabled, face grabs stay enabled, and handPose keeps
        // its prior value.
        HandPose? edgeValue = ResolveHandPose("BoxEdgeGrip") ?? faceValue;
        HandPose? cornerValue = ResolveHandPose("BoxCornerGrip") ?? faceValue;
        HandPose? sandwichValue = ResolveHandPose("BoxSandwichGrip") ?? faceValue;
        grip.sandwichHandPose = sandwichValue;
        // Sandwich grabs are off whether or not a pose resolved.
        grip.canBeSandwichedGrabbed = false;
        grip.edgeHandPose = edgeValue;
        grip.edgeHandPoseRadius = 0.05f;
        grip.canBeEdgeGrabbed = edgeValue != null;
        grip.cornerHandPose = cornerValue;
        grip.cornerHandPoseRadius = 0.05f;
        grip.canBeCornerGrabbed = cornerValue != null;
        grip.faceHandPose = faceValue;
        grip.faceHandPoseRadius = 1f;
        grip.canBeFaceGrabbed = true;
        if (faceValue != null) grip.handPose = faceValue;
        grip.enabledFaces = BoxGrip.Faces.All;
        grip.enabledEdges = BoxGrip.Edges.All;
        grip.enabledCorners = BoxGrip.Corners.All;
        grip.forceGrabFace = BoxGrip.Faces.Forward;
        grip.forceGrabTop = BoxGrip.Faces.Up;

        // The cached box fields are filled by hand to match the trigger, which is centred on the
        // grip object's origin.
        grip._boxCollider = box;
        grip._boxCenter = Vector3.zero;
        grip._boxSize = gripSize;
        grip._boxExtents = gripSize * 0.5f;
        grip._bounds = new Bounds(Vector3.zero, gripSize);

        // The grip gets no colliders of its own, and the limb's solid collider is its single
        // additional collider.
        grip.gripColliders = new Il2CppReferenceArray<Collider>(0L);
        var additional = new Il2CppReferenceArray<Collider>(1L);
        additional[0] = solidCollider;
        grip.additionalGripColliders = additional;

        // A flat curve at zero from -180 to 180 degrees, so handle amplification yields zero at
        // every angle.
        var noTwist = new AnimationCurve();
        noTwist.AddKey(-180f, 0f);
        noTwist.AddKey(0f, 0f);
        noTwist.AddKey(180f, 0f);
        grip.handleAmplifyCurve = noTwist;

        var pull = gripObj.AddComponent<ForcePullGrip>();
        pull._grip = grip;
        pull.maxSpeed = float.PositiveInfinity;

        // Activation comes last, after every field above is set.
        gripObj.SetActive(true);
        gripTransform = gripObj.transform;
        return grip;
    }

    // Fallback when FindObjectsByType/Init never ran (early ragdoll spawn).
    public static void FinalizeHostGrips(List<(InteractableHost, Transform)> hostEntries)
    {
        // A null list does nothing. Entries with a null or released host, or a null parent, are
        // skipped.
        if (hostEntries == null) return;
        for (int i = 0; i < hostEntries.Count; i++)
        {
            (InteractableHost host, Transform gripParent) = hostEntries[i];
            if (host == null || host.Pointer == IntPtr.Zero || gripParent == null) continue;
            try
            {
                // Only hosts with no grips registered are decorated, so repeat calls do not
                // redecorate. Each entry's exceptions are swallowed, so one failure does not stop
                // the rest.
                if (host._grips == null || host._grips.Count == 0)
                    host.DecorateHostOnChildGrips(gripParent);
            }
            catch { }
        }
    }

    /// Box fixed in ragdoll-rigidbody space, matching the capsule/box deform collider.
    private static void ComputeColliderRelativeBox(
        Transform rbTf,
        Collider solidCollider,
        out Vector3 center,
        out Vector3 size)
    {
        Vector3 localCenter = Vector3.zero;
        // A 0.14 cube at the rigidbody origin is used when the collider is neither a capsule nor a
        // box.
        size = new Vector3(0.14f, 0.14f, 0.14f);

        var capsule = solidCollider.TryCast<CapsuleCollider>();
        if (capsule != null)
        {
            localCenter = capsule.center;
            float radius = capsule.radius;
            // The half-length along the axis is at least the radius. Radius 0.05, height 0.3 and
            // direction 1 give size (0.1, 0.3, 0.1).
            float halfLen = Mathf.Max(capsule.height * 0.5f, radius);
            var ext = new Vector3(radius, radius, radius);
            if (capsule.direction == 0) ext.x = halfLen;
            else if (capsule.direction == 1) ext.y = halfLen;
            else ext.z = halfLen;
            size = ext * 2f;
        }
        else
        {
            var box = solidCollider.TryCast<BoxCollider>();
            if (box != null)
            {
                localCenter = box.center;
                size = box.size;
            }
        }

        // A collider on another transform has its centre mapped through world space into rigidbody
        // space. Its size stays in the collider's own local units.
        if (solidCollider.transform != rbTf)
        {
            center = rbTf.InverseTransformPoint(
                solidCollider.transform.TransformPoint(localCenter));
        }
        else
        {
            center = localCenter;
        }
    }

    /// <summary>Call every frame from the mod.</summary>
    public static void OnUpdate()
    {
        try
        {
            // Each hand gets its own pass plus the other hand's pass. Any exception skips the rest
            // of the frame silently.
            TrackHand(Player.LeftHand, _passes[0], _passes[1]);
            TrackHand(Player.RightHand, _passes[1], _passes[0]);
            // Computed only after both hands are tracked, so it reflects this frame's state for
            // both.
            _anyActiveHold =
                (_passes[0].ReleaseEndTime < 0f && _passes[0].HeldNpc != null)
                || (_passes[1].ReleaseEndTime < 0f && _passes[1].HeldNpc != null);
        }
        catch { }
    }

    /// <summary>
    /// End hold state and clear the hand-vs-NPC collider lists for this hand.
    /// </summary>
    private static void EndPass(HandCollisionPass pass)
    {
        // Restore the limb's collisions before letting go of it.
        if (pass.HeldLimbBody != null)
            SetCollisionIgnore(pass, false);

        // HeldGripPtr is left unchanged here.
        pass.HeldLimbBody = null;
        pass.HeldNpc = null;
        pass.ReleaseEndTime = -1f;
        pass.HandSolids.Clear();
        pass.NpcSolids.Clear();
    }

    public static void OnLevelUnloaded()
    {
        _anyActiveHold = false;
        _limbRbToNpc.Clear();
        // Fields are reset directly rather than through EndPass, so SetCollisionIgnore is not
        // called for limbs held at unload. HeldGripPtr is cleared too.
        for (int i = 0; i < _passes.Length; i++)
        {
            HandCollisionPass pass = _passes[i];
            pass.HeldGripPtr = IntPtr.Zero;
            pass.HeldLimbBody = null;
            pass.HeldNpc = null;
            pass.ReleaseEndTime = -1f;
            pass.HandSolids.Clear();
            pass.NpcSolids.Clear();
        }
    }
}
