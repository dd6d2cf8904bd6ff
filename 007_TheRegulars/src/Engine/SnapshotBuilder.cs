/*
 * Builds a Snapshot of the special-customer state. On the host it reads the save data; on a guest
 * it reads ClientState. In town, on both, it adds the budget from the live leader and the meeting
 * point from the camp. History rows are cached under a key made from every group's id, visit count
 * and days since visit, so unchanged groups return the same array. Same compares snapshots by
 * content, including list elements, so two separate builds with equal data count as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.SpecialCustomers;
using TheRegulars.Data;

namespace TheRegulars.Engine
{
    /// <summary>Builds the public snapshot from the host's save, or on a guest from what the host last sent.</summary>
    internal static class SnapshotBuilder
    {
        // The history rows are rebuilt only when the saved group list changed.
        private static string _historyKey;
        /// <summary>
        /// Returned as it is while the key is unchanged, so successive snapshots share this one
        /// array.
        /// </summary>
        private static CrewHistory[] _history = Array.Empty<CrewHistory>();

        internal static void ResetForScene()
        {
            // A null key never equals a joined string, so the next History call always rebuilds.
            _historyKey = null;
            _history = Array.Empty<CrewHistory>();
        }

        internal static Snapshot Build(bool ready)
        {
            var s = new Snapshot
            {
                Ready = ready,
                IsHost = GameRefs.IsServer,
                GameDay = GameRefs.GameDay,
                Rank = GameRefs.Rank,
                PausedFeatures = Guard.PausedFeatures,
            };
            // A snapshot that is not ready keeps the -1, Unknown and empty defaults for everything
            // set after this point.
            if (!ready) return s;

            var mgr = GameRefs.Manager;
            if (s.IsHost)
            {
                var data = GameRefs.Data(mgr);
                if (data != null) FromSave(s, mgr, data);
            }
            else
            {
                // A guest has no save data. LikelyNext, ChanceTonight and History stay at their
                // defaults on a guest.
                s.Phase = ToPhase(ClientState.Phase);
                s.ActiveCrewId = ClientState.Crew;
                s.SleepsLeft = ClientState.Days;
                s.WantedEffectIds = GameRefs.CurrentDesiredEffectIds(mgr);
            }

            // Runs on host and guest alike. When neither leader lookup finds a leader, both
            // budgets stay -1.
            if (s.Phase == CrewPhase.InTown)
            {
                var leader = GameRefs.HostLeader(mgr) ?? GameRefs.FindActiveLeader();
                if (leader != null)
                {
                    s.BudgetToday = leader.StartingBuyQuantity;
                    s.BudgetLeftToday = leader.RemainingBuyQuantity;
                }
                var camp = GameRefs.Camp(mgr);
                // Without a live camp location, MeetPoint stays null.
                if (camp != null && GameRefs.Alive(camp.LeaderLocation)) s.MeetPoint = camp.LeaderLocation.position;
            }
            return s;
        }

        private static void FromSave(Snapshot s, SpecialCustomerManager mgr, SpecialCustomerSaveData data)
        {
            int p = (int)data.Phase;
            s.Phase = ToPhase(p);
            // Phase 0 never names a crew, and an empty group id also gives null.
            s.ActiveCrewId = p == 0 || string.IsNullOrEmpty(data.GroupId) ? null : CrewCatalog.Canonical(data.GroupId);
            s.SleepsLeft = data.DaysLeftInPhase;
            if (p == 0)
            {
                // At one sleep left the game rolls tonight; a count of 0 or less also means tonight.
                s.SleepsUntilRolls = Math.Max(1, data.DaysLeftInPhase);
                // With 3 sleeps left, SleepsUntilRolls is 3 and the chance is 0. With 1, 0 or a
                // negative count, it is 1 and the chance is ChanceToAppear, or 1 when
                // GuaranteedWhenDue is set.
                s.ChanceTonight = s.SleepsUntilRolls == 1 ? (Settings.GuaranteedWhenDue ? 1f : data.ChanceToAppear) : 0f;
                s.LikelyNext = NextPick.Likely(data, s.GameDay, s.SleepsUntilRolls);
            }
            else
            {
                var live = GameRefs.CurrentDesiredEffectIds(mgr);
                // Live desired effects win. The saved list is used only when there are no live
                // effects.
                s.WantedEffectIds = live.Count > 0 ? live : GameRefs.SavedDesiredEffectIds(data);
            }
            s.History = History(data);
        }

        private static CrewHistory[] History(SpecialCustomerSaveData data)
        {
            var groups = GameRefs.GroupData(data);
            // A group "x" with 2 visits and 5 days since its last visit contributes "x,2,5". Any
            // change to any group changes the key.
            string key = string.Join(";", groups.Select(g => g.GroupId + "," + g.VisitCount + "," + g.DaySinceLastVisit));
            if (key == _historyKey) return _history;
            _historyKey = key;
            // Nights since the last visit mean something only once the crew has visited.
            _history = groups.Select(g => new CrewHistory
            {
                CrewId = CrewCatalog.Canonical(g.GroupId),
                Visits = g.VisitCount,
                NightsSinceVisit = g.VisitCount > 0 ? g.DaySinceLastVisit : -1,
            }).ToArray();
            return _history;
        }

        /// <summary>
        /// Numbers outside 0..2 become Unknown.
        /// </summary>
        private static CrewPhase ToPhase(int p) => p >= 0 && p <= 2 ? (CrewPhase)p : CrewPhase.Unknown;

        /// <summary>True when nothing a reader sees differs.</summary>
        internal static bool Same(Snapshot a, Snapshot b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            // History is compared by row values, not by reference, and the lists by element order.
            return a.Ready == b.Ready && a.IsHost == b.IsHost && a.GameDay == b.GameDay && a.Rank == b.Rank
                && a.Phase == b.Phase && a.ActiveCrewId == b.ActiveCrewId && a.SleepsLeft == b.SleepsLeft
                && a.ChanceTonight == b.ChanceTonight && a.SleepsUntilRolls == b.SleepsUntilRolls
                && a.BudgetToday == b.BudgetToday && a.BudgetLeftToday == b.BudgetLeftToday && a.MeetPoint == b.MeetPoint
                && a.LikelyNext.SequenceEqual(b.LikelyNext) && a.WantedEffectIds.SequenceEqual(b.WantedEffectIds)
                && a.PausedFeatures.SequenceEqual(b.PausedFeatures)
                && a.History.Select(h => (h.CrewId, h.Visits, h.NightsSinceVisit))
                    .SequenceEqual(b.History.Select(h => (h.CrewId, h.Visits, h.NightsSinceVisit)));
        }
    }

    /// <summary>One line for logs and the debug dump: where the save's visit stands.</summary>
    internal static class PhaseState
    {
        internal static string Of(SpecialCustomerSaveData data)
        {
            if (data == null) return "-";
            // Chance prints as a whole percent, so a ChanceToAppear of 0.4 shows as "40%".
            return "phase=" + data.Phase + "(" + (int)data.Phase + ") group=\"" + data.GroupId + "\" daysLeft=" + data.DaysLeftInPhase
                + " chance=" + Math.Round(data.ChanceToAppear * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }
}
