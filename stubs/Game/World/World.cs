// Stand-in for the game's scenes: builds the plain world of each scene ("Menu", "Main") that the parts look for.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GameStandIn
{
    /// <summary>Marks a static method that builds part of a scene's world; methods run by Order, then by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class WorldBuilderAttribute : Attribute
    {
        public WorldBuilderAttribute(string scene, int order = 0) { Scene = scene; Order = order; }
        public string Scene { get; }
        public int Order { get; }
    }

    /// <summary>The game side of the host: what the game creates when a scene loads.</summary>
    public static partial class World
    {
        /// <summary>Objects that live for the whole run (the game's persistent singletons).</summary>
        public static GameObject Persistent { get; private set; }

        public static void Start()
        {
            Persistent = new GameObject("@Persistent");
            UnityEngine.Object.DontDestroyOnLoad(Persistent);
            Build("Persistent");
        }

        /// <summary>Runs every [WorldBuilder(scene)] method of the game stand-in.</summary>
        public static void Build(string scene)
        {
            var builders = typeof(World).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<WorldBuilderAttribute>()))
                .Where(x => x.a != null && x.a.Scene == scene)
                .OrderBy(x => x.a.Order).ThenBy(x => x.m.DeclaringType.Name).ThenBy(x => x.m.Name);
            foreach (var (m, _) in builders)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { StandInEngine.LogException(e.InnerException); }
            }
        }

        /// <summary>The scene's one component of this type: the existing one, else a new GameObject with it.</summary>
        public static T Single<T>(string name) where T : Component
        {
            var found = UnityEngine.Object.FindObjectOfType<T>(true);
            return found ? found : Create<T>(name);
        }

        /// <summary>Creates a GameObject with one component, under a parent when given.</summary>
        public static T Create<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }
    }
}
