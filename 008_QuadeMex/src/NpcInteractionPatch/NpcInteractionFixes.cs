/*
 * Forces InteractableObject.CheckAngleLimit to report success for NPC interactions while
 * SkipGreeting is on. A Harmony prefix treats an interactable as belonging to an NPC when the root
 * of its hierarchy has an NPC component or its name contains "interaction", then skips the
 * original check; in every other case the game's own check runs.
 */
using HarmonyLib;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace NpcInteractionPatch
{
    /// <summary>
    /// Verhindert, dass InteractableObject.CheckAngleLimit() bei NPC-Interaktionen false
    /// liefert. Aktiv nur, wenn SkipGreeting eingeschaltet ist.
    /// </summary>
    public static class NpcInteractionFixes
    {
        /// <summary>
        /// Read on every call, so toggling SkipGreeting takes effect without re-patching.
        /// </summary>
        public static bool FeatureEnabled => QuadeMex.Main.SkipGreeting;

        [HarmonyPatch(typeof(InteractableObject), nameof(InteractableObject.CheckAngleLimit))]
        public static class InteractableAnglePatch
        {
            public static bool Prefix(InteractableObject __instance, ref bool __result)
            {
                if (!FeatureEnabled)
                    return true;

                // NPC-Interaktionen werden erkannt durch:
                // 1) Parent-Hierarchie unter einem NPC und/oder
                // 2) den Namen des InteractableObject.
                bool isNpcInteraction = false;

                // Only the topmost transform is checked, not intermediate parents.
                if (__instance != null && __instance.transform != null && __instance.transform.root != null &&
                    __instance.transform.root.GetComponent<NPC>() != null)
                {
                    isNpcInteraction = true;
                }

                // Case-insensitive substring match, so any object named like "Interaction"
                // qualifies, NPC or not.
                if (!isNpcInteraction && __instance != null && __instance.name != null &&
                    __instance.name.IndexOf("interaction", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isNpcInteraction = true;
                }

                // Keine NPC-Interaktion erkannt: Original-Code aufrufen.
                if (!isNpcInteraction)
                {
                    return true;
                }

                // Returning false skips the original, so __result decides the angle check.
                __result = true;
                return false;
            }
        }
    }
}
