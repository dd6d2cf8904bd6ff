/*
 * Plays a four-card red-or-black run. Pressing a stake button both sets the bet and calls NewGame,
 * which charges it through CasinoBank and deals from a freshly shuffled deck. Each Guess draws one
 * card and adds it to the shown row. A wrong colour ends the ride, and a right one advances
 * _trial. Four correct calls pay a multiple of the stake set by the fourth card's rank, and End
 * swaps the stake buttons back and refreshes the app header.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using S1API.UI;

namespace HylandPointCasino;

public class RideTheBusGame
{
    private CasinoApp _app;
    private Text _cardsText, _progressText, _resultText;
    private GameObject _topBar, _bottomBar;
    private int _currentBet = 0;
    private bool _gameActive = false;
    /// <summary>
    /// Cards drawn this ride in order; the payout reads index 3, the fourth card.
    /// </summary>
    private List<int> _cards = new List<int>();
    /// <summary>
    /// Count of correct guesses so far; reaching 4 completes the ride.
    /// </summary>
    private int _trial = 0;
    private List<int> _deck = new List<int>();

    public RideTheBusGame(CasinoApp app, GameObject panel)
    {
        _app = app;
        var layout = panel.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 5;
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        UIFactory.Text("H", "RIDE THE BUS", panel.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
        _progressText = UIFactory.Text("Prog", "Select a bet to begin", panel.transform, 11, TextAnchor.MiddleCenter);
        _cardsText = UIFactory.Text("Cards", "", panel.transform, 14, TextAnchor.MiddleCenter);

        _topBar = UIFactory.Panel("TB", panel.transform, Color.clear);
        _topBar.AddComponent<LayoutElement>().preferredHeight = 42;
        var tb = _topBar.AddComponent<HorizontalLayoutGroup>();
        tb.spacing = 4; tb.childForceExpandWidth = true; tb.childForceExpandHeight = true;
        // Each button sets the stake and starts a ride at once; the bar is hidden during a ride,
        // so the stake cannot change mid-ride.
        foreach (int v in new[] { 25, 50, 100, 500 })
        { var a = v;  UI.BtnSized("Q" + v, "$" + v, _topBar.transform, () => { _currentBet = a; NewGame(); }, new Color(0.25f,0.25f,0.35f), 65, 38, 11); }

        _bottomBar = UIFactory.Panel("BB", panel.transform, Color.clear);
        _bottomBar.AddComponent<LayoutElement>().preferredHeight = 42;
        var bb = _bottomBar.AddComponent<HorizontalLayoutGroup>();
        bb.spacing = 6; bb.childForceExpandWidth = true; bb.childForceExpandHeight = true;
        UI.BtnSized("Red", "RED", _bottomBar.transform, () => Guess("red"), new Color(0.5f,0.15f,0.15f), 85, 38, 14);
        UI.BtnSized("Black", "BLACK", _bottomBar.transform, () => Guess("black"), new Color(0.15f,0.15f,0.15f), 85, 38, 14);
        _bottomBar.SetActive(false);

        _resultText = UIFactory.Text("Res", "", panel.transform, 13, TextAnchor.MiddleCenter, FontStyle.Bold);
        UI.Btn("Back", "BACK TO LOBBY", panel.transform, () => app.ShowGame("menu"), new Color(0.3f,0.3f,0.3f), 11);
    }

    void NewGame()
    {
        if (_gameActive) return;
        if (_currentBet <= 0) { _resultText.text = "Choose an amount!"; _resultText.color = Color.yellow; return; }
        if (!CasinoBank.CanAfford(_currentBet)) { _resultText.text = "Not enough credit!"; _resultText.color = Color.red; return; }
        if (!CasinoBank.PlaceBet(_currentBet)) { _resultText.text = "Bet failed!"; _resultText.color = Color.red; return; }

        // Clears the previous ride's cards, trial count and result line.
        _gameActive = true; _cards.Clear(); _trial = 0; _resultText.text = "";
        // Every ride gets a fresh shuffled 52, so its four draws cannot empty the deck.
        _deck = ShuffleDeck();
        _topBar.SetActive(false); _bottomBar.SetActive(true); _progressText.text = "Trial 1/4: Red or Black?";
        _cardsText.text = "???";
    }

    void Guess(string guess)
    {
        if (!_gameActive) return;
        int card = DrawCard();
        _cards.Add(card);
        // Suit index card / 13 of 1 or 2 is ♥ or ♦ in CardName, so those are red; e.g. card 20 →
        // 20 / 13 = 1 → red.
        bool red = (card / 13 == 1 || card / 13 == 2);
        bool correct = (guess == "red" && red) || (guess == "black" && !red);
        _cardsText.text += "  " + CardName(card);
        _progressText.text = correct ? "Correct! Card " + (_trial+1) + "/4" : "Wrong! Bus stop!";

        if (!correct)
        {
            // Stop number is the 1-based card that missed; the stake was taken in NewGame, so
            // nothing is paid.
            _progressText.text = "BUST! Got off at Stop " + (_trial+1) + ". Lost $" + _currentBet;
            _progressText.color = Color.red;
            End(false);
            return;
        }

        _trial++;
        // After the fourth correct guess _cards holds exactly four cards, so index 3 below is
        // valid.
        if (_trial >= 4)
        {
            // Determine payout from cards[3] (final card)
            int final = GetRank(_cards[3]);
            // Ace pays 5×, 10/J/Q/K (rank 10 or more) pay 3×, anything else 2×, stake included;
            // e.g. bet 50 ending on a Q → 150.
            float mult = final == 1 ? 5 : final >= 10 ? 3 : 2;
            int payout = (int)(_currentBet * mult);
            CasinoBank.PayWinnings(payout);
            _progressText.text = "RIDE COMPLETE! Won $" + payout + "!";
            _progressText.color = new Color(0.2f, 1, 0.2f);
            End(true);
        }
        else
        {
            // Reached only on a correct guess with trials left, so the next prompt is shown in
            // gold.
            _progressText.text = correct ? "Correct! Trial " + (_trial+1) + "/4: Red or Black?" : "Wrong! Bus stop!";
            _progressText.color = correct ? new Color(0.9f, 0.7f, 0.1f) : Color.red;
        }
    }

    void End(bool win)
    {
        // Re-enables stake buttons and hides red/black; the outcome text was already written by
        // Guess.
        _gameActive = false;
        _topBar.SetActive(true); _bottomBar.SetActive(false);
        _app.RefreshBalance();
    }

    List<int> ShuffleDeck()
    {
        var d = new List<int>();
        for (int i = 0; i < 52; i++) d.Add(i);
        // Same Fisher–Yates shuffle as in blackjack: r runs 0..i because the integer Random.Range
        // excludes its max.
        for (int i = d.Count - 1; i > 0; i--) { int r = Random.Range(0, i+1); (d[i], d[r]) = (d[r], d[i]); }
        return d;
    }
    int DrawCard()
    {
        if (_deck.Count == 0) _deck = ShuffleDeck();
        int c = _deck[0];
        _deck.RemoveAt(0);
        return c;
    }
    int GetRank(int c) => (c % 13) + 1;
    /// <summary>
    /// c % 13 picks the rank label and c / 13 the suit, matching the red test in Guess.
    /// </summary>
    string CardName(int c) { string[] n = {"A","2","3","4","5","6","7","8","9","10","J","Q","K"}; string[] s = {"♠","♥","♦","♣"}; return n[c%13] + s[c/13]; }
}
