/*
 * Harmony patches on the game's GameInput and on legacy UnityEngine.Input that hide input whenever
 * InputBlockGate reports ShouldBlockGameplay or ShouldSuppressHeld. Press and held queries return
 * false and GetAxis returns 0. GameInput's camera and motion axes are zeroed after each Update.
 * Release queries always pass through. Key queries let per-joystick buttons through, and
 * navigation keys while the mod UI is open. Mouse button presses are also blocked when
 * ShouldBlockClickOverUI reports the cursor over a mod window.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.UI.MainMenu;
using UnityEngine.UI;

namespace QuadeMex
{
    /// <summary>
    /// Block gameplay input only.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "Update")]
    public static class Patch_GameInput_Update_BlockCamera
    {
        public static void Postfix()
        {
            // As a postfix this runs after Update has written the axes, so later reads in the
            // frame see zero.
            if (!InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld) return;

            Il2CppScheduleOne.GameInput.CameraAxis = UnityEngine.Vector2.zero;
            Il2CppScheduleOne.GameInput.MotionAxis = UnityEngine.Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "GetButton")]
    public static class Patch_GameInput_GetButton
    {
        public static bool Prefix(ref bool __result)
        {
            // Returning false skips the original and hands back the forced false result.
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "GetButtonDown")]
    public static class Patch_GameInput_GetButtonDown
    {
        public static bool Prefix(ref bool __result)
        {
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "GetButtonUp")]
    public static class Patch_GameInput_GetButtonUp
    {
        public static bool Prefix(ref bool __result)
        {
            // Do not block button release
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyDown", new System.Type[] { typeof(KeyCode) })]
    public static class Patch_Input_GetKeyDown_KeyCode
    {
        public static bool Prefix(KeyCode key, ref bool __result)
        {
            // Per-joystick button codes Joystick1Button0 through Joystick8Button19 always pass
            // through.
            if ((int)key >= (int)KeyCode.Joystick1Button0 && (int)key <= (int)KeyCode.Joystick8Button19)
                return true;
            // Navigation keys pass only while the UI is open; after it closes they fall through to
            // the gameplay gates.
            if (InputBlockGate.IsNavigationKey(key) && UIManager.IsUIOpen)
                return true;

            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetKey", new System.Type[] { typeof(KeyCode) })]
    public static class Patch_Input_GetKey_KeyCode
    {
        public static bool Prefix(KeyCode key, ref bool __result)
        {
            // Same joystick and navigation-key exemptions as the GetKeyDown patch.
            if ((int)key >= (int)KeyCode.Joystick1Button0 && (int)key <= (int)KeyCode.Joystick8Button19)
                return true;
            if (InputBlockGate.IsNavigationKey(key) && UIManager.IsUIOpen)
                return true;

            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyUp", new System.Type[] { typeof(KeyCode) })]
    public static class Patch_Input_GetKeyUp_KeyCode
    {
        public static bool Prefix(KeyCode key, ref bool __result)
        {
            // Do not block key releases
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyDown", new System.Type[] { typeof(string) })]
    public static class Patch_Input_GetKeyDown_String
    {
        public static bool Prefix(string name, ref bool __result)
        {
            // Key names containing "joystick", in any letter case, pass through.
            if (!string.IsNullOrEmpty(name) &&
                name.IndexOf("joystick", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetMouseButton", new System.Type[] { typeof(int) })]
    public static class Patch_Input_GetMouseButton
    {
        public static bool Prefix(int button, ref bool __result)
        {
            // Mouse buttons are also blocked when the cursor is over a mod window, even if
            // gameplay blocking is off.
            if (InputBlockGate.ShouldBlockClickOverUI || InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetMouseButtonDown", new System.Type[] { typeof(int) })]
    public static class Patch_Input_GetMouseButtonDown
    {
        public static bool Prefix(int button, ref bool __result)
        {
            if (InputBlockGate.ShouldBlockClickOverUI || InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetMouseButtonUp", new System.Type[] { typeof(int) })]
    public static class Patch_Input_GetMouseButtonUp
    {
        public static bool Prefix(int button, ref bool __result)
        {
            // Do not block mouse button releases
            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetAxis", new System.Type[] { typeof(string) })]
    public static class Patch_Input_GetAxis
    {
        public static bool Prefix(string axisName, ref float __result)
        {
            // Every axis name is zeroed while blocking, not only movement axes.
            if (InputBlockGate.ShouldBlockGameplay || InputBlockGate.ShouldSuppressHeld)
            {
                __result = 0f;
                return false;
            }
            return true;
        }
    }
}
