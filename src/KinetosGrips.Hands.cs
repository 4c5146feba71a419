using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace KinetosNPC;

public static partial class KinetosGrips
{
    /// <summary>Called by SpawnNpc for every limb, so a held grip leads back to its NPC.</summary>
    public static void RegisterLimb(Rigidbody limbRb, KinetosNpcBrain brain)
    {
        if (limbRb == null || brain == null) return;
        _limbRbToNpc[limbRb.Pointer] = brain;
    }

    /// <summary>
    /// True when a hand holds this NPC (or this limb of it, when one is given); count is how many
    /// hands do. Hands in their release window no longer count.
    /// </summary>
    public static bool IsLimbHeldByPlayer(KinetosNpcBrain brain, Rigidbody? limbRb, out int count)
    {
        count = 0;
        if (!_anyActiveHold || brain == null) return false;
        for (int i = 0; i < _passes.Length; i++)
        {
            HandCollisionPass pass = _passes[i];
            if (pass.ReleaseEndTime >= 0f || pass.HeldNpc == null || pass.HeldNpc.Pointer != brain.Pointer) continue;
            if (limbRb != null && (pass.HeldLimbBody == null || pass.HeldLimbBody.Pointer != limbRb.Pointer)) continue;
            count++;
        }
        return count > 0;
    }

    private static void TrackHand(Hand? hand, HandCollisionPass pass, HandCollisionPass otherPass)
    {
        GameObject? attached = hand != null ? hand.m_CurrentAttachedGO : null;
        nint gripPtr = attached != null && attached.name == GripObjectName ? attached.Pointer : IntPtr.Zero;

        if (gripPtr != IntPtr.Zero && gripPtr != pass.HeldGripPtr)
        {
            Transform limbTf = attached!.transform.parent;
            Rigidbody? limbRb = limbTf != null ? limbTf.GetComponent<Rigidbody>() : null;
            if (limbRb == null || !_limbRbToNpc.TryGetValue(limbRb.Pointer, out KinetosNpcBrain brain) || brain == null) return;

            // A hand that moves straight from one grip to another gives back the first one.
            if (pass.HeldLimbBody != null) EndPass(pass);

            pass.HeldGripPtr = gripPtr;
            pass.HeldLimbBody = limbRb;
            pass.HeldNpc = brain;
            pass.ReleaseEndTime = -1f;
            foreach (Collider col in hand!.GetComponentsInChildren<Collider>())
            {
                if (!col.isTrigger) pass.HandSolids.Add(col);
            }
            pass.NpcSolids.AddRange(brain.SolidColliders);
            SetCollisionIgnore(pass, true);
            brain.OnGrabbedByPlayerHand(limbRb);
        }
        else if (gripPtr == IntPtr.Zero && pass.HeldGripPtr != IntPtr.Zero)
        {
            pass.HeldGripPtr = IntPtr.Zero;
            // The hand's colliders keep ignoring the body a little longer, so the throw does not
            // knock against the hand that let go.
            pass.ReleaseEndTime = Time.time + ReleasePassLingerSeconds;
            // While the other hand still holds the same NPC, letting go with one is no throw.
            bool otherHolds = otherPass.ReleaseEndTime < 0f && otherPass.HeldNpc != null && otherPass.HeldNpc == pass.HeldNpc;
            if (!otherHolds && pass.HeldNpc != null && pass.HeldLimbBody != null)
            {
                Vector3 releaseVel = hand != null && hand.rb != null ? hand.rb.velocity : Vector3.zero;
                pass.HeldNpc.OnReleasedByPlayerHand(pass.HeldLimbBody, releaseVel);
            }
        }

        if (pass.ReleaseEndTime >= 0f && Time.time >= pass.ReleaseEndTime)
        {
            EndPass(pass);
        }
    }

    private static void SetCollisionIgnore(HandCollisionPass pass, bool ignore)
    {
        foreach (Collider handCol in pass.HandSolids)
        {
            if (handCol == null) continue;
            foreach (Collider npcCol in pass.NpcSolids)
            {
                if (npcCol != null) Physics.IgnoreCollision(handCol, npcCol, ignore);
            }
        }
    }

    /// <summary>Pose assets are looked up by name once; misses are remembered too.</summary>
    private static HandPose? ResolveHandPose(string name)
    {
        if (_poseCache.TryGetValue(name, out HandPose cached) && cached != null) return cached;
        if (_missingPoses.Contains(name)) return null;

        foreach (HandPose pose in Resources.FindObjectsOfTypeAll<HandPose>())
        {
            if (pose != null && string.Equals(pose.name, name, StringComparison.OrdinalIgnoreCase))
            {
                _poseCache[name] = pose;
                return pose;
            }
        }
        _missingPoses.Add(name);
        return null;
    }
}
