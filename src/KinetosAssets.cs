/*
 * Loads and serves the NPC assets and builds their surface materials. The asset bundle in _bundle
 * is the single source for typed asset lookups, which fail soft to null. Footstep clips are picked
 * at random, and a colour style maps to a fixed or random colour. Per-NPC materials are cloned,
 * then given colour, smoothness, metallic and emission values in a way that fits more than one
 * shader's property names.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Audio;

namespace KinetosNPC;

public static partial class KinetosAssets
{
    public const string PcBundleResource = "KinetosNPC.Resources.kinetos_npc_pc.bundle";
    public const string QuestBundleResource = "KinetosNPC.Resources.kinetos_npc_quest.bundle";

    private static AssetBundle? _bundle;

    public static GameObject? RigPrefab { get; private set; }
    public static AudioClip? BoneCrackClip { get; private set; }
    public static AudioClip? VitalHitClip { get; private set; }
    public static AudioClip[] FootstepClips { get; private set; } = Array.Empty<AudioClip>();

    private static T? LoadAsset<T>(string name)
        where T : UnityEngine.Object
    {
        // Returns null when no bundle is set or its native object is gone (zero pointer), so
        // callers never need to check whether the bundle loaded.
        if (_bundle == null || _bundle.Pointer == IntPtr.Zero) return null;
        try
        {
            // The lookup uses T's IL2CPP type, and TryCast then wraps the result as T. A missing
            // asset, a failed cast and any exception from the native call all come back as null.
            UnityEngine.Object? loaded = _bundle.LoadAsset(name, Il2CppType.Of<T>());
            return loaded == null ? null : loaded.TryCast<T>();
        }
        catch
        {
            return null;
        }
    }

    public static AudioClip? GetRandomFootstepClip()
    {
        // With no footsteps loaded, the vital hit clip is used instead, and that clip may itself
        // be null.
        if (FootstepClips == null || FootstepClips.Length == 0)
            return VitalHitClip;
        // The int overload of Random.Range excludes its max, so with 4 clips the index is 0 to 3.
        return FootstepClips[UnityEngine.Random.Range(0, FootstepClips.Length)];
    }

    public static Color ResolveStyleColor(KinetosColorStyle style)
    {
        switch (style)
        {
            case KinetosColorStyle.OriginalKinetosGrey:
                return new Color(0.5849f, 0.5849f, 0.5849f, 1f);
            case KinetosColorStyle.CrashTestYellow:
                return new Color(0.95f, 0.76f, 0.14f, 1f);
            case KinetosColorStyle.TacticalRed:
                return new Color(0.84f, 0.16f, 0.16f, 1f);
            case KinetosColorStyle.CyberBlue:
                return new Color(0.14f, 0.56f, 0.92f, 1f);
            case KinetosColorStyle.NeonGreen:
                return new Color(0.20f, 0.85f, 0.36f, 1f);
            case KinetosColorStyle.PureWhite:
                return new Color(0.92f, 0.93f, 0.95f, 1f);
            case KinetosColorStyle.RandomColor:
                // Random hue with fixed saturation 0.72 and value 0.9, so each call gives a new,
                // equally vivid colour.
                return UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, 0.72f, 0.9f);
            default:
                // Unknown enum values fall back to the same grey as OriginalKinetosGrey.
                return new Color(0.5849f, 0.5849f, 0.5849f, 1f);
        }
    }

    private static readonly System.Collections.Generic.Dictionary<uint, Material> _sharedMatCache =
        new();
    private static Material? _templateOpaqueMat;

    public static Material CreateUniqueSurfaceMaterial(Color baseColor, float smoothness = 0.08f, float metallic = 0f)
    {
        // Each NPC gets its own material so tints can change per spawn
        // without bleeding across the whole cast.
        Material instance = CloneBaseURPMaterial();
        instance.name = "Kinetos_NPC_InstanceMat";
        instance.enableInstancing = true;
        // Black emission keeps the _EMISSION keyword off, because ApplySurfaceProps only enables
        // it above 0.01.
        ApplySurfaceProps(instance, baseColor, smoothness, metallic, Color.black);
        return instance;
    }

    public static void ApplySurfaceProps(
        Material mat,
        Color color,
        float smoothness,
        float metallic,
        Color emission)
    {
        // Null or released materials are skipped silently.
        if (mat == null || mat.Pointer == IntPtr.Zero) return;

        mat.color = color;

        // Both the URP names (_BaseColor, _Smoothness) and the built-in names (_Color,
        // _Glossiness) are written when present, so one call works for either shader family.
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", color);

        if (mat.HasProperty("_Smoothness"))
            mat.SetFloat("_Smoothness", smoothness);
        if (mat.HasProperty("_Glossiness"))
            mat.SetFloat("_Glossiness", smoothness);
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", metallic);

        // Normal-map and occlusion strength are zeroed, so only flat colour, smoothness and
        // metallic shape the surface.
        if (mat.HasProperty("_BumpScale"))
            mat.SetFloat("_BumpScale", 0f);
        if (mat.HasProperty("_OcclusionStrength"))
            mat.SetFloat("_OcclusionStrength", 0f);

        if (mat.HasProperty("_EmissionColor"))
        {
            mat.SetColor("_EmissionColor", emission);
            // The keyword is only ever enabled here. A dim or black emission does not disable a
            // keyword set earlier.
            if (emission.maxColorComponent > 0.01f)
                mat.EnableKeyword("_EMISSION");
        }
    }
}
