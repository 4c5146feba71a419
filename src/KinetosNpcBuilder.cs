/*
 * Spawns NPCs near the player. SpawnInFrontOfPlayer finds the head, flattens its forward and picks
 * a feet-level origin. ResolveSafeSpawnPosition then turns these into a grounded point, and the
 * position and rotation go to SpawnNpc. The IK helpers add FinalIK components to the animation
 * controller, wire them to bones found by fixed hierarchy paths, and leave them disabled; any
 * exception is logged and yields null.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppRootMotion;
using Il2CppRootMotion.FinalIK;
using UnityEngine;
using MelonLoader;

namespace KinetosNPC
{
    public static partial class KinetosNpcBuilder
    {
        /// <summary>
        /// The same layer mask as the brain's, so spawn probes see the same surfaces as locomotion.
        /// </summary>
        private const int WorldHitMask = -2081194553;

        private static int _spawnCounter = 0;
        private static PhysicMaterial _ragdollPhysMat;

        public static KinetosNpcBrain SpawnInFrontOfPlayer(KinetosAiMode? aiOverride = null, KinetosColorStyle? colorOverride = null,
                                                           float distanceAhead = 2.2f, float angleOffsetDeg = 0f)
        {
            PhysicsRig rig = BoneLib.Player.PhysicsRig;
            // BoneLib's head is preferred; the rig's own head is the fallback.
            Transform head = BoneLib.Player.Head != null ? BoneLib.Player.Head : (rig != null ? rig.m_head : null);
            if (head == null || head.Pointer == IntPtr.Zero)
            {
                MelonLogger.Warning("[KinetosNPC] Cannot spawn Kinetos NPC: Player Rig not ready yet!");
                return null;
            }

            Vector3 playerForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking straight up or down makes the flattened vector near zero, so world forward
            // is used instead.
            if (playerForward.sqrMagnitude < 0.01f) playerForward = Vector3.forward;
            playerForward.Normalize();

            Vector3 preferredDir = Quaternion.Euler(0f, angleOffsetDeg, 0f) * playerForward;
            // Feet level is 0.45 m below the pelvis, or 1.5 m below the head when the pelvis is
            // unavailable.
            Vector3 floorOriginFallback = rig != null && rig.torso != null && rig.torso.rbPelvis != null
                ? rig.torso.rbPelvis.position - Vector3.up * 0.45f
                : head.position - Vector3.up * 1.5f;

            ResolveSafeSpawnPosition(floorOriginFallback, preferredDir, distanceAhead, out Vector3 spawnPos, out Vector3 spawnDir);

            // Looks back along the spawn direction so the NPC faces the player.
            Quaternion spawnRot = Quaternion.LookRotation(-spawnDir, Vector3.up);

            return SpawnNpc(spawnPos, spawnRot, aiOverride, colorOverride);
        }

        /// <summary>
        /// IL2CPP-safe floor + forward spawn validation. Raycasts to ground, ignoring player colliders.
        /// Tests preferred front, then ±90°, then 180° (behind the player).
        /// </summary>
        private static void ResolveSafeSpawnPosition(Vector3 feetOrigin, Vector3 preferredDir, float distanceAhead, out Vector3 spawnPos, out Vector3 usedDir)
        {
            // The wall probe runs about 1.05 m above the feet, roughly waist height.
            Vector3 wallRayOrigin = feetOrigin + Vector3.up * 1.05f;
            Transform playerRoot = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;

            // Tried in order: front, right, left, then behind.
            float[] yawOffsets = { 0f, 90f, -90f, 180f };
            for (int i = 0; i < yawOffsets.Length; i++)
            {
                Vector3 testDir = i == 0 ? preferredDir : Quaternion.Euler(0f, yawOffsets[i], 0f) * preferredDir;
                float maxDist = distanceAhead;

                // The probe reaches 0.4 m past the spawn distance, so a wall just beyond the spot
                // still counts.
                if (Physics.Raycast(wallRayOrigin, testDir, out RaycastHit wallHit, distanceAhead + 0.4f,
                                    WorldHitMask, QueryTriggerInteraction.Ignore))
                {
                    // Hits on the player's own colliders leave maxDist unchanged.
                    if (playerRoot != null && wallHit.transform != null && wallHit.transform.IsChildOf(playerRoot))
                    {
                        // Hit player's own collider — ignore it
                    }
                    else if (wallHit.normal.y < 0.55f)
                    {
                        // Steep surfaces shorten the distance to 0.55 m short of the wall; a wall
                        // at 2.0 m gives 1.45. Anything under 1.1 m rejects this direction.
                        maxDist = wallHit.distance - 0.55f;
                        if (maxDist < 1.1f) continue;
                    }
                }

                Vector3 candidateXZ = feetOrigin + testDir * maxDist;
                // Dropped from 2.1 m up over 6.5 m, so ground up to 4.4 m below feet level is
                // found. A hit is accepted only if its normal y is at least 0.5, it is not the
                // player, and it lies within 3.6 m of feet height.
                Vector3 groundRayOrigin = candidateXZ + Vector3.up * 2.1f;

                if (Physics.Raycast(groundRayOrigin, Vector3.down, out RaycastHit groundHit, 6.5f,
                                    WorldHitMask, QueryTriggerInteraction.Ignore))
                {
                    if (groundHit.transform != null && groundHit.normal.y >= 0.5f)
                    {
                        if (playerRoot == null || !groundHit.transform.IsChildOf(playerRoot))
                        {
                            float deltaY = Mathf.Abs(groundHit.point.y - feetOrigin.y);
                            if (deltaY <= 3.6f)
                            {
                                // Lifted 0.02 m so the NPC does not start inside the floor.
                                spawnPos = new Vector3(candidateXZ.x, groundHit.point.y + 0.02f, candidateXZ.z);
                                usedDir = testDir;
                                return;
                            }
                        }
                    }
                }
            }

            // Fallback with no ground check: at most 2 m ahead, lifted 0.25 m, facing the
            // preferred direction.
            usedDir = preferredDir;
            spawnPos = feetOrigin + preferredDir * Mathf.Min(distanceAhead, 2.0f) + Vector3.up * 0.25f;
        }

        // ===================================================================
        // RIG CONFIGURATIONS FOR FULL BODY BIPED IK & LOOK AT IK
        // ===================================================================

        private static FullBodyBipedIK SetupFullBodyBipedIK(Transform rootTf, Transform animCtrlTf)
        {
            try
            {
                // Added disabled, so it does nothing until enabled later.
                FullBodyBipedIK fbbik = animCtrlTf.gameObject.AddComponent<FullBodyBipedIK>();
                fbbik.enabled = false;

                // Bones are found by fixed paths under the root; Find returns null for a missing
                // path, and no eye transforms are given.
                var refs = new BipedReferences
                {
                    root = animCtrlTf,
                    pelvis = rootTf.Find("Animation Controller/Pilot/Pelvis"),
                    leftThigh = rootTf.Find("Animation Controller/Pilot/Pelvis/LLegUpper"),
                    leftCalf = rootTf.Find("Animation Controller/Pilot/Pelvis/LLegUpper/LLegCalf"),
                    leftFoot = rootTf.Find("Animation Controller/Pilot/Pelvis/LLegUpper/LLegCalf/LLegAnkle"),
                    rightThigh = rootTf.Find("Animation Controller/Pilot/Pelvis/RLegUpper"),
                    rightCalf = rootTf.Find("Animation Controller/Pilot/Pelvis/RLegUpper/RLegCalf"),
                    rightFoot = rootTf.Find("Animation Controller/Pilot/Pelvis/RLegUpper/RLegCalf/RLegAnkle"),
                    leftUpperArm = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/LArmCollarbone/LArmUpper1"),
                    leftForearm = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/LArmCollarbone/LArmUpper1/LArmUpper2/LArmForearm1"),
                    leftHand = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/LArmCollarbone/LArmUpper1/LArmUpper2/LArmForearm1/LArmForearm2/LArmHand"),
                    rightUpperArm = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/RArmCollarbone/RArmUpper1"),
                    rightForearm = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/RArmCollarbone/RArmUpper1/RArmUpper2/RArmForearm1"),
                    rightHand = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/RArmCollarbone/RArmUpper1/RArmUpper2/RArmForearm1/RArmForearm2/RArmHand"),
                    head = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/Neck1/NeckHead"),
                    eyes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(0)
                };

                var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(KinetosRigData.FbbSpineRelPaths.Length);
                // The spine chain comes from the shared rig path table, in table order.
                for (int i = 0; i < KinetosRigData.FbbSpineRelPaths.Length; i++) arr[i] = rootTf.Find(KinetosRigData.FbbSpineRelPaths[i]);
                refs.spine = arr;

                // The pelvis is passed as the solver's root node.
                fbbik.SetReferences(refs, refs.pelvis);
                return fbbik;
            }
            catch (Exception ex)
            {
                // Any failure during setup is logged as a warning and yields null rather than
                // throwing.
                MelonLogger.Warning("[KinetosNPC] FullBodyBipedIK setup note: " + ex.Message);
                return null;
            }
        }

        private static LookAtIK SetupLookAtIK(Transform rootTf, Transform animCtrlTf)
        {
            try
            {
                LookAtIK lookIk = animCtrlTf.gameObject.AddComponent<LookAtIK>();
                lookIk.enabled = false;

                // The same head path as the full-body setup; the eye chain is empty.
                Transform head = rootTf.Find("Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3/Neck1/NeckHead");
                var spineChain = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(KinetosRigData.LookAtSpineRelPaths.Length);
                for (int i = 0; i < KinetosRigData.LookAtSpineRelPaths.Length; i++) spineChain[i] = rootTf.Find(KinetosRigData.LookAtSpineRelPaths[i]);
                var eyeChain = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(0);

                lookIk.solver.SetChain(spineChain, head, eyeChain, animCtrlTf);
                // The body follows the look target less than the head; the clamps limit how far
                // each can turn.
                lookIk.solver.bodyWeight = 0.25f;
                lookIk.solver.headWeight = 0.85f;
                lookIk.solver.clampWeight = 0.55f;
                lookIk.solver.clampWeightHead = 0.6f;
                // With position weight 0 the solver has no effect until a caller raises it.
                lookIk.solver.IKPositionWeight = 0f; // Disabled

                return lookIk;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[KinetosNPC] LookAtIK setup note: " + ex.Message);
                return null;
            }
        }
    }
}
