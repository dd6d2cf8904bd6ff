/*
 * Stops the phone from opening while the mod's UI or location picker is open, or when the gamepad
 * helper asks for it. TryPatch attaches the prefix at runtime by looking up Phone.SetIsOpen(bool),
 * and reports through its return value whether that worked.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;

namespace QuadeMex
{
    internal static class PhoneBlockPatch
    {
        public static bool TryPatch(Harmony harmony)
        {
            try
            {
                // Looks the method up by name and signature instead of using an attribute, so a
                // missing overload is logged and skipped rather than failing the patch.
                MethodInfo setOpen = AccessTools.Method(typeof(Phone), "SetIsOpen", new[] { typeof(bool) });
                if (setOpen == null)
                {
                    Main.LogWarning("[PHONEBLOCK] SetIsOpen(bool) not found — phone suppression disabled");
                    return false;
                }

                HarmonyMethod prefix = new HarmonyMethod(typeof(PhoneBlockPatch), nameof(Prefix));
                harmony.Patch(setOpen, prefix: prefix);

                Main.Log(Main.FmtStatus("PHONEBLOCK", "Patched Phone.SetIsOpen", "OK", Main.C_OK, 62));
                return true;
            }
            catch (Exception ex)
            {
                Main.LogWarning("[PHONEBLOCK] Failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The parameter must be named o to match SetIsOpen's own argument, or Harmony cannot bind
        /// it.
        /// </summary>
        public static bool Prefix(Phone __instance, bool o)
        {
            try
            {
                if (!o) return true; // closing is fine

                if (!Main.BlockInputWhenOpen) return true;

                // Any open mod UI cancels the open request, ahead of the gamepad check.
                if (UIManager.IsUIOpen || LocationPickerUI.IsActive)
                {
                    Main.DebugLog("[PhoneBlock] Suppressed — mod UI is open");
                    return false;
                }

                if (GamepadHelper.ShouldSuppressPhoneOpen())
                {
                    Main.DebugLog("[PhoneBlock] Suppressed Phone.SetIsOpen (combo)");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // On an error the code falls through and returns true, so the phone opens
                // normally.
                Main.DebugLog("[PhoneBlock] Prefix error: " + ex.Message);
            }

            return true;
        }
    }
}
