// Stand-in for Unity's Time, Debug, Application, Screen, Resources and the coroutine yield types.
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        /// <summary>
        /// Fixed to deltaTime in this stub, unlike Unity, which smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static float fixedTime => time;
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - LevelLoadTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static float LevelLoadTime;

        internal static void Reset() { time = unscaledTime = realtimeSinceStartup = LevelLoadTime = 0; frameCount = 0; timeScale = 1f; }

        /// <summary>
        /// Adds dt as given without clamping it to maximumDeltaTime, unlike Unity, which caps a
        /// frame's deltaTime at that value.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }

        /// <summary>Marks the start of a freshly loaded scene (timeSinceLevelLoad).</summary>
        public static void MarkLevelLoaded() => LevelLoadTime = time;
    }

    public static partial class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0, bool depthTest = true) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0) { }
        public static bool isDebugBuild => false;
        private static void Write(string prefix, object message)
        {
            var line = prefix + message;
            if (Logged != null) Logged(line); else Console.WriteLine("[Unity] " + line);
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static partial class Application
    {
        /// <summary>The game root (the folder holding Mods/ and UserData/), set by the host.</summary>
        public static string GameRoot { get; set; } = Directory.GetCurrentDirectory();
        public static string dataPath => Path.Combine(GameRoot, "Schedule I_Data");
        public static string persistentDataPath => Path.Combine(GameRoot, "PersistentData");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static string version => "0.4.0";
        public static string unityVersion => "2022.3.62f1";
        public static string productName => "Schedule I";
        public static string companyName => "TVGS";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Both Quit overloads only set QuitRequested, and the exit code is ignored, unlike Unity,
        /// which shuts the player down.
        /// </summary>
        public static void Quit() => QuitRequested = true;
        public static void Quit(int exitCode) => QuitRequested = true;
        public static string LastOpenedUrl { get; private set; }
        /// <summary>
        /// Only records the URL in LastOpenedUrl, unlike Unity, which hands it to the operating
        /// system to open.
        /// </summary>
        public static void OpenURL(string url) => LastOpenedUrl = url;
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandInEngine.FindAll(typeof(T), true).OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => StandInEngine.FindAll(type, true).ToArray();
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => FindObjectsOfTypeAll(type.ManagedType);
        /// <summary>
        /// Always null in this stub, unlike Unity, which loads the asset at that path from a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static void UnloadUnusedAssets() { }
    }

    public partial class YieldInstruction : Il2CppSystem.Object { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly StandInEngine.CoroutineState State;
        internal Coroutine(StandInEngine.CoroutineState state) { State = state; }
        public bool IsDone => State.Done;
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        /// <summary>
        /// Never waits in this stub, unlike Unity, which keeps a coroutine suspended until waitTime
        /// seconds of real time have passed.
        /// </summary>
        public override bool keepWaiting => false;
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public int buildIndex => SceneManager.BuildIndexOf(name);
        public bool isLoaded => name != null && (name == SceneManager.ActiveSceneName || name == SceneManager.DontDestroyOnLoadScene);
        public int handle => name?.GetHashCode() ?? 0;
        public bool IsValid() => name != null;
        public int rootCount => StandInEngine.RootsOfScene(name).Count();
        public GameObject[] GetRootGameObjects() => StandInEngine.RootsOfScene(name).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object o) => o is Scene s && s.name == name;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        public const string DontDestroyOnLoadScene = "DontDestroyOnLoad";
        public static readonly string[] BuildScenes = { "Menu", "Main" };
        public static string ActiveSceneName { get; private set; }

        public static Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Events.UnityAction<Scene> sceneUnloaded;

        /// <summary>The scene a part asked for with LoadScene; the host loads it on the next frame.</summary>
        public static string RequestedScene { get; set; }

        internal static int BuildIndexOf(string name) => Array.IndexOf(BuildScenes, name);
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => BuildScenes.Length;
        public static Scene GetActiveScene() => new(ActiveSceneName);
        public static Scene GetSceneAt(int index) => new(ActiveSceneName);
        public static Scene GetSceneByName(string name) => new(name);
        public static void LoadScene(string name) => RequestedScene = name;
        public static void LoadScene(int index) => RequestedScene = BuildScenes[index];

        /// <summary>Host side: makes a scene active (after the previous one was unloaded) and raises sceneLoaded.</summary>
        public static void SetActiveSceneName(string name) => ActiveSceneName = name;
        public static void RaiseLoaded(string name) => sceneLoaded?.Invoke(new Scene(name), LoadSceneMode.Single);
        public static void RaiseUnloaded(string name) => sceneUnloaded?.Invoke(new Scene(name));
    }
}
