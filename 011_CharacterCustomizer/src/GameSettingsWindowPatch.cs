/*
 * Postfix on GameSettingsWindow.Start that lets SettingsScreenPatch show or hide its customizer
 * button, which it does only once a game is loaded.
 */
#region Namespaces

using HarmonyLib;
using Il2CppScheduleOne.UI.Settings;

#endregion

namespace CharacterCustomizer
{
    #region Settings Game Window Patch

    [HarmonyPatch]
    internal static class GameSettingsWindowPatch
    {
        [HarmonyPatch(typeof(GameSettingsWindow), nameof(GameSettingsWindow.Start))]
        [HarmonyPostfix]
        private static void Start(GameSettingsWindow __instance)
        {
            SettingsScreenPatch.CheckButton(__instance);
        }
    }

    #endregion
}
