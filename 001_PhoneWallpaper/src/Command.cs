/*
 * Parses the argument string of the phonewallpaper console command and passes it to PhoneSettings
 * or SpriteLoader. Arguments are split on spaces and matched by count and first word. No arguments
 * or "0" restores the default image, and "-1" or "random" asks for a wallpaper from a URL. A
 * non-negative number picks a numbered image, "save" stores the current home-screen sprite, and
 * "opacity" or "appopacity" with a number sets a percent-based opacity. Bad input is logged and
 * also shown as an in-game notification.
 */
using CustomCommandsFramework;
using UnityEngine;
using UnityEngine.UI;

namespace PhoneWallpaper;

internal static class Command {
  [CustomCommand("phonewallpaper", "phonewallpaper 3", "Changes the current phone wallpaper (Default is 0) to the specified number.", false)]
  internal static void AddCommand(string args) {
    // The opening <b> here is closed by the </b> at the end of each notification text that uses
    // this prefix.
    var color = $"<b>{Helper.GetModNameColored()}{Helper.GetNewLine()}";
    // Empty entries are dropped, so repeated spaces such as "opacity  50" still give two parts.
    var parts = args.Split(new[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);

    // Default (no args or "0")
    if (parts.Length == 0 || (parts.Length == 1 && parts[0] == "0")) {
      PhoneSettings.ChangeWallpaper("phonewallpaper.png");
      return;
    }

    // Single-argument commands
    if (parts.Length == 1) {
      // This is checked before the numeric branch, so "-1" means random and never reaches the
      // negative-index warning.
      if (parts[0] == "-1" || parts[0].Equals("random", System.StringComparison.OrdinalIgnoreCase)) {
        PhoneSettings.ChangeWallpaperFromURL();
        return;
      }
    }

    if (parts.Length == 1 && int.TryParse(parts[0], out var index)) {
      if (index < 0) {
        Logs.LogWarning("Invalid index. Please use a positive number.");
        CustomNotification.ShowNotification($"{color}<color=red>Invalid index.</color> Please use a positive number.</b>", 0, 7.5f);
        return;
      }
      // "0" never gets here because the default branch has already handled it. "3" loads
      // "phonewallpaper3.png", and "007" parses to 7, giving "phonewallpaper7.png".
      PhoneSettings.ChangeWallpaper($"phonewallpaper{index}.png");
    }
    else if (parts.Length == 1 && parts[0].Equals("save", System.StringComparison.OrdinalIgnoreCase)) {
      var image = HomeScreenPatch.PhoneImage;
      // Nothing is saved until the home screen image has been captured.
      if (!image) return;
      SpriteLoader.SaveTexture(image.sprite);
    }
    else if (parts.Length == 2 && parts[0].Equals("opacity", System.StringComparison.OrdinalIgnoreCase)) {
      if (int.TryParse(parts[1], out int opacityValue)) {
        // The percent is clamped, then scaled: "opacity 150" becomes 100 and 1.0f, and "opacity
        // -20" becomes 0 and 0f.
        opacityValue = Mathf.Clamp(opacityValue, 0, 100);
        PhoneSettings.SetWallpaperOpacity(opacityValue / 100f);
        Logs.LogSuccess($"Set wallpaper opacity to {opacityValue}%.");
      }
      else {
        Logs.LogWarning("Invalid opacity value. Please enter a number value.");
        CustomNotification.ShowNotification($"{color}<color=red>Invalid value.</color> Please enter a number value.</b>", 0, 7.5f);
      }
    }
    else if (parts.Length == 2 && parts[0].Equals("appopacity", System.StringComparison.OrdinalIgnoreCase)) {
      if (int.TryParse(parts[1], out int appOpacityValue)) {
        appOpacityValue = Mathf.Clamp(appOpacityValue, 0, 100);
        PhoneSettings.SetAppOpacity(appOpacityValue / 100f, true);
        Logs.LogSuccess($"Set app icon opacity to {appOpacityValue}%.");
      }
      else {
        Logs.LogWarning("Invalid opacity value. Please enter a number value.");
        CustomNotification.ShowNotification($"{color}<color=red>Invalid value.</color> Please enter a number value.</b>", 0, 7.5f);
      }
    }
    else {
      Logs.LogWarning("Invalid command. Try:\n- phonewallpaper 5\n- phonewallpaper random\n- phonewallpaper opacity 50\n- phonewallpaper appopacity 50.");
      CustomNotification.ShowNotification($"{color}<color=red>Invalid command.</color> Try:\n- phonewallpaper 5\n- phonewallpaper random\n- phonewallpaper opacity 50.</b>", 0, 7.5f);
    }
  }
}
