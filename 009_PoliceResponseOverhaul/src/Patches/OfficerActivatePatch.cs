/*
 * Wraps an officer's Activate method, or BeginBodySearch_Networked when Activate is not declared,
 * so pooled clones only activate while leased.
 */
using HarmonyLib;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.World;
using PoliceResponseOverhaul.Authority;
using System.Reflection;

namespace PoliceResponseOverhaul.Patches;

[HarmonyPatch]
internal static class OfficerActivatePatch
{
    private static bool Prepare() => TargetMethod() != null;

    private static MethodBase? TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(PoliceOfficer), "Activate")
            ?? AccessTools.DeclaredMethod(typeof(PoliceOfficer), "BeginBodySearch_Networked");
    }

    private static bool Prefix(PoliceOfficer __instance)
    {
        // Unleased pooled clones are blocked from running the original. Leased clones have their
        // building occupancy cleared before it runs.
        if (OfficerPool.IsPooledClone(__instance) && !OfficerPool.IsLeased(__instance)) return false;
        if (OfficerPool.IsPooledClone(__instance)) OfficerPool.ClearBuildingOccupancy(__instance);
        return true;
    }

    private static void Postfix(PoliceOfficer __instance)
    {
        // Body-search scaling failures are ignored so street armor is still ensured.
        try { WorldHooks.ApplyBodySearchScaling(__instance); } catch { }
        BodyArmor.EnsureStreetArmor(__instance);
    }
}
