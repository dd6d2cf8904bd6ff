// Stand-in for the game's Steam lobby (Il2CppScheduleOne.Networking) and Steamworks (Il2CppSteamworks): lobby members and P2P packets delivered in this process.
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

    /// <summary>The lobby's service (Steam); IsInLobby and IsHost are in GameInputHandlers.cs.</summary>
    public partial class Lobby : Singleton<Lobby>
    {
        public ILobbyService _lobbyService;
    }
}

namespace Il2CppSteamworks
{
    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendUnreliableNoDelay = 1, k_EP2PSendReliable = 2, k_EP2PSendReliableWithBuffering = 3 }

    public partial struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    /// <summary>Lobby owners and members, set by whoever makes the lobby (the world or a test).</summary>
    public static partial class SteamMatchmaking
    {
        public static readonly Dictionary<ulong, CSteamID> Owners = new();
        public static readonly Dictionary<ulong, List<CSteamID>> Members = new();
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Owners.TryGetValue(steamIDLobby.m_SteamID, out var o) ? o : default;
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Members.TryGetValue(steamIDLobby.m_SteamID, out var m) ? m.Count : 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => Members.TryGetValue(steamIDLobby.m_SteamID, out var m) && iMember >= 0 && iMember < m.Count ? m[iMember] : default;
    }

    public static partial class SteamUser
    {
        public static ulong LocalId = 76561190000000001UL;
        /// <summary>
        /// In this stub the id is a fixed value that can be set; Steam returns the signed-in user's
        /// id.
        /// </summary>
        public static CSteamID GetSteamID() => new(LocalId);
    }

    /// <summary>P2P packets: a send lands in the receiver's inbox for its channel; this process reads the local user's inbox.</summary>
    public static partial class SteamNetworking
    {
        public sealed class Packet { public ulong From; public byte[] Data; }
        private static readonly Dictionary<(ulong to, int channel), Queue<Packet>> Inboxes = new();
        public static readonly HashSet<ulong> AcceptedSessions = new();

        public static Queue<Packet> Inbox(ulong to, int channel)
        {
            if (!Inboxes.TryGetValue((to, channel), out var q)) Inboxes[(to, channel)] = q = new Queue<Packet>();
            return q;
        }

        public static void Reset() { Inboxes.Clear(); AcceptedSessions.Clear(); }

        /// <summary>Delivers a packet from one user to another (also how a test plays the remote peer).</summary>
        public static void Deliver(ulong from, ulong to, byte[] data, int channel) => Inbox(to, channel).Enqueue(new Packet { From = from, Data = (byte[])data.Clone() });

        /// <summary>
        /// The packet goes straight into the in-process inbox, the send type is ignored, and the
        /// result is always true; Steam sends over the network and can fail.
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            var data = new byte[cubData];
            System.Array.Copy(pubData, data, cubData);
            Deliver(SteamUser.LocalId, steamIDRemote.m_SteamID, data, nChannel);
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            var q = Inbox(SteamUser.LocalId, nChannel);
            pcubMsgSize = q.Count > 0 ? (uint)q.Peek().Data.Length : 0u;
            return q.Count > 0;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0; psteamIDRemote = default;
            var q = Inbox(SteamUser.LocalId, nChannel);
            if (q.Count == 0) return false;
            var p = q.Dequeue();
            pcubMsgSize = (uint)System.Math.Min(p.Data.Length, cubDest);
            System.Array.Copy(p.Data, pubDest, pcubMsgSize);
            psteamIDRemote = new CSteamID(p.From);
            return true;
        }

        /// <summary>
        /// In this stub the result is always true and packets arrive without it; Steam passes a new
        /// peer's packets only after this accept.
        /// </summary>
        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) => AcceptedSessions.Add(steamIDRemote.m_SteamID) || true;
    }
}
