/*
 * Shared helpers that wrap the character creator in black-overlay fades. OpenCharacterCreator
 * marks the session as manual and runs OpenOverlayEffect, which fades out, opens the creator and
 * hides the local player. The creator's Close postfix later runs CloseOverlayEffect, which applies
 * the chosen appearance, shows the player again and ends the camera overrides. The class also
 * provides the load-state and DLL-presence checks used by the patches.
 */
#region Namespaces

using System.Collections;
using System.IO;
using Il2CppScheduleOne.Avatar.Player;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

#endregion

namespace CharacterCustomizer
{
    internal static class Helper
    {
        #region Overlay

        /// <summary>
        /// Set when this mod opened the creator; the creator patches read it, and their Close
        /// postfix clears it.
        /// </summary>
        internal static bool IsManual;

        internal static void OpenCharacterCreator()
        {
            CharacterCreator instance = CharacterCreator.instance;

            if (!instance)
            {
                Logs.Log(
                    Logs.LogType.Error,
                    "CharacterCreator.Instance is null!",
                    5f,
                    color: System.ConsoleColor.White
                );

                return;
            }

            IsManual = true;
            
            MelonCoroutines.Start(OpenOverlayEffect(instance));
        }

        #region Coroutines

        /// <summary>
        /// Timeline: the overlay fades in over 0.25s and the coroutine waits 0.5s. It then opens
        /// the creator and hides the player, waits another 0.25s and fades out over 0.5s.
        /// </summary>
        internal static IEnumerator OpenOverlayEffect(CharacterCreator creator)
        {
            OpenOverlay(0.25f);
            yield return _openDelay;

            // The creator may have been destroyed during the wait.
            if (!creator)
                yield break;

            creator.Open();

            Player local = Player.Local;

            if (local)
                ToggleVisibility(local, false);

            yield return _closeDelay;

            CloseOverlay();
        }

        internal static IEnumerator CloseOverlayEffect(PlayerAppearance playerAppearance)
        {
            OpenOverlay(0.25f);
            yield return _openDelay;

            if (playerAppearance != null)
                ApplyAvatarSettings(playerAppearance);

            // Ends the camera's FOV and transform overrides so the normal player view returns.
            ToggleCamera();

            yield return _closeDelay;

            CloseOverlay();
        }

        #endregion

        #endregion

        #region Suppliments

        internal static bool IsGameLoaded()
        {
            // InstanceExists is tested first, so Instance is never read when no LoadManager
            // exists.
            return LoadManager.InstanceExists && LoadManager.Instance.IsGameLoaded;
        }

        /// <summary>
        /// Created once and reused by every run of both coroutines.
        /// </summary>
        private static readonly WaitForSeconds _openDelay = new WaitForSeconds(0.5f);
        private static readonly WaitForSeconds _closeDelay = new WaitForSeconds(0.25f);

        internal static bool DLLCheck()
        {
            // Only checks that the file exists in MelonLoader's Mods folder, not that it loads.
            return File.Exists(Path.Combine(MelonEnvironment.ModsDirectory, "CustomCommandsFramework.dll"));
        }

        #endregion

        #region Helper Methods

        private static void ApplyAvatarSettings(PlayerAppearance playerAppearance)
        {
            Player local = Player.Local;

            if (!local)
            {
                Logs.Log(Logs.LogType.Error, "Player.Local is null!", 5f, color: System.ConsoleColor.White);
                return;
            }

            // Applies the appearance through the player's server-side setter, refreshes clothing,
            // then makes the player visible again after OpenOverlayEffect hid it.
            local.SetAppearance_Server(playerAppearance);
            local.Clothing?.RefreshAppearance();
            ToggleVisibility(local, true);
        }

        private static void ToggleCamera()
        {
            PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;

            if (!camera)
            {
                Logs.Log(Logs.LogType.Error, "PlayerCamera.Instance is null!", 5f, color: System.ConsoleColor.White);
                return;
            }

            camera.StopFOVOverride(0f);
            camera.StopTransformOverride(0f, true, true);
        }

        private static void ToggleVisibility(Player player, bool toggle)
        {
            player?.SetVisible(toggle, true);
        }

        private static void OpenOverlay(float duration)
        {
            BlackOverlay.Instance?.Open(duration, null);
        }

        private static void CloseOverlay()
        {
            BlackOverlay.Instance?.Close(0.5f, null);
        }

        #endregion
    }
}
