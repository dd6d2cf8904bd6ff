// Stand-in for the game's dead drops (Il2CppScheduleOne.Economy), their storage (Il2CppScheduleOne.Storage) and cash items (Il2CppScheduleOne.ItemFramework).
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemInstance : Il2CppSystem.Object { }

    public partial class CashInstance : ItemInstance
    {
        public float Balance;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public partial class StorageEntity : MonoBehaviour
    {
        public readonly List<ItemInstance> Items = new();
        public void InsertItem(ItemInstance item) => Items.Add(item);
    }
}

namespace Il2CppScheduleOne.Economy
{
    public partial class DeadDrop : MonoBehaviour
    {
        public string DeadDropName;
        public StorageEntity Storage;
    }
}

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildDeadDrops()
        {
            DeadDrop("Casino Alley Drop", new Vector3(42f, 0f, -18f));
            DeadDrop("Motel Dumpster", new Vector3(-25f, 0f, 60f));
        }

        private static void DeadDrop(string name, Vector3 position)
        {
            var drop = Create<Il2CppScheduleOne.Economy.DeadDrop>(name);
            drop.transform.position = position;
            drop.DeadDropName = name;
            drop.Storage = drop.gameObject.AddComponent<StorageEntity>();
        }
    }
}
