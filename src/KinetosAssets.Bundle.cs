/*
 * Loads the NPC's assets from an asset bundle embedded in the mod's own assembly. It picks the
 * Quest or PC resource, reads it into memory, and then pulls the rig prefab, the hit sounds, the
 * template material and the footstep clips by name into static fields that spawning and sound
 * playback read. EnsureLoaded has to run before any spawn. A repeat call does nothing while the
 * loaded bundle still exists.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace KinetosNPC;

public static partial class KinetosAssets
{
    private const string BoneCrackClipName = "kinetos_bone_crack";
    private const string VitalHitClipName = "kinetos_vital_hit";
    private const string TemplateMaterialName = "KinetosNPC_BaseMat";
    private static readonly string[] FootstepClipNames = { "kinetos_footstep_1", "kinetos_footstep_2", "kinetos_footstep_3" };

    /// <summary>
    /// Loads the platform's embedded bundle once; a later level load reuses it. Missing pieces are
    /// logged and leave their field null, so spawning can refuse instead of throwing.
    /// </summary>
    public static void EnsureLoaded()
    {
        // A zero pointer means the bundle object was destroyed, so the whole load runs again.
        if (_bundle != null && _bundle.Pointer != IntPtr.Zero) return;

        string resource = KinetosPreferences.IsQuestDevice ? QuestBundleResource : PcBundleResource;
        using (Stream? stream = typeof(KinetosAssets).Assembly.GetManifestResourceStream(resource))
        {
            if (stream == null)
            {
                MelonLogger.Error($"[KinetosNPC] Embedded asset bundle '{resource}' is missing.");
                return;
            }
            // The resource is copied into memory because LoadFromMemory takes the whole bundle as
            // one byte array.
            var data = new MemoryStream();
            stream.CopyTo(data);
            _bundle = AssetBundle.LoadFromMemory(data.ToArray());
        }
        if (_bundle == null)
        {
            MelonLogger.Error($"[KinetosNPC] Asset bundle '{resource}' could not be read.");
            return;
        }

        RigPrefab = LoadLogged<GameObject>(KinetosRigData.RigPrefabName);
        BoneCrackClip = LoadLogged<AudioClip>(BoneCrackClipName);
        VitalHitClip = LoadLogged<AudioClip>(VitalHitClipName);
        _templateOpaqueMat = LoadLogged<Material>(TemplateMaterialName);

        // Only clips that were found are kept, so FootstepClips may hold fewer than three clips or
        // none.
        var footsteps = new System.Collections.Generic.List<AudioClip>(FootstepClipNames.Length);
        foreach (string name in FootstepClipNames)
        {
            AudioClip? clip = LoadLogged<AudioClip>(name);
            if (clip != null) footsteps.Add(clip);
        }
        FootstepClips = footsteps.ToArray();
        MelonLogger.Msg($"[KinetosNPC] Loaded assets from {resource}.");
    }

    /// <summary>
    /// Like LoadAsset, but a miss is also logged with the asset's name and type, and null is still
    /// returned.
    /// </summary>
    private static T? LoadLogged<T>(string name)
        where T : UnityEngine.Object
    {
        T? asset = LoadAsset<T>(name);
        if (asset == null) MelonLogger.Warning($"[KinetosNPC] Asset '{name}' ({typeof(T).Name}) is missing from the bundle.");
        return asset;
    }

    /// <summary>Every NPC material starts as a copy of the bundle's one opaque template.</summary>
    private static Material CloneBaseURPMaterial()
    {
        return new Material(_templateOpaqueMat);
    }
}
