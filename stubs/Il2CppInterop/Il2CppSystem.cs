// Stand-in for the Il2CppSystem base types of the IL2CPP game (object, string, type, delegates).
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        /// <summary>
        /// Only String compares by content here, so two Boxed&lt;int&gt; holding 5 are unequal,
        /// while boxed Il2Cpp value types compare by value.
        /// </summary>
        public virtual bool Equals(Object other) => ReferenceEquals(this, other) || (other is String s && this is String t && s.Value == t.Value);

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(int value) => new Boxed<int>(value);
        public static implicit operator Object(float value) => new Boxed<float>(value);
        public static implicit operator Object(bool value) => new Boxed<bool>(value);

        public Type GetIl2CppType() => Type.From(GetType());
    }

    /// <summary>A boxed value type passed where an Il2CppSystem.Object is expected.</summary>
    public sealed class Boxed<T> : Object
    {
        public Boxed(T value) { Value = value; }
        public T Value { get; }
        public override string ToString() => Value?.ToString();
        public T Unbox() => Value;
    }

    public sealed class String : Object
    {
        public String(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() => Value;
        public static implicit operator string(String s) => s?.Value;
        public static implicit operator String(string s) => s == null ? null : new String(s);
    }

    public class Type : Object
    {
        private static readonly System.Collections.Generic.Dictionary<System.Type, Type> Cache = new();
        public System.Type ManagedType { get; private set; }
        public string Name => ManagedType.Name;
        /// <summary>
        /// These are managed names, so Il2CppSystem.String gives FullName "Il2CppSystem.String"
        /// here, where the Il2Cpp runtime gives "System.String".
        /// </summary>
        public string FullName => ManagedType.FullName;
        public bool IsAssignableFrom(Type c) => c != null && ManagedType.IsAssignableFrom(c.ManagedType);
        public override string ToString() => ManagedType.ToString();

        public static Type From(System.Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out var t)) Cache[type] = t = new Type { ManagedType = type };
                return t;
            }
        }

        public static Type GetType(string name)
        {
            var managed = System.Type.GetType(name);
            if (managed == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if ((managed = a.GetType(name)) != null) break;
            return managed == null ? null : From(managed);
        }
    }

    public class Delegate : Object
    {
        internal System.Delegate Managed;

        protected Delegate(System.Delegate managed) { Managed = managed; }

        public object DynamicInvoke(params object[] args) => Managed?.DynamicInvoke(args);

        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var combined = (Delegate)MemberwiseCloneOf(a);
            combined.Managed = System.Delegate.Combine(a.Managed, b.Managed);
            return combined;
        }

        public static Delegate Remove(Delegate source, Delegate value)
        {
            if (source == null || value == null) return source;
            var rest = System.Delegate.Remove(source.Managed, value.Managed);
            if (rest == null) return null;
            var left = (Delegate)MemberwiseCloneOf(source);
            left.Managed = rest;
            return left;
        }

        private static object MemberwiseCloneOf(Delegate d) => d.MemberwiseClone();
    }

    public class MulticastDelegate : Delegate
    {
        protected MulticastDelegate(System.Delegate managed) : base(managed) { }
    }

    public class Action : MulticastDelegate
    {
        public Action(System.Action action) : base(action) { }
        public void Invoke() => ((System.Action)Managed)?.Invoke();
        public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);
        public static Action operator +(Action a, Action b) => (Action)Combine(a, b);
        public static Action operator -(Action a, Action b) => (Action)Remove(a, b);
    }

    public class Action<T> : MulticastDelegate
    {
        public Action(System.Action<T> action) : base(action) { }
        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
        public static Action<T> operator +(Action<T> a, Action<T> b) => (Action<T>)Combine(a, b);
        public static Action<T> operator -(Action<T> a, Action<T> b) => (Action<T>)Remove(a, b);
    }

    public class Action<T1, T2> : MulticastDelegate
    {
        public Action(System.Action<T1, T2> action) : base(action) { }
        public void Invoke(T1 a, T2 b) => ((System.Action<T1, T2>)Managed)?.Invoke(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => action == null ? null : new Action<T1, T2>(action);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Combine(a, b);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Remove(a, b);
    }
}
