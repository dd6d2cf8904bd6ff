/*
 * Runs a seven-reel slot machine. Each Spin charges the stake through CasinoBank and draws seven
 * symbols independently from a weighted table. It pays by how many reels show the same symbol as
 * the first reel, wherever those reels sit. The paytable grid on screen is built from the same
 * _paytable array used for payouts. Each result is pushed into a three-row history with the newest
 * at the top, and the wager buttons only set the stake, with nothing charged until Spin.
 */
using MelonLoader;
using S1API.Money;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;

namespace HylandPointCasino;

public class SlotsGame
{
    private CasinoApp _app;
    private int _currentBet = 0;
    private bool _spinning = false;
    private Text[] _reels;
    private Text _resultText, _betDisplay;
    private Text[] _lastThreeLabels;
    private Text[][] _lastThreeReels;
    /// <summary>
    /// Indices 0–6 are used by _weights, _paytable rows and the reel results; indices 5 and 6 are
    /// coloured yellow on the reels.
    /// </summary>
    private string[] _symbols = { "♠", "♥", "♦", "♣", "★", "7", "#" };
    /// <summary>
    /// Chance per reel of each symbol, summing to 1.00; e.g. ♠ comes up 25% of the time and # 5%.
    /// </summary>
    private readonly float[] _weights = { 0.25f, 0.21f, 0.18f, 0.14f, 0.09f, 0.08f, 0.05f };
    /// <summary>
    /// Row is the symbol index and column is match count minus one; Spin multiplies the stake by
    /// the entry, e.g. three ♠ read [0][2] = 50.
    /// </summary>
    private readonly int[][] _paytable = new int[][]
    {
        new[] {10, 20, 50, 100, 500, 2000, 0},
        new[] {0, 10, 20, 50, 100, 500, 0},
        new[] {0, 0, 10, 20, 50, 100, 0},
        new[] {0, 0, 0, 10, 20, 50, 0},
        new[] {0, 0, 0, 0, 10, 20, 0},
        new[] {0, 0, 0, 0, 3, 10, 0},
        new[] {0, 0, 0, 0, 0, 5, 0}
    };
    private GameObject _actionRow;

    public SlotsGame(CasinoApp app, GameObject panel)
    {
        _app = app;

        var layout = panel.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 4;
        layout.padding = new RectOffset(6, 6, 4, 4);
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // Top: symbols reel
        _reels = new Text[7];
        // Seven reel texts; positions 0, 1 and 5 use scale 2.0 (font 36) and the rest 1.4 (18 ×
        // 1.4 = 25.2 → 25).
        var symRow = UIFactory.Panel("SymRow", panel.transform, Color.clear);
        symRow.AddComponent<LayoutElement>().preferredHeight = 32;
        var srl = symRow.AddComponent<HorizontalLayoutGroup>();
        srl.spacing = 3;
        srl.childAlignment = TextAnchor.MiddleCenter;
        srl.childForceExpandWidth = true;
        srl.childForceExpandHeight = true;
        for (int i = 0; i < 7; i++)
        {
            float scale = (i == 0 || i == 1 || i == 5) ? 2.0f : 1.4f;
            _reels[i] = UIFactory.Text("R" + i, "?", symRow.transform, (int)(18 * scale), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        // Paytable
        var payPanel = UIFactory.Panel("Pay", panel.transform, new Color(0.1f, 0.1f, 0.2f, 0.8f));
        payPanel.AddComponent<LayoutElement>().preferredHeight = 200;
        var payLayout = payPanel.AddComponent<VerticalLayoutGroup>();
        payLayout.childAlignment = TextAnchor.UpperCenter;
        payLayout.spacing = 1;
        payLayout.padding = new RectOffset(3, 3, 3, 3);
        payLayout.childForceExpandWidth = true;
        payLayout.childForceExpandHeight = false;

        // Header holds seven symbol labels and then "MATCH", eight cells like each row below
        // (seven amounts, then that row's symbol).
        var header = UIFactory.Panel("PH", payPanel.transform, Color.clear);
        header.AddComponent<LayoutElement>().preferredHeight = 20;
        var hRow = header.AddComponent<HorizontalLayoutGroup>();
        hRow.spacing = 2; hRow.childAlignment = TextAnchor.MiddleCenter; hRow.childForceExpandWidth = true; hRow.childForceExpandHeight = true;
        foreach (var s in _symbols) UIFactory.Text(s, s, header.transform, 9, TextAnchor.MiddleCenter, FontStyle.Normal);
        UIFactory.Text("P", "MATCH", header.transform, 8, TextAnchor.MiddleCenter, FontStyle.Normal);

        for (int si = 0; si < _symbols.Length; si++)
        {
            var row = UIFactory.Panel("PR" + si, payPanel.transform, Color.clear);
            row.AddComponent<LayoutElement>().preferredHeight = 18;
            var rLayout = row.AddComponent<HorizontalLayoutGroup>();
            rLayout.spacing = 2; rLayout.childAlignment = TextAnchor.MiddleCenter; rLayout.childForceExpandWidth = true; rLayout.childForceExpandHeight = true;
            for (int m = 0; m < 7; m++)
            {
                // Row si shows _paytable[si][0..6] in order; zero entries print "-".
                int val = _paytable[si][m];
                string txt = val > 0 ? "$" + val : "-";
                UIFactory.Text("P" + si + "_" + m, txt, row.transform, 8, TextAnchor.MiddleCenter, FontStyle.Normal);
            }
            UIFactory.Text("L" + si, _symbols[si], row.transform, 8, TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        // Bet display
        _betDisplay = UIFactory.Text("Bet", "Bet: $0", panel.transform, 12, TextAnchor.MiddleCenter, FontStyle.Bold);

        // Quick wager buttons
        var wRow = UIFactory.Panel("WR", panel.transform, Color.clear);
        wRow.AddComponent<LayoutElement>().preferredHeight = 38;
        var wLayout = wRow.AddComponent<HorizontalLayoutGroup>();
        wLayout.spacing = 4; wLayout.childAlignment = TextAnchor.MiddleCenter; wLayout.childForceExpandWidth = true; wLayout.childForceExpandHeight = true;
        foreach (int v in new[] { 10, 25, 50, 100, 500 })
        {
            var amt = v;
            var label = v >= 500 ? "$500" : "$" + v;
            // Stake only; the charge comes in Spin, after the affordability checks there.
            UI.BtnSized("M" + v, label, wRow.transform, () => { _currentBet = amt; _betDisplay.text = "Bet: $" + amt; PunchBetDisplay(); }, new Color(0.25f, 0.25f, 0.35f), 50, 30, 10);
        }

        // Namesake spacer
        UIFactory.Text("Namesake", "Jordan Ellis Pike", panel.transform, 9, TextAnchor.MiddleCenter, FontStyle.Italic);

        // Action row
        _actionRow = UIFactory.Panel("AR", panel.transform, Color.clear);
        _actionRow.AddComponent<LayoutElement>().preferredHeight = 45;
        var layoutAR = _actionRow.AddComponent<HorizontalLayoutGroup>();
        layoutAR.spacing = 6;
        layoutAR.childAlignment = TextAnchor.MiddleCenter;
        layoutAR.childForceExpandWidth = true;
        layoutAR.childForceExpandHeight = true;
        UI.BtnSized("Spin", "SPIN", _actionRow.transform, Spin, new Color(0.15f, 0.4f, 0.15f), 110, 40, 15);
        UI.BtnSized("Quit", "QUIT & PAY", _actionRow.transform, () => { }, new Color(0.4f, 0.2f, 0.15f), 110, 40, 15);

        // Result
        _resultText = UIFactory.Text("Result", "", panel.transform, 13, TextAnchor.MiddleCenter, FontStyle.Bold);

        // Last 3 bets
        UIFactory.Text("L3T", "LAST 3 BETS", panel.transform, 9, TextAnchor.MiddleCenter, FontStyle.Bold);
        var l3Panel = UIFactory.Panel("L3P", panel.transform, Color.clear);
        l3Panel.AddComponent<LayoutElement>().preferredHeight = 65;
        var l3V = l3Panel.AddComponent<VerticalLayoutGroup>();
        l3V.spacing = 2;
        l3V.childForceExpandWidth = true;
        l3V.childForceExpandHeight = false;

        _lastThreeLabels = new Text[3];
        _lastThreeReels = new Text[3][];
        // Each history row holds an empty spacer, a stake label starting "---", an arrow, and
        // seven small symbol texts starting ".", using the same position scaling as the main reels
        // at base 14.
        for (int r = 0; r < 3; r++)
        {
            var row = UIFactory.Panel("L3R" + r, l3Panel.transform, Color.clear);
            row.AddComponent<LayoutElement>().preferredHeight = 25;
            var rLay = row.AddComponent<HorizontalLayoutGroup>();
            rLay.spacing = 2; rLay.childForceExpandWidth = true; rLay.childForceExpandHeight = true;
            UIFactory.Panel("L3RR" + r, row.transform, Color.clear);
            _lastThreeLabels[r] = UIFactory.Text("L3L" + r, "---", row.transform, 10, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.Text("L3W" + r, "→", row.transform, 10, TextAnchor.MiddleCenter, FontStyle.Normal);
            _lastThreeReels[r] = new Text[7];
            for (int i = 0; i < 7; i++)
            {
                float scale = (i == 0 || i == 1 || i == 5) ? 2.0f : 1.4f;
                _lastThreeReels[r][i] = UIFactory.Text("L3Rs" + r + "_" + i, ".", row.transform, (int)(14 * scale), TextAnchor.MiddleCenter, FontStyle.Normal);
            }
        }

        // Leave button
        UI.Btn("Back", "LEAVE", panel.transform, () => app.ShowGame("menu"), new Color(0.3f, 0.3f, 0.3f), 10);
    }

    void PunchBetDisplay()
    {
        if (_betDisplay.gameObject == null) return;
    }

    void PlayMegaSevenDing()
    {
        _app.RefreshBalance();
    }

    void Spin()
    {
        if (_spinning) return;
        // PlaceBet takes the stake before any reel is drawn; if any check fails, the reels and
        // history are left untouched.
        if (_currentBet <= 0) { _resultText.text = "Choose an amount!"; _resultText.color = Color.yellow; return; }
        if (!CasinoBank.CanAfford(_currentBet)) { _resultText.text = "Not enough credit!"; _resultText.color = Color.red; return; }
        if (!CasinoBank.PlaceBet(_currentBet)) { _resultText.text = "Bet failed!"; _resultText.color = Color.red; return; }

        _spinning = true;
        var results = new int[7];
        for (int i = 0; i < 7; i++)
        {
            // Random.Range with floats includes both ends; the symbol is the first whose running
            // weight total reaches r, e.g. r = 0.50 → 0.25, 0.46, 0.64 → index 2 (♦).
            float r = Random.Range(0f, 1f), cum = 0f;
            for (int j = 0; j < _weights.Length; j++)
            {
                cum += _weights[j];
                if (r <= cum) { results[i] = j; break; }
            }
        }

        for (int i = 0; i < 7; i++)
        {
            _reels[i].text = _symbols[results[i]];
            // Indices 5 and 6 ("7" and "#") show yellow, the rest white.
            _reels[i].color = results[i] >= 5 ? Color.yellow : Color.white;
        }

        // Counts reels equal to reel 0 anywhere in the row, not a run; repeats of other symbols
        // are ignored, e.g. ♥♠♥♣♥★♥ → ♥ with mc 4.
        int mat = results[0], mc = 1;
        for (int i = 1; i < 7; i++) if (results[i] == mat) mc++;

        if (mc >= 3)
        {
            // e.g. three ♠ → _paytable[0][2] = 50, so a 10 stake pays 500 into the pending pool.
            int mult = _paytable[mat][mc - 1];
            int payout = _currentBet * mult;
            _resultText.text = _symbols[mat] + " x" + mc + " - WIN! +$" + payout;
            _resultText.color = new Color(0.2f, 1f, 0.2f);
            // Sevens: reels turn blue
            if (mat == 5 && mc >= 3)
            {
                // Index 5 is "7"; this blue overrides the yellow set just above.
                for (int i = 0; i < 7; i++) _reels[i].color = new Color(0.3f, 0.6f, 1f);
                PlayMegaSevenDing();
            }
            CasinoBank.PayWinnings(payout);
        }
        else
        {
            _resultText.text = "No match - Lost";
            _resultText.color = Color.red;
        }

        // History is updated on losses as well as wins.
        ShiftBetSlots(results, mc);
        _app.RefreshBalance();
        _spinning = false;
    }

    void ShiftBetSlots(int[] currentResults, int matchCount)
    {
        // Shift bet 1→bet2, bet0→bet1
        for (int r = 2; r > 0; r--)
        {
            // Copies from the bottom row up, so row 2 takes row 1 before row 1 takes row 0; the
            // oldest entry is dropped.
            for (int i = 0; i < 7; i++) _lastThreeReels[r][i].text = _lastThreeReels[r-1][i].text;
            _lastThreeLabels[r].text = _lastThreeLabels[r-1].text;
        }

        // Newest row shows the stake of this spin and, below, its seven symbols.
        _lastThreeLabels[0].text = "$" + _currentBet;

        for (int i = 0; i < 7; i++) _lastThreeReels[0][i].text = _symbols[currentResults[i]];
    }
}
