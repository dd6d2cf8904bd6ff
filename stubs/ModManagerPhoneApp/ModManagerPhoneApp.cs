// Stand-in for another mod, the Mod Manager & Phone App: the melon itself and the refresh request other mods send it.
using System;
using MelonLoader;

[assembly: MelonInfo(typeof(ModManagerPhoneApp.ModManagerMod), "Mod Manager & Phone App", "1.0.0", "ModManagerPhoneApp")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ModManagerPhoneApp
{
    public class ModManagerMod : MelonMod { }

    public static class ModSettingsEvents
    {
        /// <summary>Raised when a mod asks the manager to rebuild its settings UI.</summary>
        public static event Action UIRefreshRequested;
        public static int RefreshRequests { get; private set; }

        public static void RequestUIRefresh()
        {
            RefreshRequests++;
            UIRefreshRequested?.Invoke();
        }
    }
}
