// Stand-in for Il2CppInterop's DelegateSupport: a managed delegate becomes the Il2CppSystem delegate type that wraps it.
using System;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate
            => @delegate == null ? null : (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), @delegate);
    }
}
