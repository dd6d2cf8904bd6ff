/*
 * Runs an even-money red-or-black roulette spin. Amount buttons set a stake, and each colour
 * button charges it through CasinoBank, rolls 0–36 and settles in the same call. A win buffers
 * twice the stake with CasinoBank.PayWinnings, and 0 loses for both colours. Because the spin
 * finishes inside one call, _gameActive is set and cleared within Spin.
 */
using S1API.UI;
using Button = UnityEngine.UI.Button;
using Color = UnityEngine.Color;
using FontStyle = UnityEngine.FontStyle;
using GameObject = UnityEngine.GameObject;
using HorizontalLayoutGroup = UnityEngine.UI.HorizontalLayoutGroup;
using Image = UnityEngine.UI.Image;
using LayoutElement = UnityEngine.UI.LayoutElement;
using Random = UnityEngine.Random;
using Text = UnityEngine.UI.Text;
using TextAnchor = UnityEngine.TextAnchor;
using VerticalLayoutGroup = UnityEngine.UI.VerticalLayoutGroup;

namespace HylandPointCasino;

public class RouletteGame
{
    private CasinoApp _app;
    private Text _result;
    private Text _betDisplay;
    private int _currentBet = 0;
    private bool _gameActive = false;

    /// <summary>
    /// Red pockets kept as strings and compared with roll.ToString(); any of 1–36 not listed counts
    /// as black.
    /// </summary>
    private static readonly string[] RedNumbers = { "1", "3", "5", "7", "9", "12", "14", "16", "18", "19", "21", "23", "25", "27", "30", "32", "34", "36" };

    public RouletteGame(CasinoApp app, GameObject panel)
    {
        _app = app;

        var layout = panel.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 5;
        layout.padding = new UnityEngine.RectOffset(8, 8, 8, 8);
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        UIFactory.Text("H", "ROULETTE", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
        _betDisplay = UIFactory.Text("Bet", "Bet: $0 - Select a color", panel.transform, 11, TextAnchor.MiddleCenter, FontStyle.Bold);

        // Bet amount row
        var amtRow = UIFactory.Panel("AR", panel.transform, Color.clear);
        amtRow.AddComponent<LayoutElement>().preferredHeight = 36;
        var arl = amtRow.AddComponent<HorizontalLayoutGroup>();
        arl.spacing = 4; arl.childForceExpandWidth = true; arl.childForceExpandHeight = true;
        foreach (int v in new[] { 25, 50, 100, 500 })
        {
            var val = v;
            var lbl = v >= 500 ? "$500" : "$" + v;
            // Choosing an amount only relabels the display; the charge happens when a colour is
            // picked.
            UI.BtnSized("A" + v, lbl, amtRow.transform, () => { _currentBet = val; _betDisplay.text = "Bet: $" + val + " - Select a color"; }, new Color(0.25f, 0.25f, 0.35f), 65, 34, 11);
        }

        // Color buttons - only RED and BLACK
        UI.Btn("Red", "BET ON RED  (2x)", panel.transform, () => Spin("red"), new Color(0.6f, 0.15f, 0.15f), 12);
        UI.Btn("Black", "BET ON BLACK  (2x)", panel.transform, () => Spin("black"), new Color(0.15f, 0.15f, 0.15f), 12);

        _result = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter, FontStyle.Bold);

        UI.Btn("Back", "BACK TO LOBBY", panel.transform, () => app.ShowGame("menu"), new Color(0.3f, 0.3f, 0.3f), 11);
    }

    void Spin(string pick)
    {
        if (_gameActive) return;
        if (_currentBet <= 0) { _result.text = "Choose an amount!"; _result.color = Color.yellow; return; }
        if (!CasinoBank.CanAfford(_currentBet)) { _result.text = "Not enough credit!"; _result.color = Color.red; return; }
        // PlaceBet removes the stake from credit before the roll; a failure here leaves nothing
        // rolled.
        if (!CasinoBank.PlaceBet(_currentBet)) { _result.text = "Bet failed!"; _result.color = Color.red; return; }

        _gameActive = true;
        // Integer Random.Range excludes the max, giving 0..36, 37 outcomes.
        int roll = Random.Range(0, 37);
        string num = roll.ToString();
        // 0 is neither colour, so it stays a loss for both picks.
        bool win = (roll != 0);
        if (win)
        {
            // e.g. roll 19 → "19" is listed → red, so a red pick wins and a black pick loses.
            bool redHit = System.Linq.Enumerable.Contains(RedNumbers, num);
            if (pick == "red" && !redHit) win = false;
            if (pick == "black" && redHit) win = false;
        }

        // Shown and paid amount is 2 × stake including the stake already taken, e.g. bet 25 →
        // "+$50".
        _result.text = num + " - " + (win ? "WIN! +$" + (_currentBet * 2) : "Lost");
        _result.color = win ? new Color(0.2f, 1, 0.2f) : Color.red;
        if (win) CasinoBank.PayWinnings(_currentBet * 2);
        _gameActive = false;
        _app.RefreshBalance();
    }
}
