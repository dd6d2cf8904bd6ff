using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Settings;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Optasia;

internal static partial class SettingsTab
{
    // Builds the tab on one settings screen: a copy of one of the game's category panels, emptied, holding
    // stripped copies of the game's rows as templates; a copy of that category's tab toggle labelled "Optasia"
    // that shows the panel; and a new entry at the end of the screen's categories. Throws when the screen lacks
    // what the tab is made of, so the caller counts the failure.
    private static void Build(SettingsScreen s)
    {
        // One tab per screen: the Awake hook and Scan can both reach the same screen.
        if (_built.Exists(x => x.Screen != null && x.Screen.Pointer == s.Pointer)) return;
        SettingsScreen.SettingsCategory[] cats = s.Categories;
        if (cats == null || cats.Length == 0) throw new InvalidOperationException("the settings screen has no categories");

        // Each kind of row is copied from the first category that has one; the panel and tab are copied from the
        // first category with a list of rows and a tab toggle.
        GameObject toggleRow = null, sliderRow = null, dropdownRow = null;
        SettingsScreen.SettingsCategory source = null;
        foreach (SettingsScreen.SettingsCategory c in cats)
        {
            if (c?.Panel == null) continue;
            Transform panel = c.Panel.transform;
            toggleRow ??= RowOf(c.Panel.GetComponentInChildren<SettingsToggle>(true)?.transform, panel)?.gameObject;
            sliderRow ??= RowOf(c.Panel.GetComponentInChildren<SettingsSlider>(true)?.transform, panel)?.gameObject;
            dropdownRow ??= RowOf(c.Panel.GetComponentInChildren<SettingsDropdown>(true)?.transform, panel)?.gameObject;
            if (source == null && c.Toggle != null && c.Panel.GetComponentInChildren<VerticalLayoutGroup>(true) != null) source = c;
        }
        if (source == null) throw new InvalidOperationException("no settings category has a tab and a list of rows");
        if (toggleRow == null) throw new InvalidOperationException("the settings have no on/off row to copy");

        var b = new Built { Screen = s, Index = cats.Length };
        b.Panel = UnityEngine.Object.Instantiate(source.Panel, source.Panel.transform.parent);
        b.Panel.name = TabName + " Panel";
        b.Panel.SetActive(false);
        b.List = b.Panel.GetComponentInChildren<VerticalLayoutGroup>(true).transform;
        // The copied panel comes with the game's rows of that category; they go, the list is ours.
        for (int i = b.List.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(b.List.GetChild(i).gameObject);

        // The templates live inactive inside the list, so copies of them take the list's layout.
        b.Templates = new GameObject("Optasia Templates");
        b.Templates.AddComponent<RectTransform>().SetParent(b.List, false);
        b.Templates.SetActive(false);
        b.ToggleRow = Template(toggleRow, b.Templates.transform, "Toggle Row");
        if (sliderRow != null) b.SliderRow = Template(sliderRow, b.Templates.transform, "Slider Row");
        if (dropdownRow != null) b.DropdownRow = Template(dropdownRow, b.Templates.transform, "Dropdown Row");
        if (s.ApplyDisplayButton != null) b.ButtonRow = Template(s.ApplyDisplayButton.gameObject, b.Templates.transform, "Button");

        GameObject tab = UnityEngine.Object.Instantiate(source.Toggle.gameObject, source.Toggle.transform.parent);
        tab.name = TabName;
        foreach (TextMeshProUGUI t in tab.GetComponentsInChildren<TextMeshProUGUI>(true)) t.text = TabName;
        b.Tab = tab.GetComponent<Toggle>();
        b.Tab.onValueChanged = new Toggle.ToggleEvent();
        b.Tab.SetIsOnWithoutNotify(false);
        b.Tab.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new Action<bool>(on => { if (on) Show(b); })));

        var all = new List<SettingsScreen.SettingsCategory>(cats) { new SettingsScreen.SettingsCategory { Panel = b.Panel, Toggle = b.Tab } };
        s.Categories = all.ToArray();
        _built.Add(b);
        Fill(b);
        _log.Msg($"Optasia: the Optasia tab is category {b.Index + 1} of the settings.");
    }
}
