/*
 * Builds a three-reel slot machine in a given panel and settles each spin against CasinoBank
 * credit. The quick-bet buttons set a single stake that persists between spins. Spin validates and
 * places that stake, draws three independent symbols, pays by how many match, and then has the app
 * refresh its balance.
 */
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using System;

namespace HylandPointCasino
{
    public class SlotsGame
    {
        private CasinoApp _app;
        private Text _reelText;
        private Text _resultText;
        private Text _betText;
        private int _currentBet;
        /// <summary>
        /// Index 0, the 7, is the only jackpot symbol. Spin works with indices, so reordering this
        /// array changes which symbol pays 25x.
        /// </summary>
        private readonly string[] SYMBOLS = { "7", "BAR", "BELL", "PLUM", "LEMON", "CHERRY" };

        public SlotsGame(CasinoApp app, GameObject panel)
        {
            _app = app;

            var vl = panel.AddComponent<VerticalLayoutGroup>();
            vl.childAlignment = TextAnchor.UpperCenter;
            vl.spacing = 8f; vl.padding = new RectOffset(10, 10, 10, 10);
            vl.childForceExpandWidth = true; vl.childForceExpandHeight = false;

            UIFactory.Text("H", "SLOT MACHINE", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);

            _reelText = UIFactory.Text("R", "[ ? ] [ ? ] [ ? ]", panel.transform, 22, TextAnchor.MiddleCenter, FontStyle.Bold);
            _resultText = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter);
            _betText = UIFactory.Text("Bet", "Bet: $0", panel.transform, 14, TextAnchor.MiddleCenter, FontStyle.Bold);

            var quickRow = UIFactory.Panel("QR", panel.transform, Color.clear);
            var qrLE = quickRow.AddComponent<LayoutElement>(); qrLE.preferredHeight = 42;
            var qrHL = quickRow.AddComponent<HorizontalLayoutGroup>();
            qrHL.spacing = 6f; qrHL.childForceExpandWidth = true; qrHL.childForceExpandHeight = true;

            foreach (var amt in new[] { 25, 50, 100, 500 })
            {
                // Each button keeps its own amount and replaces the current stake.
                int a = amt;
                UI.BtnSized($"Q{amt}", $"${amt}", quickRow.transform,
                    () => { _currentBet = a; _betText.text = $"Bet: ${a}"; },
                    new Color(0.25f, 0.25f, 0.35f), 65f, 38f, 12);
            }

            UI.Btn("Spin", "SPIN", panel.transform, Spin, new Color(0.15f, 0.5f, 0.15f), 16);
            UI.Btn("Back", "BACK TO LOBBY", panel.transform,
                () => _app.ShowGame("menu"), new Color(0.3f, 0.3f, 0.3f), 11);
        }

        private void Spin()
        {
            // Any failed check returns with a message before the reels are drawn, so the reels
            // keep showing the previous spin.
            if (_currentBet <= 0) { _resultText.text = "Pick a bet!"; _resultText.color = Color.yellow; return; }
            if (!CasinoBank.CanAfford(_currentBet))
            {
                _resultText.text = "Not enough credit!";
                _resultText.color = Color.red;
                return;
            }
            if (!CasinoBank.PlaceBet(_currentBet))
            {
                _resultText.text = "Bet failed!";
                _resultText.color = Color.red;
                return;
            }

            // Each reel independently draws an index from 0 to 5, so of the 216 equally likely
            // outcomes, 6 are triples and 90 have exactly one pair.
            int s1 = UnityEngine.Random.Range(0, SYMBOLS.Length);
            int s2 = UnityEngine.Random.Range(0, SYMBOLS.Length);
            int s3 = UnityEngine.Random.Range(0, SYMBOLS.Length);
            _reelText.text = $"[ {SYMBOLS[s1]} ] [ {SYMBOLS[s2]} ] [ {SYMBOLS[s3]} ]";

            if (s1 == s2 && s2 == s3)
            {
                // Three 7s pay 25 times the stake and any other triple pays 10 times. For example,
                // a $100 bet on three BELLs credits $1,000.
                int mult = s1 == 0 ? 25 : 10;
                int winnings = _currentBet * mult;
                CasinoBank.PayWinnings(winnings);
                _resultText.text = (s1 == 0 ? "JACKPOT! " : "3 MATCH! ") + $"+${winnings}";
                _resultText.color = new Color(1f, 0.84f, 0f);
            }
            else if (s1 == s2 || s2 == s3 || s1 == s3)
            {
                // Any two matching reels pay double, whatever their positions. For example, a $25
                // bet on BAR, PLUM, BAR credits $50.
                int winnings = _currentBet * 2;
                CasinoBank.PayWinnings(winnings);
                _resultText.text = $"2 MATCH! +${winnings}";
                _resultText.color = new Color(0.2f, 1f, 0.2f);
            }
            else
            {
                _resultText.text = $"No match. -${_currentBet}";
                _resultText.color = Color.red;
            }
            // Refreshed on both wins and losses, after the credit has changed.
            _app.RefreshBalance();
        }
    }
}
