// Stand-in world for the arcade: movement, HUD, input, the NPC summon menu, the Arcade building's door and
// knocker, an owned property with a tile grid and a wall surface, and the build manager.
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main", -90)]
        private static void BuildPlayerControls()
        {
            if (Player.Local) Player.Local.gameObject.AddComponent<PlayerMovement>();
            Single<GameInput>("GameInput").PlayerInput = Create<UnityEngine.InputSystem.PlayerInput>("PlayerInput");
            var hud = Create<HUD>("HUD");
            hud.HotbarContainer = new GameObject("HotbarContainer").AddComponent<RectTransform>();
            hud.HotbarContainer.SetParent(hud.transform, false);
        }

        [WorldBuilder("Main")]
        private static void BuildSummonMenu()
        {
            var menuGo = new GameObject("NPCSummonMenu");
            var canvas = menuGo.AddComponent<Canvas>();
            canvas.enabled = false;
            var container = new GameObject("EntryContainer").AddComponent<RectTransform>();
            container.SetParent(menuGo.transform, false);
            var entry = new GameObject("Entry").AddComponent<RectTransform>();
            entry.SetParent(container, false);
            Create<Button>("Button", entry);
            Create<Text>("Label", entry).text = "Summon";
            var menu = menuGo.AddComponent<NPCSummonMenu>();
            menu.Canvas = canvas;
            menu.EntryContainer = container;
        }

        /// <summary>The Arcade building outside: its door (with its interactable and access point) and the knocker.</summary>
        [WorldBuilder("Main")]
        private static void BuildArcadeBuilding()
        {
            var building = Create<NPCEnterableBuilding>("Arcade", new GameObject("Map").transform);
            building.BuildingName = "Arcade";
            building.transform.position = new Vector3(-50f, -3f, 146f);
            var doorGo = new GameObject("Door");
            doorGo.SetActive(false);
            doorGo.transform.SetParent(building.transform, false);
            var door = doorGo.AddComponent<StaticDoor>();
            door.Building = building;
            door.IntObj = Create<InteractableObject>("IntObj", doorGo.transform);
            door.AccessPoint = new GameObject("AccessPoint").transform;
            door.AccessPoint.SetParent(doorGo.transform, false);
            door.AccessPoint.localPosition = new Vector3(0f, 0f, 1.5f);
            doorGo.SetActive(true);
            Create<DoorKnocker>("DoorKnocker", doorGo.transform);
        }

        /// <summary>An owned property with an 8 x 8 indoor grid of 0.5 m tiles and one wall surface.</summary>
        [WorldBuilder("Main")]
        private static void BuildOwnedProperty()
        {
            var property = Create<Il2CppScheduleOne.Property.Property>("Bungalow");
            property.PropertyName = "Bungalow";
            property.PropertyCode = "bungalow";
            property.IsOwned = true;
            property.transform.position = new Vector3(100f, 0f, -60f);
            var gridGo = new GameObject("Grid");
            gridGo.SetActive(false);
            gridGo.transform.SetParent(property.transform, false);
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                {
                    var tile = Create<IndoorTile>($"Tile_{x}_{y}", gridGo.transform);
                    tile.x = x;
                    tile.y = y;
                    tile.transform.localPosition = new Vector3(x * Grid.TileSize, 0f, y * Grid.TileSize);
                    tile.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.05f, 0.5f);
                }
            gridGo.AddComponent<Grid>().StaticGUID = "5d1c0f9e-1111-4f6a-9a50-0000000000b1";
            gridGo.SetActive(true);
            var wall = Create<Surface>("Wall", property.transform);
            wall.SurfaceType = Surface.ESurfaceType.Wall;
            wall.ParentProperty = property;
            wall.gameObject.AddComponent<BoxCollider>();
            Create<BuildManager>("BuildManager");
        }
    }
}
