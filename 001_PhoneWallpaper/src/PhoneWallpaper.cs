/*
 * MelonLoader entry point. At load it checks for the commands framework DLL, and only when the DLL
 * is present does it apply every Harmony patch in the assembly and load the config. Unload calls
 * each helper's ShutDown and removes the patches. Entering the Menu scene calls ShutDown or Reset
 * on the UI helpers and patch classes.
 */
using CustomCommandsFramework;
using HarmonyLib;
using MelonLoader;

namespace PhoneWallpaper
{
    // PhoneWallpaper Mod
    internal class PhoneWallpaper : MelonMod
    {
        private readonly Harmony _harmony = new Harmony(ModInfo.MOD_ID);
        internal static MelonLogger.Instance LogsInstance { get; private set; }
        internal static bool IsMenu { get; private set; }
        internal static bool CommandsAvailable { get; private set; }

        public override void OnInitializeMelon()
        {
            LogsInstance = LoggerInstance;
            // CommandsAvailable gates everything: on failure nothing is patched, the config is
            // never created, and scene hooks return early.
            CommandsAvailable = Helper.DLLCheck();
            if (!CommandsAvailable)
            {
                Logs.LogError("CustomCommandsFramework.dll is missing! Please install it to use this mod.", 5f);
                return;
            }

            _harmony.PatchAll();
            PhoneWallpaperConfig.InitializeConfig();
            Logs.LogSuccess($"Loaded!", 5f);
        }

        public override void OnDeinitializeMelon()
        {
            RandomSpriteLoader.ShutDown();
            HomeScreenPatch.ShutDown();
            PhoneSettings.ShutDown();
            SpriteLoader.ShutDown();
            _harmony.UnpatchSelf();
            Logs.ShutDown();
            Logs.LogWarning($"Unloaded", 5f);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (!CommandsAvailable) return;
            // Exact, case-sensitive match; any other scene only clears IsMenu and leaves cached
            // state in place.
            if (!sceneName.Equals("Menu"))
            {
                IsMenu = false;
                return;
            }

            IsMenu = true;
            // Back at the menu, the sprite cache is cleared and each patch class's Reset runs
            // before another session starts.
            PhoneSettings.ShutDown();
            SpriteLoader.ShutDown();
            CounterofferInterfacePatch.Reset();
            CounterOfferProductSelectorPatch.Reset();
            DealWindowSelectorPatch.Reset();
            JournalAppPatch.Reset();
            MessagesAppPatch.Reset();
            HomeScreenPatch.Reset();
        }
    }
}
