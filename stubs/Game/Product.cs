// Stand-in for the game's products (Il2CppScheduleOne.Product): a product definition with its market value.
using UnityEngine;

namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition : ScriptableObject
    {
        public float MarketValue;
    }
}
