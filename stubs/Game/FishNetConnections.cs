// Stand-in for FishNet connections: the single host's own client connection, which owns the local network objects.
using Il2CppFishNet.Connection;

namespace Il2CppFishNet.Connection
{
    public partial class NetworkConnection
    {
        public NetworkConnection(int clientId) { ClientId = clientId; }
        public int ClientId { get; }
        public bool IsActive => true;
    }
}

namespace Il2CppFishNet.Managing.Client
{
    public partial class ClientManager
    {
        public NetworkConnection Connection { get; } = new NetworkConnection(0);
    }
}

namespace Il2CppFishNet
{
    public static partial class InstanceFinder
    {
        public static Managing.Client.ClientManager ClientManager { get; } = new();
    }
}

namespace Il2CppFishNet.Object
{
    public partial class NetworkBehaviour
    {
        /// <summary>
        /// This is always the local client's connection here, whereas FishNet returns whichever
        /// connection actually owns the network object.
        /// </summary>
        public NetworkConnection Owner => InstanceFinder.ClientManager.Connection;
        public int OwnerId => Owner.ClientId;
    }
}
