/*
 * Harmony prefixes that make gameplay input read as idle while either
 * InputBlockGate.ShouldBlockGameplay or ShouldSuppressHeld is set. The legacy Input axis and
 * button queries get a zero or false result and skip Unity's implementation. Named GameInput
 * handlers are skipped outright. TryPatchAll must be given a Harmony instance before those handler
 * patches take effect; the attribute-marked classes are picked up separately by Harmony's
 * attribute scanning.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuadeMex
{
#pragma warning disable CS0618

    /// <summary>
    /// While either gate flag is set, raw axis reads return 0 and the original never runs, so
    /// movement and look axes look centred.
    /// </summary>
    [HarmonyPatch(typeof(Input), nameof(Input.GetAxisRaw), new Type[] { typeof(string) })]
    public static class Patch_Input_GetAxisRaw
    {
        public static bool Prefix(string axisName, ref float __result)
        {
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld) { __result = 0f; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(Input), nameof(Input.GetButton), new Type[] { typeof(string) })]
    public static class Patch_Input_GetButton_String
    {
        public static bool Prefix(string buttonName, ref bool __result)
        {
            // Button names containing "joystick", in any letter case, bypass the gate and always
            // reach Unity's own lookup.
            if (!string.IsNullOrEmpty(buttonName) && buttonName.IndexOf("joystick", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(Input), nameof(Input.GetButtonDown), new Type[] { typeof(string) })]
    public static class Patch_Input_GetButtonDown_String
    {
        public static bool Prefix(string buttonName, ref bool __result)
        {
            if (!string.IsNullOrEmpty(buttonName) && buttonName.IndexOf("joystick", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(Input), nameof(Input.GetButtonUp), new Type[] { typeof(string) })]
    public static class Patch_Input_GetButtonUp_String
    {
        public static bool Prefix(string buttonName, ref bool __result)
        {
            // Always lets the original run, so button-release queries behave exactly as if
            // unpatched.
            return true;
        }
    }

#pragma warning restore CS0618

    // Additional named-method patches for GameInput handlers that may exist
    public static class ExtraGameInputPatches
    {
        private static readonly string[] CandidateMethods = new string[] {
            "OnMove", "OnLook", "OnAim", "OnFire", "OnPrimaryHold", "OnSecondaryHold", "OnTertiaryHold",
            "OnSprintHold", "OnAimHold", "OnFireHold", "OnUse", "OnUsePrimary", "OnUseSecondary", "OnDrop",
            "OnToggleInventory", "OnPhone", "OnPause"
        };

        /// <summary>
        /// Resolves each candidate name on GameInput and attaches the shared Prefix. A name with no
        /// matching method resolves to null and is skipped. An exception while patching one name is
        /// swallowed, so the remaining names are still tried.
        /// </summary>
        public static void TryPatchAll(Harmony harmony)
        {
            var gameInputType = typeof(Il2CppScheduleOne.GameInput);
            foreach (var name in CandidateMethods)
            {
                try
                {
                    var mi = AccessTools.Method(gameInputType, name);
                    if (mi == null) continue;
                    var prefix = new HarmonyMethod(typeof(ExtraGameInputPatches), nameof(Prefix));
                    harmony.Patch(mi, prefix: prefix);
                    Main.DebugLog("[ExtraInputPatch] Patched GameInput." + name);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the patched GameInput handler for as long as either
        /// gate flag is set.
        /// </summary>
        public static bool Prefix()
        {
            return !(InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld);
        }
    }
}
