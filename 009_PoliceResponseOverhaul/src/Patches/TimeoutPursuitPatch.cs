using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using System.Reflection;

namespace PoliceResponseOverhaul.Patches;

[HarmonyPatch]
internal static class TimeoutPursuitPatch
{
    private static bool Prepare() => TargetMethod() != null;

    private static MethodBase? TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(PlayerCrimeData), "TimeoutPursuit");
    }

    // Returns false to suppress the original: with lethal-on-panic on, a
    // pursuit at four or more stars does not time out.
    private static bool Prefix(PlayerCrimeData __instance)
    {
        Player? owner = null;
        // If reading Player throws, a null owner is passed on to HeatTracker.
        try { owner = __instance != null ? __instance.Player : null; } catch { owner = null; }

        // Ignored players and players with no stars keep the normal timeout.
        if (HeatTracker.ShouldIgnore(owner)) return true;
        if (HeatTracker.StarsFor(owner) <= 0) return true;
        return !ModConfig.LethalOnPanic.Value ||
               HeatTracker.StarsFor(owner) < 4;
    }
}
