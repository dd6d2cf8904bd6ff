// Stand-in for the Unity player loop: object registry, component messages, cloning, coroutines and frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>The engine side of the stand-in, driven by the host: it is not part of Unity's API.</summary>
    public static class StandInEngine
    {
        private static readonly List<GameObject> Objects = new();
        private static readonly HashSet<Behaviour> Awoken = new(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Behaviour> Started = new(ReferenceEqualityComparer.Instance);
        private static readonly List<(Object obj, float at)> PendingDestroy = new();
        private static readonly List<CoroutineState> Routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new();

        public static event Action<Exception> ExceptionLogged;

        /// <summary>Forgets every object, component and coroutine (a fresh process for the next host).</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go) { go.WasCollected = true; foreach (var c in go.Components) c.WasCollected = true; }
            Objects.Clear(); Awoken.Clear(); Started.Clear(); PendingDestroy.Clear(); Routines.Clear();
            Time.Reset();
        }

        internal static void Register(GameObject go) => Objects.Add(go);
        /// <summary>Takes a hierarchy out of the scene: it stays an asset (a prefab) that only Instantiate copies in.</summary>
        internal static void MakeAsset(GameObject go) { foreach (var g in Descendants(go, true).ToArray()) Objects.Remove(g); }
        public static IEnumerable<GameObject> AllGameObjects() => Objects.Where(g => g).ToArray();
        public static IEnumerable<GameObject> Roots() => AllGameObjects().Where(g => g.transform.parent == null);
        public static IEnumerable<GameObject> RootsOfScene(string scene) => Roots().Where(g => g.SceneName == scene);

        internal static IEnumerable<GameObject> Descendants(GameObject go, bool includeInactive)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) yield break;
            yield return go;
            foreach (var c in go.transform.Children.ToArray())
                foreach (var d in Descendants(c.gameObject, includeInactive)) yield return d;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.Components.ToArray())
                    if (c && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
            foreach (var so in Assets) if (so && type.IsInstanceOfType(so)) yield return so;
        }

        /// <summary>Assets that exist without a GameObject (ScriptableObjects made by the game).</summary>
        public static readonly List<Object> Assets = new();

        internal static object Construct(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (ctor != null) return ctor.Invoke(null);
            ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(IntPtr) });
            if (ctor != null) return ctor.Invoke(new object[] { IntPtr.Zero });
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- messages ----

        public static bool Send(object target, string message)
        {
            var m = FindMessage(target.GetType(), message);
            if (m == null) return false;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
            return true;
        }

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (MessageCache)
            {
                if (MessageCache.TryGetValue((type, message), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                return MessageCache[(type, message)] = m;
            }
        }

        public static void LogException(Exception e)
        {
            ExceptionLogged?.Invoke(e);
            Debug.LogException(e);
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(Behaviour b)
        {
            if (Awoken.Add(b)) Send(b, "Awake");
            if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var g in Descendants(go, true).ToArray())
            {
                if (g != go && !g.activeSelf) continue;
                foreach (var c in g.Components.ToArray())
                {
                    if (!(c is Behaviour b) || !b) continue;
                    if (active) Wake(b);
                    else if (b.enabled && Awoken.Contains(b)) Send(b, "OnDisable");
                }
                if (!active) foreach (var r in Routines) if (r.Owner != null && r.Owner.gameObject == g) r.Done = true;
            }
        }

        /// <summary>
        /// Enabling here wakes the behaviour, sending Awake even while its GameObject is inactive,
        /// and disabling sends OnDisable to any woken behaviour, also while inactive; Unity sends
        /// none of these until the GameObject is active.
        /// </summary>
        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled) Wake(b);
            else if (Awoken.Contains(b)) Send(b, "OnDisable");
        }

        internal static void DestroyLater(Object obj, float delay) => PendingDestroy.Add((obj, Time.time + delay));

        /// <summary>
        /// Destroying a Transform here destroys its whole GameObject, whereas Unity refuses and
        /// logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                if (go.activeInHierarchy) ActiveChanged(go, false);
                foreach (var c in go.Components.ToArray()) DestroyComponent(c);
                go.transform.ParentRef?.Children.Remove(go.transform);
                go.WasCollected = true;
                Objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && Awoken.Contains(b)) Send(b, "OnDisable");
                DestroyComponent(c);
                c.gameObject.Components.Remove(c);
            }
            else
            {
                obj.WasCollected = true;
                Assets.Remove(obj);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && Awoken.Contains(b)) Send(b, "OnDestroy");
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (c is Behaviour bb) { Awoken.Remove(bb); Started.Remove(bb); }
            c.WasCollected = true;
        }

        // ---- cloning ----

        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (original is Component comp)
            {
                var goClone = (GameObject)Clone(comp.gameObject, parent, worldStays, pose);
                int idx = comp.gameObject.Components.IndexOf(comp);
                return goClone.Components[idx];
            }
            if (!(original is GameObject source))
            {
                // A shallow copy of every field, so reference fields such as lists and arrays stay
                // shared with the original, whereas Unity's Instantiate copies serialized data by
                // value.
                var copy = (Object)MemberwiseCopy(original);
                ResetIdentity(copy);
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(source, map);
            // Only fields pointing into the copied tree, UnityEvents and List fields of Unity
            // Objects get new values; arrays, other lists and serializable class instances stay
            // shared with the source, unlike Unity, which copies serialized data and remaps
            // references into the copy.
            foreach (var pair in map.ToArray()) RemapFields(pair.Value, map);
            root.transform.ParentRef = null;
            root.SceneName = SceneManagement.SceneManager.ActiveSceneName;
            if (pose.HasValue) { root.transform.position = pose.Value.Item1; root.transform.rotation = pose.Value.Item2; }
            if (parent != null)
            {
                if (worldStays || pose.HasValue)
                {
                    var p = root.transform.position; var r = root.transform.rotation;
                    root.transform.SetParentRaw(parent);
                    root.transform.position = p; root.transform.rotation = r;
                }
                else root.transform.SetParentRaw(parent);
            }
            if (root.activeInHierarchy) foreach (var g in Descendants(root, false).ToArray())
                foreach (var c in g.Components.ToArray()) if (c is Behaviour b) Wake(b);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = (GameObject)MemberwiseCopy(source);
            ResetIdentity(go);
            go.name = source.name + (source.transform.parent == null || !map.ContainsKey(source.transform.parent.gameObject) ? "(Clone)" : "");
            map[source] = go;
            SetReadonlyField(go, "Components", new List<Component>());
            foreach (var c in source.Components)
            {
                var cc = (Component)MemberwiseCopy(c);
                ResetIdentity(cc);
                cc.GameObjectRef = go;
                go.Components.Add(cc);
                map[c] = cc;
            }
            var t = go.transform;
            SetReadonlyField(t, "Children", new List<Transform>());
            foreach (var child in source.transform.Children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform.ParentRef = t;
                t.Children.Add(cg.transform);
                cg.name = child.gameObject.name;
            }
            Objects.Add(go);
            return go;
        }

        private static void RemapFields(object clone, Dictionary<object, object> map)
        {
            for (var type = clone.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "GameObjectRef" || f.Name == "Components" || f.Name == "Children" || f.Name == "ParentRef") continue;
                    var v = f.GetValue(clone);
                    if (v == null) continue;
                    if (map.TryGetValue(v, out var mapped)) f.SetValue(clone, mapped);
                    else if (v is Events.UnityEventBase ev) f.SetValue(clone, ev.CloneEmpty());
                    else if (v is System.Collections.IList list && !f.FieldType.IsArray && f.FieldType.IsGenericType && IsObjectList(f.FieldType))
                    {
                        var copy = (System.Collections.IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) copy.Add(item != null && map.TryGetValue(item, out var m) ? m : item);
                        f.SetValue(clone, copy);
                    }
                }
        }

        private static bool IsObjectList(Type t) => t.GetGenericArguments().Length == 1 && typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]);

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object o) => MemberwiseCloneMethod.Invoke(o, null);

        private static void ResetIdentity(Object o)
        {
            SetReadonlyField(o, "_pointer", new IntPtr(System.Threading.Interlocked.Add(ref _clonePointer, 16)), typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase));
            SetReadonlyField(o, "_id", System.Threading.Interlocked.Increment(ref _cloneIds), typeof(Object));
        }
        private static long _clonePointer = 0x7000_0000_0000;
        private static int _cloneIds = 1 << 28;

        private static void SetReadonlyField(object target, string field, object value, Type declaring = null)
        {
            var t = declaring ?? target.GetType();
            FieldInfo f = null;
            for (; t != null && f == null; t = t.BaseType) f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            f?.SetValue(target, value);
        }

        // ---- coroutines ----

        internal sealed class CoroutineState
        {
            public readonly Stack<IEnumerator> Stack = new();
            public IEnumerator Root;
            public MonoBehaviour Owner;
            public float WaitUntil = float.MinValue;
            public bool Realtime;
            public Coroutine WaitingFor;
            public CustomYieldInstruction Custom;
            public bool Done;
            public Coroutine Handle;
        }

        /// <summary>
        /// When the owner's GameObject is inactive, the routine is marked done on its first step
        /// without running and a handle is still returned, whereas Unity logs an error and does not
        /// start it.
        /// </summary>
        public static Coroutine StartCoroutine(IEnumerator routine, MonoBehaviour owner)
        {
            if (routine == null) return null;
            var state = new CoroutineState { Root = routine, Owner = owner };
            state.Stack.Push(routine);
            state.Handle = new Coroutine(state);
            Routines.Add(state);
            Advance(state);
            return state.Handle;
        }

        public static void StopCoroutine(Coroutine c) { if (c?.State != null) c.State.Done = true; }
        public static void StopCoroutine(IEnumerator routine) { foreach (var r in Routines) if (r.Root == routine) r.Done = true; }
        public static void StopAllCoroutines(MonoBehaviour owner) { foreach (var r in Routines) if (r.Owner == owner) r.Done = true; }
        public static int RunningCoroutines => Routines.Count(r => !r.Done);

        private static void Advance(CoroutineState s)
        {
            while (!s.Done)
            {
                if (s.Owner is not null && (!s.Owner || !s.Owner.gameObject.activeInHierarchy)) { s.Done = true; return; }
                if (s.Custom != null) { if (s.Custom.keepWaiting) return; s.Custom = null; }
                if (s.WaitingFor != null) { if (!s.WaitingFor.State.Done) return; s.WaitingFor = null; }
                if (s.WaitUntil > float.MinValue) { if ((s.Realtime ? Time.realtimeSinceStartup : Time.time) < s.WaitUntil) return; s.WaitUntil = float.MinValue; }
                if (s.Stack.Count == 0) { s.Done = true; return; }
                var top = s.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); s.Done = true; return; }
                if (!more) { s.Stack.Pop(); if (s.Stack.Count == 0) { s.Done = true; return; } continue; }
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w: s.WaitUntil = Time.time + w.Seconds; s.Realtime = false; return;
                    case WaitForSecondsRealtime w: s.WaitUntil = Time.realtimeSinceStartup + w.waitTime; s.Realtime = true; return;
                    case CustomYieldInstruction c: s.Custom = c; return;
                    case Coroutine c: s.WaitingFor = c; return;
                    case IEnumerator e: s.Stack.Push(e); continue;
                    default: return;
                }
            }
        }

        // ---- frames ----

        private static List<Behaviour> ActiveBehaviours()
        {
            var active = new List<Behaviour>();
            foreach (var go in Objects.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.Components.ToArray())
                        if (c is Behaviour b && b && b.enabled) active.Add(b);
            return active;
        }

        public static void BeginFrame(float deltaTime) => Time.Advance(deltaTime);

        public static void FixedUpdate()
        {
            // Start is only sent from Update here, so a behaviour can get FixedUpdate before its
            // Start, which Unity does not do.
            foreach (var b in ActiveBehaviours()) if (b && b.isActiveAndEnabled) Send(b, "FixedUpdate");
        }

        public static void Update()
        {
            foreach (var b in ActiveBehaviours())
            {
                if (!b || !b.isActiveAndEnabled) continue;
                if (Started.Add(b)) Send(b, "Start");
                if (b && b.isActiveAndEnabled) Send(b, "Update");
            }
        }

        public static void RunCoroutines()
        {
            foreach (var r in Routines.ToArray()) Advance(r);
            Routines.RemoveAll(r => r.Done);
        }

        public static void LateUpdate()
        {
            foreach (var b in ActiveBehaviours()) if (b && b.isActiveAndEnabled) Send(b, "LateUpdate");
        }

        public static void OnGUI()
        {
            // Sent once per call here, while Unity sends OnGUI several times a frame, once per GUI
            // event such as layout and repaint.
            foreach (var b in ActiveBehaviours()) if (b && b.isActiveAndEnabled) Send(b, "OnGUI");
        }

        public static void EndFrame()
        {
            foreach (var p in PendingDestroy.ToArray())
                if (p.at <= Time.time) { PendingDestroy.Remove(p); if (p.obj) DestroyNow(p.obj); }
        }

        /// <summary>Destroys the root objects of a scene that is being left.</summary>
        public static void UnloadScene(string scene)
        {
            foreach (var root in RootsOfScene(scene).ToArray()) DestroyNow(root);
        }
    }

    public static class TransformStandInExtensions
    {
        internal static void SetParentRaw(this Transform t, Transform parent)
        {
            t.ParentRef?.Children.Remove(t);
            t.ParentRef = parent;
            parent?.Children.Add(t);
            if (parent != null) t.gameObject.SceneName = parent.root.gameObject.SceneName;
        }
    }
}
