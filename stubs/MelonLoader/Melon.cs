// Stand-in for MelonLoader's melon types and attributes (MelonBase, MelonMod, MelonInfo, MelonGame, HarmonyDontPatchAll).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class HarmonyDontPatchAllAttribute : Attribute { }

    public sealed class MelonAssembly
    {
        internal MelonAssembly(Assembly assembly) { Assembly = assembly; }
        public Assembly Assembly { get; }
        public string Location => Assembly.Location;
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> _registered = new();
        public static IReadOnlyList<MelonBase> RegisteredMelons => _registered;

        public MelonInfoAttribute Info { get; internal set; }
        public MelonGameAttribute[] Games { get; internal set; } = Array.Empty<MelonGameAttribute>();
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public bool Registered { get; internal set; }
        public string ID => Info?.Name;

        public virtual void OnPreInitialization() { }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnPreferencesSaved() { }
        public virtual void OnPreferencesSaved(string filepath) { }
        public virtual void OnPreferencesLoaded() { }
        public virtual void OnPreferencesLoaded(string filepath) { }

        internal static void Register(MelonBase melon) { _registered.Add(melon); melon.Registered = true; }
        internal static void ClearRegistered() => _registered.Clear();
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static new IReadOnlyList<T> RegisteredMelons
        {
            get
            {
                var list = new List<T>();
                foreach (var m in MelonBase.RegisteredMelons) if (m is T t) list.Add(t);
                return list;
            }
        }
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory => UnityEngine.Application.GameRoot;
        public static string ModsDirectory => System.IO.Path.Combine(GameRootDirectory, "Mods");
        public static string PluginsDirectory => System.IO.Path.Combine(GameRootDirectory, "Plugins");
        public static string UserDataDirectory => System.IO.Path.Combine(GameRootDirectory, "UserData");
        public static string UserLibsDirectory => System.IO.Path.Combine(GameRootDirectory, "UserLibs");
        public static string MelonLoaderDirectory => System.IO.Path.Combine(GameRootDirectory, "MelonLoader");
        /// <summary>
        /// This is a fixed file name under the game root, whatever executable is running;
        /// MelonLoader takes the path of the running process.
        /// </summary>
        public static string GameExecutablePath => System.IO.Path.Combine(GameRootDirectory, "Schedule I.exe");
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX-only members that the parts call, on top of Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
