// Stand-in for Il2CppInterop's object base: every game and engine object is a managed object here.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private readonly IntPtr _pointer = new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        /// <summary>A unique non-zero address per object.</summary>
        public IntPtr Pointer => _pointer;

        /// <summary>True once the object was destroyed.</summary>
        public bool WasCollected { get; internal set; }

        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.From(type);
        public static Il2CppSystem.Type TypeFromPointer(IntPtr pointer) => null;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Managed classes need no registration here; the calls only record the type.</summary>
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
        public static void RegisterTypeInIl2Cpp(Type type) { }
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => true;
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => true;
    }
}
