// Stand-in for the game's session state: rank, seed, seeded shuffle, the loaded save and player spawns.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank { }

    public partial class LevelManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<LevelManager>
    {
        public ERank Rank;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class GameManager : NetworkSingleton<GameManager>
    {
        public static int Seed = 1234;
    }

    public static partial class ListExtensions
    {
        /// <summary>Shuffles the list in place with a Random made from the seed (from the last slot down).</summary>
        public static void Shuffle<T>(Il2CppSystem.Collections.Generic.IList<T> list, int seed)
        {
            var l = (Il2CppSystem.Collections.Generic.List<T>)list;
            var random = new System.Random(seed);
            for (int k = l.Count; k > 1;) { int n = random.Next(0, k); k--; (l[n], l[k]) = (l[k], l[n]); }
        }
    }
}

namespace Il2CppScheduleOne
{
}

namespace Il2CppScheduleOne.Persistence
{
    public partial class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath;
    }

    public partial class LoadManager
    {
        public string LoadedGameFolderPath;
        public SaveInfo ActiveSaveInfo;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public static Il2CppSystem.Action<Player> onPlayerSpawned;

        private void Start() => onPlayerSpawned?.Invoke(this);
    }
}
