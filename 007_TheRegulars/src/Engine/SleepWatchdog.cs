using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Notices a night the game skipped the special customers: a sleep went by, the game sent no phase notify and the
    /// save is exactly as it was before the sleep. It then moves them along itself (one sleep off the count, the stuck
    /// phase-transition flag cleared, every player told) and raises an alert. Host only.
    /// </summary>
    internal static class SleepWatchdog
    {
        private static bool _hasBaseline;
        private static string _baseline;
        private static int _baselineSleeps;
        private static bool _gameNotified;

        /// <summary>How often it stepped in this scene.</summary>
        internal static int Fires { get; private set; }

        internal static string Describe =>
            _hasBaseline ? _baseline + " sleeps=" + _baselineSleeps + " gameNotified=" + _gameNotified : "none";

        internal static void ResetForScene()
        {
            _hasBaseline = false;
            _baseline = null;
            _baselineSleeps = 0;
            _gameNotified = false;
            Fires = 0;
        }

        /// <summary>The game sent a phase notify of its own.</summary>
        internal static void NoteGameNotify() => _gameNotified = true;

        /// <summary>
        /// Called while the player is surely awake: after a sleep, compares the save with the one taken before it;
        /// then takes the new baseline.
        /// </summary>
        internal static void CaptureAwake(SpecialCustomerSaveData data)
        {
            if (data == null) return;
            string now = Fingerprint(data);
            int sleeps = SleepCycle.SleepCount;
            if (_hasBaseline && sleeps > _baselineSleeps && !_gameNotified && now == _baseline && Settings.SleepWatchdog)
            {
                Guard.Run("SleepWatchdog", delegate { Fire(data); });
                now = Fingerprint(data);
            }
            _hasBaseline = true;
            _baseline = now;
            _baselineSleeps = sleeps;
            _gameNotified = false;
        }

        private static void Fire(SpecialCustomerSaveData data)
        {
            var mgr = GameRefs.Manager;
            if (mgr == null) return;
            Fires++;
            mgr._inPhaseTransition = false;
            if (data.DaysLeftInPhase > 1) data.DaysLeftInPhase--;
            int phase = (int)data.Phase;
            NotifyEcho.Send(mgr, phase == 0 ? string.Empty : CrewCatalog.Canonical(data.GroupId), phase, data.DaysLeftInPhase);
            Log.Warn("The game skipped the special customers last night; moved them along (" + PhaseState.Of(data) + ").");
            Alerts.QueueWatchdog();
            Engine.MarkDirty();
        }

        // Everything the game's nightly step changes: phase, crew, count, the luck and every crew's days since a visit.
        private static string Fingerprint(SpecialCustomerSaveData data)
        {
            int since = 0;
            foreach (var g in GameRefs.GroupData(data)) since += g.DaySinceLastVisit;
            return PhaseState.Of(data) + " since=" + since;
        }
    }
}
