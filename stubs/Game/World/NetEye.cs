// Stand-in world for NetEye: item registry with a wall-mounted sign buildable, the hardware store, the save manager,
// the organisation name, HUD crosshair text, the owned property list and the phone's canvases.
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Persistent")]
        private static void BuildRegistryAndSaving()
        {
            Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.Clear();
            Il2CppScheduleOne.Police.PoliceOfficer.Officers.Clear();
            Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
            Il2CppSteamworks.SteamNetworking.Reset();
            GameInput.IsTyping = false;
            Create<Registry>("Registry", Persistent.transform);
            Create<SaveManager>("SaveManager", Persistent.transform);
        }

        [WorldBuilder("Main", 30)]
        private static void BuildSession()
        {
            var gm = Single<GameManager>("GameManager");
            // The organisation name is fixed here, while in the game it is the name the player
            // gave when creating the save.
            gm.OrganisationName = "Westville Crew";
        }

        /// <summary>A sign that hangs on walls (the buildable NetEye's camera item is cloned from), a trash bag, and the hardware store selling both.</summary>
        [WorldBuilder("Main", 30)]
        private static void BuildHardwareStore()
        {
            var signPrefab = new GameObject("Sign_Built");
            signPrefab.SetActive(false);
            var item = signPrefab.AddComponent<SurfaceItem>();
            item.ValidSurfaceTypes.Add(Surface.ESurfaceType.Wall);
            signPrefab.AddComponent<MeshRenderer>();
            var sign = ScriptableObject.CreateInstance<BuildableItemDefinition>();
            sign.ID = "woodsign"; sign.Name = "Wooden Sign"; sign.BasePurchasePrice = 20f; sign.BuiltItem = item;
            sign.Equippable = new GameObject("Sign_Equippable");
            sign.ShopCategories = new() { "Furniture" };
            var bag = ScriptableObject.CreateInstance<StorableItemDefinition>();
            bag.ID = "trashbag"; bag.Name = "Trash Bag"; bag.BasePurchasePrice = 2f;
            bag.ShopCategories = new() { "Tools" };
            Registry.Instance.AddToRegistry(sign);
            Registry.Instance.AddToRegistry(bag);

            // Shops wake with their fields set, as prefabs do.
            var store = new GameObject("HardwareStoreInterface");
            store.SetActive(false);
            var shop = store.AddComponent<ShopInterface>();
            shop.ShopName = "Hardware Store";
            shop.SaveFolderName = "HardwareStore";
            shop.Listings.Add(new ShopListing { name = bag.Name, Item = bag });
            shop.Listings.Add(new ShopListing { name = sign.Name, Item = sign });
            store.SetActive(true);
            var pawn = new GameObject("PawnShopInterface");
            pawn.SetActive(false);
            pawn.AddComponent<ShopInterface>().ShopName = "Pawn Shop";
            pawn.SetActive(true);

            var hud = Singleton<HUD>.Instance;
            if (hud) hud.CrosshairText = Create<CrosshairText>("CrosshairText", hud.transform);
        }
    }
}

namespace GameStandIn
{
    public static partial class World
    {
        /// <summary>The owned properties; the phone's canvases (home screen, app canvas with its AppsCanvas), its home button, and an app icon on the home screen.</summary>
        [WorldBuilder("Main", 20)]
        private static void BuildPhoneCanvases()
        {
            var phone = Il2CppScheduleOne.UI.Phone.Phone.Instance;
            if (!phone) return;
            var home = Il2CppScheduleOne.UI.Phone.HomeScreen.Instance;
            var apps = phone.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "AppsCanvas");
            if (home && !home.GetComponent<Canvas>()) home.gameObject.AddComponent<Canvas>();
            if (apps)
            {
                if (!apps.GetComponent<Canvas>()) apps.gameObject.AddComponent<Canvas>().enabled = false;
                if (!apps.GetComponent<Il2CppScheduleOne.UI.Phone.AppsCanvas>()) apps.gameObject.AddComponent<Il2CppScheduleOne.UI.Phone.AppsCanvas>();
            }
            foreach (var p in Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>())
                if (p.IsOwned) Il2CppScheduleOne.Property.Property.OwnedProperties.Add(p);
            var model = phone.transform.Find("phone");
            if (model.Find("Button") == null) new GameObject("Button").transform.SetParent(model, false);
            var icons = home ? home.transform.Find("AppIcons") : null;
            if (icons && icons.childCount == 0)
            {
                var icon = new GameObject("Messages", typeof(RectTransform));
                icon.transform.SetParent(icons, false);
                icon.AddComponent<UnityEngine.UI.Button>().image = icon.AddComponent<UnityEngine.UI.Image>();
                var label = new GameObject("Label", typeof(RectTransform));
                label.transform.SetParent(icon.transform, false);
                label.AddComponent<UnityEngine.UI.Text>().text = "Messages";
            }
        }
    }
}
