using System.Collections;
using BetterCasino.Config;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace BetterCasino.Features;

/// <summary>
/// Replaces the casino opening-hours sign with arbitrary text.
/// </summary>
public static class SignChanger
{
    private const string HoursText = "4PM-5AM";
    /// <summary>
    /// Up to 12 attempts 5 s apart, so the search gives up about a minute after the scene loads.
    /// </summary>
    private const int ScanAttempts = 12;
    private const float ScanInterval = 5f;

    /// <summary>
    /// Each label's original text is kept so turning the feature off restores exactly what the game
    /// showed.
    /// </summary>
    private static readonly List<(TMP_Text Label, string Original)> Signs = new();
    private static object? _scan;

    /// <summary>
    /// Wires up the toggle.
    /// </summary>
    public static void Init()
    {
        Settings.Changed += entry =>
        {
            if (entry == Settings.SignChanger || entry == Settings.SignText) Apply();
        };
    }

    /// <summary>
    /// Re-locates the sign against a freshly loaded scene.
    /// </summary>
    /// <param name="gameplay"><see langword="true"/> once the game world is up.</param>
    public static void OnSceneLoaded(bool gameplay)
    {
        // Labels from the previous scene are dropped, and any scan still running is stopped, so at
        // most one scan runs at a time.
        Signs.Clear();
        if (_scan != null) MelonCoroutines.Stop(_scan);
        _scan = gameplay ? MelonCoroutines.Start(Scan()) : null;
    }

    /// <summary>
    /// Walks the scene a few times, waiting between attempts, until labels showing the opening
    /// hours are found. The labels are identified by their text.
    /// </summary>
    private static IEnumerator Scan()
    {
        // The first attempt also waits. The loop ends as soon as any attempt finds at least one
        // sign.
        for (var attempt = 0; attempt < ScanAttempts && Signs.Count == 0; attempt++)
        {
            yield return new WaitForSeconds(ScanInterval);

            foreach (var label in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            {
                if (IsHoursSign(label.text))
                    Signs.Add((label, label.text!));
            }
        }

        // This is cleared before Apply, so a later scene load won't try to stop a finished
        // coroutine.
        _scan = null;
        // If nothing was found, the signs stay as the game draws them and settings changes have
        // nothing to apply to.
        if (Signs.Count == 0) yield break;

        Core.Log.Msg($"Found {Signs.Count} casino sign(s).");
        Apply();
    }

    /// <summary>
    /// Spaces and case are ignored, so "4 PM-5 AM" and "4pm-5am" both match.
    /// </summary>
    private static bool IsHoursSign(string? text) =>
        text != null && text.Replace(" ", "").Trim().Equals(HoursText, StringComparison.OrdinalIgnoreCase);

    private static void Apply()
    {
        // This is null while disabled, so each label falls back to its original text.
        var enabled = Settings.SignChanger.Value ? Settings.SignText.Value : null;
        foreach (var (label, original) in Signs)
        {
            // Unity's null check skips labels destroyed since the scan.
            if (label != null) label.text = enabled ?? original;
        }
    }
}
