using Il2CppFishNet;
using Il2CppFishNet.Managing;

namespace PoliceResponseOverhaul.Authority;

/// <summary>
/// Central authority check.
/// Host owns all world-side spawning, despawn, and heat math.
/// </summary>
public static class NetworkAuthority
{
    /// <summary>
    /// True for the server or when offline. False if there is no NetworkManager or the check
    /// throws.
    /// </summary>
    public static bool IsAuthoritative
    {
        get
        {
            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null) return false;
                if (nm.IsServer) return true;
                // Neither server nor client: treat as local authority.
                if (!nm.IsServer && !nm.IsClient) return true;
                return false;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// True only for a client that is not also the server.
    /// </summary>
    public static bool IsClientOnly
    {
        get
        {
            try
            {
                var nm = InstanceFinder.NetworkManager;
                return nm != null && nm.IsClient && !nm.IsServer;
            }
            catch { return false; }
        }
    }
}
