// Stand-in for the game's shops (Il2CppScheduleOne.UI.Shop): shop interfaces with listings and their UI rows, and the cart.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopListing : Il2CppSystem.Object
    {
        public string name;
        public ItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public bool TrackPurchases;
        public string PurchasedQuantityVariableName;
        public bool CanBeDelivered;
        public ShopInterface Shop;

        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;
        public void Initialize(ShopInterface shop) => Shop = shop;
    }

    public partial class ClothingShopListing : ShopListing
    {
        public EClothingColor Color;
    }

    public partial class ListingUI : MonoBehaviour
    {
        public ShopListing Listing;
        public TextMeshProUGUI NameLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ShopListing listing)
        {
            Listing = listing;
            NameLabel.text = listing.Item != null ? listing.Item.Name : listing.name;
        }
    }

    /// <summary>A shop: its listings, one UI row per listing, open or closed.</summary>
    public partial class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new();

        public string ShopName;
        public bool IsOpen;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();
        public Il2CppSystem.Collections.Generic.List<ListingUI> listingUIs = new();
        public Cart Cart;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            if (!AllShops.Contains(this)) AllShops.Add(this);
            foreach (var listing in Listings) listing.Initialize(this);
        }

        private void OnDestroy() => AllShops.Remove(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open() => SetIsOpen(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsOpen(bool open)
        {
            IsOpen = open;
            if (open) RefreshShownItems();
        }

        public ShopListing GetListing(string itemID) => Listings.FirstOrDefault(l => l.Item != null && l.Item.ID == itemID);

        /// <summary>A UI row for every listing that has none.</summary>
        public void RefreshShownItems()
        {
            foreach (var listing in Listings.ToArray())
                if (!listingUIs.Any(ui => ui.Listing == listing)) CreateListingUI(listing);
        }

        private void CreateListingUI(ShopListing listing)
        {
            var row = new GameObject(listing.name ?? "Listing");
            row.transform.SetParent(transform, false);
            var ui = row.AddComponent<ListingUI>();
            ui.NameLabel = new GameObject("Name").AddComponent<TextMeshProUGUI>();
            ui.NameLabel.transform.SetParent(row.transform, false);
            ui.Initialize(listing);
            listingUIs.Add(ui);
        }
    }

    /// <summary>The shop cart: entries by listing; buying pays and hands the items to the player.</summary>
    public partial class Cart : MonoBehaviour
    {
        public partial class CartEntry : Il2CppSystem.Object { public ShopListing Listing; public int Quantity; }

        public Il2CppSystem.Collections.Generic.List<CartEntry> cartEntries = new();

        public void AddItem(ShopListing listing, int quantity)
        {
            var entry = cartEntries.FirstOrDefault(e => e.Listing == listing);
            if (entry == null) cartEntries.Add(entry = new CartEntry { Listing = listing });
            entry.Quantity += quantity;
        }

        public int GetCartCount(ShopListing listing) => cartEntries.Where(e => e.Listing == listing).Sum(e => e.Quantity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Buy()
        {
            var inventory = PlayerInventory.Instance;
            foreach (var entry in cartEntries)
                if (inventory != null && entry.Listing.Item != null) inventory.AddItemToInventory(entry.Listing.Item.GetDefaultInstance(entry.Quantity));
            cartEntries.Clear();
        }
    }
}
