// Stand-in for more Il2CppSystem types: the three-argument Action and the IList<T> interface (a class, as Il2CppInterop makes interfaces).
namespace Il2CppSystem
{
    public class Action<T1, T2, T3> : MulticastDelegate
    {
        public Action(System.Action<T1, T2, T3> action) : base(action) { }
        public void Invoke(T1 a, T2 b, T3 c) => ((System.Action<T1, T2, T3>)Managed)?.Invoke(a, b, c);
        public static implicit operator Action<T1, T2, T3>(System.Action<T1, T2, T3> action) => action == null ? null : new Action<T1, T2, T3>(action);
        public static Action<T1, T2, T3> operator +(Action<T1, T2, T3> a, Action<T1, T2, T3> b) => (Action<T1, T2, T3>)Combine(a, b);
        public static Action<T1, T2, T3> operator -(Action<T1, T2, T3> a, Action<T1, T2, T3> b) => (Action<T1, T2, T3>)Remove(a, b);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The interface as a class; List&lt;T&gt; derives from it so Cast&lt;IList&lt;T&gt;&gt;() works.</summary>
    public class IList<T> : Object { }
}
