/*
 * Builds a roulette screen inside a given panel and runs single-bet spins against the credit held
 * by CasinoBank. The constructor lays out rows of buttons whose callbacks change only three pieces
 * of state: the bet type, the picked number and the bet amount. Spin reads that state, then checks
 * and places the bet through CasinoBank. It draws a pocket from 0 to 36, pays any win and asks the
 * app to refresh its balance display. A selection stays in place across spins until another button
 * changes it.
 */
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using System;

namespace HylandPointCasino
{
    public class RouletteGame
    {
        private CasinoApp _app;
        private Text _resultText;
        private Text _betText;
        private Text _betTypeText;
        private int _currentBet;
        /// <summary>
        /// Starts at 0 and is kept within 0 to 36 by ChangeNum, so a straight bet may be placed on
        /// the green zero.
        /// </summary>
        private int _betNumber;
        /// <summary>
        /// Starts as red so it agrees with the initial "Bet: RED (2x)" label. Spin compares it
        /// against the fixed strings set by SetBet and ChangeNum.
        /// </summary>
        private string _betType = "red";
        /// <summary>
        /// Pockets counted as red. Any other pocket from 1 to 36 is black, and 0 is green and in
        /// neither group.
        /// </summary>
        private static readonly int[] RED_NUMS = { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };

        public RouletteGame(CasinoApp app, GameObject panel)
        {
            _app = app;

            var vl = panel.AddComponent<VerticalLayoutGroup>();
            vl.childAlignment = TextAnchor.UpperCenter;
            vl.spacing = 5f; vl.padding = new RectOffset(8, 8, 6, 6);
            vl.childForceExpandWidth = true; vl.childForceExpandHeight = false;

            // Title
            UIFactory.Text("H", "ROULETTE", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);

            // Result
            _resultText = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter);

            // Bet type indicator
            _betTypeText = UIFactory.Text("BT", "Bet: RED (2x)", panel.transform, 12, TextAnchor.MiddleCenter, FontStyle.Bold);
            _betTypeText.color = new Color(1f, 0.4f, 0.4f);

            // Color betting row
            var colorRow = UIFactory.Panel("CR", panel.transform, Color.clear);
            var crLE = colorRow.AddComponent<LayoutElement>(); crLE.preferredHeight = 38;
            var crHL = colorRow.AddComponent<HorizontalLayoutGroup>();
            crHL.spacing = 4f; crHL.childForceExpandWidth = true; crHL.childForceExpandHeight = true;
            UI.BtnSized("R", "RED", colorRow.transform, () => SetBet("red"),
                new Color(0.7f, 0.15f, 0.15f), 80f, 34f, 12);
            UI.BtnSized("B", "BLACK", colorRow.transform, () => SetBet("black"),
                new Color(0.15f, 0.15f, 0.15f), 80f, 34f, 12);

            // Odd/Even/Low/High row
            var outerRow = UIFactory.Panel("OR", panel.transform, Color.clear);
            var orLE = outerRow.AddComponent<LayoutElement>(); orLE.preferredHeight = 38;
            var orHL = outerRow.AddComponent<HorizontalLayoutGroup>();
            orHL.spacing = 3f; orHL.childForceExpandWidth = true; orHL.childForceExpandHeight = true;
            UI.BtnSized("OD", "ODD", outerRow.transform, () => SetBet("odd"),
                new Color(0.3f, 0.3f, 0.4f), 55f, 34f, 10);
            UI.BtnSized("EV", "EVEN", outerRow.transform, () => SetBet("even"),
                new Color(0.3f, 0.3f, 0.4f), 55f, 34f, 10);
            UI.BtnSized("LO", "1-18", outerRow.transform, () => SetBet("low"),
                new Color(0.3f, 0.3f, 0.4f), 55f, 34f, 10);
            UI.BtnSized("HI", "19-36", outerRow.transform, () => SetBet("high"),
                new Color(0.3f, 0.3f, 0.4f), 55f, 34f, 10);

            // Number picker
            var numRow = UIFactory.Panel("NR", panel.transform, Color.clear);
            var nrLE = numRow.AddComponent<LayoutElement>(); nrLE.preferredHeight = 36;
            var nrHL = numRow.AddComponent<HorizontalLayoutGroup>();
            nrHL.spacing = 3f; nrHL.childForceExpandWidth = true; nrHL.childForceExpandHeight = true;
            UI.BtnSized("M5", "-5", numRow.transform, () => ChangeNum(-5),
                new Color(0.25f, 0.25f, 0.3f), 45f, 32f, 11);
            UI.BtnSized("M1", "-1", numRow.transform, () => ChangeNum(-1),
                new Color(0.25f, 0.25f, 0.3f), 45f, 32f, 11);
            UI.BtnSized("PN", "Pick #", numRow.transform, () => SetBet("number"),
                new Color(0.5f, 0.35f, 0.1f), 60f, 32f, 11);
            UI.BtnSized("P1", "+1", numRow.transform, () => ChangeNum(1),
                new Color(0.25f, 0.25f, 0.3f), 45f, 32f, 11);
            UI.BtnSized("P5", "+5", numRow.transform, () => ChangeNum(5),
                new Color(0.25f, 0.25f, 0.3f), 45f, 32f, 11);

            // Bet amount
            _betText = UIFactory.Text("BA", "Bet: $0", panel.transform, 14, TextAnchor.MiddleCenter, FontStyle.Bold);

            // Quick bet
            var qRow = UIFactory.Panel("QR", panel.transform, Color.clear);
            var qrLE = qRow.AddComponent<LayoutElement>(); qrLE.preferredHeight = 38;
            var qrHL = qRow.AddComponent<HorizontalLayoutGroup>();
            qrHL.spacing = 4f; qrHL.childForceExpandWidth = true; qrHL.childForceExpandHeight = true;
            foreach (var amt in new[] { 25, 50, 100, 500 })
            {
                // Each quick-bet button keeps its own amount, and pressing it replaces the stake
                // rather than adding to it.
                int a = amt;
                UI.BtnSized($"Q{amt}", $"${amt}", qRow.transform,
                    () => { _currentBet = a; _betText.text = $"Bet: ${a}"; },
                    new Color(0.25f, 0.25f, 0.35f), 60f, 34f, 11);
            }
            // Sets the stake to the whole credit balance, truncated to whole dollars by the int
            // cast. Nothing is placed until SPIN is pressed.
            UI.BtnSized("ALL", "ALL", qRow.transform,
                () => { _currentBet = (int)CasinoBank.CreditBalance; _betText.text = $"Bet: {CasinoBank.FormatMoney(_currentBet)}"; },
                new Color(0.5f, 0.2f, 0.2f), 60f, 34f, 11);

            // Spin + Back
            UI.Btn("Spin", "SPIN THE WHEEL", panel.transform, Spin, new Color(0.15f, 0.5f, 0.15f), 14);
            UI.Btn("Back", "BACK TO LOBBY", panel.transform,
                () => _app.ShowGame("menu"), new Color(0.3f, 0.3f, 0.3f), 11);
        }

        /// <summary>
        /// Records the chosen bet kind and redraws the indicator. The number option reuses whatever
        /// number was last picked, and low and high get range labels instead of their upper-cased
        /// names.
        /// </summary>
        private void SetBet(string type)
        {
            _betType = type;
            if (type == "number")
            {
                _betTypeText.text = $"Bet: #{_betNumber} (36x)";
                _betTypeText.color = new Color(1f, 0.84f, 0f);
            }
            else
            {
                string label = type.ToUpper();
                if (type == "low") label = "1-18";
                if (type == "high") label = "19-36";
                _betTypeText.text = $"Bet: {label} (2x)";
                _betTypeText.color = type == "red" ? new Color(1f, 0.4f, 0.4f) : Color.white;
            }
        }

        /// <summary>
        /// Steps the picked number and switches the bet to a straight number at once, so pressing
        /// any arrow is itself a bet choice. For example, 34 plus 5 clamps to 36, and 3 minus 5
        /// clamps to 0.
        /// </summary>
        private void ChangeNum(int delta)
        {
            _betNumber = Mathf.Clamp(_betNumber + delta, 0, 36);
            _betType = "number";
            _betTypeText.text = $"Bet: #{_betNumber} (36x)";
            _betTypeText.color = new Color(1f, 0.84f, 0f);
        }

        private void Spin()
        {
            // The three checks run in order, and each one returns with only a message before the
            // wheel is drawn. The bet is placed only once the amount is positive and CanAfford
            // agrees.
            if (_currentBet <= 0) { _resultText.text = "Enter a bet!"; _resultText.color = Color.yellow; return; }
            if (!CasinoBank.CanAfford(_currentBet)) { _resultText.text = "Not enough credit!"; _resultText.color = Color.red; return; }
            if (!CasinoBank.PlaceBet(_currentBet)) { _resultText.text = "Bet failed!"; _resultText.color = Color.red; return; }

            // The integer overload of Range excludes its upper bound, giving 37 pockets from 0 to
            // 36.
            int result = UnityEngine.Random.Range(0, 37);
            bool isRed = System.Array.IndexOf(RED_NUMS, result) >= 0;
            string color = result == 0 ? "GREEN" : (isRed ? "RED" : "BLACK");

            bool won = false;
            // Multiple of the stake credited on a win: 2 for every even-money bet and 36 for a
            // straight number.
            int payout = 2;

            // Zero loses every even-money bet, because each test either needs a red number or
            // rules out 0 explicitly. Only a straight bet on 0 wins there.
            if (_betType == "number")
            {
                won = result == _betNumber;
                payout = 36;
            }
            else if (_betType == "red") won = isRed;
            else if (_betType == "black") won = !isRed && result != 0;
            else if (_betType == "odd") won = result > 0 && result % 2 == 1;
            else if (_betType == "even") won = result > 0 && result % 2 == 0;
            else if (_betType == "low") won = result >= 1 && result <= 18;
            else if (_betType == "high") won = result >= 19 && result <= 36;

            if (won)
            {
                // For example, a $50 red bet landing on 14 credits 50 × 2 = $100, and a $25 bet on
                // #7 landing on 7 credits 25 × 36 = $900.
                int winnings = _currentBet * payout;
                CasinoBank.PayWinnings(winnings);
                _resultText.text = $"{result} {color}! WIN +${winnings}";
                _resultText.color = new Color(0.2f, 1f, 0.2f);
            }
            else
            {
                _resultText.text = $"{result} {color}. -${_currentBet}";
                _resultText.color = Color.red;
            }
            // Runs after both outcomes so the app's balance display reflects the placed bet and
            // any winnings.
            _app.RefreshBalance();
        }
    }
}
