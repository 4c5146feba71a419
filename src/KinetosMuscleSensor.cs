/*
 * Sits on an NPC muscle collider and forwards its physics contacts to the brain, tagged with the
 * muscle index. Setup must run first: with no brain, every event is ignored. Enter events go for
 * every muscle. Stay events go only for feet while the brain is alive, and no more than about 22
 * times a second.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace KinetosNPC;

/// <summary>
/// IL2CPP MonoBehaviour that forwards Unity collision events to the NPC brain.
/// </summary>
public class KinetosMuscleSensor : MonoBehaviour
{
    private KinetosNpcBrain? _brain;
    private int _muscleIndex;
    private bool _isFoot;
    private float _lastStayCheckTime;

    /// <summary>
    /// Pointer constructor that Il2CppInterop needs to wrap the native object.
    /// </summary>
    public KinetosMuscleSensor(IntPtr ptr) : base(ptr) {}

    /// <summary>
    /// Hidden from IL2CPP because its parameters include a managed class.
    /// </summary>
    [HideFromIl2Cpp]
    public void Setup(KinetosNpcBrain brain, int muscleIndex, bool isFoot)
    {
        _brain = brain;
        _muscleIndex = muscleIndex;
        _isFoot = isFoot;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_brain == null || collision == null) return;
        // false marks an enter event, not a sustained contact.
        _brain.HandleMuscleCollision(_muscleIndex, collision, false);
    }

    private void OnCollisionStay(Collision collision)
    {
        if (_brain == null || !_isFoot || !_brain.IsAlive || collision == null) return;

        // Throttle checks on OnCollisionStay to sustained surface checks (~22Hz)
        float now = Time.time;
        // A 0.045 s minimum gap, about 22 checks per second, shared across all contacts on this
        // foot.
        if (now - _lastStayCheckTime < 0.045f) return;
        _lastStayCheckTime = now;

        _brain.HandleMuscleCollision(_muscleIndex, collision, true);
    }
}
