// Stand-in for FishNet as the game uses it: a single host that is both server and client (RPCs run their logic directly);
// while a test plays a guest (InstanceFinder.IsServer false), the network manager and behaviours are not the server either.
using UnityEngine;

namespace Il2CppFishNet
{
    public static partial class InstanceFinder
    {
        /// <summary>False only while a test plays a guest (a client that is not the host).</summary>
        public static bool IsServer { get; set; } = true;
        public static bool IsClient => true;
        public static bool IsHost => true;
        public static bool IsOffline => false;
        public static Managing.NetworkManager NetworkManager => Managing.NetworkManager.Instance;
    }
}

namespace Il2CppFishNet.Managing
{
    public partial class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _instance;
        public static NetworkManager Instance => _instance ? _instance : (_instance = new GameObject("NetworkManager").AddComponent<NetworkManager>());
        public bool IsServer => InstanceFinder.IsServer;
        public bool IsClient => true;
        public bool IsHost => true;
        public bool IsOffline => false;
    }
}

namespace Il2CppFishNet.Object
{
    public partial class NetworkObject : MonoBehaviour
    {
        private static int _nextId;
        public int ObjectId { get; } = ++_nextId;
        public bool IsSpawned => gameObject && gameObject.activeInHierarchy;
        public bool IsServer => true;
        public bool IsClient => true;
        public bool IsHost => true;
        public bool IsOwner => true;
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => InstanceFinder.IsServer;
        public bool IsClient => true;
        public bool IsHost => true;
        public bool IsOwner => true;
        public bool IsSpawned => gameObject && gameObject.activeInHierarchy;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>() ?? gameObject.AddComponent<NetworkObject>();
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance ? _instance : null; protected set => _instance = value; }
        public static bool InstanceExists => _instance;
        protected virtual void Awake() { _instance = (T)this; }
        protected virtual void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
