using BetterCasino.Config;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Casino.UI;
using Il2CppTMPro;
using UnityEngine.UI;

namespace BetterCasino.Features;

/// <summary>
/// Opens the table games' bet panel with the configured limits.
/// </summary>
/// <remarks>
/// The limits are applied when the panel opens and re-asserted every late update while it
/// stays open, so the bet, the slider and the label always agree with the configured range.
/// </remarks>
public static class TableGames
{
    /// <summary>
    /// The bet panel currently held to the limits. Null when none is open.
    /// </summary>
    private static CasinoGameBetPanel? _panel;
    /// <summary>
    /// -1 makes the first LateTick after Open format the label.
    /// </summary>
    private static float _shownBet = -1f;
    private static string _shownText = string.Empty;

    /// <summary>
    /// Applies the limits while a panel is open.
    /// </summary>
    public static void LateTick()
    {
        if (_panel == null) return;

        var game = _panel._gameController;
        var slider = _panel._betSlider;
        var label = _panel._betAmount;
        if (game == null || slider == null || label == null ||
            !_panel._container.activeInHierarchy || !TryGetLimits(game, out var lower, out var upper))
        {
            // The panel is released when a part is missing, the panel has closed or the game has
            // no limits. It stays released until the next Open.
            _panel = null;
            return;
        }

        // For example, 1234 snaps to 1200 (step 100), 47 stays 47 and 7.3 becomes 7, since the
        // step never drops below 1.
        var bet = Snap(slider.value, lower, upper);
        // SetValueWithoutNotify keeps the slider's listeners from firing again for a value set
        // here.
        if (bet != slider.value) slider.SetValueWithoutNotify(bet);
        // The game is told only on a change, not every frame.
        if (bet != game.LocalPlayerBet) game.SetLocalPlayerBet(bet);

        // reformat only when the bet changes
        if (bet != _shownBet)
        {
            _shownBet = bet;
            _shownText = MoneyManager.FormatAmount(bet);
        }

        // Compared every frame, so anything else writing to the label is overwritten.
        if (label.text != _shownText) label.text = _shownText;
    }

    private static bool TryGetLimits(CasinoGameController game, out float lower, out float upper)
    {
        lower = upper = 0;
        if (!Settings.TableGames.Value || game == null) return false;

        // Il2Cpp objects need TryCast to test their runtime type.
        if (game.TryCast<BlackjackGameController>() != null)
        {
            lower = Settings.BlackjackLowerLimit.Value;
            upper = Settings.BlackjackUpperLimit.Value;
            return true;
        }

        if (game.TryCast<RTBGameController>() != null)
        {
            lower = Settings.RideTheBusLowerLimit.Value;
            upper = Settings.RideTheBusUpperLimit.Value;
            return true;
        }

        // Other games keep the game's own range and are not tracked.
        return false;
    }

    /// <summary>
    /// Keeps a bet within the limits and rounds it to two significant digits.
    /// </summary>
    private static float Snap(float bet, float lower, float upper)
    {
        // The limits come back unchanged. With a lower limit of zero or more, this also keeps
        // Log10 away from zero and negative bets.
        if (bet <= lower) return lower;
        if (bet >= upper) return upper;

        var step = Math.Max(1f, MathF.Pow(10f, MathF.Floor(MathF.Log10(bet)) - 1f));
        // Rounding can pass a limit. With an upper limit of 1260, a bet of 1259 rounds to 1300 and
        // is clamped back to 1260.
        return Math.Clamp(MathF.Round(bet / step) * step, lower, upper);
    }

    /// <summary>
    /// Sets the panel's slider range to the configured limits.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CasinoGameBetPanel), nameof(CasinoGameBetPanel.Open))]
    private static class OpenPatch
    {
        private static void Postfix(CasinoGameBetPanel __instance, CasinoGameController game)
        {
            var slider = __instance._betSlider;
            if (slider == null || !TableGames.TryGetLimits(game, out var lower, out var upper)) return;

            slider.minValue = lower;
            slider.maxValue = upper;
            // The slider and the stored bet both start at the lower limit, so the first LateTick
            // finds them agreeing.
            slider.SetValueWithoutNotify(lower);

            // start the stored bet at the lower limit
            game.SetLocalPlayerBet(lower);

            // This hands the panel to LateTick. Resetting _shownBet forces the label to be
            // rewritten for this panel.
            TableGames._panel = __instance;
            TableGames._shownBet = -1f;
        }
    }
}
