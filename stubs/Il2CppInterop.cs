// Stand-in for the Il2CppInterop runtime (the bridge MelonLoader uses between managed mods and an
// IL2CPP game): plain managed wrappers with a fake native pointer, type registration, Il2CppType
// and the reference array, only the members the mod, the example and tests call.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped object; its fake pointer is zeroed on destroy, which is how callers see death.</summary>
    public class Il2CppObjectBase
    {
        private IntPtr _pointer;

        public Il2CppObjectBase(IntPtr pointer) { _pointer = pointer; }

        public IntPtr Pointer => _pointer;

        internal void ClearPointer() => _pointer = IntPtr.Zero;

        /// <summary>Null when the object is of another type or already destroyed.</summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => _pointer == IntPtr.Zero ? null : this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A managed array under the IL2CPP array's name.</summary>
    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long size) { _items = new T[size]; }

        public T this[int index] { set => _items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>Only here so the mod's `using` of this namespace compiles.</summary>
    public class Il2CppValueField<T> where T : struct { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member out of the IL2CPP side; here a marker with no effect.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Records which managed classes were injected, so AddComponent can refuse others.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => _registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>The IL2CPP type object; here simply the managed type.</summary>
        public static Type Of<T>() => typeof(T);
    }
}
