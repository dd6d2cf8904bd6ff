// TEMPORARY until main's NetworkSingleton/InstanceFinder/Input land: remove at merge.
namespace Il2CppScheduleOne.DevUtilities
{
    public partial class NetworkSingleton<T> : UnityEngine.MonoBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance ? _instance : null; protected set => _instance = value; }
        public static bool InstanceExists => _instance;
        protected virtual void Awake() { _instance = (T)this; }
    }
}
namespace Il2CppFishNet { public static class InstanceFinder { public static bool IsServer = true; public static bool IsClient = true; } }
namespace UnityEngine
{
    public enum KeyCode { F10 = 291 }
    public static class Input { public static bool GetKeyDown(KeyCode k) => false; }
}
