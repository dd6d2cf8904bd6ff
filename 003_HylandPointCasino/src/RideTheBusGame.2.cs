/*
 * Runs a four-round Ride the Bus card game inside a Unity UI panel of the casino app. The
 * constructor lays out the panel and wires the buttons: chip buttons set _currentBet, and START
 * calls StartGame, which places the bet through CasinoBank and enters round 1. Each A–D press
 * calls Choose, which draws a random card, judges it against the current question and then
 * advances, pays the round-4 multiplier, or ends on a loss. From round 2 on, CashOut pays the
 * multiplier of the last round passed. EndGame returns to betting, and cards are ints 0–51 split
 * into suit and rank by dividing by 13.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using S1API.UI;

namespace HylandPointCasino
{
    public class RideTheBusGame
    {
        /// <summary>
        /// Indexed by round. ROUND_PAYOUT[_round] is what winning the current round is worth, and
        /// ROUND_PAYOUT[_round - 1] is what a cash-out pays now. Entry 0 is never paid out, because
        /// CashOut refuses to run in round 1.
        /// </summary>
        static readonly int[] ROUND_PAYOUT = { 0, 2, 3, 4, 5 };
        /// <summary>
        /// The order fixes the suit indices 0–3 used by Suit(). Round 1 treats indices 1 and 2 as
        /// red, and round 4 compares the suit index directly with the button index, so buttons A–D
        /// must follow this order.
        /// </summary>
        static readonly string[] SUIT_SYMBOLS = { "♠", "♥", "♦", "♣" };
        /// <summary>
        /// Indexed by card % 13, so aces are low: RankVal gives 1 for an ace and 13 for a king.
        /// </summary>
        static readonly string[] RANK_NAMES = { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };

        private CasinoApp _app;
        private Text _cardText, _questionText, _resultText, _betText, _payoutText;
        private GameObject _betRow, _choiceRow, _cashOutRow;
        private GameObject _btnA, _btnB, _btnC, _btnD;
        /// <summary>
        /// _round is 0 while idle and 1–4 during a ride. _currentBet keeps the last chip chosen
        /// between rides.
        /// </summary>
        private int _currentBet, _round;
        private bool _gameActive;
        /// <summary>
        /// Cards drawn this ride, in order, one per answered round. Entries 0 and 1 set the range
        /// asked about in round 3.
        /// </summary>
        private List<int> _cards = new List<int>();

        public RideTheBusGame(CasinoApp app, GameObject panel)
        {
            _app = app;

            // Override panel layout
            var vl = panel.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            vl.childAlignment = TextAnchor.UpperCenter;
            vl.spacing = 5;
            vl.padding = new RectOffset(8, 8, 6, 6);
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            // The vertical layout stacks children in creation order, so the order of these calls
            // is the on-screen order.
            UIFactory.Text("H", "RIDE THE BUS", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
            _cardText = UIFactory.Text("Cards", "", panel.transform, 20, TextAnchor.MiddleCenter, FontStyle.Bold);
            _questionText = UIFactory.Text("Q", "Place a bet to start!", panel.transform, 13, TextAnchor.MiddleCenter);
            _questionText.color = new Color(0.9f, 0.8f, 0.3f);
            _payoutText = UIFactory.Text("Pay", "", panel.transform, 11, TextAnchor.MiddleCenter);
            _payoutText.color = new Color(0.5f, 1f, 0.5f);
            _resultText = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter, FontStyle.Bold);
            _betText = UIFactory.Text("Bet", "Bet: $0", panel.transform, 14, TextAnchor.MiddleCenter, FontStyle.Bold);

            // Bet row with chips
            _betRow = UIFactory.Panel("BR", panel.transform, Color.clear);
            _betRow.AddComponent<LayoutElement>().preferredHeight = 40f;
            var brl = _betRow.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            brl.spacing = 4; brl.childForceExpandWidth = true; brl.childForceExpandHeight = true;
            foreach (int c in new[] { 25, 50, 100, 500 })
            {
                // Each chip replaces the bet rather than adding to it: pressing $50 then $100
                // gives a bet of 100.
                int amt = c;
                UI.BtnSized("Q" + c, "$" + c, _betRow.transform, () => {
                    _currentBet = amt; _betText.text = "Bet: $" + amt;
                }, new Color(0.25f, 0.25f, 0.35f), 60, 35, 11);
            }
            UI.BtnSized("ALL", "ALL", _betRow.transform, () => {
                // The cast truncates any fraction of the balance, so a balance of 123.75 bets 123.
                _currentBet = (int)CasinoBank.CreditBalance;
                _betText.text = "Bet: " + CasinoBank.FormatMoney(_currentBet);
            }, new Color(0.5f, 0.2f, 0.2f), 60, 35, 11);

            // Start
            UI.Btn("Start", "START RIDE", panel.transform, StartGame, new Color(0.5f, 0.3f, 0.1f), 14);

            // Choice row
            _choiceRow = UIFactory.Panel("CR2", panel.transform, Color.clear);
            _choiceRow.AddComponent<LayoutElement>().preferredHeight = 45f;
            var cl = _choiceRow.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            cl.spacing = 4; cl.childForceExpandWidth = true; cl.childForceExpandHeight = true;
            // Choose gets button indices 0–3, and what each index means depends on the round.
            _btnA = UI.BtnSized("A", "A", _choiceRow.transform, () => Choose(0), new Color(0.3f, 0.3f, 0.5f), 60, 40, 13);
            _btnB = UI.BtnSized("B", "B", _choiceRow.transform, () => Choose(1), new Color(0.3f, 0.3f, 0.5f), 60, 40, 13);
            _btnC = UI.BtnSized("C", "C", _choiceRow.transform, () => Choose(2), new Color(0.3f, 0.3f, 0.5f), 60, 40, 13);
            _btnD = UI.BtnSized("D", "D", _choiceRow.transform, () => Choose(3), new Color(0.3f, 0.3f, 0.5f), 60, 40, 13);
            // Hidden until StartGame begins a ride.
            _choiceRow.SetActive(false);

            // Cash out
            _cashOutRow = UIFactory.Panel("COR", panel.transform, Color.clear);
            _cashOutRow.AddComponent<LayoutElement>().preferredHeight = 40f;
            UI.Btn("CO", "CASH OUT", _cashOutRow.transform, CashOut, new Color(0.6f, 0.5f, 0.1f), 14);
            _cashOutRow.SetActive(false);

            // Back
            UI.Btn("Back", "BACK TO LOBBY", panel.transform, () =>
            {
                // Leaving mid-ride goes through CashOut, which pays only once at least one round
                // is passed. In round 1 it returns without paying anything.
                if (_gameActive) CashOut();
                _app.ShowGame("menu");
            }, new Color(0.3f, 0.3f, 0.3f), 11);
        }

        /// <summary>
        /// The checks run in order: ride already active, bet not positive, CanAfford, then
        /// PlaceBet. Each failure writes a message and leaves the game state untouched.
        /// </summary>
        private void StartGame()
        {
            if (_gameActive) return;
            if (_currentBet <= 0) { _resultText.text = "Enter a bet!"; _resultText.color = Color.yellow; return; }
            if (!CasinoBank.CanAfford(_currentBet)) { _resultText.text = "Not enough credit!"; _resultText.color = Color.red; return; }
            if (!CasinoBank.PlaceBet(_currentBet)) { _resultText.text = "Bet failed!"; _resultText.color = Color.red; return; }

            _gameActive = true;
            _round = 1;
            _cards.Clear();
            _resultText.text = "";
            // Hiding the chips keeps _currentBet fixed for the whole ride, since every payout
            // multiplies it.
            _betRow.SetActive(false);
            ShowRound();
            _app.RefreshBalance();
        }

        private void ShowRound()
        {
            // The row is activated before any labels are set, because GetComponentInChildren skips
            // objects that are not active in the hierarchy.
            _choiceRow.SetActive(true);
            _cashOutRow.SetActive(_round > 1);

            // With a bet of 100 in round 3 this reads "Current: 3x ($300) | Next: 4x".
            if (_round > 1)
                _payoutText.text = $"Current: {ROUND_PAYOUT[_round - 1]}x ($" + (_currentBet * ROUND_PAYOUT[_round - 1]) + $") | Next: {ROUND_PAYOUT[_round]}x";
            else
                _payoutText.text = $"Win: {ROUND_PAYOUT[_round]}x (${_currentBet * ROUND_PAYOUT[_round]})";

            // Shows "?" until the first card is drawn.
            _cardText.text = _cards.Count > 0 ? string.Join("  ", _cards.ConvertAll(c => CardName(c)).ToArray()) : "?";

            switch (_round)
            {
                case 1:
                    _questionText.text = "Is the card RED or BLACK?";
                    SetBtnLabels("RED", "BLACK", "", "");
                    _btnC.SetActive(false); _btnD.SetActive(false);
                    break;
                case 2:
                    _questionText.text = "HIGHER or LOWER?";
                    SetBtnLabels("HIGHER", "LOWER", "", "");
                    _btnC.SetActive(false); _btnD.SetActive(false);
                    break;
                case 3:
                    // Only reached after rounds 1 and 2 each appended a card, so _cards[0] and
                    // _cards[1] exist.
                    int c1 = RankVal(_cards[0]), c2 = RankVal(_cards[1]);
                    int lo = Mathf.Min(c1, c2), hi = Mathf.Max(c1, c2);
                    _questionText.text = $"INSIDE or OUTSIDE {lo}-{hi}?";
                    SetBtnLabels("INSIDE", "OUTSIDE", "", "");
                    _btnC.SetActive(false); _btnD.SetActive(false);
                    break;
                case 4:
                    _questionText.text = "What SUIT is the final card?";
                    // C and D are switched on before their labels are set, for the same
                    // inactive-object reason as the choice row.
                    _btnC.SetActive(true); _btnD.SetActive(true);
                    SetBtnLabels("♠", "♥", "♦", "♣");
                    break;
            }
        }

        private void SetBtnLabels(string a, string b, string c, string d)
        {
            SetLbl(_btnA, a); SetLbl(_btnB, b); SetLbl(_btnC, c); SetLbl(_btnD, d);
        }

        private void SetLbl(GameObject go, string txt)
        {
            var t = go.GetComponentInChildren<Text>();
            // Buttons without a Text child are left unchanged.
            if (t != null) t.text = txt;
        }

        private void Choose(int choice)
        {
            // Presses made while no ride is active are ignored.
            if (!_gameActive) return;

            // The int overload's upper bound is exclusive, giving 0–51. Every draw is independent,
            // so the same card can come up twice in one ride.
            int card = Random.Range(0, 52);
            _cards.Add(card);
            bool won = false;

            switch (_round)
            {
                // Suit indices 1 and 2 (♥, ♦) are red. Button 0 means RED and button 1 means
                // BLACK.
                case 1: bool isRed = Suit(card) == 1 || Suit(card) == 2; won = (choice == 0 && isRed) || (choice == 1 && !isRed); break;
                case 2:
                    int c1 = RankVal(_cards[_cards.Count - 2]), c2 = RankVal(card);
                    // The new card is already appended, so the previous card is at Count - 2. A
                    // tie loses either way: a 7 after a 7 is neither higher nor lower.
                    won = c2 != c1 && ((choice == 0 && c2 > c1) || (choice == 1 && c2 < c1));
                    break;
                case 3:
                    int min = Mathf.Min(RankVal(_cards[0]), RankVal(_cards[1]));
                    int max = Mathf.Max(RankVal(_cards[0]), RankVal(_cards[1]));
                    int gv = RankVal(card);
                    // Both endpoints lose. With a range of 3–9, a 5 is inside and a 10 is outside,
                    // but a 3 or a 9 is neither.
                    bool ins = gv > min && gv < max, outside = gv < min || gv > max;
                    won = (choice == 0 && ins) || (choice == 1 && outside);
                    break;
                case 4:
                    // Button A–D maps straight to suit index 0–3 (♠, ♥, ♦, ♣).
                    won = Suit(card) == choice;
                    break;
            }

            _cardText.text = string.Join("  ", _cards.ConvertAll(c => CardName(c)).ToArray());

            if (won)
            {
                if (_round == 4)
                {
                    // Full clear
                    int payout = _currentBet * ROUND_PAYOUT[_round];
                    CasinoBank.PayWinnings(payout);
                    _resultText.text = $"ALL CORRECT! {ROUND_PAYOUT[_round]}x = +${payout}!";
                    _resultText.color = new Color(1f, 0.84f, 0f);
                    _payoutText.text = "";
                    EndGame();
                }
                else
                {
                    _resultText.text = $"CORRECT! Round {_round} passed!";
                    _resultText.color = new Color(0.2f, 1f, 0.2f);
                    // Passing rounds 1–3 pays nothing yet. Money comes only from CashOut or from
                    // clearing round 4.
                    _round++;
                    ShowRound();
                }
            }
            else
            {
                // A loss calls no PayWinnings; the ride simply ends.
                _resultText.text = $"WRONG! {CardName(card)} — You lose ${_currentBet}";
                _resultText.color = Color.red;
                _payoutText.text = "";
                EndGame();
            }
            _app.RefreshBalance();
        }

        private void CashOut()
        {
            if (!_gameActive || _round <= 1) return;
            // During round 3, two rounds have been passed, so ROUND_PAYOUT[2] = 3 applies and a
            // bet of 50 pays 150.
            int payout = _currentBet * ROUND_PAYOUT[_round - 1];
            CasinoBank.PayWinnings(payout);
            _resultText.text = $"CASHED OUT at {ROUND_PAYOUT[_round - 1]}x! +${payout}";
            _resultText.color = new Color(0.9f, 0.7f, 0.1f);
            _payoutText.text = "";
            EndGame();
            _app.RefreshBalance();
        }

        private void EndGame()
        {
            _gameActive = false;
            // Resetting _round to 0 together with _gameActive makes CashOut and Choose return
            // early until the next StartGame.
            _round = 0;
            _choiceRow.SetActive(false);
            _cashOutRow.SetActive(false);
            _betRow.SetActive(true);
            _questionText.text = "Place a bet to ride again!";
        }

        /// <summary>
        /// Card 27 decodes as suit 27 / 13 = 2 (♦) and rank index 1, so CardName gives "2♦" and
        /// RankVal gives 2.
        /// </summary>
        private int Suit(int card) => card / 13;
        private int RankVal(int card) => (card % 13) + 1;
        private string CardName(int card) => RANK_NAMES[card % 13] + SUIT_SYMBOLS[card / 13];
    }
}
