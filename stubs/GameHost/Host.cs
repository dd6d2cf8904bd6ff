// The stand-in game host: plays the game and the loader for the parts (DESIGN.md "The start"), as a program and in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameHost
{
    public sealed class Host : IDisposable
    {
        public const float FrameTime = 1f / 60f;
        private bool _quit;

        public string GameRoot { get; }
        public IReadOnlyList<MelonMod> Mods => MelonLoaderStandIn.LoadedMods;
        public List<string> Errors { get; } = new();

        /// <summary>A new game process on the given game root (Mods/, UserData/).</summary>
        public Host(string gameRoot)
        {
            GameRoot = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Path.Combine(GameRoot, "Mods"));
            Directory.CreateDirectory(Path.Combine(GameRoot, "UserData"));
            new HarmonyLib.Harmony("GameHost").UnpatchAll(null);
            StandInEngine.Reset();
            StandInInput.Reset();
            StandInGui.Reset();
            MelonLoaderStandIn.Reset();
            Il2CppScheduleOne.Console.Commands.Clear();
            Il2CppScheduleOne.Console.Output.Clear();
            SceneManager.SetActiveSceneName(null);
            SceneManager.sceneLoaded = null;
            SceneManager.sceneUnloaded = null;
            SceneManager.RequestedScene = null;
            Application.GameRoot = GameRoot;
            StandInEngine.ExceptionLogged += OnException;
            MelonLogger.LineWritten += OnLine;
            GameStandIn.World.Start();
        }

        private void OnException(Exception e) => Errors.Add(e.ToString());
        private void OnLine(string level, string section, string text) { if (level == "Error") Errors.Add($"[{section}] {text}"); }

        /// <summary>Loads every mod dll in Mods/ (the program's way).</summary>
        public IReadOnlyList<MelonMod> LoadModsFolder() => MelonLoaderStandIn.LoadFromModsFolder();

        /// <summary>Loads the given mod assemblies (the tests' way: assemblies already loaded in this process).</summary>
        public IReadOnlyList<MelonMod> LoadMods(params Assembly[] assemblies) => MelonLoaderStandIn.Load(assemblies);

        /// <summary>OnInitializeMelon then OnLateInitializeMelon on every loaded mod.</summary>
        public void Initialize() => MelonLoaderStandIn.InitializeAll();

        /// <summary>The usual start: initialise, the menu, then the gameplay scene "Main".</summary>
        public void Start()
        {
            Initialize();
            LoadScene("Menu");
            Frames(3);
            LoadScene("Main");
            Frames(3);
        }

        public void LoadScene(string name)
        {
            var old = SceneManager.ActiveSceneName;
            if (old != null)
            {
                StandInEngine.UnloadScene(old);
                SceneManager.RaiseUnloaded(old);
                MelonLoaderStandIn.SceneUnloaded(Array.IndexOf(SceneManager.BuildScenes, old), old);
            }
            int index = Array.IndexOf(SceneManager.BuildScenes, name);
            SceneManager.SetActiveSceneName(name);
            Time.MarkLevelLoaded();
            GameStandIn.World.Build(name);
            SceneManager.RaiseLoaded(name);
            MelonLoaderStandIn.SceneLoaded(index, name);
            Frame();
            MelonLoaderStandIn.SceneInitialized(index, name);
        }

        /// <summary>One frame: fixed update, update, coroutines, late update, GUI (engine components and mods).</summary>
        public void Frame(float deltaTime = FrameTime)
        {
            if (SceneManager.RequestedScene != null)
            {
                var next = SceneManager.RequestedScene;
                SceneManager.RequestedScene = null;
                LoadScene(next);
            }
            StandInEngine.BeginFrame(deltaTime);
            StandInEngine.FixedUpdate();
            MelonLoaderStandIn.FixedUpdate();
            StandInEngine.Update();
            MelonLoaderStandIn.Update();
            StandInEngine.RunCoroutines();
            StandInEngine.LateUpdate();
            MelonLoaderStandIn.LateUpdate();
            StandInGui.RunPasses(() => { StandInEngine.OnGUI(); MelonLoaderStandIn.GUI(); });
            StandInEngine.EndFrame();
        }

        public void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>Runs frames for the given game time.</summary>
        public void RunFor(float seconds) { for (float t = 0; t < seconds; t += FrameTime) Frame(); }

        /// <summary>A line typed on the game's console.</summary>
        public void Submit(string line) => Il2CppScheduleOne.Console.SubmitCommand(line);

        /// <summary>Quit: a few more frames, then OnApplicationQuit and OnDeinitializeMelon.</summary>
        public void Quit()
        {
            if (_quit) return;
            _quit = true;
            Frames(3);
            MelonLoaderStandIn.Quit();
        }

        public void Dispose()
        {
            Quit();
            StandInEngine.ExceptionLogged -= OnException;
            MelonLogger.LineWritten -= OnLine;
            new HarmonyLib.Harmony("GameHost").UnpatchAll(null);
            StandInEngine.Reset();
        }
    }
}
