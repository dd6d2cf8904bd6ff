// Stand-in for the game's "Main" scene, special-customer side: time and sleep, rank, the four crews with their manager
// and a fresh save (waiting 7 sleeps for the first pick), the incoming-crew popup, and two discovered products.
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.SpecialCustomers.UI;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main", 1)]
        private static void BuildSpecialCustomers()
        {
            Single<TimeManager>("TimeManager").ElapsedDays = 1;
            Create<SleepController>("SleepController");
            Create<LevelManager>("LevelManager").Rank = (ERank)3;
            Single<GameManager>("GameManager");
            Single<ProductManager>("ProductManager");

            var calm = NewEffect("calming", "Calming", 1);
            var energy = NewEffect("energizing", "Energizing", 2);
            var focus = NewEffect("focused", "Focused", 1);
            var glow = NewEffect("glowing", "Glowing", 3);
            ProductManager.DiscoveredProducts = new();
            ProductManager.DiscoveredProducts.Add(NewProduct("green_leaf", "Green Leaf", EDrugType.Marijuana, 40f, calm));
            ProductManager.DiscoveredProducts.Add(NewProduct("blue_glass", "Blue Glass", EDrugType.Methamphetamine, 70f, energy, focus));

            var mgr = Create<SpecialCustomerManager>("SpecialCustomerManager");
            mgr._campPoIPrefab = Create<SpecialCustomerGroupPOI>("SpecialCustomerPOI", mgr.transform);
            mgr._specialCustomerGroups.Add(NewGroup("bikers", "Bikers", "The {GROUP} are riding into town", new Color(0.8f, 0.3f, 0.2f), 4, 2, 20, EDrugType.Methamphetamine, energy, focus));
            mgr._specialCustomerGroups.Add(NewGroup("businessmen", "Businessmen", "The {GROUP} are flying in", new Color(0.2f, 0.4f, 0.8f), 3, 2, 16, EDrugType.Cocaine, focus));
            mgr._specialCustomerGroups.Add(NewGroup("hippies", "Hippies", "The {GROUP} are coming to town", new Color(0.4f, 0.8f, 0.3f), 5, 1, 15, EDrugType.Marijuana, calm, glow));
            mgr._specialCustomerGroups.Add(NewGroup("partybus", "Party Bus", "The {GROUP} is coming to town", new Color(0.9f, 0.3f, 0.9f), 6, 3, 30, EDrugType.MDMA, energy));
            mgr._currentData = new SpecialCustomerSaveData();
            foreach (var g in mgr._specialCustomerGroups)
                mgr._currentData.GroupData.Add(new SpecialCustomerGroupSaveData { GroupId = g.GroupId });

            var popup = Create<IncomingSpecialCustomerInfoPopup>("IncomingSpecialCustomerInfoPopup");
            popup._groupIconImage = popup.gameObject.AddComponent<UnityEngine.UI.Image>();
            popup._groupIconImage.sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            popup._groupIconImage.sprite.name = "van";

            var lm = LoadManager.Instance;
            if (lm)
            {
                lm.LoadedGameFolderPath = Path.Combine(Application.persistentDataPath, "Saves", "SaveGame_1");
                lm.ActiveSaveInfo = new SaveInfo { SavePath = lm.LoadedGameFolderPath };
            }
        }

        private static Effect NewEffect(string id, string name, int tier)
        {
            var e = ScriptableObject.CreateInstance<Effect>();
            e.ID = id;
            e.Name = name;
            e.Tier = tier;
            return e;
        }

        private static ProductDefinition NewProduct(string id, string name, EDrugType drug, float value, params Effect[] effects)
        {
            var p = ScriptableObject.CreateInstance<ProductDefinition>();
            p.ID = id;
            p.Name = name;
            p.DrugType = drug;
            p.MarketValue = value;
            foreach (var e in effects)
            {
                var property = ScriptableObject.CreateInstance<Il2CppScheduleOne.Properties.Property>();
                property.ID = e.ID;
                p.Properties.Add(property);
            }
            return p;
        }

        private static SpecialCustomerData NewGroup(string id, string name, string message, Color color, int baseBuy, int perRank, int max, EDrugType drug, params Effect[] effects)
        {
            var g = ScriptableObject.CreateInstance<SpecialCustomerData>();
            g.GroupId = id;
            g.GroupName = name;
            g.IncomingMessage = message;
            g.GroupUIColor = color;
            g.BaseBuyQuantity = baseBuy;
            g.AdditionalBuyQuantityPerRank = perRank;
            g.MaxBuyQuantity = max;
            g.Leader = Npc(id + "_leader", name + " Leader");
            for (int i = 1; i <= 2; i++) g.Customers.Add(Npc(id + "_" + i, name + " Member " + i));
            g.DrugPreference.Add(drug);
            foreach (var e in effects) g.Effects.Add(e);
            return g;
        }

        private static SpecialCustomerData.NPCContainer Npc(string id, string fullName)
        {
            var data = ScriptableObject.CreateInstance<BaseNPCDataObject>();
            data.BasicInfo = new BasicInfo { ID = id, FullName = fullName };
            return new SpecialCustomerData.NPCContainer { Data = data };
        }
    }
}
