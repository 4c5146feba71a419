namespace KinetosNPC
{
    /// <summary>The AI behaviour a brain runs while its NPC is alive and on its feet.</summary>
    public enum KinetosAiMode
    {
        // The dummy has no case in UpdateAiLocomotion, so it stands where it was spawned.
        OriginalKinetosDummy,
        WanderExplorer,
        FriendlyFollower,
        HostileBrawler,
        PanicFlee,
        Docile
    }

    public enum KinetosColorStyle
    {
        OriginalKinetosGrey,
        CrashTestYellow,
        TacticalRed,
        CyberBlue,
        NeonGreen,
        PureWhite,
        RandomColor
    }

    /// <summary>Body region of a muscle; it picks the unpin, regain and knock-out factors.</summary>
    public enum KinetosMuscleGroup
    {
        Hips,
        Spine,
        Head,
        Arm,
        Hand,
        Leg,
        Foot
    }

    public enum KinetosPuppetState
    {
        Alive,
        Dead
    }

    public enum KinetosBehaviourMode
    {
        Puppet,
        Stagger,
        Fall
    }

    public enum KinetosSubState
    {
        Puppet,
        Unpinned,
        GetUp
    }
}
