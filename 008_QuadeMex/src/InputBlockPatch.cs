/*
 * Harmony prefixes on the game input's scroll-wheel, inventory-left and inventory-right handlers
 * skip those handlers whenever any of three InputBlockGate flags is set, so scrolling and hotbar
 * cycling stop while that gate reports blocking.
 */
using HarmonyLib;
using Il2CppScheduleOne;

namespace QuadeMex
{
    [HarmonyPatch(typeof(GameInput), "OnScrollWheel")]
    public static class Patch_GameInput_OnScrollWheel
    {
        public static bool Prefix()
        {
            // Harmony runs the original handler only when the prefix returns true, so one true
            // flag is enough to drop this event.
            return !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
        }
    }

    [HarmonyPatch(typeof(GameInput), "OnInventoryLeft")]
    public static class Patch_GameInput_OnInventoryLeft
    {
        public static bool Prefix()
        {
            return !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
        }
    }

    [HarmonyPatch(typeof(GameInput), "OnInventoryRight")]
    public static class Patch_GameInput_OnInventoryRight
    {
        public static bool Prefix()
        {
            return !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
        }
    }
}
