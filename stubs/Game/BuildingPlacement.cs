// Stand-in for the game's building (Il2CppScheduleOne.Building, EntityFramework): buildable and surface items, surfaces, ghosts and the build manager.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>An item placed in the world.</summary>
    public partial class BuildableItem : MonoBehaviour
    {
        public ItemInstance ItemInstance;
        public bool Initialized;

        public virtual bool CanBePickedUp(ref string reason) { reason = ""; return true; }

        /// <summary>Picks the item up: it goes back to the player's inventory and leaves the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupItem()
        {
            if (ItemInstance?.Definition != null) PlayerSingleton<PlayerScripts.PlayerInventory>.Instance?.AddItemToInventory(ItemInstance.Definition.GetDefaultInstance(1));
            // Gone after this frame, as the engine's Destroy works (handlers of the pickup still see it).
            Destroy(gameObject, 0.001f);
        }
    }

    /// <summary>A buildable that sits on a surface of the allowed types.</summary>
    public partial class SurfaceItem : BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<Building.Surface.ESurfaceType> ValidSurfaceTypes = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeSurfaceItem(ItemInstance instance) { ItemInstance = instance; Initialized = true; }
    }
}

namespace Il2CppScheduleOne.Building
{
    public partial class Surface : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPointValid(Vector3 point, ref string reason) { reason = ""; return true; }
    }

    /// <summary>Marks a ghost's renderers for the game's ghost material.</summary>
    public partial class OverrideGhostMaterial : MonoBehaviour { }

    /// <summary>The surface build of the held item: the ghost under the handler and whether its spot is valid.</summary>
    public partial class BuildUpdate_Surface : MonoBehaviour
    {
        public bool validPosition;
        public GameObject GhostModel;
        public EntityFramework.SurfaceItem BuildableItemClass;
        public ItemInstance ItemInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void LateUpdate() { }
    }

    /// <summary>Starts and stops building the held item; the handler object carries the surface update.</summary>
    public partial class BuildManager : Singleton<BuildManager>
    {
        public GameObject currentBuildHandler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBuilding(ItemInstance item)
        {
            StopBuilding();
            currentBuildHandler = new GameObject("BuildHandler");
            var update = currentBuildHandler.AddComponent<BuildUpdate_Surface>();
            update.ItemInstance = item;
            var built = (item?.Definition as BuildableItemDefinition)?.BuiltItem;
            update.BuildableItemClass = built as EntityFramework.SurfaceItem;
            if (built)
            {
                update.GhostModel = Instantiate(built.gameObject, currentBuildHandler.transform);
                update.GhostModel.name = "Ghost";
                update.GhostModel.AddComponent<OverrideGhostMaterial>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopBuilding() { if (currentBuildHandler) Destroy(currentBuildHandler); currentBuildHandler = null; }

        /// <summary>Places the item being built at a spot: the held item is used up, the built item is made there and initialised.</summary>
        public EntityFramework.BuildableItem Place(Vector3 position, Quaternion rotation)
        {
            var update = currentBuildHandler ? currentBuildHandler.GetComponent<BuildUpdate_Surface>() : null;
            var def = update?.ItemInstance?.Definition as BuildableItemDefinition;
            if (def?.BuiltItem == null) return null;
            var placed = Instantiate(def.BuiltItem, position, rotation);
            placed.gameObject.SetActive(true);
            var instance = update.ItemInstance;
            StopBuilding();
            PlayerSingleton<PlayerScripts.PlayerInventory>.Instance?.RemoveAmountOfItem(def.ID, 1);
            if (placed is EntityFramework.SurfaceItem si) si.InitializeSurfaceItem(instance); else { placed.ItemInstance = instance; placed.Initialized = true; }
            return placed;
        }
    }
}
