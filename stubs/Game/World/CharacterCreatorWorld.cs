// Stand-in world: the player, camera, overlay, pause/settings screens and the character creator of a loaded game.
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Settings;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public static partial class World
    {
        public static int CharacterCreatorWindows = 7;

        [WorldBuilder("Persistent")]
        private static void BuildLoadManager() => Create<LoadManager>("LoadManager", Persistent.transform);

        [WorldBuilder("Menu")]
        private static void BuildMenu()
        {
            LoadManager.Instance.IsGameLoaded = false;
            BuildSettings(new GameObject("MainMenu").transform);
        }

        /// <summary>The settings screen with its Apply Display button and the game settings window.</summary>
        private static SettingsScreen BuildSettings(Transform parent)
        {
            var screen = new GameObject("Settings").AddComponent<RectTransform>().gameObject;
            screen.SetActive(false);
            screen.transform.SetParent(parent, false);
            var apply = Create<Button>("ApplyDisplay", screen.transform);
            Create<TextMeshProUGUI>("Text", apply.transform).font = new TMP_FontAsset { name = "GameFont" };
            var settings = screen.AddComponent<SettingsScreen>();
            settings.ApplyDisplayButton = apply;
            var window = Create<GameSettingsWindow>("GameSettingsWindow", screen.transform);
            window.Blocker = new GameObject("Blocker");
            window.Blocker.transform.SetParent(window.transform, false);
            BuildSettingsCategories(settings);
            screen.SetActive(true);
            return settings;
        }

        [WorldBuilder("Main", -100)]
        private static void BuildPlayer()
        {
            var playerGo = new GameObject("Player_Local");
            playerGo.transform.SetParent(new GameObject("Players").transform, false); // the local player is a child of a scene root
            var player = playerGo.AddComponent<Player>();
            player.IsLocalPlayer = true;
            Player.Local = player;
            Create<PlayerCamera>("PlayerCamera", playerGo.transform);
            LoadManager.Instance.IsGameLoaded = true;
        }

        [WorldBuilder("Main")]
        private static void BuildScreens()
        {
            var ui = new GameObject("UI").transform;
            Create<BlackOverlay>("BlackOverlay", ui);
            var pause = Create<PauseMenu>("PauseMenu", ui);
            BuildSettings(pause.transform);
        }

        [WorldBuilder("Main")]
        private static void BuildCharacterCreator()
        {
            var creator = Create<CharacterCreator>("CharacterCreator");
            var ui = new GameObject("CharacterCreatorInterface");
            ui.SetActive(false);
            ui.transform.SetParent(creator.transform, false);
            var title = new GameObject("Title Background");
            title.transform.SetParent(ui.transform, false);
            Create<TextMeshProUGUI>("Title Label", title.transform).text = "Character Creator";
            var face = ui.AddComponent<CharacterCreatorInterface>();
            face._characterCreator = creator;
            creator.Interface = face;
            for (int i = 0; i < CharacterCreatorWindows; i++)
            {
                var w = new GameObject("Window " + i);
                w.transform.SetParent(ui.transform, false);
                face._windows.Add(w);
            }
            face._nextButton = Create<Button>("Next", ui.transform);
            face._backButton = Create<Button>("Back", ui.transform);
            face._nextButton.onClick.AddListener(face.Next);
            face._backButton.onClick.AddListener(face.Back);
            face._topSelector = Selector(ui.transform, creator, "Top");
            face._bottomSelector = Selector(ui.transform, creator, "Bottom");
            face._shoesSelector = Selector(ui.transform, creator, "Shoes");

            var look = new Il2CppScheduleOne.Avatar.Player.PlayerAppearance();
            foreach (var slot in new[] { "Top", "Bottom", "Shoes" })
                look.Clothing[slot] = new ClothingDefinition { Name = "Default " + slot, name = "Default " + slot };
            Player.Local.CurrentAppearance = look;
        }

        private static CharacterCreatorClothingSelector Selector(Transform parent, CharacterCreator creator, string slot)
        {
            var s = Create<CharacterCreatorClothingSelector>(slot + "Selector", parent);
            s.Slot = slot;
            s.Creator = creator;
            s.AddOption(null);
            s.AddOption(new ClothingDefinition { Name = "Basic " + slot, name = "Basic " + slot });
            return s;
        }
    }
}
