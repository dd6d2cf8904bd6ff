/*
 * Harmony postfixes recolor phone message bubbles for dark mode after the game sets up a bubble or
 * refreshes its triangle. They do this only while CommandsAvailable and DarkMode are both on.
 * Centered-text bubbles get only button highlight colors. Left-aligned bubbles get a gray body and
 * white text at setup, and a gray triangle on refresh.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine.UI;

namespace PhoneWallpaper;

[HarmonyPatch]
internal static class MessageBubblePatch
{
    [HarmonyPatch(typeof(MessageBubble), "SetupBubble")]
    [HarmonyPostfix]
    private static void SetupBubble(MessageBubble __instance)
    {
        Setup(__instance);
    }
    
    [HarmonyPatch(typeof(MessageBubble), "RefreshTriangle")]
    [HarmonyPostfix]
    private static void RefreshTriangle(MessageBubble __instance)
    {
        Setup(__instance, true);
    }

    private static void Setup(MessageBubble instance, bool isRefresh = false)
    {
        if (!PhoneWallpaper.CommandsAvailable) return;
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        if (instance.alignTextCenter)
        {
            SpriteLoader.SetButtonHighlightColors(instance.button, Helper.Colors._ResponseHighlightColor);
            return;
        }

        // Bubbles with any other alignment keep the game's colors. The refresh path recolors only
        // the triangle, so the body and text colors are not reapplied on every refresh.
        if (instance.alignment != MessageBubble.Alignment.left) return;
        if (isRefresh)
        {
            UpdateTriangle(instance);
            return;
        }
        SpriteLoader.SetImageColor(instance.bubble, Helper.Colors._GrayColor);
        SpriteLoader.SetTextColor(instance.content, Helper.Colors._WhiteColor);
    }

    private static void UpdateTriangle(MessageBubble instance)
    {
        if (instance.triangleShown) SpriteLoader.SetImageColor(instance.triangle_Left, Helper.Colors._GrayColor);
    }
}
