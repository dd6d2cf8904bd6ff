// Stand-in for the game's saving and session (Il2CppScheduleOne.Persistence.SaveManager, LoadManager, DevUtilities.GameManager).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>Saves the loaded game: the call is what parts hook; the game's own files are not written.</summary>
    public partial class SaveManager : PersistentSingleton<SaveManager>
    {
        public int SaveCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() => Save(Singleton<LoadManager>.Instance?.LoadedGameFolderPath);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath) => SaveCount++;
    }

    public partial class LoadManager
    {
        public UnityEvent onPreSceneChange = new();
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The player's organisation (the seed is in Session.cs).</summary>
    public partial class GameManager
    {
        public string OrganisationName = "";
    }
}
