// Stand-in for Il2CppInterop's DelegateSupport: a managed delegate becomes the Il2Cpp delegate class that wraps it.
using System;
using System.Linq;
using System.Reflection;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate
        {
            if (@delegate == null) return null;
            // Wraps via a reflected one-argument constructor; Il2CppInterop builds a native Il2Cpp
            // delegate instead.
            var ctor = typeof(TIl2Cpp).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(@delegate));
            if (ctor == null) throw new NotSupportedException($"{@delegate.GetType()} cannot become {typeof(TIl2Cpp)}");
            return (TIl2Cpp)ctor.Invoke(new object[] { @delegate });
        }
    }
}
