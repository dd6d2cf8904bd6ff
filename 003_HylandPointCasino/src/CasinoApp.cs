/*
 * Phone app shell that, when its UI is created, builds a header with credit and winnings lines
 * above a game menu and one panel per game. Each game panel is handed to its game class to fill
 * and is then hidden. ShowGame switches panels by string key; the games call it to return to the
 * menu and call RefreshBalance after settling bets. Closing the phone passes control to
 * CasinoBank.OnAppClosed, which decides whether a payout choice is raised.
 */
using S1API.Internal.Abstraction;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using S1API.UI;

namespace HylandPointCasino;

public class CasinoApp : PhoneApp
{
    /// <summary>
    /// Static handle to the app, assigned in OnCreated; a later created instance replaces it.
    /// </summary>
    public static CasinoApp Instance;

    private Text _balanceText, _winningsText;
    private GameObject _mainMenu, _slotsPanel, _bjPanel, _rlPanel, _rtbPanel;

    private SlotsGame _slotsGame;
    private BlackjackGame _bjGame;
    private RouletteGame _rlGame;
    private RideTheBusGame _rtbGame;

    protected override string AppName => "HylandPointCasino";
    protected override string AppTitle => "Hyland Pt. Casino";
    protected override string IconLabel => "Casino";
    protected override string IconFileName => "casino_icon.png";

    protected override void OnCreated() { base.OnCreated(); Instance = this; }

    protected override void OnCreatedUI(GameObject container)
    {
        var root = UIFactory.Panel("Root", container.transform, new Color(0.05f, 0.08f, 0.05f), null, null, true);

        // Header
        var header = UIFactory.Panel("Header", root.transform, new Color(0.1f, 0.15f, 0.1f));
        // Header takes the top 15% (y 0.85–1); the menu and every game panel share the area below
        // (0–0.85) and are shown one at a time.
        Anchor(header, 0, 0.85f, 1, 1);
        var hl = header.AddComponent<VerticalLayoutGroup>();
        hl.childAlignment = TextAnchor.MiddleCenter; hl.spacing = 2; hl.padding = new RectOffset(5, 5, 4, 4);
        hl.childForceExpandWidth = true; hl.childForceExpandHeight = false;
        UIFactory.Text("T", "HYLAND POINT CASINO", header.transform, 15, TextAnchor.MiddleCenter, FontStyle.Bold);
        _balanceText = UIFactory.Text("B", "Credit: $0", header.transform, 12, TextAnchor.MiddleCenter, FontStyle.Normal);
        _winningsText = UIFactory.Text("W", "", header.transform, 10, TextAnchor.MiddleCenter, FontStyle.Normal);
        // Light green for the winnings line, which RefreshBalance fills or blanks.
        _winningsText.color = new Color(0.5f, 1, 0.5f);

        // Main menu
        _mainMenu = UIFactory.Panel("Menu", root.transform, new Color(0.05f, 0.08f, 0.05f));
        Anchor(_mainMenu, 0, 0, 1, 0.85f);
        var ml = _mainMenu.AddComponent<VerticalLayoutGroup>();
        ml.childAlignment = TextAnchor.UpperCenter; ml.spacing = 10; ml.padding = new RectOffset(15, 15, 15, 15);
        ml.childForceExpandWidth = true; ml.childForceExpandHeight = false;
        UIFactory.Text("W2", "Pick your game:", _mainMenu.transform, 14, TextAnchor.MiddleCenter);
        UI.Btn("Slots", "SLOT MACHINE", _mainMenu.transform, () => ShowGame("slots"), new Color(0.6f, 0.2f, 0.2f), 14);
        UI.Btn("BJ", "BLACKJACK", _mainMenu.transform, () => ShowGame("blackjack"), new Color(0.15f, 0.35f, 0.15f), 14);
        UI.Btn("RL", "ROULETTE", _mainMenu.transform, () => ShowGame("roulette"), new Color(0.2f, 0.2f, 0.6f), 14);
        UI.Btn("RTB", "RIDE THE BUS", _mainMenu.transform, () => ShowGame("ridethebus"), new Color(0.5f, 0.3f, 0.1f), 14);

        // Sub-panels
        _slotsPanel = UIFactory.Panel("SlotsP", root.transform, new Color(0.05f, 0.08f, 0.05f));
        // Each game constructor adds its own layout group to the panel it receives; the panel is
        // hidden right after so only the menu shows at first.
        Anchor(_slotsPanel, 0, 0, 1, 0.85f);
        _slotsGame = new SlotsGame(this, _slotsPanel);
        _slotsPanel.SetActive(false);

        _bjPanel = UIFactory.Panel("BJP", root.transform, new Color(0.05f, 0.08f, 0.05f));
        Anchor(_bjPanel, 0, 0, 1, 0.85f);
        _bjGame = new BlackjackGame(this, _bjPanel);
        _bjPanel.SetActive(false);

        _rlPanel = UIFactory.Panel("RLP", root.transform, new Color(0.05f, 0.08f, 0.05f));
        Anchor(_rlPanel, 0, 0, 1, 0.85f);
        _rlGame = new RouletteGame(this, _rlPanel);
        _rlPanel.SetActive(false);

        _rtbPanel = UIFactory.Panel("RTBP", root.transform, new Color(0.05f, 0.08f, 0.05f));
        Anchor(_rtbPanel, 0, 0, 1, 0.85f);
        _rtbGame = new RideTheBusGame(this, _rtbPanel);
        _rtbPanel.SetActive(false);

        // Runs after _balanceText and _winningsText exist so the header starts with the current
        // credit.
        RefreshBalance();
    }

    protected override void OnPhoneClosed()
    {
        base.OnPhoneClosed();
        // If winnings were buffered during the session, this raises CasinoBank's payout choice
        // flag.
        CasinoBank.OnAppClosed();
    }

    /// <summary>
    /// Keys must match the literals passed by the menu buttons and by each game's back button
    /// ("menu"); an unknown key hides every panel including the menu.
    /// </summary>
    public void ShowGame(string game)
    {
        _mainMenu.SetActive(game == "menu");
        _slotsPanel.SetActive(game == "slots");
        _bjPanel.SetActive(game == "blackjack");
        _rlPanel.SetActive(game == "roulette");
        _rtbPanel.SetActive(game == "ridethebus");
        RefreshBalance();
    }

    public void RefreshBalance()
    {
        // Null checks let this run before OnCreatedUI has built the texts.
        if (_balanceText != null)
            _balanceText.text = "Credit: " + CasinoBank.FormatMoney(CasinoBank.CreditBalance);
        if (_winningsText != null)
        {
            // Buffered winnings take priority: while any are pending, the dead-drop notice is not
            // shown even if cash there is uncollected.
            if (CasinoBank.PendingPayout > 0)
                _winningsText.text = "Winnings: " + CasinoBank.FormatMoney(CasinoBank.PendingPayout) + " (close app to collect)";
            else if (CasinoBank.HasUncollected)
                _winningsText.text = CasinoBank.FormatMoney(CasinoBank.UncollectedAmount) + " at casino dead drop";
            else
                _winningsText.text = "";
        }
    }

    /// <summary>
    /// Stretches the panel over the given fractions of its parent; zero offsets put its edges
    /// exactly on the anchors.
    /// </summary>
    private void Anchor(GameObject go, float xMin, float yMin, float xMax, float yMax)
    {
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(xMin, yMin);
        rt.anchorMax = new Vector2(xMax, yMax);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }
}
