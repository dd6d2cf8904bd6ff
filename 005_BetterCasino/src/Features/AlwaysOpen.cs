using BetterCasino.Config;
using Il2CppScheduleOne.Map;
using MelonLoader;

namespace BetterCasino.Features;

/// <summary>
/// Keeps the casino area on the map open at all times by overriding
/// <see cref="TimedAccessZone.GetIsOpen"/> for the casino zone.
/// </summary>
public static class AlwaysOpen
{
    /// <summary>
    /// Wires up the toggle refresh.
    /// </summary>
    public static void Init()
    {
        Settings.Changed += entry =>
        {
            // Only this entry matters. Other settings changes leave the zone alone.
            if (entry == Settings.AlwaysOpen) Refresh();
        };
    }

    private static void Refresh()
    {
        var zone = Casino.CasinoLocator.Zone;
        // Nothing happens until the casino zone has been located.
        if (zone != null) zone.OnUncappedMinPass();
    }

    [HarmonyLib.HarmonyPatch(typeof(TimedAccessZone), nameof(TimedAccessZone.GetIsOpen))]
    private static class GetIsOpenPatch
    {
        private static bool Prefix(TimedAccessZone __instance, ref bool __result)
        {
            // Other zones, and the casino while the toggle is off, fall through to the game's own
            // GetIsOpen.
            if (!Settings.AlwaysOpen.Value || !Casino.CasinoLocator.IsCasinoZone(__instance)) return true;

            __result = true;
            // Returning false skips the original method, so the forced __result stands.
            return false;
        }
    }
}
