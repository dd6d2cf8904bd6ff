using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Settings;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Optasia;

// One tab sits next to the game's own settings categories. Clicking it shows our panel
// and hides theirs. Its rows are copies of the game's own rows, with the game's
// reactions taken off them.
//
// Everything in here is wrapped: if the game's settings screen changes shape, the tab
// is not there and the mod's menu still works.
internal static partial class SettingsTab
{
    internal const string TabName = "Optasia";

    private static MelonLogger.Instance _log;
    private static int _failures;

    // the panels built so far, one per SettingsScreen gameobject
    private sealed class Built
    {
        public SettingsScreen Screen;
        public GameObject Panel;
        public GameObject Templates;      // the copied rows, kept as the source for new rows
        public GameObject ToggleRow;
        public GameObject SliderRow;
        public GameObject ButtonRow;
        public GameObject DropdownRow;
        public Transform List;            // where rows are added
        public Toggle Tab;
        public int Index;
        public bool Logged;
    }
    private static readonly List<Built> _built = new();

    // true while at least one built tab still has its panel
    internal static bool Working
    {
        get
        {
            foreach (Built b in _built)
                if (b.Panel != null) return true;
            return false;
        }
    }

    // Hooks the settings screen's Awake; without it the tab is found by Scan instead.
    internal static void Patch(Harmony harmony, MelonLogger.Instance log)
    {
        _log = log;
        try
        {
            // Type.EmptyTypes selects the Awake that takes no parameters.
            MethodInfo awake = typeof(SettingsScreen).GetMethod("Awake",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            if (awake == null) { log.Warning("Optasia: SettingsScreen.Awake not found - the tab is built by a scan instead."); return; }
            harmony.Patch(awake, prefix: new HarmonyMethod(typeof(SettingsTab), nameof(AwakePrefix)));
            log.Msg("Optasia: patched SettingsScreen.Awake - the Optasia tab is added to the game's settings.");
        }
        catch (Exception e) { log.Warning("Optasia: could not patch SettingsScreen.Awake (" + e.Message + ") - the tab is built by a scan instead."); }
    }

    // Runs before Awake, so the copied panel is alive by the time Awake looks for its
    // categories.
    private static void AwakePrefix(SettingsScreen __instance)
    {
        // After three failed builds, counted across all screens, neither this hook nor Scan tries
        // again.
        if (_failures >= 3) return;
        try { Build(__instance); }
        catch (Exception e)
        {
            _failures++;
            _log.Warning("Optasia: the settings tab could not be built (" + _failures + "/3): " + e);
            // The panel map is written only with the first failure, to keep the log short.
            if (_failures == 1) Describe(__instance);
        }
    }

    // One-time map of the settings panels, read at run time and written to the log.
    private static void Describe(SettingsScreen s)
    {
        try
        {
            var cats = s.Categories;
            for (int i = 0; cats != null && i < cats.Length; i++)
            {
                GameObject panel = cats[i]?.Panel;
                if (panel == null) continue;
                var lines = new List<string>();
                Walk(panel.transform, 0, lines);
                _log.Msg($"Settings panel {i} '{panel.name}':\n  " + string.Join("\n  ", lines));
            }
        }
        catch (Exception e)
        { _log.Warning("Optasia: the settings panels could not be described: " + e.Message); }
    }

    private static void Walk(Transform t, int depth, List<string> lines)
    {
        // The check runs before each add, so the map stops at 81 lines and at 7 levels deep.
        if (lines.Count > 80) return;
        string tag =
            (t.GetComponent<VerticalLayoutGroup>() != null ? " [list]" : "") +
            (t.GetComponent<ScrollRect>() != null ? " [scroll]" : "") +
            (t.GetComponent<SettingsToggle>() != null ? " [setting toggle]" : "") +
            (t.GetComponent<SettingsSlider>() != null ? " [setting slider]" : "");
        lines.Add(new string(' ', depth * 2) + t.name + tag);
        if (depth >= 7) return;
        for (int c = 0; c < t.childCount; c++) Walk(t.GetChild(c), depth + 1, lines);
    }

    // Finds the game's settings screens and gives each one an Optasia tab.
    internal static void Scan()
    {
        // Destroyed panels or screens test as null here. Dropping them lets a rebuilt screen get a
        // new tab, and keeps b.Screen non-null for the Pointer check below.
        _built.RemoveAll(b => b.Panel == null || b.Screen == null);
        if (_failures >= 3) return;
        foreach (SettingsScreen s in UnityEngine.Object.FindObjectsOfType<SettingsScreen>(true))
        {
            // The native pointers are compared, so a screen is matched even when it comes back
            // through a different managed wrapper.
            if (s == null || _built.Exists(b => b.Screen.Pointer == s.Pointer)) continue;
            try { Build(s); }
            catch (Exception e)
            {
                _failures++;
                _log.Warning("Optasia: the settings tab could not be built (" + _failures + "/3): " + e.Message);
            }
        }
    }

    // Called by the menu when its state changes, so an open tab shows the new pack.
    internal static void Refresh()
    {
        _built.RemoveAll(b => b.Panel == null || b.Screen == null);
        foreach (Built b in _built)
        {
            try { Fill(b); }
            catch (Exception e) { _log.Warning("Optasia: the settings tab could not be filled: " + e.Message); }
        }
    }

    // ---- building -------------------------------------------------------

    // The row that holds a control: the child of its list, searched no higher than the panel.
    private static Transform RowOf(Transform control, Transform panel)
    {
        // The first ancestor whose parent is a vertical list is the row. If the panel is reached
        // first, the control is not in a list, and null is returned.
        for (Transform c = control; c != null && c.parent != null; c = c.parent)
        {
            if (c.parent.GetComponent<VerticalLayoutGroup>() != null) return c;
            if (c.parent == panel) break;
        }
        return null;
    }

    private static GameObject Template(GameObject src, Transform holder, string name)
    {
        var t = UnityEngine.Object.Instantiate(src, holder);
        t.name = name;
        // the game's settings components are taken off the copy, so it changes none of
        // the game's settings; the controls they pointed at are named for finding later
        foreach (SettingsToggle st in t.GetComponentsInChildren<SettingsToggle>(true))
        {
            // The control is renamed before its SettingsToggle is destroyed, because that
            // component is the only pointer to it. DestroyImmediate takes the component away at
            // once, so the later searches in this method no longer find it.
            try { if (st.uiToggle != null) st.uiToggle.gameObject.name = SwitchName; } catch { }
            UnityEngine.Object.DestroyImmediate(st);
        }
        foreach (SettingsSlider ss in t.GetComponentsInChildren<SettingsSlider>(true))
        { try { if (ss.valueLabel != null) ss.valueLabel.gameObject.name = ValueName; } catch { } UnityEngine.Object.DestroyImmediate(ss); }
        foreach (SettingsDropdown sd in t.GetComponentsInChildren<SettingsDropdown>(true))
            UnityEngine.Object.DestroyImmediate(sd);
        // Only the row's direct children are searched, and only the first matching text is
        // renamed.
        for (int i = 0; i < t.transform.childCount; i++)
        {
            Transform c = t.transform.GetChild(i);
            if (c.GetComponent<TextMeshProUGUI>() == null) continue;
            if (c.name.StartsWith("Option Name", StringComparison.OrdinalIgnoreCase) || c.name == "Label")
            { c.name = LabelName; break; }
        }
        // the game's own switches keep their listeners in the copy; they are cleared and
        // their persistent calls switched off
        foreach (global::Il2CppScheduleOne.UIToggle ui in t.GetComponentsInChildren<global::Il2CppScheduleOne.UIToggle>(true))
        {
            try
            {
                ui.OnChanged.RemoveAllListeners();
                // RemoveAllListeners only drops listeners added from code; the persistent ones
                // saved with the game's row stay and would still fire, so each is switched off as
                // well.
                for (int i = 0; i < ui.OnChanged.GetPersistentEventCount(); i++)
                    ui.OnChanged.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
            catch (Exception e) { _log.Warning("Optasia: a copied switch kept its old listeners (" + e.Message + ")."); }
        }
        // and the same for the game's dropdown
        foreach (global::Il2CppScheduleOne.UIPopupSelector sel in t.GetComponentsInChildren<global::Il2CppScheduleOne.UIPopupSelector>(true))
        {
            try
            {
                sel.OnChanged.RemoveAllListeners();
                for (int i = 0; i < sel.OnChanged.GetPersistentEventCount(); i++)
                    sel.OnChanged.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
            catch (Exception e) { _log.Warning("Optasia: a copied dropdown kept its old listeners (" + e.Message + ")."); }
        }
        // plain Unity controls get fresh, empty events
        foreach (TMP_Dropdown dd in t.GetComponentsInChildren<TMP_Dropdown>(true)) dd.onValueChanged = new TMP_Dropdown.DropdownEvent();
        foreach (UnityEngine.UI.Toggle tg in t.GetComponentsInChildren<UnityEngine.UI.Toggle>(true)) tg.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent();
        foreach (UnityEngine.UI.Slider sl in t.GetComponentsInChildren<UnityEngine.UI.Slider>(true)) sl.onValueChanged = new UnityEngine.UI.Slider.SliderEvent();
        foreach (UnityEngine.UI.Button bt in t.GetComponentsInChildren<UnityEngine.UI.Button>(true)) bt.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        return t;
    }

    // The game's own switch on a row, or a plain Unity toggle where the row has none.
    private sealed class Switch
    {
        private readonly global::Il2CppScheduleOne.UIToggle _ui;
        private readonly UnityEngine.UI.Toggle _plain;
        public readonly GameObject Go;
        public Switch(GameObject row)
        {
            _ui = row.GetComponentInChildren<global::Il2CppScheduleOne.UIToggle>(true);
            if (_ui == null) _plain = row.GetComponentInChildren<UnityEngine.UI.Toggle>(true);
            Go = _ui != null ? _ui.gameObject : _plain != null ? _plain.gameObject : null;
            if (Go == null) throw new InvalidOperationException("the copied row has no on/off switch");
        }
        public void Set(bool on)
        {
            // Without notify, showing the current state does not call the handler and re-select
            // the pack.
            if (_ui != null) _ui.SetStateWithoutNotify(on);
            else _plain.SetIsOnWithoutNotify(on);
        }
        public void OnChanged(Action<bool> a)
        {
            // The managed delegate is converted so the Il2Cpp event can hold it.
            UnityAction<bool> l = DelegateSupport.ConvertDelegate<UnityAction<bool>>(a);
            if (_ui != null) _ui.OnChanged.AddListener(l);
            else _plain.onValueChanged.AddListener(l);
        }
    }

    private static void Show(Built b)
    {
        // The game's ShowCategory is asked first; whatever other panel it leaves on is
        // switched off by hand, and our panel is shown.
        try { b.Screen.ShowCategory(b.Index); }
        catch (Exception e) { _log.Warning("Optasia: the game's ShowCategory refused the tab (" + e.Message + ") - switching by hand."); }
        SettingsScreen.SettingsCategory[] cats = b.Screen.Categories;
        for (int i = 0; i < cats.Length; i++)
        {
            if (i == b.Index) continue;
            if (cats[i]?.Panel == null) continue;
            cats[i].Panel.SetActive(false);
            cats[i].Toggle?.SetIsOnWithoutNotify(false);
        }
        b.Panel.SetActive(true);
        if (!b.Logged)
        {
            // Only one check waits at a time; a panel shown before it runs takes the slot, and the
            // earlier one is not measured.
            b.Logged = true;    // once per panel, a second later so the layout has run
            _layoutCheck = b;
            _layoutAt = Time.unscaledTime + 1f;
        }
    }

    private static Built _layoutCheck;
    private static float _layoutAt;

    // Called from the mod's per-frame hook - measures the shown panel once and writes
    // down whether its rows fit the panel.
    internal static void Tick(float now)
    {
        if (_layoutCheck == null || now < _layoutAt) return;
        // Cleared before measuring, so the check runs once even if LogLayout throws.
        Built b = _layoutCheck; _layoutCheck = null;
        if (b.Panel != null) LogLayout(b);
    }

    // ---- rows -----------------------------------------------------------

    // Empties the tab and builds it again. Every row that throws is left out and counted,
    // so one bad row does not take the rest with it - the first thing thrown is logged.
    private static void Fill(Built b)
    {
        OptasiaMod mod = OptasiaMod.Instance;
        // Without the mod instance the tab is left as it was, rows included.
        if (mod == null) return;
        Transform list = b.List;
        for (int i = list.childCount - 1; i >= 0; i--)
        {
            GameObject go = list.GetChild(i).gameObject;  // every row but the templates is cleared
            // The templates holder is the only child kept; it is matched by native pointer.
            if (go.Pointer == b.Templates.Pointer) continue;
            // Destroy only takes effect at the end of the frame, so the old row is hidden first:
            // the layout ignores it while the new rows are added in the same frame, and LogLayout
            // skips it by activeSelf.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }

        int failed = 0; string first = null;
        // Only the first failure's text is kept for the warning.
        void Do(string what, Action a) { try { a(); } catch (Exception e) { failed++; first ??= what + ": " + e.Message; } }
        // The active pack is read once, so every row describes the same pack.
        Pack active = mod.Active;
        bool chosen = false;
        if (b.DropdownRow != null)
        {
            var names = new List<string> { "Off" };
            foreach (Pack p in mod.Packs) names.Add(p.Name);
            // FindIndex gives -1 when the active pack is no longer listed, which lands on 0,
            // "Off". With Packs [A, B] and B active, names is ["Off", "A", "B"] and index is 2.
            int index = active == null ? 0 : mod.Packs.FindIndex(p => p.Id == active.Id) + 1;
            Do("Shader pack", () =>
            {
                // Item 0 of the list is Off and selects null; item i is pack i-1.
                Choose(b, "Shader pack", names, index, i => mod.Select(i == 0 ? null : mod.Packs[i - 1]));
                // Only set when Choose returned without throwing; otherwise the rows below fall
                // back to one switch per pack.
                chosen = true;
            });
            if (chosen) Do("description", () => Label(b, "<size=85%><alpha=#AA>" +
                (active == null ? "The game's own look." : active.Description + (active.Author.Length > 0 ? "  <alpha=#66>by " + active.Author : "")) + "</size>"));
        }
        if (!chosen)
        {
            // without a dropdown, every pack gets a switch of its own
            Do("Off", () => Pick(b, "Off", "the game's own look", active == null, null));
            foreach (Pack p in mod.Packs) Do(p.Name, () => Pick(b, p.Name, p.Description, active != null && active.Id == p.Id, p));
        }
        // Strength is kept as 0..1 and shown as 0..100, so 0.35 shows as "35%".
        Do("Strength", () => Slider(b, "Strength", 0f, 100f, whole: true, value: mod.Strength * 100f,
                                    show: v => v.ToString("0") + "%",
                                    changed: v => mod.SetStrength(v / 100f)));
        if (active != null)
        {
            foreach (Pack.Option o in active.Options)
            {
                // Toggle options are stored as floats: 0.5 or more reads as on, and a change
                // writes 1 or 0.
                float now = mod.OptionValue(o);
                if (o.Type == "toggle")
                    Do(o.Label, () => Check(b, o.Label, now >= 0.5f, on => mod.SetOption(o, on ? 1f : 0f)));
                else
                    Do(o.Label, () => Slider(b, o.Label, o.Min, o.Max, o.Whole, now,
                                             show: v => Fmt(o, v),
                                             changed: v => mod.SetOption(o, v)));
            }
            string state = Grading.Summary + (Passes.Count > 0 ? ", " + Passes.Summary : "");
            Do("status", () => Label(b, "<alpha=#AA>" + active.Name + ": " + state +
                                        (active.Problems.Count > 0 ? $" - <color=#FF9A5A>{active.Problems.Count} problem(s)</color>" : "")));
            // At most two problems are listed; the status line above gives the full count.
            for (int i = 0; i < Math.Min(2, active.Problems.Count); i++)
            {
                string line = active.Problems[i];
                Do("problem", () => Label(b, "<size=80%><color=#FF9A5A>" + line + "</color></size>"));
            }
        }
        Do("buttons", () => Buttons(b,
            ("Reload packs", () => mod.Reload()),
            ("Open pack folder", () => mod.OpenFolder())));
        if (failed > 0) _log.Warning($"Optasia tab: {failed} row(s) could not be made - first: {first}");
    }

    /// <summary>
    /// A range of 2 or less gets two decimals, a wider one gets one. With Min 0 and Max 1, 0.456
    /// shows as "0.46"; with Max 10, 3.14 shows as "3.1".
    /// </summary>
    private static string Fmt(Pack.Option o, float v) =>
        o.Whole ? v.ToString("0")
                : Math.Abs(o.Max - o.Min) <= 2 ? v.ToString("0.00")
                                               : v.ToString("0.0");

    // A copy of a row, added to the tab's list in the game's layout.
    private static GameObject Row(Built b, GameObject template)
    {
        GameObject go = UnityEngine.Object.Instantiate(template, b.List);
        go.SetActive(true);
        return go;
    }

    // Sets the row's name: on the game's option component, and on the label named by
    // Template - or, without one, on the row's first text.
    private static void Text(GameObject row, string text)
    {
        foreach (global::Il2CppScheduleOne.UIOption uo in row.GetComponentsInChildren<global::Il2CppScheduleOne.UIOption>(true))
            try { uo.optionName = text; } catch { }
        TextMeshProUGUI label = null;
        foreach (TextMeshProUGUI t in row.GetComponentsInChildren<TextMeshProUGUI>(true))
        { if (t.gameObject.name == LabelName) { t.text = text; return; } label ??= t; }
        if (label != null) label.text = text;
    }

    private const string LabelName = "OptasiaLabel";
    private const string SwitchName = "OptasiaSwitch";
    private const string ValueName = "OptasiaValue";

    // A choice - one dropdown row, by the game's own selector where there is one, else
    // by a plain TextMeshPro dropdown.
    private static void Choose(Built b, string label, List<string> names, int index, Action<int> changed)
    {
        GameObject row = Row(b, b.DropdownRow);
        Text(row, label);
        // names always holds "Off", so Count - 1 is never below 0 and Clamp has a valid range.
        int sel = Math.Clamp(index, 0, names.Count - 1);
        global::Il2CppScheduleOne.UIPopupSelector ls = row.GetComponentInChildren<global::Il2CppScheduleOne.UIPopupSelector>(true);
        if (ls == null)
        {
            TMP_Dropdown dd = row.GetComponentInChildren<TMP_Dropdown>(true);
            // The row is hidden before throwing so an empty dropdown is not left showing; Do
            // counts the failure and chosen stays false.
            if (dd == null) { row.SetActive(false); throw new InvalidOperationException("the copied row has no dropdown"); }
            dd.ClearOptions();
            var options = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (string n in names) options.Add(n);
            dd.AddOptions(options);
            dd.SetValueWithoutNotify(sel);
            dd.RefreshShownValue();
            dd.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<int>>(changed));
            return;
        }
        // the selector's options get a handler that does nothing; the choice is reported
        // through its OnChanged
        var noop = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)(() => { }));
        var items = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppScheduleOne.UIPopupScreen_ContextMenu.ContextMenuOption>(names.Count);
        // Each option's id is its index in names, so changed gets the same numbers as on the
        // TMP_Dropdown path.
        for (int i = 0; i < names.Count; i++) items[i] = new global::Il2CppScheduleOne.UIPopupScreen_ContextMenu.ContextMenuOption(i, names[i], noop);
        ls.SetOptions(items, Math.Clamp(index, 0, names.Count - 1));
        try { ls.SetCurrentOptionWithoutNotify(Math.Clamp(index, 0, names.Count - 1)); } catch { }
        ls.OnChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<global::Il2CppScheduleOne.UIPopupScreen_ContextMenu.ContextMenuOption>>(
            (Action<global::Il2CppScheduleOne.UIPopupScreen_ContextMenu.ContextMenuOption>)(o => { if (o != null) changed(o.optionID); })));
    }

    // One pack's row - its switch turns the pack on, and switching it off is refused:
    // a pack is left by picking another one, or Off.
    private static void Pick(Built b, string name, string description, bool on, Pack pack)
    {
        GameObject row = Row(b, b.ToggleRow);
        Text(row, name + (string.IsNullOrEmpty(description) ? "" : "  <size=70%><alpha=#99>" + description + "</size>"));
        Switch sw = new(row);
        sw.Set(on);
        // Setting the switch back without notify keeps the pack on without firing this handler
        // again; pack is null for the Off row.
        sw.OnChanged(v => { if (!v) sw.Set(true); else OptasiaMod.Instance.Select(pack); });
    }

    // A row: a label and the game's own switch.
    private static void Check(Built b, string label, bool on, Action<bool> changed)
    {
        GameObject row = Row(b, b.ToggleRow);
        Text(row, label);
        Switch sw = new(row);
        sw.Set(on);
        sw.OnChanged(changed);
    }

    private static void Slider(Built b, string label, float min, float max, bool whole,
                               float value, Func<float, string> show, Action<float> changed)
    {
        GameObject row = Row(b, b.SliderRow);
        Text(row, label);
        UnityEngine.UI.Slider s = row.GetComponentInChildren<UnityEngine.UI.Slider>(true);
        // The range is set before the value, so the value is not clamped to the copied row's old
        // range.
        s.minValue = min; s.maxValue = max;
        s.wholeNumbers = whole;
        s.SetValueWithoutNotify(value);
        Il2CppTMPro.TextMeshProUGUI valueLabel = null;
        foreach (Il2CppTMPro.TextMeshProUGUI t in row.GetComponentsInChildren<Il2CppTMPro.TextMeshProUGUI>(true))
            if (t.gameObject.name == ValueName || t.gameObject.name == "Value") valueLabel = t;
        if (valueLabel != null) valueLabel.text = show(value);
        s.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>(new Action<float>(v =>
        {
            if (valueLabel != null) valueLabel.text = show(v);
            changed(v);
        })));
    }

    // A row with no control - its labels, not a control the user can change.
    private static void Label(Built b, string text)
    {
        GameObject row = Row(b, b.ToggleRow);
        Text(row, text);
        // A row without a switch throws here, and Fill counts it as a failed row.
        new Switch(row).Go.SetActive(false);       // the copy came with a working switch
    }

    // Buttons side by side in one row: the row's own controls are hidden and a copy of
    // the button template is laid across it for each. A press logs what its action returns.
    private static void Buttons(Built b, params (string, Func<string>)[] buttons)
    {
        // Without a button template no row is made. The toggle row is used only as a frame, with
        // all of its own children hidden.
        if (b.ButtonRow == null) return;
        GameObject row = Row(b, b.ToggleRow);
        for (int c = row.transform.childCount - 1; c >= 0; c--)
            row.transform.GetChild(c).gameObject.SetActive(false);
        Il2CppTMPro.TextMeshProUGUI first = null;
        // With two buttons, width is 0.5. The first spans 0.01-0.49 of the row and the second
        // 0.51-0.99, each from 8% to 92% of its height. Zero offsets make the rect exactly that
        // box.
        float width = 1f / buttons.Length;
        for (int i = 0; i < buttons.Length; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(b.ButtonRow, row.transform);
            go.SetActive(true);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new UnityEngine.Vector2(i * width + 0.01f, 0.08f);
            rt.anchorMax = new UnityEngine.Vector2((i + 1) * width - 0.01f, 0.92f);
            rt.offsetMin = UnityEngine.Vector2.zero; rt.offsetMax = UnityEngine.Vector2.zero;
            Il2CppTMPro.TextMeshProUGUI label = go.GetComponentInChildren<Il2CppTMPro.TextMeshProUGUI>(true);
            if (label != null) label.text = buttons[i].Item1;
            first ??= label;
            Func<string> click = buttons[i].Item2;
            go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(
                DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
                {
                    string said = click();
                    if (!string.IsNullOrEmpty(said)) _log.Msg(said);
                })));
        }
    }

    // One log line: how many rows the shown panel holds and whether they fit it.
    private static void LogLayout(Built b)
    {
        try
        {
            RectTransform panel = b.Panel.GetComponent<RectTransform>();
            float needed = 0f, widest = 0f; int rows = 0;
            for (int i = 0; i < b.List.childCount; i++)
            {
                Transform c = b.List.GetChild(i);
                // Hidden rows, including those waiting to be destroyed, are not counted.
                if (!c.gameObject.activeSelf) continue;
                RectTransform r = c.GetComponent<RectTransform>();
                if (r == null) continue;
                needed += r.rect.height;
                // widest holds the tallest row's height, not a width.
                widest = Math.Max(widest, r.rect.height);
                rows++;
            }
            bool scrolls = b.Panel.GetComponentInChildren<ScrollRect>(true) != null;
            // A row taller than half the panel is reported first. Otherwise the sum decides: with
            // a 600 px panel, ten 50 px rows (500 px) fit.
            string fit = widest > panel.rect.height * 0.5f ? " - ROWS TOO TALL, a row is not a row."
                       : needed <= panel.rect.height ? "."
                       : scrolls ? " - it scrolls." : " - TOO MANY ROWS, the last ones run off the panel.";
            _log.Msg($"Optasia tab shown: {rows} row(s), {needed:0} px of rows (tallest {widest:0}) in a panel {panel.rect.height:0} px high{fit}");
        }
        catch (Exception e) { _log.Warning("Optasia tab layout could not be measured: " + e.Message); }
    }
}
