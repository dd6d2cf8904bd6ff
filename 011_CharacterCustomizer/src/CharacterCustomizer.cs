/*
 * MelonLoader entry point: on initialise it checks for CustomCommandsFramework.dll and only then
 * applies all Harmony patches in the assembly, storing the result in CommandsAvailable for the
 * patches to read. Unloading clears both patch classes' cached objects before unpatching, and
 * loading the Menu scene clears the creator's cached title label.
 */
#region Namespaces

using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

#endregion

namespace CharacterCustomizer
{
    internal class CharacterCustomizer : MelonMod
    {
        #region Main

        /// <summary>
        /// Harmony instance keyed by ModInfo.MOD_ID; UnpatchSelf removes the patches applied under
        /// this id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(ModInfo.MOD_ID);

        internal static bool CommandsAvailable { get; private set; }

        public override void OnInitializeMelon()
        {
            CommandsAvailable = Helper.DLLCheck();

            if (!CommandsAvailable)
            {
                Logs.Log(
                    Logs.LogType.Error,
                    "CustomCommandsFramework.dll is missing! Please install it to use this mod.",
                    5f,
                    color: ConsoleColor.White
                );

                // Returning here leaves the game unpatched, so neither the settings button nor the
                // creator changes appear.
                return;
            }

            harmony.PatchAll();

            Logs.Log(Logs.LogType.Success, "Loaded!", 5f, color: ConsoleColor.White);
        }

        public override void OnDeinitializeMelon()
        {
            SettingsScreenPatch.ShutDown();
            CharacterCreatorMenuPatch.ShutDown();

            harmony.UnpatchSelf();

            Logs.Log(Logs.LogType.Warning, "Unloaded!", 5f, color: ConsoleColor.White);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (sceneName.Equals("Menu"))
                CharacterCreatorMenuPatch.Reset();
        }

        #endregion
    }
}
