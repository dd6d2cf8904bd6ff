// Stand-in for the game's item definitions, registry and shops (Il2CppScheduleOne.ItemFramework, Registry, UI.Shop): listings bought through a cart.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { Definition = this, Quantity = quantity };
    }

    public partial class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public Il2CppSystem.Collections.Generic.List<string> ShopCategories = new();
        public GameObject Equippable;
    }

    /// <summary>An item that is placed in the world: BuiltItem is the prefab the build makes.</summary>
    public partial class BuildableItemDefinition : StorableItemDefinition
    {
        public EntityFramework.BuildableItem BuiltItem;
    }

    public partial class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity = 1;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition by ID.</summary>
    public partial class Registry : PersistentSingleton<Registry>
    {
        private readonly System.Collections.Generic.Dictionary<string, ItemDefinition> _items = new(System.StringComparer.OrdinalIgnoreCase);
        public static ItemDefinition GetItem(string ID) => Instance != null && ID != null && Instance._items.TryGetValue(ID, out var d) ? d : null;
        public static bool ItemExists(string ID) => GetItem(ID) != null;
        public void AddToRegistry(ItemDefinition item) => _items[item.ID] = item;
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new(_items.Values);
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopListing : Il2CppSystem.Object
    {
        public string name;
        public ItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public float Price => OverridePrice ? OverriddenPrice : (Item as StorableItemDefinition)?.BasePurchasePrice ?? 0f;
    }

    /// <summary>A shop and its listings; Awake is where the game registers it.</summary>
    public partial class ShopInterface : MonoBehaviour
    {
        public string ShopName;
        public string SaveFolderName = "";
        public string SaveFileName = "";
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        public ShopListing GetListing(string itemID) => Listings.FirstOrDefault(l => l.Item != null && l.Item.ID == itemID);

        /// <summary>Checkout of one listing: pays the price from cash and hands the items to the player's inventory.</summary>
        public bool Buy(ShopListing listing, int quantity = 1)
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            float total = listing.Price * quantity;
            if (listing?.Item == null || money == null || inv == null || money.cashBalance < total) return false;
            var item = listing.Item.GetDefaultInstance(quantity);
            if (!inv.CanItemFitInInventory(item, quantity)) return false;
            money.ChangeCashBalance(-total);
            inv.AddItemToInventory(item);
            return true;
        }
    }
}
