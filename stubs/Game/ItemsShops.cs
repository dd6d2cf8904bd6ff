// Stand-in for the game's storable and buildable item definitions (Il2CppScheduleOne.ItemFramework) and the shop's save names and checkout (Il2CppScheduleOne.UI.Shop).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition
    {
        public Sprite Icon;
        public int StackLimit = 10;
    }

    public partial class StorableItemDefinition : ItemDefinition
    {
        public GameObject Equippable;
    }

    /// <summary>An item that is placed in the world: BuiltItem is the prefab the build makes.</summary>
    public partial class BuildableItemDefinition : StorableItemDefinition
    {
        public EntityFramework.BuildableItem BuiltItem;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopInterface
    {
        public string SaveFolderName = "";
        public string SaveFileName = "";

        /// <summary>Checkout of one listing: pays the price from cash and hands the items to the player's inventory.</summary>
        public bool Buy(ShopListing listing, int quantity = 1)
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (listing?.Item == null || money == null || inv == null) return false;
            float total = listing.Price * quantity;
            var item = listing.Item.GetDefaultInstance(quantity);
            if (money.cashBalance < total || !inv.CanItemFitInInventory(item, quantity)) return false;
            money.ChangeCashBalance(-total);
            inv.AddItemToInventory(item);
            return true;
        }
    }
}
