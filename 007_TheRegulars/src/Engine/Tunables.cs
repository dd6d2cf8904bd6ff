using System;
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Applies the timing and order-size settings over the game's own values.
    /// </summary>
    internal static class Tunables
    {
        internal static void ResetForScene()
        {
            _firstVisitHandled = false;
            _firstVisitApplied = 0;
            _sleptSinceLoad = false;
        }

        internal static void NoteSleep()
        {
            _sleptSinceLoad = true;
        }

        // Once per scene: on a fresh save, replace the game's first wait with the setting.
        internal static void ApplyFirstVisitOnLoad(SpecialCustomerSaveData data)
        {
            // Set before the checks, so a save that is not fresh, or a zero setting, is also
            // handled only once per scene.
            if (_firstVisitHandled)
            {
                return;
            }

            _firstVisitHandled = true;

            int n = Settings.FirstVisitDelay;
            // Fresh means waiting with exactly the game's 7-day wait, no crew picked and no visit
            // counted on any crew.
            if (n <= 0 || !IsFresh(data, VanillaDelayDays))
            {
                return;
            }

            data.DaysLeftInPhase = n;
            // Remembered so FollowFirstVisitSetting can still recognise the save as fresh at the
            // applied value.
            _firstVisitApplied = n;
            Log.Info("First visit delay: the first crew can be picked after "
                + Words.Count(n, "sleep") + " (the game's wait is " + VanillaDelayDays + ").");
        }

        private const int VanillaDelayDays = 7;

        /// <summary>
        /// Follow a changed first-visit setting on a fresh save before your first sleep; 0 puts back the game's wait.
        /// </summary>
        internal static bool FollowFirstVisitSetting(SpecialCustomerSaveData data)
        {
            // Only after ApplyFirstVisitOnLoad ran this scene and before the first sleep. After a
            // sleep the wait has moved and the save no longer matches.
            if (!_firstVisitHandled || _sleptSinceLoad)
            {
                return false;
            }

            // Freshness is checked against what is currently written: the applied setting, or 7
            // when none was applied. Example: applied 3, setting moved to 5, so this checks for 3,
            // writes 5 and remembers 5.
            int appliedBefore = _firstVisitApplied > 0 ? _firstVisitApplied : VanillaDelayDays;
            if (!IsFresh(data, appliedBefore))
            {
                return false;
            }

            int desired = Settings.FirstVisitDelay;
            int effective = desired > 0 ? desired : VanillaDelayDays;
            // Updated even when the days already match, so a setting of 0 records that the game's
            // wait is in place.
            _firstVisitApplied = desired > 0 ? desired : 0;
            if (data.DaysLeftInPhase == effective)
            {
                return false;
            }

            data.DaysLeftInPhase = effective;
            Log.Info("First visit delay changed: the first crew can be picked after "
                + Words.Count(effective, "sleep") + ".");
            return true;
        }

        private static bool IsFresh(SpecialCustomerSaveData data, int expectedDays)
        {
            if (data.Phase != SpecialCustomerPhase.Waiting || data.DaysLeftInPhase != expectedDays)
            {
                return false;
            }

            // A picked crew or any earlier visit means the save is not fresh.
            if (!string.IsNullOrEmpty(data.GroupId))
            {
                return false;
            }

            foreach (var s in GameRefs.GroupData(data))
            {
                if (s.VisitCount != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Once waiting again after a visit: replace the game's rolled wait with the setting.
        /// </summary>
        internal static bool OnLeft(SpecialCustomerSaveData data)
        {
            int n = Settings.NightsBetweenVisits;
            // A count already equal to the setting means it was applied, so repeated calls return
            // false and do not log.
            if (n <= 0 || data.Phase != SpecialCustomerPhase.Waiting || data.DaysLeftInPhase == n)
            {
                return false;
            }

            int rolled = data.DaysLeftInPhase;
            data.DaysLeftInPhase = n;
            Log.Info("Nights between visits: next pick after " + Words.Count(n, "sleep")
                + " (the game rolled " + rolled + ").");
            return true;
        }

        /// <summary>
        /// When a crew is due tonight, set the chance to appear to 100% so the luck roll cannot fail.
        /// </summary>
        internal static void PreRoll(SpecialCustomerSaveData data)
        {
            if (!Settings.GuaranteedWhenDue)
            {
                return;
            }

            // Same "due tonight" rule as Steering.PreRoll.
            if (data.Phase != SpecialCustomerPhase.Waiting || data.DaysLeftInPhase > 1)
            {
                return;
            }

            float before = data.ChanceToAppear;
            if (before >= 1f)
            {
                return;
            }

            data.ChanceToAppear = 1f;
            Log.Info("Skip the luck roll: tonight's chance set to 100% (was " + System.Math.Round(before * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%).");
        }

        /// <summary>
        /// Right after a crew becomes Coming: replace the game's count with the warning-nights setting.
        /// </summary>
        internal static void OnBecameComing(SpecialCustomerSaveData data)
        {
            int n = Settings.WarningNights;
            if (n <= 0 || data.Phase != SpecialCustomerPhase.Coming || data.DaysLeftInPhase == n)
            {
                return;
            }

            int before = data.DaysLeftInPhase;
            data.DaysLeftInPhase = n;
            Log.Info("Warning nights: " + CrewCatalog.Canonical(data.GroupId)
                + " arrive after " + Words.Count(n, "sleep") + " (the game set " + before + ").");
        }

        /// <summary>
        /// After a crew arrives: replace the game's stay length with the setting. Returns true
        /// when it wrote the value.
        /// </summary>
        internal static bool OnArrived(SpecialCustomerSaveData data)
        {
            int n = Settings.StayNights;
            if (n <= 0 || data.Phase != SpecialCustomerPhase.Prolonged || data.DaysLeftInPhase == n)
            {
                return false;
            }

            int before = data.DaysLeftInPhase;
            data.DaysLeftInPhase = n;
            Log.Info("Stay nights: " + CrewCatalog.Canonical(data.GroupId) + " stay "
                + Words.Count(n, "night") + " (the game set " + before + ").");
            return true;
        }

        /// <summary>
        /// A crew already in town when you load. The stay setting counts from the recorded
        /// visit when there is a record for this crew; without one the full setting applies.
        /// A crew that was sent away still leaves after the next sleep.
        /// </summary>
        internal static void ApplyStayOnLoad(SpecialCustomerSaveData data)
        {
            if (data.Phase != SpecialCustomerPhase.Prolonged)
            {
                return;
            }

            string id = CrewCatalog.Canonical(data.GroupId);
            int setting = Settings.StayNights;
            var record = VisitLedger.Current;
            // A record counts only when its crew id matches exactly, letter case included.
            bool recorded = record != null && string.Equals(record.CrewId, id, StringComparison.Ordinal);
            int arrived = recorded ? record.ArrivedDay : -1;

            // Sent away before the save: keep them leaving after the next sleep.
            if (recorded && record.SentAway)
            {
                int before = data.DaysLeftInPhase;
                // Overwrites the count the game reloaded, so a sent-away crew keeps only one night
                // left.
                data.DaysLeftInPhase = VisitLedger.SentAwayDays;
                VisitLedger.Set(id, record.StayPlan, VisitLedger.SentAwayDays, arrived, true);
                Log.Info("Sent away, after loading: " + id + " still leave after your next sleep (the game reset it to " + before + ").");
                return;
            }

            if (setting <= 0)
            {
                // No setting: just record the game's own stay.
                VisitLedger.Set(id, data.DaysLeftInPhase, data.DaysLeftInPhase, arrived);
                return;
            }

            int stayed = recorded ? record.NightsStayed : -1;
            // Example: setting 5 and 2 stayed leaves 3. Setting 5 and 6 stayed leaves 1, never 0.
            // Without a record the full setting applies.
            int left = stayed >= 0 ? Math.Max(1, setting - stayed) : setting;
            int before2 = data.DaysLeftInPhase;
            data.DaysLeftInPhase = left;
            VisitLedger.Set(id, setting, left, arrived);
            Log.Info(stayed >= 0
                ? "Stay nights after loading: " + id + " have stayed " + stayed + " of "
                    + Words.Count(setting, "night") + ", " + left + " left (the game reset it to " + before2 + ")."
                : "Stay nights after loading: " + id + " stay " + Words.Count(left, "more night")
                    + " (no earlier record; the game reset it to " + before2 + ").");
        }

        // The game's own buy values per crew, keyed by lower-case group id, captured the
        // first time each crew is scaled.
        private static readonly Dictionary<string, BuyValues> VanillaBuy = new Dictionary<string, BuyValues>(StringComparer.Ordinal);

        // Crew data objects whose values were scaled, so they can be put back.
        private static readonly List<SpecialCustomerData> Scaled = new List<SpecialCustomerData>();

        /// <summary>
        /// Starts at 100, so a first call at 100% that changes nothing writes no log line.
        /// </summary>
        private static int _appliedPercent = 100;

        // Once per scene: a reload starts from the game's own day, not the slider.
        private static bool _firstVisitHandled;
        private static int _firstVisitApplied;

        // True once you have slept on this scene.
        private static bool _sleptSinceLoad;

        private struct BuyValues
        {
            public int Base;
            public int PerRank;
            public int Max;
        }

        /// <summary>
        /// Scales every crew's buy quantities in the manager by the order-size setting (host only),
        /// starting from the game's own values, and optionally grows today's order.
        /// </summary>
        internal static void ApplyOrderSize(SpecialCustomerManager mgr, bool bumpToday)
        {
            bool touching = GameRefs.IsServer;
            // Off the host the percent is 100, so every crew keeps or gets back the captured game
            // values.
            int pct = touching ? Settings.OrderSizePercent : 100;
            bool changed = false;
            foreach (var data in GameRefs.Groups(mgr))
            {
                // Lower-cased, so the same crew under another letter case shares one captured
                // entry.
                string key = (data.GroupId ?? string.Empty).ToLowerInvariant();
                if (key.Length == 0)
                {
                    continue;
                }

                // Captured only once, before any scaling. Later calls therefore always scale from
                // the game's values, not from an already scaled one.
                if (!VanillaBuy.TryGetValue(key, out var vanilla))
                {
                    vanilla = new BuyValues
                    {
                        Base = data.BaseBuyQuantity,
                        PerRank = data.AdditionalBuyQuantityPerRank,
                        Max = data.MaxBuyQuantity,
                    };
                    VanillaBuy[key] = vanilla;
                }

                // Compared by native pointer, since the same game object can come back under a
                // different managed wrapper.
                var dataPtr = ((Il2CppObjectBase)data).Pointer;
                if (!Scaled.Exists(x => ((Il2CppObjectBase)x).Pointer == dataPtr))
                {
                    Scaled.Add(data);
                }

                int baseTo = Scale(vanilla.Base, pct, 1);
                int perRankTo = Scale(vanilla.PerRank, pct, 0);
                int maxTo = Scale(vanilla.Max, pct, 1);
                if (data.BaseBuyQuantity != baseTo) { data.BaseBuyQuantity = baseTo; changed = true; }
                if (data.AdditionalBuyQuantityPerRank != perRankTo) { data.AdditionalBuyQuantityPerRank = perRankTo; changed = true; }
                if (data.MaxBuyQuantity != maxTo) { data.MaxBuyQuantity = maxTo; changed = true; }
            }

            if (changed || pct != _appliedPercent)
            {
                _appliedPercent = pct;
                Log.Info(pct == 100
                    ? "Order size: the game's amounts."
                    : "Order size: crews buy " + pct + "% of the game's amounts (from the next refill).");
            }

            if (touching && bumpToday)
            {
                BumpToday(mgr);
            }
        }

        /// <summary>
        /// Crews whose object is gone are skipped. Their captured values stay in VanillaBuy.
        /// </summary>
        internal static void RestoreOrderSize()
        {
            foreach (var data in Scaled)
            {
                try
                {
                    if (!GameRefs.Alive(data))
                    {
                        continue;
                    }

                    string key = (data.GroupId ?? string.Empty).ToLowerInvariant();
                    if (!VanillaBuy.TryGetValue(key, out var vanilla))
                    {
                        continue;
                    }

                    data.BaseBuyQuantity = vanilla.Base;
                    data.AdditionalBuyQuantityPerRank = vanilla.PerRank;
                    data.MaxBuyQuantity = vanilla.Max;
                }
                catch (Exception e)
                {
                    Log.Error("Could not restore a crew's order sizes.", e);
                }
            }

            Scaled.Clear();
            _appliedPercent = 100;
        }

        // A crew's daily order at the given rank, capped at its maximum; -1 without data.
        internal static int DailyOrder(SpecialCustomerData data, int rank)
        {
            if (data == null)
            {
                return -1;
            }

            // Example: rank 3, per rank 2, base 5, max 10 gives min(11, 10) = 10. A negative rank
            // counts as 0.
            return Math.Min(Math.Max(0, rank) * data.AdditionalBuyQuantityPerRank + data.BaseBuyQuantity,
                data.MaxBuyQuantity);
        }

        // Grows today's order of the crew in town when the new daily size is larger,
        // adding only the difference to what they still want.
        private static void BumpToday(SpecialCustomerManager mgr)
        {
            // Only a crew that is actually in town gets a growing order.
            var save = GameRefs.Data(mgr);
            if (save == null || save.Phase != SpecialCustomerPhase.Prolonged)
            {
                return;
            }

            var leader = GameRefs.HostLeader(mgr);
            var group = GameRefs.CurrentGroup(mgr);
            if (leader == null || group == null)
            {
                return;
            }

            int desired = DailyOrder(group, GameRefs.Rank);
            int current = leader.StartingBuyQuantity;
            // Today's order only ever grows here, never shrinks.
            if (desired <= current)
            {
                return;
            }

            // Remaining grows by the difference, so what was already bought stays bought. Example:
            // starting 10, remaining 4, new size 14 gives remaining 8 and starting 14.
            int remaining = leader.RemainingBuyQuantity;
            int extra = desired - current;
            leader.SetRemainingBuyQuantity(remaining + extra);
            leader.SetStartingBuyQuantity(desired);
            Log.Info("Order size raised mid-visit: " + CrewCatalog.Canonical(group.GroupId)
                + " buy " + extra + " more today (" + desired + " a day).");
        }

        private static int Scale(int value, int percent, int min)
        {
            if (percent == 100)
            {
                return value;
            }

            // Example: base 3 at 50% is 1.5, rounded to 2. Per rank 1 at 40% is 0.4, rounded to 0,
            // which its minimum of 0 allows. Base 1 at 10% rounds to 0 and is raised to 1.
            int scaled = (int)Math.Round(value * percent / 100.0, MidpointRounding.AwayFromZero);
            return scaled < min ? min : scaled;
        }
    }
}
