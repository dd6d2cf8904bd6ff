using System;
using System.Collections.Generic;
using Il2CppScheduleOne.SpecialCustomers;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Skip crews and <see cref="Settings.OnlyServableCrews"/>: just before the game's own
    /// nightly roll, the skipped crews' days-since-last-visit are pushed far below anything
    /// the game writes, so the game does not pick them, and restored right after.
    /// </summary>
    public static class Steering
    {
        // Far below any value the game writes, so a pushed-back crew never wins the roll.
        internal const int PushedBack = -9999;

        // One record per skipped crew the game actually had in its candidate list.
        private sealed class Stashed
        {
            public SpecialCustomerGroupSaveData Entry;
            public string CrewId;
            public int Value;
        }

        /// <summary>
        /// Holds entries only between PreRoll and Restore.
        /// </summary>
        private static readonly List<Stashed> Stash = new List<Stashed>();

        // The first allowed crew's entry and its value before the roll. If it rose by
        // exactly one during the roll, the game counted the day for everyone, so the
        // stashed crews are credited that day too when they are restored.
        private static SpecialCustomerGroupSaveData _sentinel;

        private static int _sentinelBefore;

        // The frame the stash was taken on, so a stash that is never restored by the
        // normal path can be restored a few frames later.
        private static int _stashFrame;

        internal static bool StashActive => Stash.Count > 0;

        internal static string StashDescription
        {
            get
            {
                if (Stash.Count == 0)
                {
                    return "none";
                }

                var parts = new List<string>();
                foreach (var s in Stash)
                {
                    parts.Add(s.CrewId + "=" + s.Value);
                }

                return string.Join(", ", parts);
            }
        }

        /// <summary>Whether the steering needs to run at all this tick.</summary>
        internal static bool Enabled
        {
            get { return Settings.SkippedCrewIds.Count > 0 || Settings.OnlyServableCrews; }
        }

        /// <summary>Skipped by name, or not disposed to serve you this morning (only when that switch is on).</summary>
        internal static bool IsSkipped(string crewId)
        {
            // An empty id is never skipped, so such entries are never stashed.
            if (string.IsNullOrEmpty(crewId))
            {
                return false;
            }

            if (Settings.IsCrewSkipped(crewId))
            {
                return true;
            }

            if (!Settings.OnlyServableCrews)
            {
                return false;
            }

            // A check that throws counts as servable, so one failing check does not stop the
            // steering.
            try
            {
                // Read once, so the null test and the call use the same delegate even if CanServe
                // is replaced meanwhile.
                var check = CanServe;
                return check != null && !check(crewId);
            }
            catch (Exception e)
            {
                Log.Error("The \"can serve\" check failed for " + crewId + "; treating the crew as servable.", e);
                return false;
            }
        }

        internal static List<string> AllowedIds()
        {
            var ids = new List<string>();
            foreach (var c in Crews.All)
            {
                if (c != null && !IsSkipped(c.Id))
                {
                    ids.Add(c.Id);
                }
            }

            return ids;
        }

        internal static bool ShouldSteerAway(string crewId)
        {
            // With every crew skipped there is no one to send instead, so the game's pick stands.
            return Enabled && IsSkipped(crewId) && AllowedIds().Count > 0;
        }

        /// <summary>
        /// The allowed crew who has waited the longest, ties to the game's own order, leaving out
        /// <paramref name="exclude"/>. Falls back to the first other allowed crew.
        /// </summary>
        internal static string BestAllowed(SpecialCustomerSaveData data, string exclude)
        {
            var allowed = AllowedIds();
            string best = null;
            int bestValue = int.MinValue;
            foreach (var e in GameRefs.GroupData(data))
            {
                string id = CrewCatalog.Canonical(e.GroupId);
                if (!allowed.Contains(id) || string.Equals(id, exclude, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int days = e.DaySinceLastVisit;
                // Strict greater-than keeps the earlier entry on a tie. Example: values 3, 5, 5
                // pick the second entry.
                if (best == null || days > bestValue)
                {
                    best = id;
                    bestValue = days;
                }
            }

            // No allowed crew was in the game's list besides the excluded one. Falls back to
            // Crews.All order, or null when no other allowed crew exists.
            if (best == null)
            {
                foreach (var id in allowed)
                {
                    if (!string.Equals(id, exclude, StringComparison.OrdinalIgnoreCase))
                    {
                        return id;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Call once per night, just before the game rolls. Stashes the skipped crews' values,
        /// pushes them back, and notes the sentinel used to decide what to credit on restore.
        /// </summary>
        internal static void PreRoll(SpecialCustomerSaveData data, int gameDay)
        {
            // The StashActive check keeps a second call before Restore from stashing PushedBack as
            // if it were the crew's real value.
            if (!Enabled || StashActive)
            {
                return;
            }

            // Runs only on the night the wait ends: still waiting, with at most one day left.
            if (data.Phase != SpecialCustomerPhase.Waiting || data.DaysLeftInPhase > 1)
            {
                return;
            }

            // No steering on game days 0 through 10. Negative days are not held back by this
            // check.
            if (gameDay >= 0 && gameDay <= 10)
            {
                return;
            }

            var allowed = AllowedIds();
            if (allowed.Count == 0)
            {
                Log.WarnOnce("steer-all-skipped", "Every crew is skipped, so The Regulars is not steering the pick.");
                return;
            }

            var groups = GameRefs.GroupData(data);
            // The sentinel comes from an allowed crew, whose value is never pushed back. It is
            // picked before any value is changed.
            _sentinel = null;
            foreach (var e in groups)
            {
                if (allowed.Contains(CrewCatalog.Canonical(e.GroupId)))
                {
                    _sentinel = e;
                    _sentinelBefore = e.DaySinceLastVisit;
                    break;
                }
            }

            var steeredAway = new List<string>();
            foreach (var e in groups)
            {
                string id = CrewCatalog.Canonical(e.GroupId);
                if (IsSkipped(id))
                {
                    Stash.Add(new Stashed { Entry = e, CrewId = id, Value = e.DaySinceLastVisit });
                    e.DaySinceLastVisit = PushedBack;
                    steeredAway.Add(id);
                }
            }

            // No skipped crew was in the game's list, so nothing is stashed. Restore and
            // RestoreIfStale then stay no-ops.
            if (Stash.Count == 0)
            {
                return;
            }

            // Recorded only once there is a stash, so RestoreIfStale counts from this night's
            // roll.
            _stashFrame = SafeFrame();
            Log.Info("Steering tonight's pick away from: " + string.Join(", ", steeredAway) + ".");
        }

        internal static void Restore()
        {
            if (Stash.Count == 0)
            {
                return;
            }

            // The game counted a day during the roll only if the sentinel rose by exactly one;
            // then the stashed crews get that day as well.
            bool ruleHit;
            // Reading the game object can throw. In that case no day is credited.
            try
            {
                ruleHit = _sentinel != null && _sentinel.DaySinceLastVisit == _sentinelBefore + 1;
            }
            catch
            {
                ruleHit = false;
            }

            foreach (var s in Stash)
            {
                try
                {
                    // Example: stashed 4, sentinel went from 6 to 7, so the crew is restored to 5.
                    // If the sentinel went to any other value, the crew is restored to 4.
                    s.Entry.DaySinceLastVisit = s.Value + (ruleHit ? 1 : 0);
                }
                catch (Exception e)
                {
                    Log.Error("Could not restore " + s.CrewId + "'s days since last visit.", e);
                }
            }

            // Cleared even when some entries failed, so a failed entry is not retried. HealLeaked
            // later resets any value still negative to 0.
            Stash.Clear();
            _sentinel = null;
        }

        /// <summary>Restore a stash taken three or more frames ago.</summary>
        internal static void RestoreIfStale()
        {
            // Example: stashed on frame 100, restored from frame 103 on. If the frame can never be
            // read, both reads are 0 and this never fires.
            if (Stash.Count > 0 && SafeFrame() - _stashFrame >= 3)
            {
                Log.Warn("A steering stash outlived the sleep check; restoring it now.");
                Restore();
            }
        }

        /// <summary>
        /// Resets any negative days-since-last-visit to 0, since the game never writes a negative.
        /// Skipped while a stash is active.
        /// </summary>
        internal static void HealLeaked(SpecialCustomerSaveData data)
        {
            // While a stash exists, the negative values are the deliberate PushedBack marks and
            // must stay until Restore.
            if (StashActive)
            {
                return;
            }

            foreach (var entry in GameRefs.GroupData(data))
            {
                if (entry.DaySinceLastVisit < 0)
                {
                    Log.Warn("Found " + CrewCatalog.Canonical(entry.GroupId)
                        + " with " + entry.DaySinceLastVisit
                        + " days since their last visit (the game never writes a negative); reset to 0.");
                    entry.DaySinceLastVisit = 0;
                }
            }
        }

        /// <summary>
        /// The game just picked someone. If that is a skipped crew and another crew is allowed, send
        /// that one instead, and return true only when it actually changed anything.
        /// </summary>
        internal static bool TryRetarget(SpecialCustomerManager mgr, SpecialCustomerSaveData data, int prePhase)
        {
            // Only a move from phase value 0 to Coming within this same step counts as a fresh
            // pick.
            if (prePhase != 0 || data.Phase != SpecialCustomerPhase.Coming)
            {
                return false;
            }

            string picked = CrewCatalog.Canonical(data.GroupId);
            if (string.IsNullOrEmpty(picked) || !ShouldSteerAway(picked))
            {
                return false;
            }

            string chosen = BestAllowed(data, picked);
            if (string.IsNullOrEmpty(chosen))
            {
                return false;
            }

            // GroupId is written first, so the effects, the warning nights and the notice all see
            // the new crew.
            data.GroupId = chosen;
            mgr.UpdateDesiredEffects();
            Tunables.OnBecameComing(data);
            NotifyEcho.Send(mgr, chosen, 1, data.DaysLeftInPhase);
            Log.Info("Steering: the game picked \"" + picked + "\", which you skip, so \"" + chosen + "\" are coming instead.");
            return true;
        }

        internal static void ResetForScene()
        {
            // Drops the stash without writing values back.
            Stash.Clear();
            _sentinel = null;
        }

        // 0 when the frame count cannot be read.
        private static int SafeFrame()
        {
            try { return Time.frameCount; }
            catch { return 0; }
        }

        /// <summary>
        /// True when the crew can be served today. Set elsewhere; the default says yes.
        /// </summary>
        public static Func<string, bool> CanServe = _ => true;
    }
}
