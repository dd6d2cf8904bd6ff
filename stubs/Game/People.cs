// Stand-in for the game's NPC registry and names, the player's name, camera and inventory room, renderer visibility of
// network objects, and the interaction manager (Il2CppScheduleOne.NPCs, PlayerScripts, Il2CppFishNet.Object, Interaction).
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>A character of the world; enabled NPCs are in NPCManager.NPCRegistry.</summary>
    public partial class NPC
    {
        public string FirstName = "";
        public string LastName = "";
        public string FullName => (FirstName + " " + LastName).Trim();
        public bool IsConscious = true;

        private void OnEnable() { if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this); }
        private void OnDisable() => NPCManager.NPCRegistry.Remove(this);
    }

    public partial class NPCManager : NetworkSingleton<NPCManager>
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public string PlayerName = "Player";
    }

    public partial class PlayerCamera
    {
        public Camera Camera;
        public int ActiveUIElementCount;
    }

    /// <summary>The hotbar holds SlotCount stacks.</summary>
    public partial class PlayerInventory
    {
        public const int SlotCount = 8;
        public bool isAnythingEquipped;

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
            => item != null && (Items.Count < SlotCount || Items.Any(i => i.Definition == item.Definition));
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
