/*
 * Holds the data for one queued police response: car and foot counts, its personality and loadout
 * theme, a delay, an origin point, the target player, and flags for delayed or late waves.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using PoliceResponseOverhaul.Ambient;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Loadout;
using PoliceResponseOverhaul.Recovery;
using UnityEngine;

namespace PoliceResponseOverhaul.Response
{
    public class PendingResponse
    {
        public int Cars;
        public int Foot;
        public ResponsePersonality Personality;
        public LoadoutTheme Theme;
        public float Delay;
        public Vector3 Origin;
        public Il2CppScheduleOne.PlayerScripts.Player Target;
        public bool IsDelayedWave;
        public bool IsLateWave;
    }
}
