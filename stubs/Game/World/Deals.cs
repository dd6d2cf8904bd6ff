// Stand-in world for deals: delivery locations, customers with offered contracts, the messages app and deal window, phone, input, UI screens, lobby, products.
using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        /// <summary>Delivery locations along the x axis; the player starts at the origin.</summary>
        public static readonly (string name, float x)[] DeliveryLocations =
            { ("Docks", 10), ("Motel", 30), ("Park", 60), ("Church", 100), ("Gas Station", 150) };
        public static readonly string[] CustomerNames = { "Beth", "Chloe", "Doris" };

        [WorldBuilder("Main")]
        private static void BuildDeals()
        {
            var map = new GameObject("Map").transform;
            DeliveryLocation church = null;
            foreach (var (name, x) in DeliveryLocations)
            {
                var loc = Create<DeliveryLocation>(name, map);
                loc.LocationName = name;
                loc.transform.position = new Vector3(x, 0, 0);
                if (name == "Church") church = loc;
            }

            var product = ScriptableObject.CreateInstance<ProductDefinition>();
            product.name = "ogkush";
            var calming = ScriptableObject.CreateInstance<Property>();
            calming.ProductColor = new Color(0.4f, 0.8f, 0.4f);
            product.Properties.Add(calming);
            Single<ProductManager>("ProductManager").AllProducts.Add(product);

            Customer.UnlockedCustomers.Clear();
            foreach (var name in CustomerNames)
            {
                var npc = Create<NPC>(name);
                var customer = npc.gameObject.AddComponent<Customer>();
                customer.NPC = npc;
                customer.awaitingDealGreeting = ScriptableObject.CreateInstance<DialogueContainer>();
                customer.OfferedContractInfo = new ContractInfo { DeliveryLocationGUID = church.GUID.ToString() };
                customer.OfferedContractInfo.Products.entries.Add(new ProductList.Entry { ProductID = "ogkush", Quantity = 2 });
                Customer.UnlockedCustomers.Add(customer);
            }

            Player.PlayerList.Clear();
            if (Player.Local) Player.PlayerList.Add(Player.Local);
            var messages = Create<MessagesApp>("MessagesApp");
            messages.DealWindowSelector = Create<DealWindowSelector>("DealWindowSelector", messages.transform);
            Single<GameInput>("GameInput");
            Create<UIScreenManager>("UIScreenManager");
            Create<Lobby>("Lobby");
        }
    }
}
