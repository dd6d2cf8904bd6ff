/*
 * Restyles the counter-offer screen and rewrites its fair-price label. The Start postfix applies
 * colors once per Reset: first the cancel-button highlight in color mode, then backgrounds and
 * text in dark mode. The UpdateFairPrice postfix runs on every price update. It replaces the label
 * text with the selected product's market value times the chosen quantity.
 */
using HarmonyLib;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using static PhoneWallpaper.Helper;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class CounterofferInterfacePatch {
  private static bool hasTriggered;
  private const string RESULT = "<color=white>Fair price: </color><color=lime>";

  [HarmonyPatch(typeof(CounterofferInterface), nameof(CounterofferInterface.Start))]
  [HarmonyPostfix]
  private static void Start(CounterofferInterface __instance) {
    if (!PhoneWallpaper.CommandsAvailable || hasTriggered) return;
    var t = __instance.transform.Find("Content");
    if (!t) {
      Logs.LogError("CounterofferInterface Content is null!");
      return;
    }

    // This is set only after Content is found, so a failed lookup lets a later Start try again.
    hasTriggered = true;
    if (PhoneWallpaperConfig.ColorMode.Value) SpriteLoader.SetButtonHighlightColors(t, "Header/Cancel", Colors._RedColor);

    // The color-mode highlight above is applied whether or not dark mode is on.
    if (!PhoneWallpaperConfig.DarkMode.Value) return;
    SpriteLoader.SetImageColor(t, "Background", Colors._DarkGrayColor);
    SpriteLoader.SetTextColor(t, "Header/Title", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Customer/Subtitle", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Dealer/Subtitle", Colors._WhiteColor);
    SpriteLoader.SetTextColor(t, "Customer/Amount/RemoveButton/Text", Colors._RedColor);
    SpriteLoader.SetTextColor(t, "Customer/Amount/AddButton/Text (TMP)", Colors._GreenColor);
    SpriteLoader.SetButtonHighlightColors(t, "Confirm", Colors._ComposeHighlightColor);
  }

  [HarmonyPatch(typeof(CounterofferInterface), nameof(CounterofferInterface.UpdateFairPrice))]
  [HarmonyPostfix]
  private static void UpdateFairPrice(CounterofferInterface __instance) {
    if (!__instance.IsOpen) return;
    if (!PhoneWallpaper.CommandsAvailable || !PhoneWallpaperConfig.DarkMode.Value) return;
    var fairPriceLabel = __instance.FairPriceLabel;
    if (!fairPriceLabel) {
      Logs.LogError("FairPriceLabel is null!");
      return;
    }

    var product = __instance.selectedProduct;
    if (!product) return;
    // A MarketValue of 20 with a quantity of 3 formats 60. RESULT opens a lime color tag, which
    // the appended "</color>" closes.
    fairPriceLabel.text = RESULT + MoneyManager.FormatAmount(product.MarketValue * __instance.quantity) + "</color>";
  }

  internal static void Reset() => hasTriggered = false;
}
