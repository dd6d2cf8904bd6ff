// Stand-in for the game's items, clothing and registry (Il2CppScheduleOne.ItemFramework, .Clothing, Il2CppScheduleOne.Registry).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public float BasePurchasePrice;
        public Il2CppSystem.Collections.Generic.List<string> ShopCategories;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new(this, quantity);
    }

    public partial class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public ItemInstance() { }
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }
    }

    public partial class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance;
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;
        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;
    }
}

namespace Il2CppScheduleOne.Clothing
{
    public enum EClothingSlot { Head, Top, Bottom, Feet, Hands, Outerwear, Accessory }
    public enum EClothingApplicationType { BodyLayer, FaceLayer, Accessory }
    public enum EClothingColor { White, Black, Red, Blue, Green, Navy }

    public static partial class ClothingColorExtensions
    {
        public static Color GetActualColor(this EClothingColor color) => color switch
        {
            EClothingColor.Black => Color.black,
            EClothingColor.Red => Color.red,
            EClothingColor.Blue => Color.blue,
            EClothingColor.Green => Color.green,
            EClothingColor.Navy => new Color(0.1f, 0.12f, 0.3f, 1f),
            _ => Color.white,
        };
    }

    public partial class ClothingDefinition : ItemDefinition
    {
        public EClothingSlot Slot;
        public EClothingApplicationType ApplicationType;
        public string ClothingAssetPath;
        public EClothingColor DefaultColor;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ClothingInstance(this, quantity, DefaultColor);
    }

    public partial class ClothingInstance : ItemInstance
    {
        public EClothingColor Color;
        public ClothingInstance(ItemDefinition definition, int quantity, EClothingColor color) : base(definition, quantity) { Color = color; }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition by ID.</summary>
    public partial class Registry : PersistentSingleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> _items = new(System.StringComparer.OrdinalIgnoreCase);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        public static ItemDefinition GetItem(string ID) => Instance != null ? Instance._GetItem(ID) : null;
        public static bool ItemExists(string ID) => GetItem(ID) != null;
        public ItemDefinition _GetItem(string ID, bool warnIfNonExistent = true) => ID != null && _items.TryGetValue(ID, out var item) ? item : null;
        public void AddToRegistry(ItemDefinition item) => _items[item.ID] = item;
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new(_items.Values);
    }
}
