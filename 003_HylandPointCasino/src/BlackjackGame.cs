/*
 * Runs a one-hand-at-a-time blackjack table on a panel that the constructor fills. The bet buttons
 * set the stake. Deal charges it through CasinoBank and deals two cards each. Hit and Stand play
 * the hand, and EndHand swaps the bet row back in. Cards are ints 0–51 taken from the front of a
 * shuffled list that persists across hands and is refilled only when empty. _gameActive gates each
 * action, and wins are buffered with CasinoBank.PayWinnings before the app header is refreshed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using S1API.UI;

namespace HylandPointCasino;

public class BlackjackGame
{
    private CasinoApp _app;
    private Text _playerTotal, _playerTotalText, _dealerTotal, _dealerTotalText;
    private Text _resultText, _betText;
    private GameObject _betRow, _actionRow;

    /// <summary>
    /// Remaining cards, drawn from index 0; built in the constructor so the first Deal already has
    /// a shuffled 52.
    /// </summary>
    private List<int> _deck;
    private List<int> _playerHandCards;
    private List<int> _dealerHandCards;
    /// <summary>
    /// Stake picked by the last bet button; it stays set after a hand so Deal can reuse it, and 0
    /// (nothing picked) makes Deal refuse.
    /// </summary>
    private int _currentBet = 0;
    /// <summary>
    /// True from a successful Deal until EndHand; Deal ignores presses while true, Hit and Stand
    /// while false.
    /// </summary>
    private bool _gameActive = false;

    public BlackjackGame(CasinoApp app, GameObject panel)
    {
        _app = app;
        _deck = ShuffleDeck();

        var layout = panel.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 5;
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        UIFactory.Text("H", "BLACKJACK", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
        UIFactory.Text("DL", "Dealer:", panel.transform, 11, TextAnchor.MiddleLeft);
        _dealerTotal = UIFactory.Text("DC", "", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
        _dealerTotalText = UIFactory.Text("DT", "", panel.transform, 11, TextAnchor.MiddleCenter);

        UIFactory.Text("PL", "You:", panel.transform, 11, TextAnchor.MiddleLeft);
        _playerTotal = UIFactory.Text("PC", "", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
        _playerTotalText = UIFactory.Text("PT", "", panel.transform, 11, TextAnchor.MiddleCenter);

        _resultText = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter, FontStyle.Bold);
        _betText = UIFactory.Text("Bet", "Bet: $0", panel.transform, 14, TextAnchor.MiddleCenter, FontStyle.Bold);

        _betRow = UIFactory.Panel("BR", panel.transform, Color.clear);
        _betRow.AddComponent<LayoutElement>().preferredHeight = 42;
        var brLay = _betRow.AddComponent<HorizontalLayoutGroup>();
        brLay.spacing = 4;
        brLay.childForceExpandWidth = true;
        brLay.childForceExpandHeight = true;
        foreach (int a in new[] { 25, 50, 100, 500, 1000 })
        {
            // The button only records the stake and relabels; nothing is charged until Deal.
            // Amounts of 1000 or more are labelled "$1K", the rest "$" plus the number, e.g.
            // "$25".
            var amt = a;
            var label = a >= 1000 ? "$1K" : "$" + a;
            UI.BtnSized("Q" + a, label, _betRow.transform, () => { _currentBet = amt; _betText.text = "Bet: $" + amt; }, new Color(0.25f, 0.25f, 0.35f), 55, 38, 11);
        }

        UI.Btn("Deal", "DEAL", panel.transform, Deal, new Color(0.15f, 0.4f, 0.15f), 14);

        _actionRow = UIFactory.Panel("AR", panel.transform, Color.clear);
        _actionRow.AddComponent<LayoutElement>().preferredHeight = 42;
        var arLay = _actionRow.AddComponent<HorizontalLayoutGroup>();
        arLay.spacing = 6;
        arLay.childForceExpandWidth = true;
        arLay.childForceExpandHeight = true;
        UI.BtnSized("Hit", "HIT", _actionRow.transform, Hit, new Color(0.2f, 0.45f, 0.2f), 100, 38, 14);
        UI.BtnSized("Stand", "STAND", _actionRow.transform, Stand, new Color(0.45f, 0.2f, 0.2f), 100, 38, 14);
        // Hidden until a hand is dealt so Hit and Stand are not offered between hands; EndHand
        // hides it again.
        _actionRow.SetActive(false);

        UI.Btn("Back", "BACK TO LOBBY", panel.transform, () => app.ShowGame("menu"), new Color(0.3f, 0.3f, 0.3f), 11);
    }

    void Deal()
    {
        if (_gameActive) return;
        if (_currentBet <= 0) { _resultText.text = "Pick a bet!"; _resultText.color = Color.yellow; return; }

        // CanAfford is checked first for a clearer message; PlaceBet then takes the stake from
        // credit, and if it fails no hand starts and _gameActive stays false.
        if (!CasinoBank.CanAfford(_currentBet)) { _resultText.text = "Not enough credit!"; _resultText.color = Color.red; return; }
        if (!CasinoBank.PlaceBet(_currentBet)) { _resultText.text = "Bet failed!"; _resultText.color = Color.red; return; }

        _gameActive = true;
        _resultText.text = "";
        // Player gets the first two cards from the deck front, the dealer the next two.
        _playerHandCards = new List<int> { DrawCard(), DrawCard() };
        _dealerHandCards = new List<int> { DrawCard(), DrawCard() };
        _betRow.SetActive(false);
        _actionRow.SetActive(true);
        // true keeps the dealer's second card face down while the player acts.
        UpdateUI(true);

        // Only the first two cards are checked here, so this is a natural 21 that settles the hand
        // at once.
        if (HandTotal(_playerHandCards) == 21)
        {
            // Pays 2.5 × stake including the stake already taken; the int cast truncates, e.g. bet
            // 100 → 250, bet 25 → 62.5 → 62.
            var payout = (int)(_currentBet * 2.5f);
            CasinoBank.PayWinnings(payout);
            _resultText.text = "BLACKJACK! +$" + payout;
            _resultText.color = new Color(1, 0.84f, 0);
            EndHand();
        }
        _app.RefreshBalance();
    }

    void Hit()
    {
        if (!_gameActive) return;
        _playerHandCards.Add(DrawCard());
        UpdateUI(true);
        // Totals over 21 remain only after every ace has been dropped to 1 by HandTotal; the stake
        // was taken in Deal, so a bust pays nothing.
        if (HandTotal(_playerHandCards) > 21)
        {
            _resultText.text = "BUST! -$" + _currentBet;
            _resultText.color = Color.red;
            EndHand();
        }
    }

    void Stand()
    {
        // Outside a hand this returns; otherwise the dealer draws while under 17, and since
        // HandTotal counts an ace as 11 when it fits, A+6 totals 17 and the dealer stands.
        if (!_gameActive) return;
        while (HandTotal(_dealerHandCards) < 17) _dealerHandCards.Add(DrawCard());
        UpdateUI(false);
        int p = HandTotal(_playerHandCards), d = HandTotal(_dealerHandCards);
        // The player cannot be over 21 here because Hit ends a busted hand, so a dealer bust or a
        // higher player total wins; payout is 2 × stake, e.g. bet 50 → 100 buffered.
        if (d > 21 || p > d)
        {
            var payout = _currentBet * 2;
            CasinoBank.PayWinnings(payout);
            _resultText.text = "You win! +$" + payout;
            _resultText.color = new Color(0.2f, 1, 0.2f);
        }
        else if (p == d)
        {
            // Equal totals return just the stake that PlaceBet removed.
            CasinoBank.PayWinnings(_currentBet);
            _resultText.text = "Push! Bet returned";
            _resultText.color = new Color(0.8f, 0.8f, 0.2f);
        }
        else
        {
            // Nothing is paid on a loss because the stake already left credit in Deal.
            _resultText.text = "Dealer wins! -$" + _currentBet;
            _resultText.color = Color.red;
        }
        EndHand();
        _app.RefreshBalance();
    }

    void EndHand()
    {
        // Clearing the flag, swapping rows and revealing the dealer's full hand together let the
        // next Deal start cleanly.
        _gameActive = false;
        _actionRow.SetActive(false);
        _betRow.SetActive(true);
        UpdateUI(false);
    }

    void UpdateUI(bool hide)
    {
        _playerTotal.text = HandString(_playerHandCards);
        _playerTotalText.text = "Total: " + HandTotal(_playerHandCards);
        // Face-down view shows the dealer's first card plus "[?]" and blanks the total; the Count
        // check keeps index 0 valid.
        if (hide && _dealerHandCards.Count >= 2)
        { _dealerTotal.text = CardName(_dealerHandCards[0]) + "  [?]"; _dealerTotalText.text = ""; }
        else { _dealerTotal.text = HandString(_dealerHandCards); _dealerTotalText.text = "Total: " + HandTotal(_dealerHandCards); }
    }

    List<int> ShuffleDeck()
    {
        var d = new List<int>();
        for (int i = 0; i < 52; i++) d.Add(i);
        // Fisher–Yates shuffle: the integer Random.Range excludes its max, so r runs 0..i and each
        // position is swapped with one not yet fixed.
        for (int i = d.Count - 1; i > 0; i--) { int r = Random.Range(0, i + 1); (d[i], d[r]) = (d[r], d[i]); }
        return d;
    }
    int DrawCard()
    {
        // An empty deck is replaced by a fresh full 52, independent of cards still held in hands.
        if (_deck.Count == 0) _deck = ShuffleDeck();
        int c = _deck[0];
        _deck.RemoveAt(0);
        return c;
    }
    /// <summary>
    /// Maps 0–51 to rank 1–13 where 1 is ace and 11–13 are J, Q, K; e.g. card 27 → 27 % 13 = 1 →
    /// rank 2.
    /// </summary>
    int GetRank(int c) => (c % 13) + 1;
    int HandTotal(List<int> hand)
    {
        int t = 0, a = 0;
        // Aces first count 11 and face cards 10; a counts the aces so they can be softened below.
        foreach (int c in hand) { int r = GetRank(c); if (r == 1) { a++; t += 11; } else if (r >= 10) t += 10; else t += r; }
        // Each remaining ace can drop from 11 to 1 while the total is over 21; e.g. A, A, 9 = 31 →
        // 21.
        while (t > 21 && a > 0) { t -= 10; a--; }
        return t;
    }
    /// <summary>
    /// c % 13 picks the rank label and c / 13 the suit, so 0–12 are ♠, 13–25 ♥, 26–38 ♦, 39–51 ♣;
    /// e.g. 27 → "2♦".
    /// </summary>
    string CardName(int c) { string[] n = { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" }; string[] s = { "♠", "♥", "♦", "♣" }; return n[c % 13] + s[c / 13]; }
    /// <summary>
    /// Cards are named in hand order and joined by two spaces.
    /// </summary>
    string HandString(List<int> hand) { string[] n = new string[hand.Count]; for (int i = 0; i < hand.Count; i++) n[i] = CardName(hand[i]); return string.Join("  ", n); }
}
