// Stand-in for the game's products and effects (Il2CppScheduleOne.Product, Il2CppScheduleOne.Effects).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Effects
{
    public partial class Effect : ScriptableObject
    {
        public string ID;
        public string Name;
        public int Tier;
        public Color LabelColor = Color.white;
    }
}

namespace Il2CppScheduleOne.Properties
{
    /// <summary>A product's effect, by the same id as the effect a crew wants.</summary>
    public partial class Property
    {
        public string ID;
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana = 0, Methamphetamine = 1, Cocaine = 2, MDMA = 3, Shrooms = 4, Heroin = 5 }

    public partial class ProductDefinition
    {
        public string ID;
        public string Name;
        public EDrugType DrugType;
        public float MarketValue;
    }

    public partial class ProductManager : NetworkSingleton<ProductManager>
    {
        /// <summary>The products the player has discovered.</summary>
        public static List<ProductDefinition> DiscoveredProducts = new();
    }
}
