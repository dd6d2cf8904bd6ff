// Stand-in for the police side of the "Main" world: the player's crime/health/inventory, a station with officers and cruisers,
// a foot patrol route, the law and time managers, a clothing shop with a vest, the item registry, a goon pool and a civilian.
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        /// <summary>Where the station stands: 200 m north of the player's start (eight officers inside, two idle on the street).</summary>
        public static readonly Vector3 StationPosition = new(0f, 0f, 200f);
        public const int StationOfficers = 8;

        [WorldBuilder("Main", -90)]
        private static void BuildRegistry()
        {
            if (Registry.Instance == null) new GameObject("Registry").AddComponent<Registry>();
            Item<ItemDefinition>("cash", "Cash");
            Item<ItemDefinition>("m1911", "M1911");
            Item<ItemDefinition>("m1911mag", "M1911 Magazine");
            Item<ItemDefinition>("PumpShotgun", "Pump Shotgun");
            Item<ItemDefinition>("shotgunshell", "Shotgun Shell");
            var vest = Item<ClothingDefinition>("tacticalvest", "Tactical Vest");
            vest.Slot = EClothingSlot.Outerwear;
            vest.ClothingAssetPath = "Avatar/Layers/Top/TacticalVest";
            vest.DefaultColor = EClothingColor.Black;
            vest.BasePurchasePrice = 300f;
        }

        private static T Item<T>(string id, string name) where T : ItemDefinition
        {
            var item = ScriptableObject.CreateInstance<T>();
            item.name = id;
            item.ID = id;
            item.Name = name;
            Registry.Instance.AddToRegistry(item);
            return item;
        }

        [WorldBuilder("Main", 10)]
        private static void BuildPolice()
        {
            // A fresh scene: the static registries fill again as its officers and shops wake.
            PoliceOfficer.Officers.Clear();
            ShopInterface.AllShops.Clear();
            var player = Player.Local;
            Player.PlayerList.Clear();
            if (player != null)
            {
                Player.PlayerList.Add(player);
                var go = player.gameObject;
                player.PlayerCode = "76561190000000001";
                if (player.CrimeData == null) player.CrimeData = go.AddComponent<PlayerCrimeData>();
                go.AddComponent<PlayerHealth>();
                go.AddComponent<PlayerInventory>();
                player.VelocityCalculator = go.AddComponent<PlayerVelocityCalculator>();
                player.Avatar = Create<Avatar>("Avatar", go.transform);
            }

            Single<TimeManager>("TimeManager");
            var managers = new GameObject("LawManagers");
            managers.AddComponent<CurfewManager>();
            managers.AddComponent<PoliceChatterVO>();

            var station = Create<PoliceStation>("PoliceStation");
            station.transform.position = StationPosition;
            station.SpawnPoint = Point("SpawnPoint", station.transform, StationPosition + new Vector3(0f, 0f, -10f));
            station.SpawnPoint.rotation = Quaternion.LookRotation(Vector3.back);
            var door = Create<StaticDoor>("Door", station.transform);
            door.AccessPoint = station.SpawnPoint;
            station.Doors = new[] { door };
            station.PoliceVehicleParkingLot = Point("ParkingLot", station.transform, StationPosition + new Vector3(30f, 0f, 0f)).gameObject;
            station.VehicleSpawnPoints = new Transform[3];
            station.PoliceVehicles = new LandVehicle[3];
            for (int i = 0; i < 3; i++)
            {
                station.VehicleSpawnPoints[i] = Point("VehicleSpawn " + i, station.transform, StationPosition + new Vector3(-20f + i * 8f, 0f, -15f));
                station.PoliceVehicles[i] = Cruiser("Police Cruiser " + i, station.PoliceVehicleParkingLot.transform.position + new Vector3(0f, 0f, i * 6f));
            }
            for (int i = 0; i < StationOfficers; i++)
            {
                var officer = Officer("Officer " + i, StationPosition);
                officer.isInBuilding = true;
                officer.isVisible = false;
            }
            // Two officers idle on the street, 150 m out (beyond local-alert range of the player's start).
            Officer("Street Officer 0", new Vector3(15f, 0f, 150f));
            Officer("Street Officer 1", new Vector3(-15f, 0f, 150f));

            var route = Create<FootPatrolRoute>("Main Street Route");
            route.RouteName = "Main Street";
            route.Waypoints = new[] { Point("Waypoint 0", route.transform, new Vector3(10f, 0f, 20f)), Point("Waypoint 1", route.transform, new Vector3(-10f, 0f, 20f)) };
            var law = managers.AddComponent<LawManager>();
            law.Settings = new LawActivitySettings { Patrols = new[] { new PatrolInstance(route) { MinMembers = 1, MaxMembers = 4 } } };

            var shop = Create<ShopInterface>("Thrifty Threads");
            shop.ShopName = "Thrifty Threads";
            shop.Cart = shop.gameObject.AddComponent<Cart>();
            var vest = (ClothingDefinition)Registry.GetItem("tacticalvest");
            shop.Listings.Add(new ClothingShopListing { name = vest.Name, Item = vest, Color = EClothingColor.Black, CanBeDelivered = true });

            var hideout = Create<NPCEnterableBuilding>("Cartel Hideout");
            hideout.transform.position = new Vector3(60f, 0f, 0f);
            var hideoutDoor = Create<StaticDoor>("Door", hideout.transform);
            hideoutDoor.AccessPoint = Point("AccessPoint", hideout.transform, new Vector3(55f, 0f, 0f));
            hideout.Doors = new[] { hideoutDoor };
            var pool = Create<GoonPool>("GoonPool");
            pool.Goons = new CartelGoon[5];
            for (int i = 0; i < pool.Goons.Length; i++)
            {
                var goon = NpcBody<CartelGoon>("Cartel Goon " + i, hideout.transform.position, go => go.AddComponent<CombatBehaviour>());
                goon.gameObject.SetActive(false);
                pool.Goons[i] = goon;
            }

            NpcBody<NPC>("Civilian", new Vector3(5f, 0f, 5f), go => go.AddComponent<CallPoliceBehaviour>());
        }

        private static Transform Point(string name, Transform parent, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = position;
            return t;
        }

        /// <summary>An NPC body: movement, awareness, inventory (gun and magazine), health, avatar, behaviour stack.</summary>
        private static T NpcBody<T>(string name, Vector3 position, System.Action<GameObject> behaviours = null) where T : NPC
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            go.AddComponent<NPCMovement>();
            go.AddComponent<NPCAwareness>();
            go.AddComponent<Collider>();
            var inventory = go.AddComponent<NPCInventory>();
            foreach (var id in new[] { "m1911", "m1911mag" })
            {
                var slot = new ItemSlot();
                slot.SetStoredItem(Registry.GetItem(id).GetDefaultInstance(1));
                inventory.ItemSlots.Add(slot);
            }
            go.AddComponent<NPCHealth>();
            var avatar = Create<Avatar>("Avatar", go.transform);
            avatar.HipBone = Point("Hips", avatar.transform, position + Vector3.up);
            avatar.CurrentSettings = ScriptableObject.CreateInstance<AvatarSettings>();
            go.AddComponent<NPCBehaviour>();
            behaviours?.Invoke(go);
            return go.AddComponent<T>();
        }

        private static PoliceOfficer Officer(string name, Vector3 position) => NpcBody<PoliceOfficer>(name, position, go =>
        {
            Create<PoliceBelt>("Belt", go.GetComponentInChildren<Avatar>().transform);
            var pursuit = go.AddComponent<PursuitBehaviour>();
            var gun = Create<AvatarRangedWeapon>("M1911", go.transform);
            gun.AssetPath = "Avatar/Equippables/M1911";
            gun.gameObject.SetActive(false);
            pursuit.Weapon_Gun = gun;
            pursuit.VirtualPunchWeapon = Create<AvatarWeapon>("Punch", go.transform);
            go.AddComponent<VehiclePursuitBehaviour>();
            go.AddComponent<VehiclePatrolBehaviour>();
            go.AddComponent<FootPatrolBehaviour>();
        });

        private static LandVehicle Cruiser(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<VehicleAgent>();
            var vehicle = go.AddComponent<LandVehicle>();
            vehicle.isParked = true;
            vehicle.Seats = new VehicleSeat[vehicle.Capacity];
            for (int i = 0; i < vehicle.Capacity; i++)
            {
                vehicle.Seats[i] = Create<VehicleSeat>("Seat " + i, go.transform);
                vehicle.Seats[i].isDriverSeat = i == 0;
            }
            vehicle.vehicleModel = new GameObject("Model");
            vehicle.vehicleModel.transform.SetParent(go.transform, false);
            return vehicle;
        }
    }
}
