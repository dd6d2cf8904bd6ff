/*
 * Tracks police heat as a star level for each player and as a session-wide maximum. The inputs are
 * officer kills, each player's pursuit state, deaths or arrests, and in-game day changes.
 * Per-player stars are kept in dictionaries keyed by player code, and the global Stars value is
 * recomputed as their maximum. Every global change goes through SetStars, which clamps, logs and
 * publishes to the lobby. Tick runs a fixed sequence: day rollover, kill pruning, per-player sync
 * from pursuit phase, then decay. PackWanted and ApplyRemoteWanted exchange per-player stars and
 * phase as a "code:stars:phase" comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Compat;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Response;

namespace PoliceResponseOverhaul.Heat
{
    public static class HeatTracker
    {
        /// <summary>
        /// A player at pursuit level 2 or higher counts as Chasing only if last sighted within this
        /// many seconds; otherwise they count as Searching.
        /// </summary>
        private const float SightLostSeconds = 4.5f;

        /// <summary>
        /// Unscaled timestamps of officer kills, pruned to the KillStreakSurgeWindowSeconds window;
        /// their count feeds CountRecentKills and IsHunting.
        /// </summary>
        private static readonly List<float> RecentKillTimes = new List<float>();
        /// <summary>
        /// Committed stars per player code, clamped to 0..MaxStars; the global Stars value is the
        /// largest entry.
        /// </summary>
        private static readonly Dictionary<string, int> PlayerStars =
            new Dictionary<string, int>();
        /// <summary>
        /// Kills counted toward the next climb at a player's current star; SetPlayerStars zeroes
        /// the count whenever that player's star value changes.
        /// </summary>
        private static readonly Dictionary<string, int> KillsAtCurrentStar =
            new Dictionary<string, int>();
        /// <summary>
        /// Phase received from the host, consulted only on non-authoritative peers to refine a
        /// locally non-Clear phase.
        /// </summary>
        private static readonly Dictionary<string, WantedPhase> RemotePhase =
            new Dictionary<string, WantedPhase>();
        /// <summary>
        /// Per-player ignore expiry in unscaled seconds, set 25 s ahead on death or arrest.
        /// </summary>
        private static readonly Dictionary<string, float> IgnoreUntil =
            new Dictionary<string, float>();
        private static float _nextDecayAt;
        /// <summary>
        /// -1 means no day has been seen yet, so the next rollover check only records the current
        /// day as a baseline.
        /// </summary>
        private static int _lastDay = -1;
        /// <summary>
        /// Global ignore expiry; while it is in the future, ShouldIgnore returns true for every
        /// player.
        /// </summary>
        private static float _ignoreWantedUntil;
        /// <summary>
        /// Last star value that was logged; -1 makes the next change log.
        /// </summary>
        private static int _lastLoggedStars = -1;

        /// <summary>
        /// A sixth star exists only while JuggernautSquad is enabled; every star clamp in this
        /// class uses this bound.
        /// </summary>
        public static int MaxStars => JuggernautSquad.Enabled ? 6 : 5;
        public static int DailyKills { get; private set; }
        public static int Streak { get; private set; }
        public static bool RevengePending { get; set; }
        public static int Stars { get; private set; }

        /// <summary>
        /// Casts the star count directly, so tier value n corresponds to n stars.
        /// </summary>
        public static HeatTier CurrentTier => (HeatTier)Stars;

        public static bool IgnoreWanted => Time.unscaledTime < _ignoreWantedUntil;

        /// <summary>
        /// Zeroes all counters and maps and returns day tracking to -1, so the next Tick adopts the
        /// current day without a reset. It also resets JuggernautSquad and publishes the cleared
        /// state.
        /// </summary>
        public static void ResetSession()
        {
            DailyKills = 0;
            Streak = 0;
            RevengePending = false;
            Stars = 0;
            _lastLoggedStars = -1;
            RecentKillTimes.Clear();
            PlayerStars.Clear();
            KillsAtCurrentStar.Clear();
            RemotePhase.Clear();
            IgnoreUntil.Clear();
            _lastDay = -1;
            _ignoreWantedUntil = 0f;
            _nextDecayAt = Time.unscaledTime + ModConfig.HeatDecayStepSeconds.Value;
            JuggernautSquad.Reset();
            SteamLobbySync.Publish();
        }

        /// <summary>
        /// Kills and streak are taken on any peer, with negatives floored to 0, but the star level
        /// is applied only when this instance is authoritative. For example, tier value 7 with
        /// juggernaut off is clamped to 5.
        /// </summary>
        public static void ApplyRemoteSnapshot(HeatTier tier, int kills, int streak)
        {
            DailyKills = Mathf.Max(0, kills);
            Streak = Mathf.Max(0, streak);

            if (!NetworkAuthority.IsAuthoritative)
                return;

            Stars = Mathf.Clamp((int)tier, 0, MaxStars);
        }

        /// <summary>
        /// Replaces rather than merges, because both maps are cleared first and a player absent
        /// from the string ends up with nothing. Rows are skipped if they are empty, have fewer
        /// than two fields, an empty code or non-integer stars. For example, "ab:3:2,cd:1" gives ab
        /// 3 stars with phase value 2, and gives cd 1 star with no phase entry.
        /// </summary>
        public static void ApplyRemoteWanted(string packed)
        {
            if (NetworkAuthority.IsAuthoritative)
                return;

            PlayerStars.Clear();
            RemotePhase.Clear();
            if (string.IsNullOrEmpty(packed))
                return;

            string[] rows = packed.Split(',');
            int i = 0;
            while (i < rows.Length)
            {
                string row = rows[i];
                if (string.IsNullOrEmpty(row))
                {
                    i++;
                    continue;
                }

                string[] parts = row.Split(':');
                if (parts.Length < 2)
                {
                    i++;
                    continue;
                }

                string code = parts[0];
                if (string.IsNullOrEmpty(code) ||
                    !int.TryParse(parts[1], out int stars))
                {
                    i++;
                    continue;
                }

                PlayerStars[code] = Mathf.Clamp(stars, 0, MaxStars);
                if (parts.Length >= 3 &&
                    int.TryParse(parts[2], out int phase))
                    RemotePhase[code] = (WantedPhase)Mathf.Clamp(phase, 0, 2);
                i++;
            }
        }

        /// <summary>
        /// Sanitize strips ',' and ':' so a code cannot break the row format. Players with no stars
        /// and a Clear phase are omitted, so the result is empty when nobody is wanted.
        /// </summary>
        public static string PackWanted()
        {
            List<string> rows = new List<string>();
            foreach (Player player in PlayerQuery.All())
            {
                string code = Sanitize(PlayerQuery.Code(player));
                if (string.IsNullOrEmpty(code))
                    continue;
                int stars = StarsFor(player);
                WantedPhase phase = PhaseFor(player);
                if (stars <= 0 && phase == WantedPhase.Clear)
                    continue;
                rows.Add($"{code}:{stars}:{(int)phase}");
            }

            return string.Join(",", rows);
        }

        /// <summary>
        /// The order matters: a rollover may zero state before the sync rebuilds it from pursuit,
        /// and the sync runs before decay so decay sees the current per-player maximum.
        /// </summary>
        public static void Tick()
        {
            TryRolloverDay();
            PruneOldKills();
            SyncPlayerHeat();
            MaybeDecayStars();
        }

        /// <summary>
        /// DailyKills stops at DailyKillCap while Streak keeps counting. Only the blamed player can
        /// climb, by at most one tier, and the global level then follows the maximum across
        /// players.
        /// </summary>
        public static void OnOfficerKilled(PoliceOfficer officer = null)
        {
            DailyKills = Mathf.Min(
                ModConfig.DailyKillCap.Value, DailyKills + 1);
            Streak++;
            RecentKillTimes.Add(Time.unscaledTime);

            Player target = BlamePlayer(officer);
            int current = StarsFor(target);
            int next = ClimbOneTier(target, current);
            SetPlayerStars(target, next);
            SetStars(MaxPlayerStars(), "officer kill");

            if (ModConfig.DebugLogging.Value)
                MelonLogger.Msg(
                    $"Officer killed. Daily={DailyKills} Streak={Streak} " +
                    $"Stars={Stars} player={PlayerQuery.Code(target)}");
        }

        /// <summary>
        /// Clears the player's pursuit and crimes, zeroes their stars and ignores them for 25 s. If
        /// another unarrested player is at pursuit 2 or more, the global level drops only to the
        /// remaining maximum and the method returns early, leaving the streak and global ignore
        /// untouched.
        /// </summary>
        public static void OnPlayerDiedOrArrested(Player player = null)
        {
            ClearVanillaWanted(player);
            SetPlayerStars(player, 0);
            if (player != null)
                IgnoreUntil[PlayerQuery.Code(player) ?? ""] =
                    Time.unscaledTime + 25f;

            if (AnyoneElseWanted(player))
            {
                SetStars(MaxPlayerStars(), "other player still wanted");
                SteamLobbySync.Publish();
                return;
            }

            if (ModConfig.ResetStreakOnDeath.Value)
            {
                Streak = 0;
                RecentKillTimes.Clear();
            }
            // A null or empty code wipes climb progress for every player, not just one.
            ClearStarProgress(PlayerQuery.Code(player));
            SetStars(0, "death/arrest");
            // This 25 s global window makes ComputePhase return Clear for everyone, so
            // SyncPlayerHeat cannot raise stars again from lingering pursuit state.
            _ignoreWantedUntil = Time.unscaledTime + 25f;

            // Only the authority resets the juggernaut squad and stands down active responses.
            if (NetworkAuthority.IsAuthoritative)
            {
                JuggernautSquad.Reset();
                ResponseDispatcher.StandDown();
            }
        }

        /// <summary>
        /// The global window is checked first, then the player's own expiry.
        /// </summary>
        public static bool ShouldIgnore(Player player)
        {
            if (IgnoreWanted)
                return true;
            string code = PlayerQuery.Code(player);
            return !string.IsNullOrEmpty(code) &&
                   IgnoreUntil.TryGetValue(code, out float until) &&
                   Time.unscaledTime < until;
        }

        /// <summary>
        /// Any non-Clear phase yields at least 1 star even with no committed entry. For example,
        /// Searching with no entry gives 1, and Chasing with 4 committed gives 4.
        /// </summary>
        public static int StarsFor(Player player)
        {
            WantedPhase phase = PhaseFor(player);
            if (phase == WantedPhase.Clear)
                return 0;
            string code = PlayerQuery.Code(player);
            int committed = 0;
            if (!string.IsNullOrEmpty(code))
                PlayerStars.TryGetValue(code, out committed);
            return Mathf.Clamp(Mathf.Max(committed, 1), 0, MaxStars);
        }

        /// <summary>
        /// A locally Clear phase always wins; on non-authoritative peers a non-Clear remote phase
        /// overrides a non-Clear local one.
        /// </summary>
        public static WantedPhase PhaseFor(Player player)
        {
            WantedPhase local = ComputePhase(player);
            if (local == WantedPhase.Clear)
                return WantedPhase.Clear;
            if (!NetworkAuthority.IsAuthoritative)
            {
                string code = PlayerQuery.Code(player);
                if (!string.IsNullOrEmpty(code) &&
                    RemotePhase.TryGetValue(code, out WantedPhase remote) &&
                    remote != WantedPhase.Clear)
                    return remote;
            }
            return local;
        }

        /// <summary>
        /// Pursuit 1 gives Searching, and pursuit 2 or more gives Chasing only if the player was
        /// recently sighted. For example, pursuit 3 with TimeSinceSighted 2.0 gives Chasing, while
        /// 6.0 gives Searching. A failed read counts as 999 s, so it gives Searching.
        /// </summary>
        private static WantedPhase ComputePhase(Player player)
        {
            if (player == null || PlayerQuery.IsArrested(player) ||
                ShouldIgnore(player))
                return WantedPhase.Clear;

            int pursuit = PlayerQuery.PursuitLevel(player);
            if (pursuit <= 0)
                return WantedPhase.Clear;

            if (pursuit == 1)
                return WantedPhase.Searching;

            float sinceSighted = 999f;
            try
            {
                if (player.CrimeData != null)
                    sinceSighted = player.CrimeData.TimeSinceSighted;
            }
            catch { sinceSighted = 999f; }
            return sinceSighted <= SightLostSeconds
                ? WantedPhase.Chasing
                : WantedPhase.Searching;
        }

        public static Player LocalPlayer()
        {
            return PlayerQuery.LocalOrFirst();
        }

        /// <summary>
        /// Clear players are set to 0 and lose climb progress. Wanted players with no entry or 0
        /// stars are raised to 1, and higher entries are kept. Entries for codes no longer present
        /// are dropped, then the global level is set to the new maximum, publishing even when it is
        /// unchanged.
        /// </summary>
        private static void SyncPlayerHeat()
        {
            HashSet<string> live = new HashSet<string>();
            foreach (Player player in PlayerQuery.All())
            {
                string code = PlayerQuery.Code(player);
                if (string.IsNullOrEmpty(code))
                    continue;
                live.Add(code);
                WantedPhase phase = PhaseFor(player);
                if (phase == WantedPhase.Clear)
                {
                    PlayerStars[code] = 0;
                    KillsAtCurrentStar.Remove(code);
                    continue;
                }

                if (!PlayerStars.TryGetValue(code, out int current) || current <= 0)
                    PlayerStars[code] = 1;
            }

            // Keys are copied to an array first because removing from a dictionary while
            // enumerating its Keys throws.
            foreach (string code in PlayerStars.Keys.ToArray())
            {
                if (!live.Contains(code))
                    PlayerStars.Remove(code);
            }

            int max = MaxPlayerStars();
            if (max != Stars)
                SetStars(max, max == 0 ? "lost the cops" : "wanted");
            else
                SteamLobbySync.Publish();
        }

        /// <summary>
        /// Returns 0 when the map is empty.
        /// </summary>
        private static int MaxPlayerStars()
        {
            int max = 0;
            foreach (KeyValuePair<string, int> pair in PlayerStars)
            {
                if (pair.Value > max)
                    max = pair.Value;
            }
            return max;
        }

        /// <summary>
        /// Progress resets only when the value actually changes; a missing entry counts as previous
        /// 0.
        /// </summary>
        private static void SetPlayerStars(Player player, int stars)
        {
            string code = PlayerQuery.Code(player);
            if (string.IsNullOrEmpty(code))
                return;
            int clamped = Mathf.Clamp(stars, 0, MaxStars);
            PlayerStars.TryGetValue(code, out int previous);
            PlayerStars[code] = clamped;
            if (clamped != previous)
                KillsAtCurrentStar[code] = 0;
        }

        /// <summary>
        /// Increments the kill counter at the current tier and climbs only once the counter reaches
        /// KillsNeededToClimb. For example, at 2 stars the first kill leaves the counter at 1,
        /// below the 2 needed, so stars stay at 2. A second kill reaches 2 and returns 3, and
        /// SetPlayerStars then zeroes the counter. Without a code the counter stays at 1, so such a
        /// player climbs only from 0 or 1 stars.
        /// </summary>
        private static int ClimbOneTier(Player player, int current)
        {
            int max = MaxStars;
            if (current >= max)
                return max;

            string code = PlayerQuery.Code(player);
            int killsAtThis = 1;
            if (!string.IsNullOrEmpty(code))
            {
                KillsAtCurrentStar.TryGetValue(code, out killsAtThis);
                killsAtThis++;
                KillsAtCurrentStar[code] = killsAtThis;
            }

            int needed = KillsNeededToClimb(current);
            if (killsAtThis < needed)
                return current;

            int next = current + 1;
            if (next >= 6 && !JuggernautSquad.Enabled)
                next = 5;
            return Mathf.Min(max, next);
        }

        /// <summary>
        /// One kill moves 0→1 and 1→2, two kills move 2→3 and 3→4, three move 4→5, and four are
        /// needed from 5 upward.
        /// </summary>
        private static int KillsNeededToClimb(int stars)
        {
            return stars switch
            {
                0 => 1,
                1 => 1,
                2 => 2,
                3 => 2,
                4 => 3,
                _ => 4,
            };
        }

        private static void ClearStarProgress(string code)
        {
            if (string.IsNullOrEmpty(code))
                KillsAtCurrentStar.Clear();
            else
                KillsAtCurrentStar.Remove(code);
        }

        /// <summary>
        /// Prefers the officer's vehicle pursuit target. If there is none, or reading it throws,
        /// blame goes to the most wanted player relative to the officer's position; with no
        /// officer, the world origin is used.
        /// </summary>
        private static Player BlamePlayer(PoliceOfficer officer)
        {
            if (officer != null)
            {
                try
                {
                    Player target = officer.VehiclePursuitBehaviour != null
                        ? officer.VehiclePursuitBehaviour.Target
                        : null;
                    if (target != null)
                        return target;
                }
                catch { }
                return PlayerQuery.MostWanted(officer.transform.position);
            }

            return PlayerQuery.MostWanted(default(Vector3));
        }

        private static void ClearVanillaWanted(Player player)
        {
            if (player != null)
                ClearPlayerWanted(player);
        }

        /// <summary>
        /// Exceptions are swallowed, so a failure leaves the game's pursuit state as it was.
        /// </summary>
        private static void ClearPlayerWanted(Player player)
        {
            if (player?.CrimeData == null)
                return;
            try
            {
                player.CrimeData.SetPursuitLevel(
                    PlayerCrimeData.EPursuitLevel.None);
                player.CrimeData.ClearCrimes();
            }
            catch { }
        }

        /// <summary>
        /// Only pursuit level 2 or higher counts; a player at level 1 does not keep the global
        /// level up.
        /// </summary>
        private static bool AnyoneElseWanted(Player except)
        {
            foreach (Player player in PlayerQuery.All())
            {
                if (player == null || player == except)
                    continue;
                if (PlayerQuery.IsArrested(player))
                    continue;
                if (PlayerQuery.PursuitLevel(player) >= 2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Clamps the value and publishes even when it is unchanged. The "command" reason also
        /// rewrites the per-player map: 0 clears it, and any other value is assigned to the local
        /// player.
        /// </summary>
        public static void SetStars(int stars, string reason = null)
        {
            stars = Mathf.Clamp(stars, 0, MaxStars);
            if (Stars == stars)
            {
                SteamLobbySync.Publish();
                return;
            }

            Stars = stars;

            if (string.Equals(reason, "command",
                              StringComparison.Ordinal))
            {
                if (stars <= 0)
                    PlayerStars.Clear();
                else
                    SetPlayerStars(LocalPlayer(), stars);
            }
            _nextDecayAt = Time.unscaledTime + ModConfig.HeatDecayStepSeconds.Value;
            SteamLobbySync.Publish();
            if (Stars != _lastLoggedStars)
            {
                _lastLoggedStars = Stars;
                string suffix = string.IsNullOrEmpty(reason)
                    ? ""
                    : " (" + reason + ")";
                MelonLogger.Msg($"Wanted level {StarLabel}{suffix}.");
            }
        }

        /// <summary>
        /// Shows filled stars padded with hollow ones to 5, or to 6 when at six stars. For example,
        /// 3 gives "★★★☆☆".
        /// </summary>
        public static string StarLabel
        {
            get
            {
                if (Stars <= 0)
                    return "0★";
                int cap = Stars >= 6 ? 6 : 5;
                return new string('★', Stars) +
                       new string('☆', Mathf.Max(0, cap - Stars));
            }
        }

        /// <summary>
        /// Prunes first so stale kills are not counted.
        /// </summary>
        public static int CountRecentKills()
        {
            PruneOldKills();
            return RecentKillTimes.Count;
        }

        public static int ConnectedPlayers()
        {
            return PlayerQuery.Count();
        }

        /// <summary>
        /// CurrentTime is read as HHMM, so 2100 through 0559 is night: 2230 and 0545 are night,
        /// 0600 is not. A missing manager or any exception gives false.
        /// </summary>
        public static bool IsNight()
        {
            try
            {
                var tm = NetworkSingleton<TimeManager>.InstanceExists
                    ? NetworkSingleton<TimeManager>.Instance
                    : UnityEngine.Object.FindObjectOfType<TimeManager>(true);
                if (tm == null)
                    return false;
                int t = tm.CurrentTime; // military HHMM
                return t >= 2100 || t < 600;
            }
            catch { return false; }
        }

        public static bool IsWanted()
        {
            return PlayerQuery.AnyoneWanted();
        }

        public static bool ShouldShowStars()
        {
            return StarsFor(LocalPlayer()) > 0;
        }

        /// <summary>
        /// Once no player holds stars, a remaining global level drops straight to 0 in one step
        /// unless IsHunting still holds.
        /// </summary>
        private static void MaybeDecayStars()
        {
            if (MaxPlayerStars() > 0)
            {
                _nextDecayAt = Time.unscaledTime + ModConfig.HeatDecayStepSeconds.Value;
                return;
            }
            if (Stars <= 0)
                return;
            if (IsHunting())
            {
                _nextDecayAt = Time.unscaledTime + ModConfig.HeatDecayStepSeconds.Value;
                return;
            }

            SetStars(0, "lost the cops");
        }

        /// <summary>
        /// The global ignore window overrides every other hunting signal.
        /// </summary>
        private static bool IsHunting()
        {
            if (IgnoreWanted)
                return false;
            return IsWanted()
                   || CountRecentKills() > 0
                   || ResponseDispatcher.HasActiveResponse;
        }

        private static string Sanitize(string code)
        {
            if (string.IsNullOrEmpty(code))
                return "";
            return code.Replace(",", "").Replace(":", "");
        }

        /// <summary>
        /// Drops kills older than the window. For example, with a 60 s window and a kill at 100,
        /// the kill is removed once now exceeds 160.
        /// </summary>
        private static void PruneOldKills()
        {
            float window = ModConfig.KillStreakSurgeWindowSeconds.Value;
            float now = Time.unscaledTime;
            RecentKillTimes.RemoveAll(t => now - t > window);
        }

        /// <summary>
        /// An unreadable TimeManager yields day 0. A day change always updates _lastDay, but
        /// counters and stars reset only when PersistDailyKillsUntilRollover is enabled.
        /// </summary>
        private static void TryRolloverDay()
        {
            int day = 0;
            try
            {
                TimeManager tm = NetworkSingleton<TimeManager>.InstanceExists
                    ? NetworkSingleton<TimeManager>.Instance
                    : UnityEngine.Object.FindObjectOfType<TimeManager>(true);
                if (tm != null)
                    day = tm.ElapsedDays;
            }
            catch { }

            if (_lastDay < 0)
            {
                _lastDay = day;
                return;
            }

            if (day == _lastDay)
                return;

            _lastDay = day;
            if (!ModConfig.PersistDailyKillsUntilRollover.Value)
                return;

            DailyKills = 0;
            Streak = 0;
            RevengePending = false;
            RecentKillTimes.Clear();
            PlayerStars.Clear();
            RemotePhase.Clear();
            SetStars(0, "new day");
            MelonLogger.Msg("Daily police-kill cycle reset.");
        }
    }
}
