using System;
using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine
{
    /// <summary>
    /// The nightly driver on the host. At sleep start, before the game's roll: steering and the luck setting. At sleep
    /// end the steering stash goes back, and on the next frame, once the game has finished its own step, the rest:
    /// a steered pick, the warning, stay and between-visits nights, the first-visit repair and the stay ledger.
    /// </summary>
    internal static class SleepCycle
    {
        private static int _prePhase = -1;
        private static int _postFrame;

        /// <summary>From sleep start until the post-sleep step is done.</summary>
        internal static bool InSleep { get; private set; }

        /// <summary>The sleep ended and its post-sleep step has not run yet.</summary>
        internal static bool PostPending { get; private set; }

        /// <summary>Sleeps handled in this scene.</summary>
        internal static int SleepCount { get; private set; }

        internal static void ResetForScene()
        {
            InSleep = false;
            PostPending = false;
            SleepCount = 0;
            _prePhase = -1;
        }

        internal static void Stop()
        {
            ReleaseStash();
            InSleep = false;
            PostPending = false;
        }

        internal static void OnSleepStart(SpecialCustomerManager mgr)
        {
            // A second start within one sleep changes nothing.
            if (InSleep) return;
            InSleep = true;
            PostPending = false;
            SleepCount++;
            var data = GameRefs.Data(mgr);
            _prePhase = data != null ? (int)data.Phase : -1;
            if (data == null) return;
            int day = GameRefs.GameDay;
            Guard.Run("Steering", delegate { Steering.PreRoll(data, day); });
            Guard.Run("Tunables", delegate { Tunables.PreRoll(data); });
        }

        internal static void OnSleepEnd(SpecialCustomerManager mgr)
        {
            ReleaseStash();
            if (!InSleep) return;
            PostPending = true;
            _postFrame = Frame() + 1;
        }

        /// <summary>Every frame on the host while ready.</summary>
        internal static void Tick()
        {
            if (Steering.StashActive && !GameRefs.IsSleeping) Steering.RestoreIfStale();
            if (!PostPending || Frame() < _postFrame) return;
            PostPending = false;
            try
            {
                var mgr = GameRefs.Manager;
                var data = GameRefs.Data(mgr);
                if (mgr != null && data != null) Post(mgr, data);
            }
            finally
            {
                InSleep = false;
                Engine.MarkDirty();
            }
        }

        /// <summary>Puts the steered crews' values back; safe to call any time.</summary>
        internal static void ReleaseStash()
        {
            if (!Steering.StashActive) return;
            try { Steering.Restore(); }
            catch (Exception e) { Log.Error("Releasing the steering stash failed.", e); }
        }

        private static void Post(SpecialCustomerManager mgr, SpecialCustomerSaveData data)
        {
            int pre = _prePhase;
            Tunables.NoteSleep();
            var phase = data.Phase;

            // A fresh pick: steered away from a skipped crew, or given the warning nights.
            bool retargeted = Guard.Run("Steering", () => Steering.TryRetarget(mgr, data, pre), false);
            if (!retargeted && pre == 0 && phase == SpecialCustomerPhase.Coming)
            {
                Guard.Run("Tunables", delegate
                {
                    int before = data.DaysLeftInPhase;
                    Tunables.OnBecameComing(data);
                    if (data.DaysLeftInPhase != before) NotifyEcho.Send(mgr, CrewCatalog.Canonical(data.GroupId), 1, data.DaysLeftInPhase);
                });
            }
            else if (pre == 2 && phase == SpecialCustomerPhase.Waiting)
            {
                Guard.Run("Tunables", delegate
                {
                    if (Tunables.OnLeft(data)) NotifyEcho.Send(mgr, string.Empty, 0, data.DaysLeftInPhase);
                });
                VisitLedger.Set(null, 0, 0, 0);
            }
            else if (pre == 1 && phase == SpecialCustomerPhase.Prolonged)
            {
                Arrived(mgr, data);
            }
            else if (pre == 2 && phase == SpecialCustomerPhase.Prolonged)
            {
                var record = VisitLedger.Current;
                string id = CrewCatalog.Canonical(data.GroupId);
                bool same = record != null && string.Equals(record.CrewId, id, StringComparison.Ordinal);
                VisitLedger.Set(id, same ? record.StayPlan : VisitLedger.UnknownStayPlan, data.DaysLeftInPhase,
                    same ? record.ArrivedDay : VisitLedger.UnknownArrivedDay, same && record.SentAway);
            }

            if (Settings.FixFirstVisit)
            {
                Guard.Run("FixFirstVisit", delegate
                {
                    if (FirstVisitFix.TryRepair(mgr, data, out bool ranArrival) && ranArrival)
                    {
                        string id = CrewCatalog.Canonical(data.GroupId);
                        VisitLedger.Set(id, data.DaysLeftInPhase, data.DaysLeftInPhase, GameRefs.GameDay);
                    }
                });
            }
        }

        private static void Arrived(SpecialCustomerManager mgr, SpecialCustomerSaveData data)
        {
            string id = CrewCatalog.Canonical(data.GroupId);
            Guard.Run("Tunables", delegate
            {
                if (Tunables.OnArrived(data)) NotifyEcho.Send(mgr, id, 2, data.DaysLeftInPhase);
            });
            VisitLedger.Set(id, data.DaysLeftInPhase, data.DaysLeftInPhase, GameRefs.GameDay);
        }

        private static int Frame()
        {
            try { return UnityEngine.Time.frameCount; } catch { return 0; }
        }
    }
}
