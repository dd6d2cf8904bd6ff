/*
 * Recolors the deal-window selector once per Reset, after its Start runs. Color mode adds a red
 * cancel highlight; dark mode then sets a dark background and white title, subtitle and clock
 * text.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;
using static PhoneWallpaper.Helper;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class DealWindowSelectorPatch {
  private static bool hasTriggered;

  [HarmonyPatch(typeof(DealWindowSelector), nameof(DealWindowSelector.Start))]
  [HarmonyPostfix]
  private static void Start(DealWindowSelector __instance) {
    if (!PhoneWallpaper.CommandsAvailable || hasTriggered) return;
    var t = __instance.transform.Find("Shade/Content");
    if (!t) {
      Logs.LogError("PhoneShopInterface content is null!");
      return;
    }

    // This is set only after Shade/Content is found, so a missing panel lets a later Start retry.
    hasTriggered = true;
    if (PhoneWallpaperConfig.ColorMode.Value) SpriteLoader.SetButtonHighlightColors(t, "Cancel", Colors._RedColor);

    if (!PhoneWallpaperConfig.DarkMode.Value) return;
    SpriteLoader.SetImageColor(t, string.Empty, Colors._DarkGrayColor);
    SpriteLoader.SetTextColor(t, "Title", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Subtitle", Colors._WhiteColor);
    var currentTime = __instance.CurrentTimeLabel;
    // The background, title and subtitle have already been recolored when this check fails.
    if (!currentTime) {
      Logs.LogError("CurrentTimeLabel is null!");
      return;
    }

    SpriteLoader.SetTextColor(currentTime, Colors._WhiteColor);
    // Also recolors text under the clock label's parent.
    SpriteLoader.SetTextColor(currentTime.transform.GetParent(), string.Empty, Colors._WhiteColor);
  }

  internal static void Reset() => hasTriggered = false;
}
