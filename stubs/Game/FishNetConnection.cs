// Stand-in for FishNet connections (Il2CppFishNet.Connection): the single host's connection.
namespace Il2CppFishNet.Connection
{
    public partial class NetworkConnection : Il2CppSystem.Object { }
}
