// Stand-in for the Unity engine (as Il2CppInterop exposes it to a MelonLoader mod): plain C#, only
// the members the mod, the example and tests call. It has real vector/quaternion maths, a
// transform hierarchy, a small rigidbody integrator that lands bodies on static boxes, box
// raycasts, a frame loop that sends Unity's messages, and a reader for the project's plain text
// "asset bundle". Joints only keep their bodies together (a linear limit); their rotation and drives
// are not solved. Nothing is rendered and no sound is played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Audio
{
    // Only here so the mod's `using UnityEngine.Audio;` compiles.
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Playables
{
    // Only here so the mod's `using UnityEngine.Playables;` compiles.
    public enum DirectorUpdateMode { }
}

namespace UnityEngine
{
    // ---- maths ----

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => Normalize(this);
        public void Normalize() => this = Normalize(this);

        public static Vector3 Normalize(Vector3 v)
        {
            float m = v.magnitude;
            return m > 1e-5f ? v / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float denom = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denom < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
            Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));

        public static Vector3 ClampMagnitude(Vector3 v, float maxLength) =>
            v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;

        public static Vector3 Project(Vector3 v, Vector3 onNormal)
        {
            float sqr = onNormal.sqrMagnitude;
            return sqr < Mathf.Epsilon ? zero : onNormal * (Dot(v, onNormal) / sqr);
        }

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            return sqr < Mathf.Epsilon ? v : v - planeNormal * (Dot(v, planeNormal) / sqr);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            if (axis.sqrMagnitude == 0f) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Unity applies Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude == 0f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f); // up parallel to forward
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);
            // Rotation matrix with columns r, u, f turned into a quaternion.
            float tr = r.x + u.y + f.z, s;
            if (tr > 0f) { s = MathF.Sqrt(tr + 1f) * 2f; return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s); }
            if (r.x > u.y && r.x > f.z) { s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f; return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            if (u.y > f.z) { s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f; return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s); }
            s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                // Opposite directions: any axis at right angles does.
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return dot > 1f - 1e-6f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(Dot(q, q));
            return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public Quaternion normalized => Normalize(this);

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            if (Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w); // take the short way
            return Nlerp(a, b, t);
        }

        private static Quaternion Nlerp(Quaternion a, Quaternion b, float t) =>
            Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f) return Nlerp(a, b, t);
            float th = MathF.Acos(d), s = MathF.Sin(th), wa = MathF.Sin((1f - t) * th) / s, wb = MathF.Sin(t * th) / s;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }

        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = Normalize(this);
            float w = Mathf.Clamp(q.w, -1f, 1f);
            angle = 2f * MathF.Acos(w) * Mathf.Rad2Deg; // 0..360, like Unity
            float s = MathF.Sqrt(1f - w * w);
            axis = s < 1e-6f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        // Unity's tolerance: two rotations are equal when their dot product is about 1.
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public override bool Equals(object other) => other is Quaternion o && x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sin(float f) => MathF.Sin(f);
        // Halves go to the even number, as in Unity.
        public static float Round(float f) => MathF.Round(f);
        // Unity gives 1 for zero.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f, 1f);

        public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(V, V, V);
            float h = Mathf.Repeat(H, 1f) * 6f;
            int i = (int)MathF.Floor(h);
            float f = h - i, p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            return i switch
            {
                0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t),
                3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q)
            };
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        internal static Bounds FromMinMax(Vector3 min, Vector3 max) => new((min + max) * 0.5f, max - min);
    }

    // Unity's xorshift128 generator, seeded the same way each run, so runs repeat exactly.
    public static class Random
    {
        internal const int DefaultSeed = 2;
        private static uint _x, _y, _z, _w;

        static Random() => InitState(DefaultSeed);

        public static void InitState(int seed)
        {
            _x = (uint)seed;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        // 0 to 1, both included.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
    }

    public enum Space { World = 0, Self = 1 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum RotationDriveMode { Slerp = 1 }
    public enum JointProjectionMode { None = 0 }
    public enum PhysicMaterialCombine { Average = 0, Minimum = 2 }
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    // ---- time and platform ----

    // Advanced only by HostLoop.Frame: 90 frames a second, one physics step each.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 90f;
        public static float fixedDeltaTime { get; internal set; } = 1f / 90f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        // Settable so the example can play the Quest build.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    }

    public struct LayerMask
    {
        // No layer names exist here, so every lookup misses.
        public static int NameToLayer(string layerName) => -1;
    }

    // ---- object model ----

    public class Object : Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        // Every object ever made, in creation order; destroyed ones are dropped lazily.
        private static readonly List<Object> _live = new();
        private string _name = "";

        public Object() : this(NewPointer()) { }

        public Object(IntPtr pointer) : base(pointer)
        {
            if (pointer != IntPtr.Zero) _live.Add(this);
        }

        // A fresh unique fake native pointer.
        internal static IntPtr NewPointer() => new(Interlocked.Add(ref _nextPointer, 16));

        internal static List<T> LiveOf<T>(List<T> list) where T : Object
        {
            list.RemoveAll(o => o.Pointer == IntPtr.Zero);
            return list;
        }

        internal static List<Object> Live => LiveOf(_live);

        public virtual string name { get => _name; set => _name = value ?? ""; }

        private static bool IsDead(Object o) => o is null || o.Pointer == IntPtr.Zero;

        // Unity semantics: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsDead(a) || IsDead(b) ? IsDead(a) && IsDead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Equals stays reference identity so objects, dead or alive, work as dictionary keys.
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // Destroys at once, not at the end of the frame as Unity does.
        public static void Destroy(Object obj)
        {
            if (IsDead(obj) || obj is Transform) return; // a Transform only goes with its GameObject
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => ClearPointer();

        // GameObjects only: the mod instantiates nothing else.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject
                ?? throw new NotSupportedException($"The stand-in can't instantiate a {original.GetType().Name}.");
            Dictionary<Object, Object> map = Cloner.CloneHierarchy(source);
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            root.transform.SetPositionAndRotation(position, rotation);
            return (T)(Object)root;
        }
    }

    // Deep copy of a hierarchy: fields copied by reflection, inner references remapped, [NonSerialized] left default.
    internal static class Cloner
    {
        public static Dictionary<Object, Object> CloneHierarchy(GameObject source)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            CloneTree(source, null, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            return map;
        }

        private static void CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name) { layer = src.layer };
            dst.SetActive(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            if (parent != null) dst.transform.SetParent(parent, false);
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform) continue;
                Component copy = dst.AddComponentOfType(c.GetType());
                map[c] = copy;
                pairs.Add((c, copy));
            }
            for (int i = 0; i < src.transform.childCount; i++)
                CloneTree(src.transform.GetChild(i).gameObject, dst.transform, map, pairs);
        }

        /// <summary>
        /// Every instance field, private ones included, is copied unless it is marked
        /// NonSerialized. Unity's Instantiate copies only serialized fields (public or marked
        /// SerializeField), so a private field that these clones carry over would start at its
        /// default in Unity.
        /// </summary>
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            // Fields of Component and above are identity (pointer, owner), so the walk stops there.
            for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
            }
            // The animator's parameter tables: each copy gets its own.
            Type type = value.GetType();
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Dictionary<,>)) return value;
            var dict = (IDictionary)Activator.CreateInstance(type)!;
            foreach (DictionaryEntry e in (IDictionary)value) dict[Remap(e.Key, map)!] = Remap(e.Value, map);
            return dict;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;
        // Set on the roots an AssetBundle reads: prefab assets live outside the scene.
        internal bool IsAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        internal IReadOnlyList<Component> Components => _components;

        // Alive, active up to its root, and that root is in the scene (not a prefab asset).
        internal bool IsLiveInScene
        {
            get
            {
                if (Pointer == IntPtr.Zero) return false;
                for (Transform t = transform; ; t = t.parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                    if (t.parent == null) return !t.gameObject.IsAsset;
                }
            }
        }

        private void Attach(Component c)
        {
            c.Owner = this;
            _components.Add(c);
        }

        internal void Detach(Component c) => _components.Remove(c);

        /// <summary>
        /// No Awake, OnEnable or Start is ever sent here, neither on adding nor later. Unity calls
        /// Awake and OnEnable as a script is added and Start before its first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component => (T)AddComponentOfType(typeof(T));

        // Stand-in types via their parameterless constructor; the mod's via (IntPtr), once ClassInjector registered them.
        internal Component AddComponentOfType(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"{type.Name} is not a component type.");
            if (type == typeof(Transform)) return transform;
            var c = (Component)CreateWrapped(type);
            Attach(c);
            return c;
        }

        internal static object CreateWrapped(Type type)
        {
            if (type.Assembly == typeof(Object).Assembly) return Activator.CreateInstance(type, nonPublic: true)!;
            if (!ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in IL2CPP: call ClassInjector.RegisterTypeInIl2Cpp<{type.Name}>() first.");
            return Activator.CreateInstance(type, NewPointer())!;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // Self first, then children depth first; inactive objects are skipped.
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found)
        {
            if (!go._activeSelf) return;
            found.AddRange(go._components.OfType<T>());
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, found);
        }

        internal override void DestroyNow()
        {
            foreach (Component c in _components.ToArray())
                if (c is not Transform) c.DestroyNow();
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            transform.Unlink();
            transform.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner != null ? Owner.name : base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>();

        internal override void DestroyNow()
        {
            // Only OnDestroy is sent here; Unity sends OnDisable first to an enabled behaviour.
            if (this is MonoBehaviour) HostLoop.Send(this, "OnDestroy");
            Owner?.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Setting this only stores the value; Unity also sends OnEnable or OnDisable when it
        /// changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() => HostLoop.Behaviours.Add(this);
        public MonoBehaviour(IntPtr pointer) : base(pointer) => HostLoop.Behaviours.Add(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)GameObject.CreateWrapped(typeof(T));
    }

    public static class Resources
    {
        // Every live object of the type: scene objects, prefab assets and loaded assets alike.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private readonly List<Transform> _children = new();

        internal Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // Per-axis product up the chain; skew from rotated non-uniform parents is ignored.
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        // Every caller keeps the local pose (worldPositionStays false).
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local pose is always kept. When it is true,
            // Unity instead rewrites the local values so the world pose stays the same.
            if (p == null) p = null; // a destroyed parent counts as none
            if (p != null && p.IsChildOf(this)) return; // no cycles
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        internal void Unlink()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        // Finds a descendant by a "a/b/c" path of child names.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_localRotation) * (q - _localPosition), _localScale);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion e = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = _localRotation * e;
            else rotation = e * rotation;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        internal static Vector3 Div(Vector3 a, Vector3 b) =>
            new(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    // ---- animation, rendering, audio ----

    // Keys kept in time order; nothing evaluates the curve here.
    public class AnimationCurve
    {
        private readonly List<(float time, float value)> _keys = new();

        public int AddKey(float time, float value)
        {
            int i = _keys.FindIndex(k => k.time >= time);
            if (i >= 0 && _keys[i].time == time) return -1; // Unity refuses a second key at one time
            if (i < 0) i = _keys.Count;
            _keys.Insert(i, (time, value));
            return i;
        }
    }

    // A parameter store only (bools kept as 0/1): there are no clips, so Update changes nothing.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new();
        private readonly Dictionary<int, int> _ints = new();

        // FNV-1a: stable across runs (unlike string.GetHashCode).
        public static int StringToHash(string name)
        {
            uint h = 2166136261u;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619u;
            return (int)h;
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetBool(int id, bool value) => _ints[id] = value ? 1 : 0;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(int id) => _ints.TryGetValue(id, out int v) ? v : 0;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void Update(float deltaTime) { }
    }

    // Shader properties as a name→value table; HasProperty is true only for those it was made with.
    public class Material : Object
    {
        private readonly HashSet<string> _declared = new();
        private readonly Dictionary<string, object> _values = new();

        internal Material() { }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            enableInstancing = source.enableInstancing;
            _declared.UnionWith(source._declared);
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        public bool enableInstancing { get; set; }

        // The main colour is URP's _BaseColor when the shader has it, else the built-in _Color.
        private string MainColor => _declared.Contains("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        internal void Declare(string property, object value)
        {
            _declared.Add(property);
            _values[property] = value;
        }

        public bool HasProperty(string name) => _declared.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void EnableKeyword(string keyword) { } // nothing is rendered here
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer { }

    // A blank placeholder: a name, no samples.
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;

        // Nothing is heard here: the sound is printed as one line instead.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Console.WriteLine(FormattableString.Invariant($"[sound] {gameObject.name}: {clip.name} volume={volumeScale:0.00} pitch={pitch:0.00}"));
        }
    }

    // ---- physics ----

    public class PhysicMaterial : Object
    {
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        public Rigidbody() => Physics.Bodies.Add(this);

        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        // Local and unscaled; zero unless set (Unity would derive it from the colliders).
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Velocity changes for the next step, and what the last step applied (the joint stand-in reports these).
        [NonSerialized] internal Vector3 PendingDv, PendingDw, TookDv, TookDw;
        [NonSerialized] private float _inertia;

        public void AddForce(Vector3 force, ForceMode mode) => PendingDv += Change(force, mode, mass);

        public void AddTorque(Vector3 torque, ForceMode mode) => PendingDw += Change(torque, mode, Inertia);

        // The linear part plus the turn from the lever arm about the centre of mass.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            Vector3 dv = Change(force, mode, mass);
            PendingDv += dv;
            PendingDw += Vector3.Cross(position - worldCenterOfMass, dv) * (mass / Inertia);
        }

        private static Vector3 Change(Vector3 v, ForceMode mode, float inertia) => mode switch
        {
            ForceMode.Force => v / MathF.Max(inertia, 1e-6f) * Time.fixedDeltaTime,
            ForceMode.Impulse => v / MathF.Max(inertia, 1e-6f),
            ForceMode.Acceleration => v * Time.fixedDeltaTime,
            _ => v
        };

        // One scalar inertia from the attached colliders' world box (a 0.2 m cube without any); recomputed each step.
        internal float Inertia
        {
            get
            {
                if (_inertia > 0f) return _inertia;
                Vector3 size = new(0.2f, 0.2f, 0.2f);
                Collider[] cols = Physics.AttachedColliders(this).ToArray();
                if (cols.Length > 0)
                {
                    Vector3 min = cols[0].bounds.min, max = cols[0].bounds.max;
                    foreach (Collider c in cols) { min = Vector3.Min(min, c.bounds.min); max = Vector3.Max(max, c.bounds.max); }
                    size = max - min;
                }
                return _inertia = MathF.Max(mass * size.sqrMagnitude / 18f, 1e-4f);
            }
        }

        internal void ForgetInertia() => _inertia = 0f;
    }

    public class Collider : Component
    {
        public Collider() => Physics.Colliders.Add(this);

        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        // The Rigidbody on this object or its nearest ancestor that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // World axis-aligned box around the shape.
        public Bounds bounds => WorldBounds();

        /// <summary>
        /// CapsuleCollider does not override this, so a capsule gets a zero-size box at its
        /// transform's position, with center, radius and height unused. A body with only capsules
        /// therefore lands as a point, and its inertia falls to the 1e-4 floor. Unity's bounds
        /// enclose the whole capsule.
        /// </summary>
        internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds()
        {
            Vector3 h = size * 0.5f, min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return Bounds.FromMinMax(min, max);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2 for the X, Y, Z axis.
        public int direction { get; set; } = 1;
    }

    public struct SoftJointLimit { public float limit; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }

    // Joints are a linear limit (Physics.HoldJoint), rotation and drives unsolved; current force and torque report
    // what this Rigidbody took last step (gravity excluded).
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        /// <summary>
        /// Neither break value is ever checked here, so no joint breaks. Unity breaks and removes a
        /// joint once the force or torque on it passes these values.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;

        public Vector3 currentForce { get { Rigidbody rb = GetComponent<Rigidbody>(); return rb == null ? Vector3.zero : rb.TookDv * (rb.mass / Time.fixedDeltaTime); } }
        public Vector3 currentTorque { get { Rigidbody rb = GetComponent<Rigidbody>(); return rb == null ? Vector3.zero : rb.TookDw * (rb.Inertia / Time.fixedDeltaTime); } }
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public RotationDriveMode rotationDriveMode { get; set; }
        public bool configuredInWorldSpace { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = Array.Empty<ContactPoint>();

        // The other collider (the static surface).
        public Collider collider { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    // Plain physics: bodies land on static boxes (world AABBs) but never meet each other; joints hold their bodies
    // together; rays hit box colliders only.
    public static class Physics
    {
        internal static readonly List<Rigidbody> Bodies = new();
        internal static readonly List<Collider> Colliders = new();
        private static readonly HashSet<(Collider, Collider)> _ignored = new();
        private static HashSet<(Collider, Collider)> _touching = new();
        private const float JointSlack = 0.02f;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { _ignored.Add((collider1, collider2)); _ignored.Add((collider2, collider1)); }
            else { _ignored.Remove((collider1, collider2)); _ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => _ignored.Contains((collider1, collider2));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // Nearest BoxCollider of a live scene object on a layer in the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Object.LiveOf(Colliders).ToArray())
            {
                if (c is not BoxCollider box || !box.gameObject.IsLiveInScene) continue;
                if (((layerMask >> box.gameObject.layer) & 1) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (RayBox(box, origin, dir, out float dist, out Vector3 normal) && dist <= best)
                {
                    best = dist;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * dist, normal = normal, distance = dist, collider = box };
                }
            }
            return found;
        }

        // Slab test in the box's local space, so rotation and scale are honoured.
        private static bool RayBox(BoxCollider box, Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            Transform t = box.transform;
            Vector3 lo = t.InverseTransformPoint(origin), ld = t.InverseTransformPoint(origin + dir) - lo;
            Vector3 c = box.center, h = box.size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = Get(lo, i), d = Get(ld, i), min = Get(c, i) - MathF.Abs(Get(h, i)), max = Get(c, i) + MathF.Abs(Get(h, i));
                if (MathF.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; side = d > 0f ? -1f : 1f; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false; // starting inside a box is no hit, as in Unity
            var local = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
            normal = (t.rotation * Transform.Div(local, t.lossyScale)).normalized;
            dist = tmin;
            return true;
        }

        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        internal static IEnumerable<Collider> AttachedColliders(Rigidbody rb) =>
            rb.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && ReferenceEquals(c.attachedRigidbody, rb));

        internal static void Reset()
        {
            _ignored.Clear();
            _touching.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        // One fixed step: integrate, hold the joints, push out of static boxes, then send the collision messages.
        internal static void Simulate(float dt)
        {
            var bodies = new List<Rigidbody>();
            foreach (Rigidbody rb in Object.LiveOf(Bodies).ToArray())
            {
                rb.ForgetInertia();
                if (!rb.isKinematic && rb.gameObject.IsLiveInScene) { bodies.Add(rb); continue; }
                rb.PendingDv = rb.PendingDw = rb.TookDv = rb.TookDw = Vector3.zero;
            }

            // New poses come from pre-step poses and are set parents first, so nested bodies follow their own motion.
            bodies.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            var poses = new (Vector3 pos, Quaternion rot)[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rb = bodies[i];
                rb.TookDv = rb.PendingDv;
                rb.TookDw = rb.PendingDw;
                Vector3 v = rb.velocity + rb.PendingDv, w = rb.angularVelocity + rb.PendingDw;
                rb.PendingDv = rb.PendingDw = Vector3.zero;
                if (rb.useGravity) v += gravity * dt;
                if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
                rb.velocity = v;
                rb.angularVelocity = w;
                Quaternion rot = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.rotation;
                Vector3 com = rb.worldCenterOfMass + v * dt;
                poses[i] = (com - rot * rb.centerOfMass, rot.normalized);
            }
            for (int i = 0; i < bodies.Count; i++) bodies[i].transform.SetPositionAndRotation(poses[i].pos, poses[i].rot);
            for (int pass = 0; pass < 4; pass++)
                foreach (Rigidbody rb in bodies) HoldJoint(rb);

            var statics = Object.LiveOf(Colliders).Where(c => c is BoxCollider && !c.isTrigger
                && c.gameObject.IsLiveInScene && c.attachedRigidbody == null).ToList();
            var touching = new HashSet<(Collider, Collider)>();
            var events = new List<(Rigidbody body, Collision collision, bool enter)>();
            foreach (Rigidbody rb in bodies)
                foreach (Collider c in AttachedColliders(rb).Where(c => c.gameObject.IsLiveInScene).ToList())
                    foreach (Collider s in statics)
                    {
                        if (_ignored.Contains((c, s))) continue;
                        Collision hit = Resolve(rb, c, s);
                        if (hit == null) continue;
                        touching.Add((c, s));
                        events.Add((rb, hit, !_touching.Contains((c, s))));
                    }
            _touching = touching;

            // Only OnCollisionEnter and OnCollisionStay are sent, and only to scripts on the
            // body's own object. Unity also sends OnCollisionExit when a contact ends, and it
            // messages the scripts on the other collider's object too.
            foreach (var (body, collision, enter) in events)
                foreach (Component mb in body.gameObject.Components.ToArray())
                    if (mb is MonoBehaviour b && b.Pointer != IntPtr.Zero && b.enabled)
                        HostLoop.Send(b, enter ? "OnCollisionEnter" : "OnCollisionStay", collision);
        }

        // A joint as a linear limit only: a body past the slack from its connected anchor is moved back with its
        // connected body, each by its inverse mass at that point (a kinematic one takes none), turning about its
        // centre of mass as a push off-centre would, and the velocity that separates the two points is removed.
        private static void HoldJoint(Rigidbody rb)
        {
            Joint j = rb.GetComponent<Joint>();
            Rigidbody other = j?.connectedBody;
            if (other == null) return;
            Vector3 anchor = other.transform.TransformPoint(j.connectedAnchor), d = rb.position - anchor;
            float dist = d.magnitude;
            if (dist <= JointSlack) return;
            Vector3 n = d / dist, ra = rb.position - rb.worldCenterOfMass, rOther = anchor - other.worldCenterOfMass;
            float w = InverseMass(rb, ra, n) + InverseMass(other, rOther, n);
            Shift(rb, ra, n, -(dist - JointSlack) / w, false);
            Shift(other, rOther, n, (dist - JointSlack) / w, false);
            float apart = Vector3.Dot(rb.velocity + Vector3.Cross(rb.angularVelocity, ra) - other.velocity - Vector3.Cross(other.angularVelocity, rOther), n);
            if (apart <= 0f) return;
            Shift(rb, ra, n, -apart / w, true);
            Shift(other, rOther, n, apart / w, true);
        }

        private static float InverseMass(Rigidbody b, Vector3 r, Vector3 n) => b.isKinematic ? 0f : 1f / b.mass + Vector3.Cross(r, n).sqrMagnitude / b.Inertia;

        // Moves (or, for velocities, pushes) a body by amount along n at the point r from its centre of mass.
        private static void Shift(Rigidbody b, Vector3 r, Vector3 n, float amount, bool velocity)
        {
            if (b.isKinematic) return;
            Vector3 move = n * (amount / b.mass), turn = Vector3.Cross(r, n) * (amount / b.Inertia);
            if (velocity) { b.velocity += move; b.angularVelocity += turn; return; }
            Vector3 com = b.worldCenterOfMass + move;
            b.rotation = (Quaternion.AngleAxis(turn.magnitude * Mathf.Rad2Deg, turn) * b.rotation).normalized;
            b.position = com - b.rotation * b.centerOfMass;
        }

        private static int Depth(Transform t) => t.parent == null ? 0 : 1 + Depth(t.parent);

        // Pushes out by the shortest move that separates the boxes, stops velocity into the surface, applies friction, damps spin.
        private static Collision Resolve(Rigidbody rb, Collider c, Collider s)
        {
            Bounds a = c.bounds, b = s.bounds;
            int axis = -1;
            float pen = float.MaxValue, sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                // Out past either face; a box inside the other along an axis must travel to that face.
                float up = Get(b.max, i) - Get(a.min, i), down = Get(a.max, i) - Get(b.min, i);
                if (up <= 0f || down <= 0f) return null;
                if (up < pen) { pen = up; axis = i; sign = 1f; }
                if (down < pen) { pen = down; axis = i; sign = -1f; }
            }
            var n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            rb.transform.position += n * pen;

            Vector3 before = rb.velocity, v = before, removed = Vector3.zero;
            float vn = Vector3.Dot(v, n);
            if (vn < 0f)
            {
                removed = -vn * n;
                v += removed;
                Vector3 vt = v - n * Vector3.Dot(v, n);
                float mu = ((c.sharedMaterial?.dynamicFriction ?? 0.6f) + (s.sharedMaterial?.dynamicFriction ?? 0.6f)) * 0.5f;
                float cut = mu * removed.magnitude, vtm = vt.magnitude;
                v -= vtm > cut ? vt * (cut / vtm) : vt;
            }
            rb.velocity = v;
            rb.angularVelocity *= 0.9f;
            rb.TookDv += v - before;

            return new Collision
            {
                collider = s,
                impulse = removed * rb.mass,
                Contacts = new[] { new ContactPoint { normal = n } }
            };
        }
    }

    // ---- the loop ----

    // The player loop: one Frame is one 90 Hz frame with one physics step; messages found by reflection, errors printed.
    public static class HostLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
        private const float Step = 1f / 90f;

        public static void Frame(Action? onUpdate)
        {
            Time.frameCount++;
            Time.deltaTime = Time.fixedDeltaTime = Step;
            Time.time = (float)(Time.frameCount / 90.0); // no drift from summing floats
            _ = Object.Live; // drops destroyed objects from the registry
            Broadcast("FixedUpdate");
            Physics.Simulate(Step);
            onUpdate?.Invoke();
            Broadcast("Update");
            Broadcast("LateUpdate");
        }

        // Destroys every scene object and starts time, physics and Random afresh.
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.IsAsset).ToList())
                Object.Destroy(go);
            Physics.Reset();
            Time.frameCount = 0;
            Time.time = 0f;
            Random.InitState(Random.DefaultSeed);
        }

        private static void Broadcast(string message)
        {
            // A snapshot, each behaviour checked again right before its call in case an earlier one destroyed or disabled it.
            foreach (MonoBehaviour mb in Object.LiveOf(Behaviours).ToArray())
                if (mb.Pointer != IntPtr.Zero && mb.enabled && mb.gameObject != null && mb.gameObject.IsLiveInScene)
                    Send(mb, message);
        }

        internal static void Send(Component target, string message, object arg = null)
        {
            var key = (target.GetType(), message);
            if (!_messages.TryGetValue(key, out MethodInfo method)) _messages[key] = method = FindMessage(key.Item1, message);
            if (method == null) return;
            try
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (Exception e)
            {
                Console.WriteLine($"[error] {target.GetType().Name}.{message} on '{target.name}': {(e as TargetInvocationException)?.InnerException ?? e}");
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) return m;
            return null;
        }
    }

    // ---- asset bundle ----

    // Reads the plain text bundle, one item a line: clip, material, object PATH [k=v], component PATH TYPE [K=V|@PATH|@@ASSET].
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> _objects = new(StringComparer.Ordinal);
        private readonly List<(Component, string, string, int)> _references = new();

        // Null, with the reason printed, when the data is not a readable bundle.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            var bundle = new AssetBundle();
            int lineNo = 0;
            try
            {
                string text = new UTF8Encoding(false, true).GetString(binary).TrimStart('\uFEFF');
                foreach (string line in text.Split('\n'))
                {
                    lineNo++;
                    List<string> tokens = Tokenize(line);
                    if (tokens.Count > 0) bundle.ReadItem(tokens, lineNo);
                }
                // References are set last, so they may name objects further down the file.
                foreach (var (target, key, value, line) in bundle._references)
                {
                    lineNo = line;
                    bundle.SetMember(target, key, value);
                }
                bundle._references.Clear();
                return bundle;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[AssetBundle] unreadable data at line {lineNo}: {e.Message}");
                bundle.Unload(true);
                return null;
            }
        }

        public Object LoadAsset(string name, Type type)
        {
            if (Pointer == IntPtr.Zero || name == null) return null;
            return _assets.TryGetValue(name, out Object asset) && asset != null && type.IsInstanceOfType(asset) ? asset : null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object asset in _assets.Values) Destroy(asset);
            _assets.Clear();
            _objects.Clear();
            Destroy(this);
        }

        private static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; any = true; }
                else if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (any) tokens.Add(sb.ToString());
                    sb.Clear();
                    any = false;
                }
                else if (!quoted && ch == '#' && !any) break; // a comment runs to the end of the line
                else { sb.Append(ch); any = true; }
            }
            if (quoted) throw new FormatException("unclosed quote");
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }

        private static (string key, string value) KeyValue(string token)
        {
            int eq = token.IndexOf('=');
            if (eq <= 0) throw new FormatException($"'{token}' is not KEY=VALUE");
            return (token[..eq], token[(eq + 1)..]);
        }

        private static float[] Floats(string s) => s.Split(',').Select(p => float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();

        private static Vector3 Vec(string s)
        {
            float[] f = Floats(s);
            if (f.Length != 3) throw new FormatException($"'{s}' is not x,y,z");
            return new Vector3(f[0], f[1], f[2]);
        }

        private void ReadItem(List<string> t, int lineNo)
        {
            if (t.Count < 2) throw new FormatException($"'{t[0]}' needs a name");
            switch (t[0])
            {
                case "clip":
                    if (t.Count > 2) throw new FormatException("clip takes no keys");
                    _assets[t[1]] = new AudioClip { name = t[1] };
                    break;
                case "material":
                    var mat = new Material { name = t[1] };
                    foreach (var (k, v) in t.Skip(2).Select(KeyValue))
                    {
                        float[] f = Floats(v);
                        mat.Declare(k, f.Length switch
                        {
                            1 => f[0],
                            3 => new Color(f[0], f[1], f[2]),
                            4 => new Color(f[0], f[1], f[2], f[3]),
                            _ => throw new FormatException($"'{v}' is neither a float nor a colour")
                        });
                    }
                    _assets[t[1]] = mat;
                    break;
                case "object":
                    ReadObject(t);
                    break;
                case "component":
                    if (t.Count < 3) throw new FormatException("component needs PATH TYPE");
                    GameObject go = Find(t[1]);
                    Component comp = go.AddComponentOfType(ComponentType(t[2]));
                    foreach (var (k, v) in t.Skip(3).Select(KeyValue))
                        if (v.StartsWith("@")) _references.Add((comp, k, v, lineNo));
                        else SetMember(comp, k, v);
                    break;
                default:
                    throw new FormatException($"unknown item '{t[0]}'");
            }
        }

        private void ReadObject(List<string> t)
        {
            string path = t[1];
            int slash = path.LastIndexOf('/');
            if (_objects.ContainsKey(path)) throw new FormatException($"object '{path}' twice");
            var go = new GameObject(path[(slash + 1)..]);
            if (slash < 0)
            {
                go.IsAsset = true;
                _assets[path] = go;
            }
            else go.transform.SetParent(Find(path[..slash]).transform, false);
            _objects[path] = go;
            foreach (var (k, v) in t.Skip(2).Select(KeyValue))
            {
                switch (k)
                {
                    case "layer": go.layer = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "pos": go.transform.localPosition = Vec(v); break;
                    default: throw new FormatException($"object has no '{k}'");
                }
            }
        }

        private GameObject Find(string path) =>
            _objects.TryGetValue(path, out GameObject go) ? go : throw new FormatException($"no object '{path}' above this line");

        private static Type ComponentType(string name)
        {
            Type[] found = typeof(Object).Assembly.GetTypes()
                .Where(x => x.Name == name && typeof(Component).IsAssignableFrom(x) && !x.IsAbstract)
                .OrderBy(x => x.Namespace == "UnityEngine" ? 0 : 1).ToArray();
            return found.Length > 0 ? found[0] : throw new FormatException($"no component type '{name}'");
        }

        private void SetMember(object target, string key, string value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(key, flags);
                if (p != null && p.CanWrite) { p.SetValue(target, Parse(value, p.PropertyType)); return; }
                FieldInfo f = t.GetField(key, flags);
                if (f != null) { f.SetValue(target, Parse(value, f.FieldType)); return; }
            }
            throw new FormatException($"{target.GetType().Name} has no member '{key}'");
        }

        private object Parse(string s, Type type)
        {
            if (s.StartsWith("@@"))
            {
                Object asset = _assets.TryGetValue(s[2..], out Object a) ? a : throw new FormatException($"no asset '{s[2..]}'");
                return type.IsInstanceOfType(asset) ? asset : throw new FormatException($"asset '{s[2..]}' is not a {type.Name}");
            }
            if (s.StartsWith("@"))
            {
                GameObject go = Find(s[1..]);
                if (type.IsAssignableFrom(typeof(GameObject))) return go;
                return go.Components.FirstOrDefault(type.IsInstanceOfType) ?? throw new FormatException($"'{s[1..]}' has no {type.Name}");
            }
            if (type.IsPrimitive) return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
            if (type.IsValueType)
            {
                // Any other struct (Vector3, SoftJointLimit, JointDrive): its fields in declaration order.
                float[] f = Floats(s);
                object boxed = Activator.CreateInstance(type)!;
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(x => x.MetadataToken).ToArray();
                if (f.Length > fields.Length) throw new FormatException($"'{s}' has too many values for {type.Name}");
                for (int i = 0; i < f.Length; i++) fields[i].SetValue(boxed, Convert.ChangeType(f[i], fields[i].FieldType, CultureInfo.InvariantCulture));
                return boxed;
            }
            throw new FormatException($"can't read a {type.Name} from '{s}'");
        }
    }
}
