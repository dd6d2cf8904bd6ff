/*
 * Applies dark-mode and status colors to the journal app. The Awake postfix is gated by dark mode
 * and runs once per Reset; it recolors the main container and the generic details panel. The
 * RefreshDetailsPanel postfix runs on every refresh while the journal is open. It recolors each
 * entry under the current panel's OuterContainer/Entries, and in color mode it marks completed
 * tasks green and active ones yellow.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;
using static PhoneWallpaper.Helper;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class JournalAppPatch {
  private static bool hasTriggered;
  private const string BACKGROUND = "Background";
  private const string CONTAINER_PATH = "Container/";
  private const string DETAILS_PATH = "Container/Details/";
  private const string OUTER_CONTAINER_PATH = "OuterContainer/";
  private const string TASKS_PATH = "Container/Tasks/";
  private const string TITLE = "Title";
  private const string LEGACY_TEXT = "Text (Legacy)";

  [HarmonyPatch(typeof(JournalApp), nameof(JournalApp.Awake))]
  [HarmonyPostfix]
  private static void Awake(JournalApp __instance) {
    if (!PhoneWallpaper.CommandsAvailable || !PhoneWallpaperConfig.DarkMode.Value || hasTriggered) return;
    hasTriggered = true;
    var t = __instance.transform;
    ApplyColors(t);

    var genericDetailsPanel = __instance.GenericDetailsPanel.transform;
    // If this transform is missing, only the detail colors are skipped; the container colors have
    // already been applied.
    if (genericDetailsPanel) ApplyDetailColors(genericDetailsPanel);
  }

  [HarmonyPatch(typeof(JournalApp), nameof(JournalApp.RefreshDetailsPanel))]
  [HarmonyPostfix]
  private static void RefreshDetailsPanel(JournalApp __instance) {
    // There is no dark-mode check here, so entries get gray backgrounds and white titles whenever
    // commands are available.
    if (!PhoneWallpaper.CommandsAvailable || !__instance.isOpen) return;
    var panel = __instance.currentDetailsPanel;
    if (panel) SetMenu(panel);
  }

  private static void ApplyColors(Transform t) {
    if (!t) {
      Logs.LogError("ApplyColors transform is null!");
      return;
    }

    SpriteLoader.SetImageColor(t, "Container/Background", Colors._GrayColor);
    SpriteLoader.SetImageColor(t, "Container/Tasks/Scroll View", Colors._DarkGrayColor);
    SpriteLoader.SetImageColor(t, "Container/Details/Container/Background", Colors._DarkGrayColor);
    SpriteLoader.SetTextColor(t, "Container/Tasks/Title", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Container/Details/Title", Colors._WhiteColor);
  }

  private static void ApplyDetailColors(Transform t) {
    if (!t) {
      Logs.LogError("ApplyDetailColors transform is null!");
      return;
    }

    SpriteLoader.SetTextColor(t, TITLE, Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Description", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "OuterContainer/Text (Legacy)", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "OuterContainer/Contents/ShowOnMap/Text (Legacy)", Colors._BlackColor, true);
  }

  private static void SetMenu(Transform t) {
    if (!t) {
      Logs.LogError("SetMenu transform is null!");
      return;
    }

    var entries = t.Find("OuterContainer/Entries");
    if (!entries) {
      Logs.LogError("SetMenu entries transform is null!");
      return;
    }

    var count = entries.childCount;
    // Every child of Entries is styled; a missing child is skipped and the loop continues.
    for (var i = 0; i < count; i++) {
      var child = entries.GetChild(i);
      if (!child) continue;
      SetMenuColors(child);
    }
  }

  private static void SetMenuColors(Transform t) {
    if (!t) {
      Logs.LogError("SetMenuColors transform is null!");
      return;
    }

    // The background and title are set first, so they change even when color mode is off or the
    // State lookup fails.
    SpriteLoader.SetImageColor(t, string.Empty, Colors._GrayColor);
    SpriteLoader.SetTextColor(t, "Title", Colors._WhiteColor);
    if (!PhoneWallpaperConfig.ColorMode.Value) return;
    var state = t.Find("State");
    if (!state) {
      Logs.LogError("SetMenuColors state is null!");
      return;
    }

    var text = state.GetComponent<Text>();
    if (!text) {
      Logs.LogError("SetMenuColors text is null!");
      return;
    }

    // Only the exact texts "Completed" and "Active" are matched. Any other state text, including a
    // different casing, keeps its current color.
    switch (text.text) {
      case "Completed":
        SetColor(text, Colors._GreenColor);
        return;
      case "Active":
        break;
      default:
        return;
    }

    // Reached only from the "Active" case.
    SetColor(text, Colors._YellowColor);
  }

  private static void SetColor(Text? text, Color newColor) {
    if (!text) {
      Logs.LogError("SetColor text is null!");
      return;
    }

    // The color is written only when it differs, so repeated refreshes leave labels that are
    // already set untouched.
    if (text.color != newColor) text.color = newColor;
  }

  internal static void Reset() => hasTriggered = false;
}
