/*
 * Builds a full-screen overlay and toggles it. PollKeyBind reads a key preference every frame and
 * calls Open or Close. Open destroys any earlier screen and rebuilds it from the phone API's
 * registry: one card per module with an on/off button, one row per setting, then one card for each
 * loaded mod that has a custom renderer. Every button writes through the API and then reads the
 * value back, so labels show what the API accepted. Close only hides the screen, and the next Open
 * replaces it.
 */
using System.Globalization;
using MelonLoader;
using ModHub.Core.PhoneApi;
using UnityEngine;
using UnityEngine.UI;

namespace ModHub.Core
{
    /// <summary>
    /// The ModHub phone app: every registered module with its on/off switch and settings, then the custom cards
    /// that mods registered for Settings &gt; Mods. Its key (preference "app_key" in [mymods_core]) opens and closes it.
    /// </summary>
    internal static class PhoneAppEntry
    {
        /// <summary>
        /// Created on the first poll and reused afterwards, so the category and entry are
        /// registered only once.
        /// </summary>
        private static MelonPreferences_Entry<KeyCode>? _key;
        private static GameObject? _root;
        private static Font? _font;

        /// <summary>
        /// A hidden screen counts as closed, so the next key press rebuilds the screen instead of
        /// reshowing the old one.
        /// </summary>
        internal static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// Called every frame by <see cref="CoreMod.OnUpdate"/>.
        /// </summary>
        internal static void PollKeyBind()
        {
            _key ??= MelonPreferences.CreateCategory("mymods_core", "ModHub Core")
                .CreateEntry("app_key", KeyCode.F8, "ModHub App Key", "Opens and closes the ModHub app.");
            // GetKeyDown is true only on the frame the key goes down, so holding the key toggles
            // once.
            if (!Input.GetKeyDown(_key.Value)) return;

            if (IsOpen) Close();
            else Open();
        }

        internal static void Open()
        {
            var api = ModHubCore.PhoneApi;
            // Without a phone API nothing is built, and a screen that is already hidden stays
            // hidden.
            if (api == null) return;

            // The screen is rebuilt on every open, so it shows modules registered since the last one.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The font is created on the first open and kept for later ones.
            _font ??= Font.CreateDynamicFontFromOSFont("Arial", 14);
            _root = new GameObject("ModHubApp");
            // Sorting order 100 draws this canvas above canvases with a lower order.
            _root.AddComponent<Canvas>().sortingOrder = 100;
            _root.AddComponent<GraphicRaycaster>();
            _root.AddComponent<Image>().color = ModHubUI.Background;
            var content = ModHubUI.CreateElement("Content", _root.transform).transform;

            ModHubUI.CreateText("ModHub", content, _font, 20, FontStyle.Bold);
            // Settings are requested because each card's height and rows come from them.
            foreach (var module in api.GetRegistry(includeSettings: true).Modules)
                AddModuleCard(api, module, content);

            var mods = ModHubUI.CreateText("MODS", content, _font, 12, FontStyle.Bold);
            mods.color = ModHubUI.Purple;
            // A mod with no renderer registered under its name gets no card.
            foreach (var melon in MelonBase.RegisteredMelons)
            {
                var name = melon.Info?.Name;
                var renderer = ModHubCore.GetCustomRenderer(name!);
                if (renderer == null) continue;

                var card = ModHubUI.CreateElement("Mod_" + name, content);
                // A renderer that throws is logged. Its partly filled card stays, and later mods
                // still get their cards.
                try
                {
                    renderer(card.transform, _font);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"[ModHub Core] Settings card of {name} failed: {ex.Message}");
                }
            }
        }

        internal static void Close()
        {
            if (_root != null) _root.SetActive(false);
        }

        private static void AddModuleCard(IPhoneApi api, PhoneModuleDto module, Transform content)
        {
            // The height is 56 for the title and toggle plus 40 per setting. A module with three
            // settings gets 56 + 120 = 176.
            var card = ModHubUI.CreateCard("Module_" + module.Id, content, 56f + 40f * module.Settings.Count, ModHubUI.CardBg);
            ModHubUI.CreateText(module.Name, card.transform, _font!, 14, FontStyle.Bold);

            var id = module.Id;
            // Declared before the call so the click handler can capture the label that AddButton
            // returns.
            Text state = null!;
            state = AddButton(card.transform, "Toggle", OnOff(module.Enabled), () =>
            {
                // The state is read from the API, not from the DTO captured at open. A missing
                // module reads as disabled, so the click then asks to enable it.
                var enabled = api.GetModule(id, includeSettings: false)?.Enabled ?? false;
                api.TrySetModuleEnabled(id, !enabled);
                // The label reflects the state read back after the request, so a refused change
                // leaves it as it was.
                state.text = OnOff(api.GetModule(id, includeSettings: false)?.Enabled ?? false);
            });

            foreach (var setting in module.Settings)
                AddSettingRow(api, id, setting, card.transform);
        }

        /// <summary>
        /// A row with the setting's name and value: bools flip with one button, numbers step by 1 within their
        /// limits, text is shown as it is.
        /// </summary>
        private static void AddSettingRow(IPhoneApi api, string moduleId, PhoneSettingDto setting, Transform card)
        {
            var row = ModHubUI.CreateCard("Setting_" + setting.Id, card, 36f, ModHubUI.SettingBg);
            var label = ModHubUI.CreateText(setting.DisplayName, row.transform, _font!, 12, FontStyle.Normal);
            label.color = ModHubUI.TextGray;
            var value = ModHubUI.CreateText(Format(setting.Value), row.transform, _font!, 12, FontStyle.Bold);
            value.name = "Value";
            value.alignment = TextAnchor.MiddleRight;

            void Refresh() => value.text = Format(api.GetSettingValue(moduleId, setting.Id));

            // Types other than bool and the four number types, such as text, get only a label and
            // a value, with no buttons.
            var type = setting.ValueType;
            if (type == typeof(bool))
            {
                AddButton(row.transform, "Toggle", "Switch", () =>
                {
                    // Anything but a boxed true, including null, counts as off, so the switch then
                    // writes true.
                    api.TrySetSettingValue(moduleId, setting.Id, !(api.GetSettingValue(moduleId, setting.Id) is true));
                    Refresh();
                });
            }
            else if (type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double))
            {
                // Widens the current value to double, adds the step, then clamps to Min and Max
                // where they are set. An int at 5 with Max 5 steps up to 6 and is clamped back to
                // 5. The result is passed as a double whatever the setting's type.
                void Step(double delta)
                {
                    var next = Convert.ToDouble(api.GetSettingValue(moduleId, setting.Id), CultureInfo.InvariantCulture) + delta;
                    if (setting.Min != null) next = Math.Max(next, Convert.ToDouble(setting.Min, CultureInfo.InvariantCulture));
                    if (setting.Max != null) next = Math.Min(next, Convert.ToDouble(setting.Max, CultureInfo.InvariantCulture));
                    api.TrySetSettingValue(moduleId, setting.Id, next);
                    Refresh();
                }

                AddButton(row.transform, "Minus", "-", () => Step(-1));
                AddButton(row.transform, "Plus", "+", () => Step(1));
            }
        }

        /// <summary>
        /// Returns the caption so callers can change it after a click.
        /// </summary>
        private static Text AddButton(Transform parent, string name, string caption, Action onClick)
        {
            var go = ModHubUI.CreateElement(name, parent);
            var pill = go.AddComponent<Image>();
            pill.sprite = ModHubUI.PillSprite;
            pill.type = Image.Type.Sliced;
            pill.color = ModHubUI.Purple;
            var button = go.AddComponent<Button>();
            button.targetGraphic = pill;
            button.onClick.AddListener(onClick);
            var text = ModHubUI.CreateText(caption, go.transform, _font!, 12, FontStyle.Bold);
            text.alignment = TextAnchor.MiddleCenter;
            return text;
        }

        private static string OnOff(bool enabled) => enabled ? "ON" : "OFF";

        /// <summary>
        /// Bools show as On/Off, unlike OnOff's ON/OFF. Numbers use the invariant culture, so 1.5
        /// always shows as "1.5".
        /// </summary>
        private static string Format(object? value) => value switch
        {
            null => "",
            bool b => b ? "On" : "Off",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
    }
}
