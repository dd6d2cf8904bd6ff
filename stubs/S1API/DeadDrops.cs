// Stand-in for S1API's dead drops (S1API.DeadDrops) and storage (S1API.Storages) over the game's DeadDrop and StorageEntity.
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace S1API.DeadDrops
{
    public static class DeadDropManager
    {
        /// <summary>Every dead drop in the world.</summary>
        public static DeadDropInstance[] All => Object.FindObjectsOfType<DeadDrop>().Select(d => new DeadDropInstance(d)).ToArray();
    }

    public class DeadDropInstance
    {
        internal readonly DeadDrop S1DeadDrop;
        internal DeadDropInstance(DeadDrop deadDrop) { S1DeadDrop = deadDrop; }
        public string Name => S1DeadDrop.DeadDropName;
        public Vector3 Position => S1DeadDrop.transform.position;
        public Storages.StorageInstance Storage => new(S1DeadDrop.Storage);
    }
}

namespace S1API.Storages
{
    public class StorageInstance
    {
        internal readonly StorageEntity S1Storage;
        internal StorageInstance(StorageEntity storage) { S1Storage = storage; }
        public void AddItem(Items.ItemInstance itemInstance) => S1Storage.InsertItem(itemInstance.S1ItemInstance);
    }
}
