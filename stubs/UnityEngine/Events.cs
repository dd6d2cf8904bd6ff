// Stand-in for UnityEngine.Events: UnityAction delegates as classes (as Il2CppInterop makes them) and UnityEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public partial class UnityAction : Il2CppSystem.Delegate
    {
        public UnityAction(System.Action action) : base(action) { }
        private UnityAction(System.Delegate d) : base(d) { }
        public void Invoke() => Target?.DynamicInvoke();
        internal System.Delegate Target => Managed;
        public static implicit operator UnityAction(System.Action action) => action == null ? null : new UnityAction(action);
        public static explicit operator UnityAction(System.Delegate d) => d == null ? null : new UnityAction(d);
        public static UnityAction operator +(UnityAction a, UnityAction b) => (UnityAction)Combine(a, b);
        public static UnityAction operator -(UnityAction a, UnityAction b) => (UnityAction)Remove(a, b);
    }

    public partial class UnityAction<T0> : Il2CppSystem.Delegate
    {
        public UnityAction(System.Action<T0> action) : base(action) { }
        private UnityAction(System.Delegate d) : base(d) { }
        public void Invoke(T0 a) => Target?.DynamicInvoke(a);
        internal System.Delegate Target => Managed;
        public static implicit operator UnityAction<T0>(System.Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
        public static explicit operator UnityAction<T0>(System.Delegate d) => d == null ? null : new UnityAction<T0>(d);
        public static UnityAction<T0> operator +(UnityAction<T0> a, UnityAction<T0> b) => (UnityAction<T0>)Combine(a, b);
        public static UnityAction<T0> operator -(UnityAction<T0> a, UnityAction<T0> b) => (UnityAction<T0>)Remove(a, b);
    }

    public partial class UnityAction<T0, T1> : Il2CppSystem.Delegate
    {
        public UnityAction(System.Action<T0, T1> action) : base(action) { }
        private UnityAction(System.Delegate d) : base(d) { }
        public void Invoke(T0 a, T1 b) => Target?.DynamicInvoke(a, b);
        internal System.Delegate Target => Managed;
        public static implicit operator UnityAction<T0, T1>(System.Action<T0, T1> action) => action == null ? null : new UnityAction<T0, T1>(action);
        public static explicit operator UnityAction<T0, T1>(System.Delegate d) => d == null ? null : new UnityAction<T0, T1>(d);
        public static UnityAction<T0, T1> operator +(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => (UnityAction<T0, T1>)Combine(a, b);
        public static UnityAction<T0, T1> operator -(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => (UnityAction<T0, T1>)Remove(a, b);
    }

    public abstract partial class UnityEventBase : Il2CppSystem.Object
    {
        protected readonly List<System.Delegate> Listeners = new();
        public int ListenerCount => Listeners.Count;
        /// <summary>
        /// Always 0 here, unlike Unity, which counts the listeners serialized on the event in the
        /// Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public void RemoveAllListeners() => Listeners.Clear();
        internal UnityEventBase CloneEmpty() => (UnityEventBase)Activator.CreateInstance(GetType());
        protected void Add(System.Delegate d) { if (d != null) Listeners.Add(d); }
        protected void RemoveDelegate(System.Delegate d) { int i = Listeners.FindLastIndex(x => Equals(x, d)); if (i >= 0) Listeners.RemoveAt(i); }
        protected void Fire(params object[] args)
        {
            foreach (var l in Listeners.ToArray())
            {
                try { l.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { StandInEngine.LogException(e.InnerException ?? e); }
            }
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call?.Target);
        public void AddListener(System.Action call) => Add(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call?.Target);
        public void RemoveListener(System.Action call) => RemoveDelegate(call);
        public void Invoke() => Fire();
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call?.Target);
        public void AddListener(System.Action<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call?.Target);
        public void RemoveListener(System.Action<T0> call) => RemoveDelegate(call);
        public void Invoke(T0 arg) => Fire(arg);
    }

    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call?.Target);
        public void AddListener(System.Action<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call?.Target);
        public void Invoke(T0 a, T1 b) => Fire(a, b);
    }
}
