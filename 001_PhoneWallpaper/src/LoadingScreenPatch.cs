/*
 * After each loading-screen fade that leaves the screen closed outside the menu, shows a
 * "wallpaper updated" hint with the avatar sprite, if the ShowHint setting is on.
 */
using CustomCommandsFramework;
using HarmonyLib;
using Il2CppScheduleOne.UI;

namespace PhoneWallpaper;

#pragma warning disable IDE0051

[HarmonyPatch]
internal static class LoadingScreenPatch {
  [HarmonyPatch(typeof(LoadingScreen), nameof(LoadingScreen.Fade))]
  [HarmonyPostfix]
  private static void Fade(LoadingScreen __instance) {
    if (!PhoneWallpaper.CommandsAvailable || __instance.IsOpen || PhoneWallpaper.IsMenu) return;
    if (PhoneWallpaperConfig.ShowHint.Value) CustomNotification.ShowTextNotification("<color=#6400ff>Phone Wallpaper</color>", "Updated your wallpaper!", SpriteLoader.LoadAvatarSprite());
  }
}
