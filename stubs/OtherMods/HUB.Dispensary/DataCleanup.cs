// Stand-in for another mod, HUB - Dispensary: its data cleanup, the one member reached by reflection.
using System.IO;
using MelonLoader.Utils;

namespace HUB.Dispensary.Persistence
{
    public static class DataCleanup
    {
        /// <summary>Deletes the mod's data folder, UserData/HUB.Dispensary.</summary>
        public static void RemoveAllData()
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "HUB.Dispensary");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
