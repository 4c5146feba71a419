/*
 * Holds the rig prefab's layout as fixed data. Each of the fifteen ragdoll bodies under "Ragdoll/"
 * is paired with the bone it follows under the Animation Controller's Pelvis, and the file also
 * holds the spine chains for the two IK solvers. SpawnNpc and the engine index everything by
 * position in Muscles, so reordering the array changes which index is a foot, a hand or the head.
 */
namespace KinetosNPC
{
    /// <summary>
    /// One ragdoll body of the rig prefab: where it lies, which target bone drives it and which
    /// rules apply when it is hit.
    /// </summary>
    public sealed class KinetosMuscleSpec
    {
        /// <summary>
        /// Shown in status output and used for the broken-muscle list; BodyPath and TargetPath are
        /// both relative to the prefab root.
        /// </summary>
        public readonly string Name;
        public readonly string BodyPath;
        public readonly string TargetPath;
        public readonly KinetosMuscleGroup Group;
        public readonly bool IsNeckBone;
        public readonly bool IsCriticalLegBone;
        public readonly bool IsVitalKillZone;

        /// <summary>
        /// All three flags default to false. Only the head is a neck bone, only thighs and calves
        /// are critical leg bones, and only the chest and head are vital kill zones.
        /// </summary>
        public KinetosMuscleSpec(string name, string bodyPath, string targetPath, KinetosMuscleGroup group,
                                 bool isNeckBone = false, bool isCriticalLegBone = false, bool isVitalKillZone = false)
        {
            Name = name;
            BodyPath = bodyPath;
            TargetPath = targetPath;
            Group = group;
            IsNeckBone = isNeckBone;
            IsCriticalLegBone = isCriticalLegBone;
            IsVitalKillZone = isVitalKillZone;
        }
    }

    /// <summary>
    /// Paths inside the rig prefab, relative to its root. The muscle order is fixed: 0 is the
    /// pelvis (root), 3 and 6 the left and right feet, 12 the punching (right) hand. Every parent
    /// comes before its children, since MapMuscle and FixTargetToSampledState walk it in order.
    /// </summary>
    public static class KinetosRigData
    {
        public const string RigPrefabName = "KinetosNPC_Rig";
        public const string AnimationControllerPath = "Animation Controller";
        public const string BodyRendererPath = "Body";

        private const string Pelvis = "Animation Controller/Pilot/Pelvis";
        /// <summary>
        /// Expands to "Animation Controller/Pilot/Pelvis/Spine1/Spine2/Spine3"; the arms and head
        /// hang from it.
        /// </summary>
        private const string Spine3 = Pelvis + "/Spine1/Spine2/Spine3";

        /// <summary>
        /// The full-body IK spine is Spine1 to Spine3. The look-at chain below starts one bone
        /// higher and ends at Neck1.
        /// </summary>
        public static readonly string[] FbbSpineRelPaths =
        {
            Pelvis + "/Spine1",
            Pelvis + "/Spine1/Spine2",
            Spine3
        };

        public static readonly string[] LookAtSpineRelPaths =
        {
            Pelvis + "/Spine1/Spine2",
            Spine3,
            Spine3 + "/Neck1"
        };

        /// <summary>
        /// The index order is: 0 Pelvis, 1 to 3 left thigh, calf and foot, 4 to 6 right thigh, calf
        /// and foot, 7 Chest, 8 and 9 left arm, 10 and 11 right arm, 12 RHand, 13 LHand and 14
        /// Head. The chest follows Spine1, and comes before the arms and head that lie below it in
        /// the target tree.
        /// </summary>
        public static readonly KinetosMuscleSpec[] Muscles =
        {
            new KinetosMuscleSpec("Pelvis", "Ragdoll/Pelvis", Pelvis, KinetosMuscleGroup.Hips),
            new KinetosMuscleSpec("LThigh", "Ragdoll/LThigh", Pelvis + "/LLegUpper", KinetosMuscleGroup.Leg, isCriticalLegBone: true),
            new KinetosMuscleSpec("LCalf", "Ragdoll/LCalf", Pelvis + "/LLegUpper/LLegCalf", KinetosMuscleGroup.Leg, isCriticalLegBone: true),
            new KinetosMuscleSpec("LFoot", "Ragdoll/LFoot", Pelvis + "/LLegUpper/LLegCalf/LLegAnkle", KinetosMuscleGroup.Foot),
            new KinetosMuscleSpec("RThigh", "Ragdoll/RThigh", Pelvis + "/RLegUpper", KinetosMuscleGroup.Leg, isCriticalLegBone: true),
            new KinetosMuscleSpec("RCalf", "Ragdoll/RCalf", Pelvis + "/RLegUpper/RLegCalf", KinetosMuscleGroup.Leg, isCriticalLegBone: true),
            new KinetosMuscleSpec("RFoot", "Ragdoll/RFoot", Pelvis + "/RLegUpper/RLegCalf/RLegAnkle", KinetosMuscleGroup.Foot),
            new KinetosMuscleSpec("Chest", "Ragdoll/Chest", Pelvis + "/Spine1", KinetosMuscleGroup.Spine, isVitalKillZone: true),
            new KinetosMuscleSpec("LUpperArm", "Ragdoll/LUpperArm", Spine3 + "/LArmCollarbone/LArmUpper1", KinetosMuscleGroup.Arm),
            new KinetosMuscleSpec("LForearm", "Ragdoll/LForearm", Spine3 + "/LArmCollarbone/LArmUpper1/LArmUpper2/LArmForearm1", KinetosMuscleGroup.Arm),
            new KinetosMuscleSpec("RUpperArm", "Ragdoll/RUpperArm", Spine3 + "/RArmCollarbone/RArmUpper1", KinetosMuscleGroup.Arm),
            new KinetosMuscleSpec("RForearm", "Ragdoll/RForearm", Spine3 + "/RArmCollarbone/RArmUpper1/RArmUpper2/RArmForearm1", KinetosMuscleGroup.Arm),
            new KinetosMuscleSpec("RHand", "Ragdoll/RHand", Spine3 + "/RArmCollarbone/RArmUpper1/RArmUpper2/RArmForearm1/RArmForearm2/RArmHand", KinetosMuscleGroup.Hand),
            new KinetosMuscleSpec("LHand", "Ragdoll/LHand", Spine3 + "/LArmCollarbone/LArmUpper1/LArmUpper2/LArmForearm1/LArmForearm2/LArmHand", KinetosMuscleGroup.Hand),
            new KinetosMuscleSpec("Head", "Ragdoll/Head", Spine3 + "/Neck1/NeckHead", KinetosMuscleGroup.Head, isNeckBone: true, isVitalKillZone: true)
        };
    }
}
