// Stand-in for the settings screen's categories: a tab toggle and a panel with a list of the game's rows each (on/off, slider,
// option selector), built before the screen wakes.
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Settings;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public static partial class World
    {
        private static void BuildSettingsCategories(SettingsScreen screen)
        {
            if (!(screen.ApplyDisplayButton.transform is RectTransform)) screen.ApplyDisplayButton.gameObject.AddComponent<RectTransform>();
            var tabs = new GameObject("Categories").AddComponent<RectTransform>();
            tabs.SetParent(screen.transform, false);
            var names = new[] { "Display", "Graphics" };
            var cats = new SettingsScreen.SettingsCategory[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var tab = Create<Toggle>(names[i], tabs);
                Create<TextMeshProUGUI>("Label", tab.transform).text = names[i];
                tab.SetIsOnWithoutNotify(i == 0);
                var panel = new GameObject(names[i] + "Panel").AddComponent<RectTransform>();
                panel.SetParent(screen.transform, false);
                panel.sizeDelta = new Vector2(900, 600);
                var list = Create<VerticalLayoutGroup>("Content", panel).transform;
                SettingRow<SettingsToggle>(list, i == 0 ? "Fullscreen" : "VSync").uiToggle = Control<UIToggle>(list, "Toggle", withButton: true);
                var slider = SettingRow<SettingsSlider>(list, i == 0 ? "UI Scale" : "Brightness");
                slider.slider = Control<Slider>(slider.transform, "Slider");
                slider.valueLabel = Create<TextMeshProUGUI>("Value", slider.transform);
                SettingRow<SettingsDropdown>(list, i == 0 ? "Resolution" : "Quality").selector = Control<UIPopupSelector>(list, "Selector");
                panel.gameObject.SetActive(i == 0);
                cats[i] = new SettingsScreen.SettingsCategory { Toggle = tab, Panel = panel.gameObject };
            }
            screen.Categories = cats;
        }

        private static T SettingRow<T>(Transform list, string name) where T : Component
        {
            var row = new GameObject(name).AddComponent<RectTransform>();
            row.SetParent(list, false);
            row.sizeDelta = new Vector2(0, 50);
            Create<TextMeshProUGUI>("Option Name", row).text = name;
            return row.gameObject.AddComponent<T>();
        }

        /// <summary>The control of the row last added to the list.</summary>
        private static T Control<T>(Transform listOrRow, string name, bool withButton = false) where T : Component
        {
            var row = listOrRow.GetComponent<VerticalLayoutGroup>() != null ? listOrRow.GetChild(listOrRow.childCount - 1) : listOrRow;
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().SetParent(row, false);
            if (withButton) go.AddComponent<Button>();
            return go.AddComponent<T>();
        }
    }
}
