// Stand-in for the game's Steam lobby (Il2CppScheduleOne.Networking) and Steamworks (Il2CppSteamworks): members and P2P packets delivered in this process.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;

namespace Il2CppScheduleOne.Networking
{
    public partial class ILobbyService : Il2CppSystem.Object { }

    public partial class SteamLobbyService : ILobbyService
    {
        public CSteamID _localPlayerID;
        public CSteamID _lobbySteamID;
    }

    /// <summary>The Steam lobby the game is in (none by default).</summary>
    public partial class Lobby : Singleton<Lobby>
    {
        public ILobbyService _lobbyService;
        public bool IsInLobby;
        public bool IsHost;
    }
}

namespace Il2CppSteamworks
{
    public partial struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static partial class SteamMatchmaking
    {
        /// <summary>Lobby id to owner; set by whoever creates the lobby.</summary>
        public static readonly Dictionary<ulong, CSteamID> Owners = new();
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Owners.TryGetValue(steamIDLobby.m_SteamID, out var o) ? o : default;
    }
}
