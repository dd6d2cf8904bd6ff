// Stand-in for the game's products (Il2CppScheduleOne.Product): a product definition's market value.
namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition
    {
        public float MarketValue;
    }
}
