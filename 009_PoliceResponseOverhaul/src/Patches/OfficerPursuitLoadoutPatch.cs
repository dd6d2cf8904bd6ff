/*
 * Two postfixes ask LoadoutService to arm officers, one after any existing pursuit-start method
 * and one after CombatBehaviour.StartCombat. Each acts only while PatchGate.IsLive and
 * NetworkAuthority.IsAuthoritative are true and ModConfig.Enabled is on. Their exceptions are
 * swallowed so the game's method is unaffected.
 */
using HarmonyLib;
using Il2CppScheduleOne.Police;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Loadout;
using System.Reflection;

namespace PoliceResponseOverhaul.Patches;

// Ensures the combat loadout the instant a foot or vehicle pursuit starts.
[HarmonyPatch]
internal static class OfficerPursuitLoadoutPatch
{
    /// <summary>
    /// The patch is skipped only when none of the four names exists; any missing name is simply
    /// left out.
    /// </summary>
    private static bool Prepare() => TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        string[] names = { "BeginFootPursuit", "BeginFootPursuit_Networked", "BeginVehiclePursuit", "BeginVehiclePursuit_Networked" };
        foreach (var name in names)
        {
            var method = AccessTools.DeclaredMethod(typeof(PoliceOfficer), name);
            if (method != null) yield return method;
        }
    }

    private static void Postfix(PoliceOfficer __instance)
    {
        if (!(PatchGate.IsLive && NetworkAuthority.IsAuthoritative) || !ModConfig.Enabled.Value) return;
        try
        {
            LoadoutService.EnsureCombatLoadout(__instance);
        }
        catch (Exception) { }
    }
}

// Re-apply the assigned weapon when combat starts.
[HarmonyPatch(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "StartCombat")]
internal static class CombatStartLoadoutPatch
{
    private static void Postfix(Il2CppScheduleOne.Combat.CombatBehaviour __instance)
    {
        if (!(PatchGate.IsLive && NetworkAuthority.IsAuthoritative) || !ModConfig.Enabled.Value) return;
        // This runs after the game's own combat start, so the assigned weapon is applied on top of
        // whatever StartCombat chose.
        try { LoadoutService.ReapplyAssigned(__instance); }
        catch (Exception) { }
    }
}
