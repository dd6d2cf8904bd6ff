// Stand-in for the SteamNetworkLib library: a lobby client in this process's own lobby (this peer hosts it).
using System;
using System.Collections.Generic;

namespace SteamNetworkLib
{
    public class SteamNetworkClient : IDisposable
    {
        /// <summary>The lobby's data, shared by every client in this process.</summary>
        public static readonly Dictionary<string, string> LobbyData = new();

        public bool IsInitialized { get; private set; }
        public bool IsHost => true;
        public bool IsInLobby => IsInitialized;
        public bool VersionCheckEnabled { get; set; } = true;

        public bool TryInitialize() => IsInitialized = true;
        public void SetLobbyData(string key, string value) => LobbyData[key] = value;
        public string GetLobbyData(string key) => LobbyData.TryGetValue(key, out var v) ? v : "";
        public void Dispose() => IsInitialized = false;
    }
}
