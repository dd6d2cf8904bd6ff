using System.Collections.Generic;
using Il2CppScheduleOne.Police;
using PoliceResponseOverhaul.Heat;
using UnityEngine;

namespace PoliceResponseOverhaul.Response
{
    /// <summary>
    /// 6★ Juggernaut squad: tracks live juggernauts; the wave size grows (up to 4)
    /// when juggernauts are killed at 6★.
    /// </summary>
    public static class JuggernautSquad
    {
        public const int MaxJuggernauts = 4;
        public const int SquadSize = 4;

        public static int WaveSize { get; private set; } = 1;
        /// <summary>
        /// Keyed by Unity instance ID. Only officers passed to Mark count as juggernauts, and Reset
        /// forgets all of them.
        /// </summary>
        private static readonly HashSet<int> Live = new HashSet<int>();
        private static bool _rpgClaimedThisWave;

        public static bool Enabled => PoliceResponseOverhaul.Config.ModConfig.JuggernautsEnabled != null
            && PoliceResponseOverhaul.Config.ModConfig.JuggernautsEnabled.Value;

        public static void Reset()
        {
            Live.Clear();
            WaveSize = 1;
            _rpgClaimedThisWave = false;
        }

        public static void BeginWaveOutfit()
        {
            _rpgClaimedThisWave = false;
        }

        /// <summary>One RPG operator per full juggernaut wave.</summary>
        public static bool ClaimRpgSlot()
        {
            // Only a wave that has reached the full MaxJuggernauts of 4 gets an RPG, and only once
            // until BeginWaveOutfit clears the claim.
            if (WaveSize < MaxJuggernauts || _rpgClaimedThisWave) return false;
            _rpgClaimedThisWave = true;
            return true;
        }

        public static bool IsJuggernaut(PoliceOfficer officer)
        {
            return officer != null && Live.Contains(officer.GetInstanceID());
        }

        public static void Mark(PoliceOfficer officer)
        {
            if (officer == null) return;
            Live.Add(officer.GetInstanceID());
        }

        public static void OnOfficerKilled(PoliceOfficer officer)
        {
            if (!Enabled || officer == null) return;
            int id = officer.GetInstanceID();
            // Remove fails for officers never marked or already counted, so a repeated kill report
            // cannot grow the wave twice.
            if (!Live.Remove(id)) return;
            // Below 6 stars the kill still drops the officer from Live but does not grow the wave.
            if (HeatTracker.Stars < 6) return;
            // Each counted kill adds one, capped at 4: 1 → 2 → 3 → 4, then it stays at 4.
            WaveSize = Mathf.Min(MaxJuggernauts, WaveSize + 1);
        }

        /// <summary>
        /// Crew size is always 4, whatever WaveSize is.
        /// </summary>
        public static int CrewWanted() => SquadSize;

        /// <summary>
        /// Keeps the count within 1..4 even if WaveSize were out of range.
        /// </summary>
        public static int JuggernautsThisWave() => Mathf.Clamp(WaveSize, 1, MaxJuggernauts);
    }
}
