/*
 * Holds shared names, message helpers, and the color and vector constants that the patches and the
 * command pass to SpriteLoader and Unity components. File and Path come from Il2CppSystem.IO
 * through the usings, while Environment is the System one.
 */
using Il2CppSystem.IO;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using Environment = System.Environment;
using Path = Il2CppSystem.IO.Path;

namespace PhoneWallpaper;

internal static class Helper {
  internal static string GetModImagesFolderName() => "images".ToLower();

  internal static string GetModImageFileName() => "phonewallpaper".ToLower();

  internal static string GetModImageOverrideFileName() => "messagewallpaper".ToLower();

  internal static string GetNewLine() => Environment.NewLine;

  internal static string GetModNameColored() => "[<color=#6400FF>Phone Wallpaper</color>]";

  /// <summary>
  /// Returns true when CustomCommandsFramework.dll exists in the MelonLoader Mods folder. Only the
  /// file's presence is checked.
  /// </summary>
  internal static bool DLLCheck() => File.Exists(Path.Combine(MelonEnvironment.ModsDirectory, "CustomCommandsFramework.dll"));

  /// <summary>
  /// Any reachability other than NotReachable, whether carrier or local network, counts as having
  /// internet.
  /// </summary>
  internal static bool HasInternet() => !Application.internetReachability.Equals(NetworkReachability.NotReachable);

  /// <summary>
  /// Appends a period unless the text already ends in "!", "?" or ".". For example, "Done" becomes
  /// "Done." and "Saved!" stays as it is.
  /// </summary>
  internal static string EndsWithPeriod(this string message) => !message.EndsWith("!") && !message.EndsWith("?") && !message.EndsWith(".") ? $"{message}." : message;

  /// <summary>
  /// Unity Color components run from 0 to 1, so 0.235f is about 60 of 255 per channel. The fourth
  /// value is alpha.
  /// </summary>
  internal static class Colors {
    internal static readonly Color _GrayColor = new(0.4f, 0.4f, 0.4f, 1);
    internal static readonly Color _DarkGrayColor = new(0.235f, 0.235f, 0.235f, 1);
    internal static readonly Color _TextColor = new(1, 1, 1, 0.3f);
    internal static readonly Color _CancelColor = new(0.6f, 0, 0, 1);
    internal static readonly Color _CancelHighlightColor = new(0.55f, 0.9f, 0.9f, 1);
    internal static readonly Color _MessageHighlightColor = new(0.9f, 0.9f, 0.9f, 0.1f);
    internal static readonly Color _ComposeHighlightColor = new(0.9f, 0.9f, 0.9f, 0.85f);
    internal static readonly Color _ResponseHighlightColor = new(0.5f, 0.8f, 0.9f, 0.45f);
    internal static readonly Color _WhiteColor = Color.white;
    internal static readonly Color _BlackColor = Color.black;
    internal static readonly Color _GreenColor = Color.green;
    internal static readonly Color _YellowColor = Color.yellow;
    internal static readonly Color _RedColor = Color.red;
  }

  internal static class Vectors {
    internal static readonly Vector3 _SliderScale = new(0.85f, 1, 1);
    /// <summary>
    /// _ClosePos and _CloseScale set the position and size of the close button that HomeScreenPatch
    /// creates.
    /// </summary>
    internal static readonly Vector3 _ClosePos = new(0, -675, 0);
    internal static readonly Vector3 _CloseScale = new(0.25f, 0.09f, 0.1f);
    internal static readonly Vector2 _DefaultImage = new(0, 20);
    internal static readonly Vector2 _DefaultScale = new(0.5f, 0.5f);
    internal static readonly Vector2 _DefaultOutline = new(3, 3);
  }
}
