/*
 * Sets up the phone home screen: the wallpaper, the net-worth text, a close button, and cached app
 * icons whose opacity can be changed later. The Start postfix runs once per Reset and finds the
 * console container. It starts a five-second delay before caching app images and labels, then sets
 * the money text, adds the close button, and applies the wallpaper to the Background child.
 * SetCanvasActive refreshes the net-worth text each time the screen is shown. The Update prefix
 * suspends the home screen's own Update while the console is open. Reset clears per-session state,
 * and ShutDown also stops the delay, detaches the button and drops stored references.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class HomeScreenPatch {
  internal static Image? PhoneImage;
  internal static Text? PhoneText;

  /// <summary>
  /// These lists are filled by CacheAppUI and cleared by Reset, so they are empty until the delayed
  /// caching has run.
  /// </summary>
  internal static List<Image> CachedAppImages = [];
  internal static List<Text> CachedAppLabels = [];

  private static bool hasTriggered;
  private static Button? closeButton;
  private static GameObject? console;
  private static Coroutine? delayCoroutine;
  private const string NET_WORTH_PREFIX = "Net: <color=green>$</color>";

  [HarmonyPatch(typeof(HomeScreen), nameof(HomeScreen.Start))]
  [HarmonyPostfix]
  private static void Start(HomeScreen __instance) {
    if (!PhoneWallpaper.CommandsAvailable || hasTriggered) return;
    hasTriggered = true;
    // Kept for the Update prefix. If this path is not found, the prefix lets Update run normally.
    console = GameObject.Find("UI/Console/Container");
    var t = __instance.transform;
    StartDelay(t);
    PhoneSettings.SetMoneyText(t);
    CreateButton(t);

    var background = t.Find("Background");
    if (!background) {
      Logs.LogError("Phone background transform is null!");
      return;
    }

    PhoneSettings.FindBackground(background);
    PhoneSettings.SetWallpaper(background);
  }

  [HarmonyPatch(typeof(HomeScreen), nameof(HomeScreen.SetCanvasActive))]
  [HarmonyPostfix]
  private static void SetCanvasActive(HomeScreen __instance, ref bool a) {
    if (!PhoneWallpaper.CommandsAvailable || !a) return;
    var moneyManager = NetworkSingleton<MoneyManager>.Instance;
    if (!moneyManager) {
      Logs.LogError("MoneyManager is null!");
      return;
    }

    // N0 gives a whole number with thousands separators, so 12345.6 is shown as 12,346; the
    // separator depends on the culture.
    SpriteLoader.SetTextMessage(PhoneText, NET_WORTH_PREFIX + $"{moneyManager.GetNetWorth():N0}");
  }

  [HarmonyPatch(typeof(HomeScreen), nameof(HomeScreen.Update))]
  [HarmonyPrefix]
  private static bool Update() => !PhoneWallpaper.CommandsAvailable || !console || !console.activeSelf;

  private static void StartDelay(Transform t) {
    // Only one delay runs at a time. CacheAppUI clears this field on every exit path, so a later
    // Start can schedule another.
    if (delayCoroutine is not null) return;
    delayCoroutine = (Coroutine)MelonCoroutines.Start(AppDelayCoroutine(t));
  }

  private static IEnumerator AppDelayCoroutine(Transform t) {
    yield return new WaitForSeconds(5);
    CacheAppUI(t);
  }

  internal static void CacheAppUI(Transform t) {
    if (!t) {
      Logs.LogError("CacheAppUI transform is null!");
      delayCoroutine = null;
      return;
    }

    var appIconsRoot = t.Find("AppIcons");
    if (!appIconsRoot) {
      Logs.LogError("AppIcons transform is null!");
      delayCoroutine = null;
      return;
    }

    // Both lists are cleared first so that a repeated call does not add duplicate entries.
    CachedAppImages.Clear();
    CachedAppLabels.Clear();

    // Cache each app's Image components and Text labels
    for (var i = 0; i < appIconsRoot.childCount; i++) {
      var child = appIconsRoot.GetChild(i);
      // Passing true includes inactive children.
      CachedAppImages.AddRange(child.GetComponentsInChildren<Image>(true));

      TryAddLabel(child, "Label");
      TryAddLabel(child, "Notifications/Text");
    }

    // Applies the configured percent to the newly cached icons; for example, 50 becomes 0.5f.
    PhoneSettings.SetAppOpacity(PhoneWallpaperConfig.AppOpacity.Value / 100f, false);
    delayCoroutine = null;
  }

  private static void TryAddLabel(Transform app, string labelName) {
    var label = app.Find(labelName);
    if (label && label.TryGetComponent<Text>(out var text)) CachedAppLabels.Add(text);
  }

  // Creates a custom close button that is used to close the phone when pressed
  private static void CreateButton(Transform? transform) {
    // closeButton survives Reset, so the button is built only once until ShutDown clears it.
    if (closeButton) return;
    if (!transform) {
      Logs.LogError("CreateButton transform is null!");
      return;
    }

    var go = new GameObject("Close Button");
    go.transform.SetParent(transform.transform, false);
    var rect = go.AddComponent<RectTransform>();
    rect.anchorMin = Vector2.zero;
    rect.anchorMax = Vector2.one;
    rect.offsetMin = Vector2.zero;
    // These anchors stretch the button over its parent, but the localPosition and localScale set
    // below move and shrink it.
    rect.offsetMax = Vector2.one;

    closeButton = go.AddComponent<Button>();
    closeButton.onClick.AddListener((UnityAction)new System.Action(ClickButton));
    var button = closeButton.transform;
    button.localPosition = Helper.Vectors._ClosePos;
    button.localScale = Helper.Vectors._CloseScale;
    go.AddComponent<TextMeshProUGUI>().text = string.Empty;

    var sound = go.AddComponent<ButtonSound>();
    // Reuses the click sound of a pause-menu button. If that object or its ButtonSound is missing,
    // the clip stays null.
    sound._clickClip = GameObject.Find("UI/PauseMenu/Container/Menu/Bank/Panel/Settings")?.GetComponent<ButtonSound>()?._clickClip;
    sound._button = closeButton;
    sound._clickVolume = 0.1f;
  }

  // Closes the gameplay menu when the close button is pressed while the phone is open
  private static void ClickButton() {
    var phone = PlayerSingleton<Phone>.Instance;
    if (!phone) {
      Logs.LogError("Phone is null!");
      return;
    }

    if (!phone.IsOpen) return;
    var gameplayMenu = Singleton<GameplayMenu>.Instance;
    if (!gameplayMenu) {
      Logs.LogError("GameplayMenu is null!");
      return;
    }

    gameplayMenu.Close();
  }

  internal static void Reset() {
    hasTriggered = false;
    CachedAppImages.Clear();
    CachedAppLabels.Clear();
  }

  internal static void ShutDown() {
    if (delayCoroutine is not null) {
      MelonCoroutines.Stop(delayCoroutine);
      delayCoroutine = null;
    }

    if (closeButton) {
      closeButton.onClick.RemoveListener((UnityAction)new System.Action(ClickButton));
      closeButton = null;
    }

    PhoneImage = null;
    PhoneText = null;
    console = null;
    Reset();
  }
}
