using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine;

/// <summary>
/// A player who joins later may miss the current special-customer phase. On the server, a few
/// seconds after a remote player spawns, this re-sends the current phase. It never creates a
/// visit and never rolls a crew; it only repeats what the server already has. The phase in which
/// a crew is on the way is not re-sent.
/// </summary>
internal static class LateJoinSync
{
    private const float DelaySeconds = 3f;

    /// <summary>
    /// Uses real time, which keeps running when the game's time scale is zero.
    /// </summary>
    private static float _sendAt = -1f; // real-time seconds when the re-send should run, -1 = not pending
    internal static bool Pending => _sendAt >= 0f;

    /// <summary>A new world was loaded: the pending re-send belongs to the old one and must not run.</summary>
    internal static void ResetForScene() => _sendAt = -1f;

    /// <summary>Schedule a re-send a few seconds after a remote player spawns (server only).</summary>
    internal static void OnPlayerSpawned(Il2CppScheduleOne.PlayerScripts.Player player)
    {
        if (!Settings.LateJoinSync || !GameRefs.IsServer) return;
        if (!GameRefs.Alive(player) || player.IsLocalPlayer) return;
        // A second spawn before the send moves the time later, so one send covers both players.
        _sendAt = Now() + DelaySeconds;
    }

    internal static void Tick(SpecialCustomerManager mgr)
    {
        if (_sendAt < 0f || Now() < _sendAt) return;
        // Cleared before the checks, so a send that is turned off or lands on a client is dropped,
        // not retried every tick.
        _sendAt = -1f;
        if (!Settings.LateJoinSync || !GameRefs.IsServer) return;
        var data = GameRefs.Data(mgr);
        if (data == null) return;

        int phase = (int)data.Phase;
        if (phase == (int)SpecialCustomerPhase.Departing)
        {
            // Re-sending this phase would repeat the "coming to town" popup for everyone.
            Log.Info("A player joined while a crew is on the way; not re-sending the phase (it would repeat the \"coming to town\" popup for everyone).");
            return;
        }

        // In Idle no crew is set, so an empty id is sent.
        var effect = phase == (int)SpecialCustomerPhase.Idle
            ? string.Empty
            : CrewCatalog.Canonical(data.GroupId);
        NotifyEcho.Send(mgr, effect, phase, data.DaysLeftInPhase);
        Log.Info($"A player joined: sent them the special-customer phase ({phase}, {Words.Count(data.DaysLeftInPhase, "sleep")} left).");
    }

    private static float Now()
    {
        try { return UnityEngine.Time.realtimeSinceStartup; } catch { return 0f; }
    }
}
