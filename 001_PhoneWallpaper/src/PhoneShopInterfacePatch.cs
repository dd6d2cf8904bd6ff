/*
 * Harmony postfixes restyle the phone shop screen after the game's own PhoneShopInterface methods
 * run. Start recolours the fixed parts: a red highlight on the Cancel button under Color Mode,
 * then white titles and stat labels and a dark-gray content background under Dark Mode.
 * CartChanged rechecks the colour of the item limit label against the cart total. Open recolours
 * the quantity buttons of every entry row. Every postfix returns at once when the commands
 * framework was not found at load.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;

namespace PhoneWallpaper
{
    [HarmonyPatch]
    internal static class PhoneShopInterfacePatch
    {
        // Path constants to avoid magic strings
        private const string TMP_TEXT_SUFFIX = "/Text (TMP)";
        private const string EMPTY = "";

        [HarmonyPatch(typeof(PhoneShopInterface), "Start")]
        [HarmonyPostfix]
        private static void Start(PhoneShopInterface __instance)
        {
            if (!PhoneWallpaper.CommandsAvailable) return;

            // Cache Shade/Content root once
            var contentTransform = __instance.transform.Find("Shade/Content");
            if (!contentTransform)
            {
                Logs.LogError("PhoneShopInterface content is null!", 5f);
                return;
            }

            if (PhoneWallpaperConfig.ColorMode.Value)
                SpriteLoader.SetButtonHighlightColors(contentTransform, "Cancel", Helper.Colors._RedColor);

            // Everything below is Dark Mode only; the Color Mode step above runs whether or not
            // Dark Mode is on.
            if (!PhoneWallpaperConfig.DarkMode.Value) return;

            // Title & Subtitle
            SpriteLoader.SetTextColor(__instance.TitleLabel, Helper.Colors._WhiteColor);
            SpriteLoader.SetTextColor(__instance.SubtitleLabel, Helper.Colors._WhiteColor);

            // Shop stat labels
            SpriteLoader.SetTextColor(__instance.OrderTotalLabel?.transform.GetParent(), "", Helper.Colors._WhiteColor);
            SpriteLoader.SetTextColor(__instance.OrderLimitLabel?.transform.GetParent(), "", Helper.Colors._WhiteColor);
            SpriteLoader.SetTextColor(__instance.DebtLabel?.transform.GetParent(), "", Helper.Colors._WhiteColor);
            SpriteLoader.SetTextColor(__instance.ItemLimitLabel?.transform.GetParent(), "", Helper.Colors._WhiteColor);
            SpriteLoader.SetTextColor(__instance.ItemLimitLabel?.transform.GetParent(), "Amount", Helper.Colors._WhiteColor);

            // Fill Background
            SpriteLoader.SetImageColor(contentTransform, "", Helper.Colors._DarkGrayColor);
        }

        [HarmonyPatch(typeof(PhoneShopInterface), "CartChanged")]
        [HarmonyPostfix]
        private static void CartChanged(PhoneShopInterface __instance)
        {
            // The white-versus-invalid colour scheme only applies under Dark Mode, and nothing is
            // done while the shop is closed.
            if (!PhoneWallpaper.CommandsAvailable || !PhoneWallpaperConfig.DarkMode.Value || !__instance.IsOpen)
                return;

            // Sum cart quantities
            int totalQuantity = 0;
            foreach (var entry in __instance._cart)
                totalQuantity += entry.Quantity;

            // Decide color
            Color desiredColor = totalQuantity <= GetMaxItemLimit(__instance)
                ? Helper.Colors._WhiteColor
                : __instance.InvalidAmountColor;

            // Apply directly
            var label = __instance.ItemLimitLabel;
            // Writes only when the colour differs, so repeated cart events with no change leave
            // the label untouched.
            if (label && label.color != desiredColor)
                label.color = desiredColor;
        }

        [HarmonyPatch(typeof(PhoneShopInterface), "Open")]
        [HarmonyPostfix]
        private static void Open(PhoneShopInterface __instance)
        {
            // Quantity button colours belong to Color Mode, not Dark Mode, and the entry rows are
            // searched under Shade on each call.
            if (!PhoneWallpaper.CommandsAvailable || !PhoneWallpaperConfig.ColorMode.Value || !__instance.IsOpen)
                return;

            var shade = __instance.transform.Find("Shade");
            if (!shade)
            {
                Logs.LogError("PhoneShopInterface Shade is null!", 5f);
                return;
            }

            UpdateQuantityButtonColors(shade);
        }

        // Consolidated Quantity button updater
        private static void UpdateQuantityButtonColors(Transform root)
        {
            // Searched relative to Shade, so the full path is Shade/Content/Entries, and each
            // child is one shop entry row.
            var entriesParent = root.transform.Find("Content/Entries");
            if (!entriesParent)
            {
                Logs.LogError("Entries parent not found!", 5f);
                return;
            }

            for (int i = 0; i < entriesParent.childCount; i++)
            {
                var quantityTransform = entriesParent.GetChild(i).Find("Quantity");
                // Rows without a Quantity child are skipped quietly, unlike a missing Entries
                // parent, which logs an error.
                if (!quantityTransform) continue;

                // TMP_TEXT_SUFFIX builds paths like "Remove/Text (TMP)".
                SpriteLoader.SetTextColor(quantityTransform, "Remove" + TMP_TEXT_SUFFIX, Helper.Colors._RedColor);
                SpriteLoader.SetTextColor(quantityTransform, "Add" + TMP_TEXT_SUFFIX, Helper.Colors._GreenColor);
            }
        }

        // Helper to parse max item limit safely
        private static float GetMaxItemLimit(PhoneShopInterface instance)
        {
            // Expects text of the form "current/max", and only the part after the slash is parsed.
            // Example: "3/25" yields 25, while "25" or "1/2/3" fall through to the default.
            string[] parts = instance.ItemLimitLabel.text.Split('/');
            if (parts.Length == 2 && float.TryParse(parts[1], out float max))
                return max;

            // The fallback of 10 keeps CartChanged comparing against a number instead of failing
            // when the label format differs.
            Logs.LogWarning("Failed to parse item limit from label, defaulting to 10.", 5f);
            return 10f;
        }
    }
}
