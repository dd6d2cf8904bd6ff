// Stand-in for the game's NPCs, police, players and interaction (Il2CppScheduleOne.NPCs, Police, PlayerScripts, Interaction).
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>A character of the world; registers itself in NPCManager.NPCRegistry.</summary>
    public partial class NPC
    {
        public string FirstName = "";
        public string LastName = "";
        public string FullName => (FirstName + " " + LastName).Trim();
        public bool isVisible = true;
        public bool isInBuilding;
        public bool IsConscious = true;
        public Il2CppFishNet.Object.NetworkObject NetworkObject => GetComponent<Il2CppFishNet.Object.NetworkObject>() ?? gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();

        public void SetVisible(bool visible, bool network = false) { isVisible = visible; if (Avatar) Avatar.SetVisible(visible); }

        protected virtual void Awake() { if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this); }
        protected virtual void OnDestroy() => NPCManager.NPCRegistry.Remove(this);
    }

    public partial class NPCManager : NetworkSingleton<NPCManager>
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.Police
{
    public partial class PoliceOfficer : NPCs.NPC
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();

        protected override void Awake() { base.Awake(); if (!Officers.Contains(this)) Officers.Add(this); }
        protected override void OnDestroy() { base.OnDestroy(); Officers.Remove(this); }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public string PlayerName = "Player";
        public AvatarFramework.Avatar Avatar;
        public Il2CppFishNet.Object.NetworkObject NetworkObject => GetComponent<Il2CppFishNet.Object.NetworkObject>() ?? gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();

        private void OnEnable() { if (!PlayerList.Contains(this)) PlayerList.Add(this); }
        private void OnDisable() => PlayerList.Remove(this);
    }

    public partial class PlayerCamera
    {
        public Camera Camera;
        public int ActiveUIElementCount;
    }

    /// <summary>The local player's hotbar: a fixed number of slots holding item instances.</summary>
    public partial class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int SlotCount = 8;
        public readonly List<ItemInstance> Items = new();
        public bool isAnythingEquipped;

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
            => item != null && (Items.Count < SlotCount || Items.Exists(i => i.Definition == item.Definition));

        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null) return;
            var same = Items.Find(i => i.Definition == item.Definition);
            if (same != null) same.Quantity += item.Quantity; else if (Items.Count < SlotCount) Items.Add(item);
        }

        /// <summary>Takes that many of the item out of the slots; false when there are not enough.</summary>
        public bool RemoveAmountOfItem(string ID, uint amount = 1)
        {
            if (GetAmountOfItem(ID) < amount) return false;
            foreach (var i in Items.ToArray())
            {
                if (amount == 0) break;
                if (i.Definition?.ID != ID) continue;
                uint take = System.Math.Min(amount, (uint)i.Quantity);
                i.Quantity -= (int)take; amount -= take;
                if (i.Quantity <= 0) Items.Remove(i);
            }
            return true;
        }

        public int GetAmountOfItem(string ID) { int n = 0; foreach (var i in Items) if (i.Definition?.ID == ID) n += i.Quantity; return n; }
    }
}

namespace Il2CppFishNet.Object
{
    public partial class NetworkObject
    {
        /// <summary>Shows or hides every renderer under the object.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetRenderersVisible(bool visible, bool force = false)
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractionManager : Singleton<InteractionManager>
    {
        public static float timeToDestroy = 0.5f;
        public bool CanDestroy = true;
    }

}
