using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.DevUtilities;

namespace QuadeMex
{
    /// <summary>
    /// Makes the location-picker redirect work on multiplayer NON-HOST clients.
    ///
    /// Client: the picked target is sent to the server via Player.SendValue on a private
    /// variableName ("SDL_REDIRECT_REQ_1").
    ///
    /// Server: the SendValue RPC reader is wrapped to capture the incoming connection; a prefix on
    /// the SendValue body intercepts our variableName, validates the request (active connection,
    /// caller owns the Player, well-formed value, defined window, known delivery GUID) and stores
    /// it as pending, bypassing the original body. All other SendValue calls are untouched.
    ///
    /// Accept: the ContractAccepted RPC reader is wrapped to capture the accepting connection; a
    /// prefix on Customer.ContractAccepted matches a pending request by (clientId + NPC GUID),
    /// checks TTL and window, and sets the offered contract's delivery location.
    ///
    /// Cleanup: a new request from the same client/NPC overwrites the old one, TTL expiry, Reset.
    /// </summary>
    internal static class DeliveryRedirectAuthority
    {
        // Private variableName used for redirect requests.
        // Value content format: "<npcGuid>|<deliveryGuid>|<windowValue as EDealWindow int>".
        private const string ChannelTag = "SDL_REDIRECT_REQ_1";
        /// <summary>
        /// A request must be consumed by a matching accept within 10 s of reaching the server;
        /// realtimeSinceStartup ignores timeScale and pauses.
        /// </summary>
        private const float PendingTtlSeconds = 10.0f;

        public enum LobbyStatus { Solo, Host, Client, Unknown }

        // Per-thread stack of incoming FishNet connections (kept as object, read via reflection).
        [ThreadStatic] private static Stack<object> _incomingConnections;
        // Per-thread connection that is accepting the current contract.
        [ThreadStatic] private static object _acceptingConnection;

        /// <summary>
        /// Whether all hooks of this class were installed.
        /// </summary>
        public static bool IsReady { get; private set; }

        // ---- Lobby status (cached, for consumer gating) ------------------
        private const float LobbyStatusCacheSeconds = 0.5f;
        private static LobbyStatus _cachedLobbyStatus = LobbyStatus.Unknown;
        /// <summary>
        /// -999 makes the first call always recompute, e.g. at now = 3.2 the difference is 1002.2,
        /// well above 0.5.
        /// </summary>
        private static float _lobbyStatusCacheTime = -999f;

        /// <summary>
        /// Returns lobby status for logging/consumer gating. Cached for <see cref="LobbyStatusCacheSeconds"/>.
        /// </summary>
        public static LobbyStatus GetLobbyStatus()
        {
            float now = Time.realtimeSinceStartup;
            // Cached at 10.0, a call at 10.4 returns the cached value and a call at 10.5
            // recomputes.
            if (now - _lobbyStatusCacheTime < LobbyStatusCacheSeconds)
                return _cachedLobbyStatus;

            _cachedLobbyStatus = ComputeLobbyStatus();
            _lobbyStatusCacheTime = now;
            return _cachedLobbyStatus;
        }

        /// <summary>
        /// Forces a lobby-status cache refresh on next call.
        /// </summary>
        public static void InvalidateLobbyStatusCache()
        {
            _lobbyStatusCacheTime = -999f;
        }

        private static LobbyStatus ComputeLobbyStatus()
        {
            try
            {
                var lobby = Singleton<Lobby>.Instance;
                // No Lobby singleton yet counts as Unknown, not Solo.
                if (lobby == null)
                    return LobbyStatus.Unknown;

                if (lobby.IsInLobby == false)
                    return LobbyStatus.Solo;

                if (lobby.IsHost == true)
                {
                    // Host Listen Server in solo game has 1 player (self), in MP ≥ 2.
                    int count = 0;
                    var list = Player.PlayerList;
                    if (list != null) count = list.Count;
                    // A host alone in its lobby reports Solo; a null PlayerList counts as 0
                    // players and also gives Solo.
                    return count > 1 ? LobbyStatus.Host : LobbyStatus.Solo;
                }

                // In a lobby but not host means this instance is a client.
                return LobbyStatus.Client;
            }
            catch (Exception ex)
            {
                LogErr("ComputeLobbyStatus", ex);
                return LobbyStatus.Unknown;
            }
        }

        // -------- Internals (logging via Main) ---------
        private static void LogWarn(string msg) => Main.LogWarning("[DeliveryRedirectAuthority] " + msg);
        private static void LogErr(string where, Exception ex) => Main.LogError("[DeliveryRedirectAuthority] " + where + ": " + ex);

        /// <summary>Clears pending entries and captured connections.</summary>
        public static void Reset()
        {
            _waiting.Clear();
            // The connection stack and accepting connection are ThreadStatic, so this clears only
            // the calling thread's copies.
            if (_incomingConnections != null) _incomingConnections.Clear();
            _acceptingConnection = null;
            InvalidateLobbyStatusCache();
        }

        /// <summary>
        /// Keyed by MakeKey(clientId, npcGuid): one pending request per client/NPC pair, and a
        /// newer request replaces the older one.
        /// </summary>
        private static readonly Dictionary<string, PendingReq> _waiting =
            new Dictionary<string, PendingReq>();

        private sealed class PendingReq
        {
            public string   DeliveryGuid;
            public int      WindowValue;
            public bool     TrackContract;
            public float    CreatedAt;
        }

        private static void RemoveStale()
        {
            float now = Time.realtimeSinceStartup;
            // Keys are collected first because removing from a Dictionary during foreach throws
            // InvalidOperationException.
            List<string> removeKeys = null;
            foreach (var kv in _waiting)
            {
                // Strictly greater: an entry exactly 10.0 s old is kept.
                if (now - kv.Value.CreatedAt > PendingTtlSeconds)
                {
                    if (removeKeys == null) removeKeys = new List<string>();
                    removeKeys.Add(kv.Key);
                }
            }
            if (removeKeys != null)
                foreach (var k in removeKeys) _waiting.Remove(k);
        }

        private static string MakeKey(int clientId, string npcGuid)
        {
            // Invariant formatting keeps keys identical across locales, e.g. client 3 gives "3|"
            // followed by the NPC GUID.
            return clientId.ToString(CultureInfo.InvariantCulture) + "|" + npcGuid;
        }

        // ------------------------- Client side ------------------------
        /// <summary>
        /// Sends the picked target location to the server. Only sent when the local player is
        /// spawned and owned.
        /// </summary>
        public static void SubmitRedirectRequest(Customer customer, EDealWindow window, bool trackContract, string targetLocationName)
        {
            try
            {
                // Every early return here sends nothing, so vanilla delivery stays in place on the
                // server.
                if (customer == null) return;

                string npcGuid, deliveryGuid;
                if (!NPCHelper.TryGetInfo(customer.NPC, out npcGuid, out _)) return;
                if (!LocationManager.locationGuids.TryGetValue(targetLocationName, out deliveryGuid))
                {
                    LogWarn("Target location '" + targetLocationName + "' has no known GUID, skipping request");
                    return;
                }

                GameObject playerObj = Utils.FindPlayer();
                Player p = playerObj != null ? playerObj.GetComponent<Player>() : null;
                // Only sent through a spawned Player this client owns; the server rejects requests
                // whose Player owner differs from the sending connection.
                if (p == null || !p.IsSpawned || !p.IsOwner)
                {
                    LogWarn("Local player not ready, cannot submit redirect request");
                    return;
                }

                // For window value 2 the payload is "<npcGuid>|<deliveryGuid>|2"; the server
                // splits on '|', so neither GUID may contain '|'.
                string payload = npcGuid + "|" + deliveryGuid + "|" +
                                 ((int)window).ToString(CultureInfo.InvariantCulture);
                // trackContract travels in the sendToOwner slot and comes back as sendToOwner in
                // InterceptSendValue.
                p.SendValue(ChannelTag, payload, trackContract);
                Main.DebugLog("[Authority] Redirect request sent: " + NPCHelper.ShortGuid(npcGuid) +
                              " -> " + targetLocationName);
            }
            catch (Exception ex)
            {
                LogErr("SubmitRedirectRequest", ex);
            }
        }

        private static void CaptureIncomingConnection(object conn)
        {
            // A stack per thread lets nested reader calls each see their own connection; the
            // finalizer pops what this pushed.
            if (_incomingConnections == null) _incomingConnections = new Stack<object>();
            _incomingConnections.Push(conn);
        }

        /// <summary>
        /// As a finalizer this runs even when the reader throws, keeping pushes and pops balanced;
        /// returning the exception lets it propagate unchanged.
        /// </summary>
        private static Exception ReleaseIncomingConnection(Exception __exception)
        {
            if (_incomingConnections != null && _incomingConnections.Count > 0)
                _incomingConnections.Pop();
            return __exception; // do not swallow any original SendValue exceptions
        }

        /// <summary>
        /// Prefix on Player.RpcLogic___SendValue_*. For our variableName: validates the request
        /// against the captured connection and stores it in _waiting, then returns false to bypass
        /// the original body. For all other SendValue calls the prefix returns true and the original
        /// body runs unchanged.
        /// </summary>
        private static bool InterceptSendValue(
            Player __instance, string variableName, string value, bool sendToOwner)
        {
            // The exact ordinal tag match is the only thing that separates our requests from game
            // SendValue traffic.
            if (!string.Equals(variableName, ChannelTag, StringComparison.Ordinal))
                return true; // every other SendValue: full vanilla handling

            try
            {
                // Peek, not Pop: the reader's finalizer owns removal.
                object conn = _incomingConnections != null && _incomingConnections.Count > 0
                    ? _incomingConnections.Peek() : null;
                // Without a connection captured by the RPC reader the request is dropped, and our
                // tag still bypasses the original body.
                if (conn == null)
                {
                    return false;
                }

                bool active;
                int clientId;
                if (!TryReadConnection(conn, out active, out clientId) || active == false)
                {
                    LogWarn("Rejected redirect request: connection not active/unresolvable");
                    return false;
                }
                // A request only counts for the client that owns the receiving Player; ReadOwnerId
                // gives int.MinValue when the property can't be read.
                if (__instance == null || ReadOwnerId(__instance) != clientId)
                {
                    LogWarn("Rejected redirect request: ownership mismatch (clientId=" + clientId + ")");
                    return false;
                }

                // A null value becomes empty and yields one part; an extra '|' yields more than
                // three; both are rejected.
                string[] parts = (value ?? string.Empty).Split('|');
                int windowValue;
                if (parts.Length != 3 ||
                    !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out windowValue) ||
                    !Enum.IsDefined(typeof(EDealWindow), windowValue))
                {
                    LogWarn("Rejected malformed redirect request (clientId=" + clientId + ")");
                    return false;
                }

                // The NPC GUID is not validated here; an unknown NPC never matches an accept and
                // ages out via the TTL.
                string npcGuid = parts[0];
                string deliveryGuid = parts[1];
                // "Unknown" is what GetLocationNameByGuid returns for a GUID it cannot resolve.
                if (LocationManager.GetLocationNameByGuid(deliveryGuid) == "Unknown")
                {
                    LogWarn("Rejected redirect request: unknown delivery GUID '" + deliveryGuid + "'");
                    return false; // bogus GUID must not enter _waiting
                }

                // Expired entries are pruned only when requests or accepts arrive; no timer runs.
                RemoveStale();
                string key = MakeKey(clientId, npcGuid);
                _waiting[key] = new PendingReq
                {
                    DeliveryGuid     = deliveryGuid,
                    WindowValue      = windowValue,
                    TrackContract    = sendToOwner,
                    CreatedAt        = Time.realtimeSinceStartup
                };
            }
            catch (Exception ex)
            {
                // Even after an exception the method returns false, so our tag never reaches the
                // original body.
                LogErr("InterceptSendValue", ex);
            }

            return false; // bypass the original body for our variableName
        }

        // ------------------- Server side authority ------------------------
        private static void CaptureAcceptingConnection(object conn)
        {
            // A single slot rather than a stack; the finalizer clears it once the reader returns
            // or throws.
            _acceptingConnection = conn;
        }

        private static Exception ReleaseAcceptingConnection(Exception __exception)
        {
            _acceptingConnection = null;
            return __exception;
        }

        /// <summary>
        /// Prefix on Customer.ContractAccepted. If a matching pending request exists for the
        /// accepting connection and NPC, redirects the offered contract's delivery location.
        /// </summary>
        private static void ApplyPendingRedirectOnAccept(Customer __instance, EDealWindow window, bool trackContract)
        {
            try
            {
                object conn = _acceptingConnection;
                // Set only while inside the ContractAccepted RPC reader, so accepts that do not
                // come through that reader stay vanilla.
                if (conn == null) return;

                string npcGuid, npcName;
                if (__instance == null || !NPCHelper.TryGetInfo(__instance.NPC, out npcGuid, out npcName))
                {
                    LogWarn("Cannot resolve customer/NPC on acceptance");
                    return;
                }

                bool active;
                int clientId;
                // Only the client id is used here; the active flag is not checked at accept time.
                if (!TryReadConnection(conn, out active, out clientId)) return;

                RemoveStale();
                string key = MakeKey(clientId, npcGuid);
                PendingReq req;
                if (!_waiting.TryGetValue(key, out req))
                    return; // no redirect request for this client/NPC — vanilla only

                // Removed before the checks, so an expired or mismatched request is consumed and
                // cannot apply to a later accept.
                _waiting.Remove(key);

                bool expired = Time.realtimeSinceStartup - req.CreatedAt > PendingTtlSeconds;
                // The window picked on the client must equal the window being accepted, e.g. a
                // request for 1 and an accept for 2 discards the redirect.
                bool windowMismatch = req.WindowValue != (int)window;
                if (expired || windowMismatch)
                {
                    LogWarn("Rejected redirect apply: expired=" + expired +
                            " windowMismatch=" + windowMismatch + " (clientId=" + clientId + ")");
                    return;
                }

                var info = __instance.OfferedContractInfo;
                if (info == null)
                {
                    LogWarn("No OfferedContractInfo at accept time for " + npcGuid);
                    return;
                }

                // Resolved again because the location table may have changed since the request was
                // stored.
                string name = LocationManager.GetLocationNameByGuid(req.DeliveryGuid);
                if (name == "Unknown")
                {
                    LogWarn("Delivery GUID no longer resolvable at apply time: " + req.DeliveryGuid);
                    return;
                }

                // Set in the prefix, before the original ContractAccepted body runs.
                info.DeliveryLocationGUID = req.DeliveryGuid;
                // Statistics count only redirects that were actually applied.
                Statistics.IncrementStatistics(name);
                Main.Log("═══════════════════════════════════════");
                Main.Log("[MANUAL-CLIENT] OK " + npcName + " (client " + clientId + ")");
                Main.Log("  → Redirected: " + name);
                Main.Log("═══════════════════════════════════════");
            }
            catch (Exception ex)
            {
                LogErr("ApplyPendingRedirectOnAccept", ex);
            }
        }

        // ----------------- Field reading / ownership ----------------------
        private static bool TryReadConnection(object conn, out bool active, out int clientId)
        {
            active = false; clientId = -1;
            if (conn == null) return false;
            try
            {
                // The PropertyInfos are cached from the first connection's type and reused for
                // every later connection.
                if (_pActive == null) _pActive = conn.GetType().GetProperty("IsActive");
                if (_pClientId == null) _pClientId = conn.GetType().GetProperty("ClientId");
                if (_pActive == null || _pClientId == null) return false;
                active = (bool)_pActive.GetValue(conn);
                // An unexpected property type makes the cast throw; the catch turns that into
                // false.
                clientId = (int)_pClientId.GetValue(conn);
                return true;
            }
            catch (Exception ex)
            {
                LogErr("TryReadConnection", ex);
                return false;
            }
        }

        private static int ReadOwnerId(Player player)
        {
            try
            {
                if (_pOwnerId == null) _pOwnerId = typeof(Player).GetProperty("OwnerId");
                if (_pOwnerId != null) return (int)_pOwnerId.GetValue(player);
            }
            catch (Exception ex)
            {
                LogErr("ReadOwnerId", ex);
            }
            return int.MinValue;
        }

        private static PropertyInfo _pActive;
        private static PropertyInfo _pClientId;
        private static PropertyInfo _pOwnerId;

        // ------------------------- Hook setup -----------------------------
        public static void TryInitialize(Harmony harmony)
        {
            // Non-short-circuit &= still attempts every hook after an earlier one fails.
            bool ready = true;
            try
            {
                // Server: capture SendValue RPC connection (RpcReader___Server_SendValue_*)
                ready &= PatchByPrefix(harmony,
                    typeof(Player),
                    "RpcReader___Server_SendValue_",
                    "CaptureIncomingConnection", "ReleaseIncomingConnection");

                // INTERCEPT: bypass the SendValue body when it carries our variableName.
                ready &= PatchByPrefix(harmony,
                    typeof(Player),
                    "RpcLogic___SendValue_",
                    "InterceptSendValue", null);

                // Server: capture accepting connection (RpcReader___Server_SendContractAccepted_*)
                ready &= PatchByPrefix(harmony,
                    typeof(Customer),
                    "RpcReader___Server_SendContractAccepted_",
                    "CaptureAcceptingConnection", "ReleaseAcceptingConnection");

                // Server: on contract accept, apply a matching pending redirect.
                ready &= PatchContractAccepted(harmony);

                // True only when all four hooks were installed; hooks that did install stay active
                // even when this is false.
                IsReady = ready;
                if (ready)
                {
                    Main.Log(Main.C_DIM + "--------------------------------------------------" + Main.C_RST);
                    Main.Log(Main.FmtStatus("REDIRECT_AUTH", "Multiplayer redirect authority active", "OK", Main.C_OK, 62));
                    Main.Log(Main.FmtSub("└─", "Non-host clients now redirect via server validation"));
                    Main.Log(Main.C_DIM + "--------------------------------------------------" + Main.C_RST);
                }
                else
                {
                    Main.LogWarning(Main.C_WARN + "[REDIRECT_AUTH]" + Main.C_RST + " " +
                        Main.C_DIM + "Not fully initialized on this game build — non-host clients will NOT redirect (host-only redirect stays safe)." + Main.C_RST);
                }
            }
            catch (Exception ex)
            {
                // Hooks patched before the exception stay in place.
                IsReady = false;
                // Non-critical: the rest of the mod keeps running.
                LogWarn("Init failed (non-critical): " + ex.Message);
            }
        }

        /// <summary>
        /// Patches the first method whose name starts with <paramref name="methodPrefix"/> (generated names vary per build).
        /// </summary>
        private static bool PatchByPrefix(Harmony harmony, Type targetType, string methodPrefix,
            string prefixMethodName, string finalizerMethodNameOrNull)
        {
            MethodInfo target = null;
            foreach (var mi in targetType.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                                     BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only the first match in GetMethods order is patched; any further methods sharing
                // the prefix are left alone.
                if (mi.Name.StartsWith(methodPrefix, StringComparison.Ordinal)) { target = mi; break; }
            }
            if (target == null)
            {
                LogWarn("Method starting with '" + methodPrefix + "' not found on " + targetType.Name +
                        " — game/FishNet version mismatch?");
                return false;
            }

            // A name that resolves to no method leaves that slot unpatched.
            var prefix = typeof(DeliveryRedirectAuthority).GetMethod(prefixMethodName,
                BindingFlags.Static | BindingFlags.NonPublic);
            var finalizer = finalizerMethodNameOrNull != null
                ? typeof(DeliveryRedirectAuthority).GetMethod(finalizerMethodNameOrNull,
                    BindingFlags.Static | BindingFlags.NonPublic)
                : null;

            harmony.Patch(target,
                prefix: prefix != null ? new HarmonyMethod(prefix) : null,
                postfix: null,
                finalizer: finalizer != null ? new HarmonyMethod(finalizer) : null);
            return true;
        }

        private static bool PatchContractAccepted(Harmony harmony)
        {
            var managerType = typeof(Customer);
            // Exact signature match; a different parameter list returns null and the hook is
            // reported as missing.
            var target = AccessTools.Method(managerType, "ContractAccepted",
                new Type[] { typeof(EDealWindow), typeof(bool), typeof(Dealer) });
            if (target == null)
            {
                LogWarn("Customer.ContractAccepted(EDealWindow,bool,Dealer) not found — signature changed?");
                return false;
            }

            var prefix = typeof(DeliveryRedirectAuthority).GetMethod("ApplyPendingRedirectOnAccept",
                BindingFlags.Static | BindingFlags.NonPublic);
            harmony.Patch(target,
                prefix: new HarmonyMethod(prefix),
                postfix: null,
                finalizer: null);
            return true;
        }
    }
}
