/*
 * Polled every frame but working at most once per half second of unscaled time, this checks
 * whether the local player is wanted while standing inside the casino area, and if so drops the
 * pursuit level to none, clears recorded crimes and any pending body search, then plays the escape
 * sound.
 */
using BetterCasino.Config;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace BetterCasino.Features;

/// <summary>
/// Treats the casino as a safehouse: being inside it clears the wanted level.
/// </summary>
public static class Safehouse
{
    private const float CheckInterval = 0.5f;

    private static float _nextCheck;

    /// <summary>
    /// Called every frame from <see cref="Core.OnUpdate"/>.
    /// </summary>
    public static void Tick()
    {
        if (!Settings.Safehouse.Value || Time.unscaledTime < _nextCheck) return;
        // The timer advances before the lookups below, so a missing player or casino also waits a
        // full interval.
        _nextCheck = Time.unscaledTime + CheckInterval;

        var player = Player.Local;
        // Resolve must succeed before Area is read further down.
        if (player == null || !Casino.CasinoLocator.Resolve()) return;

        var crimeData = player.CrimeData;
        if (crimeData == null) return;

        var level = crimeData.CurrentPursuitLevel;
        // Without this early return, every check inside the casino would clear and log again.
        if (level == PlayerCrimeData.EPursuitLevel.None) return;
        if (!Casino.CasinoLocator.Area.Contains(player.transform.position)) return;

        crimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        crimeData.ClearCrimes();
        crimeData.BodySearchPending = false;

        if (crimeData.onPursuitEscapedSound != null) crimeData.onPursuitEscapedSound.Play();

        Core.Log.Msg($"Safehouse cleared wanted level ({level}).");
    }
}
