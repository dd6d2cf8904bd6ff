// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: a plain scene graph.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }

    public partial class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        private string _name;

        public Object() { }
        public Object(IntPtr pointer) { }

        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        internal bool IsAlive => !WasCollected;

        public static implicit operator bool(Object o) => (object)o != null && !o.WasCollected;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.WasCollected, bNull = (object)b == null || b.WasCollected;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) { StandInEngine.DestroyLater(obj, t); return; }
            // Unity delays the destruction until after the current frame's update loop, even with
            // no delay given. This stub destroys the object at once through DestroyNow.
            StandInEngine.DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);
        /// <summary>
        /// Unity applies DontDestroyOnLoad only to root objects or to components on root objects,
        /// and warns otherwise. This stub moves the root of any given object's hierarchy into the
        /// DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.SceneName = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)StandInEngine.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandInEngine.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandInEngine.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandInEngine.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandInEngine.Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => StandInEngine.Clone(original, null, false, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => StandInEngine.FindAll(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => StandInEngine.FindAll(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => StandInEngine.FindAll(typeof(T), includeInactive).OfType<T>().ToArray();
        public static Object FindObjectOfType(Type type) => StandInEngine.FindAll(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => StandInEngine.FindAll(type, false).ToArray();
        public static Object FindObjectOfType(Il2CppSystem.Type type) => FindObjectOfType(type.ManagedType);
        public static Object[] FindObjectsOfType(Il2CppSystem.Type type) => FindObjectsOfType(type.ManagedType);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        /// <summary>
        /// The sort mode is ignored, so results come in the order FindAll gives. Unity sorts by
        /// instance ID when InstanceID is requested.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)StandInEngine.Construct(type);
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        internal string SceneName;

        public GameObject() : this("New Game Object") { }
        public GameObject(IntPtr pointer) : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            SceneName = SceneManagement.SceneManager.ActiveSceneName;
            Components.Add(new Transform { GameObjectRef = this });
            StandInEngine.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new(transform.root.gameObject.SceneName);
        /// <summary>
        /// This stub only compares strings, so an undefined tag simply gives false. Unity reports
        /// an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) StandInEngine.ActiveChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.ManagedType);
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                return RectTransform.Replace(this);
            }
            var c = (Component)StandInEngine.Construct(type);
            c.GameObjectRef = this;
            Components.Add(c);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            StandInEngine.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.ManagedType);
        public Component GetComponent(string typeName) => Components.FirstOrDefault(c => c && c.GetType().Name == typeName);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is Object o && o; }
        public T[] GetComponents<T>() => Components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => Components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => StandInEngine.Descendants(this, includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => StandInEngine.Descendants(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => StandInEngine.Descendants(this, includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var first = name.TrimStart('/').Split('/')[0];
                var rest = name.TrimStart('/').Substring(first.Length).TrimStart('/');
                foreach (var root in StandInEngine.Roots())
                    if (root.name == first && root.activeInHierarchy)
                    {
                        if (rest.Length == 0) return root;
                        var found = root.transform.Find(rest);
                        if (found && found.gameObject.activeInHierarchy) return found.gameObject;
                    }
                return null;
            }
            return StandInEngine.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An undefined tag gives null in this stub, unlike Unity, which throws for a tag that is
        /// not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => StandInEngine.AllGameObjects().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag) => StandInEngine.AllGameObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// These attribute constructors discard their arguments. Unity's HeaderAttribute,
    /// RangeAttribute and TooltipAttribute keep them in public readonly fields: header, min and
    /// max, and tooltip.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public partial class Component : Object
    {
        internal GameObject GameObjectRef;
        public Component() { }
        public Component(IntPtr pointer) { }

        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;
        public override string name { get => GameObjectRef?.name ?? base.name; set { if (GameObjectRef != null) GameObjectRef.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) StandInEngine.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }

        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(routine, this);
        public void StopCoroutine(Coroutine routine) => StandInEngine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => StandInEngine.StopCoroutine(routine);
        public void StopAllCoroutines() => StandInEngine.StopAllCoroutines(this);
        public static void print(object message) => Debug.Log(message);
        public bool useGUILayout { get; set; } = true;
    }
}
