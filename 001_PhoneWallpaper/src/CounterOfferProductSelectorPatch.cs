/*
 * Darkens the counter-offer product selector once when it wakes, but only if commands are
 * available and dark mode is on. hasTriggered blocks repeats until Reset clears it.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class CounterOfferProductSelectorPatch {
  private static bool hasTriggered;

  [HarmonyPatch(typeof(CounterOfferProductSelector), nameof(CounterOfferProductSelector.Awake))]
  [HarmonyPostfix]
  private static void Awake(CounterOfferProductSelector __instance) {
    if (!PhoneWallpaper.CommandsAvailable || !PhoneWallpaperConfig.DarkMode.Value || hasTriggered) return;
    hasTriggered = true;

    var background = __instance.transform.Find("Background");
    // The page label below is recolored even when no Background child is found.
    if (background) SpriteLoader.SetImageColor(background.GetComponent<Image>(), Helper.Colors._DarkGrayColor);
    SpriteLoader.SetTextColor(__instance.PageLabel, Helper.Colors._WhiteColor);
  }

  internal static void Reset() => hasTriggered = false;
}
