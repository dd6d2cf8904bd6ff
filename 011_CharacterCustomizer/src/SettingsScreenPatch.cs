/*
 * Adds a Character Customizer button to the settings screen. The SettingsScreen.Awake postfix
 * builds one hidden GameObject with a grey image, a purple outline and a full-size child Button
 * carrying TextMeshPro text, and keeps it in the static cc. GameSettingsWindowPatch later calls
 * CheckButton, which shows the button only while a game is loaded and the settings window's
 * Blocker is active. Clicking it resumes the pause menu, starts a short black fade and opens the
 * creator in manual mode. ShutDown drops the cached object.
 */
#region Namespaces

using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Settings;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

#endregion

namespace CharacterCustomizer
{
    #region Settings Screen Patch

    [HarmonyPatch]
    internal static class SettingsScreenPatch
    {
        #region Customize Appearance Menu

        /// <summary>
        /// Layout for cc: anchoredPosition and localPosition are both set to (300, 180), and the
        /// rect and transform both use a 0.45 scale.
        /// </summary>
        private static readonly Vector2 anchoredPosition = new Vector2(300f, 180f);
        private static readonly Vector2 sizeDelta = new Vector2(200f, 60f);
        private static readonly Vector2 outlineSize = new Vector2(1f, -1f);
        private static readonly Vector3 localScale = new Vector3(0.45f, 0.45f);
        private static readonly Vector3 localPosition = new Vector3(300f, 180f);
        private static readonly Color imageColor = new Color(0.235f, 0.235f, 0.235f, 1f);
        private static readonly Color outlineColor = new Color(0.3f, 0f, 1f, 1f);

        /// <summary>
        /// Unity's bool test on cc treats a destroyed object as missing, so the button is rebuilt
        /// when a new SettingsScreen wakes after the old one was destroyed.
        /// </summary>
        private static GameObject cc /* Customize Appearance Button */;

        [HarmonyPatch(typeof(SettingsScreen), nameof(SettingsScreen.Awake))]
        [HarmonyPostfix]
        private static void Awake(SettingsScreen __instance)
        {
            if (cc) return;

            cc = new GameObject("CharacterCustomizer");
            cc.transform.SetParent(__instance.transform, false);

            SetPosition();
            SetImage();
            SetOutLine();
            SetButton(__instance);

            // Stays hidden until CheckButton decides to show it.
            cc.ToggleObject(false);
        }

        private static void SetPosition()
        {
            if (!cc) return;

            RectTransform rect = cc.AddComponent<RectTransform>();

            rect.anchoredPosition = anchoredPosition;
            rect.localScale = localScale;
            rect.sizeDelta = sizeDelta;

            cc.transform.localPosition = localPosition;
            cc.transform.localScale = localScale;
        }

        private static void SetImage()
        {
            if (!cc) return;

            cc.AddComponent<Image>().color = imageColor;
        }

        private static void SetOutLine()
        {
            if (!cc) return;

            Outline outline = cc.AddComponent<Outline>();

            outline.effectColor = outlineColor;
            outline.effectDistance = outlineSize;
        }

        private static void SetButton(SettingsScreen instance)
        {
            if (!cc) return;

            GameObject go = new GameObject("Button");
            go.transform.SetParent(cc.transform, false);

            // Anchors spanning 0 to 1 with zero offsets stretch the button over the whole parent
            // rect.
            RectTransform rect = go.AddComponent<RectTransform>();

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Button button = go.AddComponent<Button>();

            // The double cast turns the managed method into the Il2Cpp UnityAction that
            // AddListener expects.
            button.onClick.AddListener((UnityAction)(System.Action)ClickButton);

            ApplyHighlight(button);
            SetText(instance, button);
        }

        private static void ApplyHighlight(Button button)
        {
            // ColorBlock is a struct, so the copy is edited and then assigned back to
            // button.colors for the change to take effect.
            ColorBlock colorBlock = button.colors;

            Color currentColor = colorBlock.highlightedColor;
            currentColor.a = 0.75f;

            colorBlock.highlightedColor = currentColor;
            button.colors = colorBlock;
        }

        private const string BUTTON_TEXT = "<b><color=#6400FF>Character \nCustomizer</color></b>";

        private static void SetText(SettingsScreen instance, Button button)
        {
            if (!cc) return;

            TextMeshProUGUI tmp = button.gameObject.AddComponent<TextMeshProUGUI>();

            // Borrows the font of the ApplyDisplayButton label so the new button matches the
            // existing settings buttons.
            tmp.font = instance.ApplyDisplayButton.GetComponentInChildren<TextMeshProUGUI>().font;
            tmp.fontSize = 22f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.text = BUTTON_TEXT;
        }

        #endregion

        #region Suppliments

        private static void ToggleObject(this GameObject obj, bool toggle)
        {
            obj?.gameObject?.SetActive(toggle);
        }

        internal static void CheckButton(GameSettingsWindow instance)
        {
            // Outside a loaded game, or before the button exists, its state is left unchanged.
            if (!Helper.IsGameLoaded() || !cc) return;

            // The button is visible exactly while the window's Blocker object is active.
            cc.ToggleObject(instance.Blocker.activeSelf);
        }

        private static void ClickButton()
        {
            // Resumes the pause menu and starts a 0.05s black fade before
            // Helper.OpenCharacterCreator runs its own overlay sequence.
            PauseMenu.Instance?.Resume();
            BlackOverlay.Instance?.Open(0.05f, null);
            Helper.OpenCharacterCreator();
        }

        #endregion

        #region Reset

        internal static void ShutDown()
        {
            cc = null;
        }

        #endregion
    }

    #endregion
}
