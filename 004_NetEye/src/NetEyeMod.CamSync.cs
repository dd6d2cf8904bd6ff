/*
 * Shares camera pan and tilt between lobby members over Steam peer-to-peer packets. Each Tick
 * accepts sessions with peers every AcceptInterval, reads up to MaxPacketsPerTick packets into one
 * shared buffer for Handle, and on a client re-sends an aim request to the host until an aim
 * arrives or the attempts run out. Handle answers a request on the host with one aim packet per
 * camera, applies an incoming aim to the camera whose key matches, and on the host relays it to
 * every peer but the sender. OnLocalAimChanged sends local turns, but not while _applyingRemote is
 * set, so an applied remote aim is not echoed back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;

namespace NetEye;

public sealed partial class NetEyeMod
{
    // Camera aim shared over the Steam lobby. A packet is 'N' 'E' <proto> <msg>, then for MsgAim
    // <key length><key UTF-8><pan f32><tilt f32>. A client asks the host for every aim once its
    // cameras are loaded (MsgRequest); whoever turns a camera sends its aim to the others, and
    // the host passes an aim from one client on to the rest.
    public static partial class CamSync
    {
        private static float _acceptTimer;
        /// <summary>
        /// Every read reuses this buffer, and Handle parses it in place; anything kept past the
        /// call must be copied out.
        /// </summary>
        private static readonly byte[] _buf = new byte[MaxPacketBytes];

        private static bool InLobby(out Lobby lobby, out SteamLobbyService svc)
        {
            lobby = null; svc = null;
            // A failing singleton lookup leaves lobby null and counts as not being in a lobby.
            try { lobby = Singleton<Lobby>.Instance; } catch { }
            if (lobby == null || !lobby.IsInLobby) return false;
            svc = SteamSvc(lobby);
            return svc != null;
        }

        private static List<CSteamID> Peers(Lobby lobby, SteamLobbyService svc)
        {
            var list = new List<CSteamID>();
            // The local id and id 0 are left out, so no packet is addressed to the local player.
            ulong me = LocalSteamId(lobby);
            int n = SteamMatchmaking.GetNumLobbyMembers(svc._lobbySteamID);
            for (int i = 0; i < n; i++)
            {
                var m = SteamMatchmaking.GetLobbyMemberByIndex(svc._lobbySteamID, i);
                if (m.m_SteamID != 0 && m.m_SteamID != me) list.Add(m);
            }
            return list;
        }

        public static void Tick()
        {
            if (!Active || !InLobby(out Lobby lobby, out SteamLobbyService svc)) return;
            float dt = Time.unscaledDeltaTime;
            // Sessions with the lobby's members are accepted once a second.
            _acceptTimer += dt;
            if (_acceptTimer >= AcceptInterval)
            {
                _acceptTimer = 0f;
                foreach (var p in Peers(lobby, svc)) SteamNetworking.AcceptP2PSessionWithUser(p);
            }
            // Packets beyond MaxPacketsPerTick stay queued for the next Tick.
            for (int n = 0; n < MaxPacketsPerTick && SteamNetworking.IsP2PPacketAvailable(out uint size, Channel); n++)
            {
                if (!SteamNetworking.ReadP2PPacket(_buf, (uint)_buf.Length, out uint got, out CSteamID from, Channel)) break;
                // A packet reported larger than the buffer is skipped instead of parsed.
                if (size > MaxPacketBytes) continue;
                Handle(lobby, svc, _buf, (int)got, from);
            }
            // A client keeps asking the host until an answer comes or the attempts run out.
            if (_pendingRequest && !lobby.IsHost)
            {
                _requestTimer += dt;
                if (_requestTimer >= RequestInterval)
                {
                    _requestTimer = 0f;
                    // After MaxRequestAttempts sends, the client stops asking and keeps whatever
                    // aims it has.
                    if (_requestAttempts >= MaxRequestAttempts) { _pendingRequest = false; return; }
                    _requestAttempts++;
                    ulong host = HostSteamId();
                    if (host != 0) Send(new CSteamID(host), Header(MsgRequest));
                    if (Dbg) MelonLogger.Msg($"[NetEye] CamSync: aim request {_requestAttempts} to host {host}.");
                }
            }
        }

        private static void Handle(Lobby lobby, SteamLobbyService svc, byte[] b, int len, CSteamID from)
        {
            // The length check comes first so that b[0] to b[3] are inside the received bytes.
            if (len < HeaderLen || b[0] != Magic0 || b[1] != Magic1 || b[2] != Proto) return;
            var m = NetEyeMod.Instance;
            if (m == null) return;
            if (b[3] == MsgRequest)
            {
                if (!lobby.IsHost) return;
                foreach (var c in m._cameras) if (c != null) Send(from, AimPacket(c));
                return;
            }
            if (b[3] != MsgAim || len < HeaderLen + 1) return;
            // The key length is one byte. For a one-byte key, kl = 1, the packet must hold
            // HeaderLen + 10 bytes, pan starts at HeaderLen + 2 and tilt at HeaderLen + 6.
            int kl = b[HeaderLen];
            if (kl == 0 || kl > MaxKeyLen || len < HeaderLen + 1 + kl + 8) return;
            string key = Encoding.UTF8.GetString(b, HeaderLen + 1, kl);
            float pan = BitConverter.ToSingle(b, HeaderLen + 1 + kl);
            float tilt = BitConverter.ToSingle(b, HeaderLen + 5 + kl);
            if (float.IsNaN(pan) || float.IsNaN(tilt)) return;
            // Any valid aim counts as the host's answer and stops the retries, even if no local
            // camera matches its key.
            if (!lobby.IsHost) _pendingRequest = false;
            foreach (var c in m._cameras)
            {
                if (c == null || CamKey(c) != key) continue;
                // The flag makes OnLocalAimChanged do nothing while this aim is applied, and
                // finally clears it even if applying throws.
                _applyingRemote = true;
                try
                {
                    c.SetPanTilt(pan, tilt);
                    m.RememberVanillaAim(c);
                    m.RequestSnapshot(c);
                    m._camerasDirty = true;
                }
                finally { _applyingRemote = false; }
                if (Dbg) MelonLogger.Msg($"[NetEye] CamSync: '{c.Name}' aimed by {from.m_SteamID} -> pan {pan:F1} tilt {tilt:F1}.");
                break;
            }
            // The host passes a client's aim on to the other clients.
            if (lobby.IsHost)
            {
                // The relay gets its own copy of the first len bytes, because _buf is overwritten
                // by the next read.
                var relay = new byte[len];
                Array.Copy(b, relay, len);
                foreach (var p in Peers(lobby, svc)) if (p.m_SteamID != from.m_SteamID) Send(p, relay);
            }
        }

        // A local pan/tilt is sent to every other member (not while applying a remote one).
        internal static void OnLocalAimChanged(NetEyeCamera c)
        {
            if (c == null || _applyingRemote || !Active || !InLobby(out Lobby lobby, out SteamLobbyService svc)) return;
            var pkt = AimPacket(c);
            if (pkt == null) return;
            foreach (var p in Peers(lobby, svc)) Send(p, pkt);
        }

        // Once a client has its cameras, it asks the host for their aim.
        public static void OnCamerasReady()
        {
            if (!Active || !InLobby(out Lobby lobby, out _) || lobby.IsHost) return;
            _pendingRequest = true;
            _requestAttempts = 0;
            // Presetting the timer to the interval sends the first request on the next Tick
            // instead of one interval later.
            _requestTimer = RequestInterval;
        }

        private static byte[] Header(byte msg) => new[] { Magic0, Magic1, Proto, msg };

        private static byte[] AimPacket(NetEyeCamera c)
        {
            byte[] key = Encoding.UTF8.GetBytes(CamKey(c));
            // An empty key or one longer than MaxKeyLen gives null, which Send ignores.
            if (key.Length == 0 || key.Length > MaxKeyLen) return null;
            var b = new byte[HeaderLen + 1 + key.Length + 8];
            Array.Copy(Header(MsgAim), b, HeaderLen);
            b[HeaderLen] = (byte)key.Length;
            Array.Copy(key, 0, b, HeaderLen + 1, key.Length);
            // Pan and tilt are written in BitConverter's byte order, the same order Handle reads
            // them back in.
            BitConverter.GetBytes(c.PanDeg).CopyTo(b, HeaderLen + 1 + key.Length);
            BitConverter.GetBytes(c.TiltDeg).CopyTo(b, HeaderLen + 5 + key.Length);
            return b;
        }

        private static void Send(CSteamID to, byte[] pkt)
        {
            if (pkt == null || to.m_SteamID == 0) return;
            SteamNetworking.SendP2PPacket(to, pkt, (uint)pkt.Length, EP2PSend.k_EP2PSendReliable, Channel);
        }
    }
}
