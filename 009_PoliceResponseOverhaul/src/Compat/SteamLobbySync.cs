/*
 * Mirrors the host's wanted level, daily kills and streak to clients through Steam lobby data,
 * reaching SteamNetworkLib only by reflection. Resolve looks up the client type and its members
 * once, and EnsureClient creates the client and retries its initialization every three seconds
 * until it succeeds. Tick then either publishes, on the authoritative side, or pulls, on a client,
 * at most every 0.75 seconds. Publish writes the four keys only when a value has changed since the
 * last write. Pull feeds the read values into HeatTracker. Shutdown disposes the client and clears
 * every cached member so the next Tick resolves from scratch.
 */
using System;
using System.Globalization;
using System.Reflection;
using MelonLoader;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Heat;
using UnityEngine;

namespace PoliceResponseOverhaul.Compat;

/// <summary>
/// Optional peer-to-peer wanted-level sync via SteamNetworkLib (lobby data only).
/// Does not use SteamNetworkLib's message pump — only host writes SetLobbyData,
/// clients read GetLobbyData. Safe when SteamNetworkLib is absent.
///
/// SteamNetworkLib may be packaged under a renamed DLL (e.g. -Mono.dll / _Mono.dll).
/// We resolve the type by full name instead of hard-coding one output filename.
/// </summary>
public static class SteamLobbySync
{
    /// <summary>
    /// Lobby data keys; host and clients must use the same strings.
    /// </summary>
    private const string KeyHeat = "pro.heat";
    private const string KeyWanted = "pro.wanted";
    private const string KeyKills = "pro.kills";
    private const string KeyStreak = "pro.streak";

    private static readonly string[] AssemblyNames =
    {
        "SteamNetworkLib",
        "SteamNetworkLib-Mono",
        "SteamNetworkLib-Il2Cpp",
        "SteamNetworkLib_Mono",
        "SteamNetworkLib_IL2CPP"
    };

    /// <summary>
    /// Reflection handles cached by Resolve; the constructor and the two lobby data methods are
    /// required, while Dispose and the properties are optional.
    /// </summary>
    private static Type _clientType;
    private static ConstructorInfo _ctor;
    private static MethodInfo _tryInitialize;
    private static MethodInfo _setLobbyData;
    private static MethodInfo _getLobbyData;
    private static MethodInfo _dispose;
    private static PropertyInfo _isInitialized;
    private static PropertyInfo _isHost;
    private static PropertyInfo _isInLobby;
    private static PropertyInfo _versionCheckEnabled;
    /// <summary>
    /// The reflected client instance, created once and kept until Shutdown.
    /// </summary>
    private static object _client;
    /// <summary>
    /// Set before the lookup, so resolution runs only once until Shutdown, even when the type is
    /// not found.
    /// </summary>
    private static bool _resolved;
    private static bool _loggedMissing;
    private static bool _loggedReady;
    /// <summary>
    /// Unscaled time before which EnsureClient does not try to create or initialize the client
    /// again.
    /// </summary>
    private static float _nextInitAttempt;
    private static float _nextPullAt;

    /// <summary>
    /// Last published values; int.MinValue makes the first Publish after Reset see a change and
    /// write the keys.
    /// </summary>
    private static int _lastHeat = int.MinValue;
    private static int _lastKills = int.MinValue;
    private static int _lastStreak = int.MinValue;
    private static string _lastWanted = "";

    public static void Reset()
    {
        _lastHeat = int.MinValue;
        _lastKills = int.MinValue;
        _lastStreak = int.MinValue;
        _lastWanted = "";
        _nextPullAt = 0f;
    }

    public static void Shutdown()
    {
        // Dispose is invoked only if it was found; clearing _resolved makes the next Tick run the
        // type lookup again.
        Reset();
        try { _dispose?.Invoke(_client, null); } catch { }
        _client = null;
        _resolved = false;
        _loggedMissing = false;
        _loggedReady = false;
        _clientType = null;
        _ctor = null;
        _tryInitialize = null;
        _setLobbyData = null;
        _getLobbyData = null;
        _dispose = null;
        _isInitialized = null;
        _isHost = null;
        _isInLobby = null;
        _versionCheckEnabled = null;
    }

    public static void Tick()
    {
        if (!ModConfig.SteamLobbySyncEnabled.Value) return;
        if (!EnsureClient()) return;
        if (!IsInitialized()) return;
        if (!IsInLobby()) return;

        // Publish repeats its own checks and also requires the client to report IsHost.
        if (NetworkAuthority.IsAuthoritative)
        {
            Publish();
        }
        else
        {
            // Clients throttle reads to one pull every 0.75 seconds of unscaled time.
            if (Time.unscaledTime < _nextPullAt) return;
            _nextPullAt = Time.unscaledTime + 0.75f;
            Pull();
        }
    }

    public static void Publish()
    {
        if (!ModConfig.SteamLobbySyncEnabled.Value || !NetworkAuthority.IsAuthoritative) return;
        if (!EnsureClient() || !IsInitialized() || !IsHost() || !IsInLobby()) return;

        int heat = HeatTracker.Stars;
        int kills = HeatTracker.DailyKills;
        int streak = HeatTracker.Streak;
        string wanted = HeatTracker.PackWanted() ?? "";
        // Nothing is written when all four values match the last successful publish.
        if (heat == _lastHeat && kills == _lastKills && streak == _lastStreak && wanted == _lastWanted)
            return;

        // Bail early if Steam rejects this lobby (e.g. stale id on host).
        if (!SetData(KeyHeat, heat.ToString(CultureInfo.InvariantCulture))) return;
        // Failures on the remaining keys are ignored, and the cached values are still updated
        // below.
        SetData(KeyWanted, wanted);
        SetData(KeyKills, kills.ToString(CultureInfo.InvariantCulture));
        SetData(KeyStreak, streak.ToString(CultureInfo.InvariantCulture));

        _lastHeat = heat;
        _lastKills = kills;
        _lastStreak = streak;
        _lastWanted = wanted;
    }

    private static void Pull()
    {
        string wanted = GetData(KeyWanted);
        string heat = GetData(KeyHeat);
        // Both keys empty means the host has not published yet, so local state is left alone.
        if (string.IsNullOrEmpty(wanted) && string.IsNullOrEmpty(heat)) return;

        HeatTracker.ApplyRemoteWanted(wanted);
        // A missing or non-numeric value falls back to the client's current value, leaving it
        // unchanged.
        int kills = ParseInt(GetData(KeyKills), HeatTracker.DailyKills);
        int streak = ParseInt(GetData(KeyStreak), HeatTracker.Streak);
        // The heat key is only used for the emptiness check; the tier passed here is the client's
        // own CurrentTier.
        HeatTracker.ApplyRemoteSnapshot(HeatTracker.CurrentTier, kills, streak);
    }

    private static bool EnsureClient()
    {
        Resolve();
        if (_clientType == null) return false;

        if (_client != null && IsInitialized()) return true;
        // While backing off this reports only whether a client object exists; Tick still stops at
        // its IsInitialized check.
        if (Time.unscaledTime < _nextInitAttempt) return _client != null;

        if (_client == null)
        {
            try
            {
                _client = _ctor.Invoke(null);
                // Version checking is turned off only when that property exists and is writable.
                if (_versionCheckEnabled != null && _versionCheckEnabled.CanWrite)
                    _versionCheckEnabled.SetValue(_client, false);
            }
            catch (Exception e)
            {
                if (ModConfig.DebugLogging.Value)
                    MelonLogger.Warning("SteamNetworkLib client create failed: " + e.Message);
                _nextInitAttempt = Time.unscaledTime + 3f;
                return false;
            }
        }

        try
        {
            object ok = _tryInitialize.Invoke(_client, null);
            bool initOk = false;
            // A result that is not a bool counts as a failed initialization.
            if (ok is bool b) initOk = b;
            if (initOk)
            {
                // The ready message is logged once per resolution cycle.
                if (!_loggedReady)
                {
                    _loggedReady = true;
                    MelonLogger.Msg("SteamNetworkLib detected. Wanted-level sync uses lobby data only (no P2P pump).");
                }
                return true;
            }
        }
        catch (Exception e)
        {
            if (ModConfig.DebugLogging.Value)
                MelonLogger.Warning("SteamNetworkLib TryInitialize failed: " + e.Message);
        }

        _nextInitAttempt = Time.unscaledTime + 3f;
        return false;
    }

    private static void Resolve()
    {
        if (_resolved) return;
        _resolved = true;

        // Tries the known DLL names first, since the library may be shipped under a renamed
        // assembly.
        _clientType = GameAccess.FindLoadedType(
            "SteamNetworkLib.SteamNetworkClient",
            AssemblyNames);

        // Last resort: walk loaded assemblies by name pattern.
        if (_clientType == null)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name ?? "";
                // Case-insensitive match on any assembly whose name contains SteamNetworkLib.
                if (n.IndexOf("SteamNetworkLib", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _clientType = asm.GetType("SteamNetworkLib.SteamNetworkClient", false);
                if (_clientType != null) break;
            }
        }

        if (_clientType == null)
        {
            if (!_loggedMissing)
            {
                _loggedMissing = true;
                MelonLogger.Msg("SteamNetworkLib not found. Co-op still uses FishNet; client wanted HUD stays local until the host has the library.");
            }
            return;
        }

        _ctor = _clientType.GetConstructor(Type.EmptyTypes);
        _tryInitialize = _clientType.GetMethod("TryInitialize", Type.EmptyTypes);
        _setLobbyData = _clientType.GetMethod("SetLobbyData", new[] { typeof(string), typeof(string) });
        _getLobbyData = _clientType.GetMethod("GetLobbyData", new[] { typeof(string) });
        _dispose = _clientType.GetMethod("Dispose", Type.EmptyTypes);
        _isInitialized = _clientType.GetProperty("IsInitialized");
        _isHost = _clientType.GetProperty("IsHost");
        _isInLobby = _clientType.GetProperty("IsInLobby");
        _versionCheckEnabled = _clientType.GetProperty("VersionCheckEnabled");

        // Without these four members sync cannot work; clearing _clientType makes EnsureClient
        // return false until Shutdown allows a new lookup.
        if (_ctor == null || _tryInitialize == null || _setLobbyData == null || _getLobbyData == null)
        {
            MelonLogger.Warning("SteamNetworkLib loaded but lobby methods were missing. Wanted-level lobby sync disabled.");
            _clientType = null;
        }
    }

    private static bool IsInitialized() => ReadBool(_isInitialized);
    private static bool IsHost() => ReadBool(_isHost);
    private static bool IsInLobby() => ReadBool(_isInLobby);

    /// <summary>
    /// A missing property, a non-bool value or an exception all read as false, so a client without
    /// IsInLobby never gets past Tick's lobby check.
    /// </summary>
    private static bool ReadBool(PropertyInfo property)
    {
        try
        {
            object v = property?.GetValue(_client);
            if (v is bool b) return b;
            return false;
        }
        catch { return false; }
    }

    private static bool SetData(string key, string value)
    {
        try
        {
            _setLobbyData.Invoke(_client, new object[] { key, value });
            return true;
        }
        catch (Exception e)
        {
            if (ModConfig.DebugLogging.Value)
                MelonLogger.Warning("Steam lobby SetLobbyData failed: " + (e.InnerException?.Message ?? e.Message));
            return false;
        }
    }

    private static string GetData(string key)
    {
        // A non-string result or any exception gives null, which Pull treats as a missing key.
        try { return _getLobbyData.Invoke(_client, new object[] { key }) as string; }
        catch { return null; }
    }

    private static int ParseInt(string raw, int fallback)
    {
        // Parses with the invariant culture to match the invariant-culture strings written by
        // Publish.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return v;
        return fallback;
    }
}
