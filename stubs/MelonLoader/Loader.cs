// Stand-in for the loading side of MelonLoader: finds the melons in Mods/, creates them, patches them and calls their hooks;
// plus MelonCoroutines on top of the engine stand-in's coroutine runner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => UnityEngine.StandInEngine.StartCoroutine(routine, null);
        public static void Stop(object coroutineToken)
        {
            if (coroutineToken is UnityEngine.Coroutine c) UnityEngine.StandInEngine.StopCoroutine(c);
            else if (coroutineToken is IEnumerator e) UnityEngine.StandInEngine.StopCoroutine(e);
        }
    }

    /// <summary>The loader itself as the host drives it (not part of MelonLoader's API).</summary>
    public static class MelonLoaderStandIn
    {
        internal static readonly Dictionary<Assembly, string> AssemblyNames = new();
        private static readonly List<MelonMod> Mods = new();

        public static IReadOnlyList<MelonMod> LoadedMods => Mods;

        /// <summary>Loads every dll in Mods/ that carries MelonInfo (other dlls there are loaded as libraries).</summary>
        public static IReadOnlyList<MelonMod> LoadFromModsFolder()
        {
            var dir = MelonEnvironment.ModsDirectory;
            if (!Directory.Exists(dir)) return Array.Empty<MelonMod>();
            var assemblies = new List<Assembly>();
            foreach (var dll in Directory.GetFiles(dir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try { assemblies.Add(Assembly.LoadFrom(dll)); }
                catch (Exception e) { MelonLogger.Write("Error", null, $"Failed to load {Path.GetFileName(dll)}: {e.Message}"); }
            }
            return Load(assemblies);
        }

        /// <summary>Creates and registers the melon of each assembly, then applies PatchAll unless HarmonyDontPatchAll.</summary>
        public static IReadOnlyList<MelonMod> Load(IEnumerable<Assembly> assemblies)
        {
            var created = new List<MelonMod>();
            foreach (var asm in assemblies)
            {
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue;
                MelonMod mod;
                try { mod = (MelonMod)Activator.CreateInstance(info.SystemType, true); }
                catch (Exception e) { MelonLogger.Write("Error", null, $"Failed to create melon {info.Name}: {e.InnerException ?? e}"); continue; }
                mod.Info = info;
                // Games is only stored, never checked: a melon whose MelonGame names another game
                // still loads and runs here, whereas MelonLoader refuses a melon made for a
                // different game.
                mod.Games = asm.GetCustomAttributes<MelonGameAttribute>().ToArray();
                mod.MelonAssembly = new MelonAssembly(asm);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                mod.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                AssemblyNames[asm] = info.Name;
                MelonBase.Register(mod);
                Mods.Add(mod);
                created.Add(mod);
                MelonLogger.Write("Msg", null, $"Melon Assembly loaded: '{asm.GetName().Name}'");
                MelonLogger.Write("Msg", null, $"{info.Name} v{info.Version} by {info.Author}");
            }
            foreach (var mod in created)
            {
                var asm = mod.MelonAssembly.Assembly;
                if (asm.GetCustomAttribute<HarmonyDontPatchAllAttribute>() != null) continue;
                try { mod.HarmonyInstance.PatchAll(asm); }
                catch (Exception e) { MelonLogger.Write("Error", mod.Info.Name, $"Failed to apply patches: {e}"); }
            }
            return created;
        }

        public static void InitializeAll()
        {
            foreach (var m in Mods.ToArray()) Call(m, x => x.OnInitializeMelon());
            foreach (var m in Mods.ToArray()) Call(m, x => x.OnLateInitializeMelon());
        }

        public static void SceneLoaded(int index, string name) { foreach (var m in Mods.ToArray()) Call(m, x => x.OnSceneWasLoaded(index, name)); }
        public static void SceneInitialized(int index, string name) { foreach (var m in Mods.ToArray()) Call(m, x => x.OnSceneWasInitialized(index, name)); }
        public static void SceneUnloaded(int index, string name) { foreach (var m in Mods.ToArray()) Call(m, x => x.OnSceneWasUnloaded(index, name)); }
        public static void Update() { foreach (var m in Mods.ToArray()) Call(m, x => x.OnUpdate()); }
        public static void FixedUpdate() { foreach (var m in Mods.ToArray()) Call(m, x => x.OnFixedUpdate()); }
        public static void LateUpdate() { foreach (var m in Mods.ToArray()) Call(m, x => x.OnLateUpdate()); }
        public static void GUI() { foreach (var m in Mods.ToArray()) Call(m, x => x.OnGUI()); }

        /// <summary>Quit: OnApplicationQuit, preferences saved, OnDeinitializeMelon, then every patch is removed.</summary>
        public static void Quit()
        {
            foreach (var m in Mods.ToArray()) Call(m, x => x.OnApplicationQuit());
            try { MelonPreferences.Save(); } catch (Exception e) { MelonLogger.Write("Error", null, e.ToString()); }
            foreach (var m in Mods.ToArray()) Call(m, x => x.OnDeinitializeMelon());
            foreach (var m in Mods) try { m.HarmonyInstance.UnpatchAll(m.HarmonyInstance.Id); } catch { }
        }

        /// <summary>Forgets every melon (the next host starts a new process).</summary>
        public static void Reset()
        {
            Mods.Clear();
            MelonBase.ClearRegistered();
            AssemblyNames.Clear();
            MelonPreferences.ResetStandIn();
        }

        private static void Call(MelonMod mod, Action<MelonMod> hook)
        {
            try { hook(mod); }
            catch (Exception e) { MelonLogger.Write("Error", mod.Info?.Name, e.ToString()); }
        }
    }
}
