// Tests of 003_HylandPointCasino through the host: the casino app on the phone, its four games, the bank and the HUD.
using System.Reflection;
using System.Text.RegularExpressions;
using HylandPointCasino;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace Program.Tests;

public class HylandPointCasinoTests
{
    private static TestHost Start(float credit = 2000f)
    {
        // The bank's state is static (one game per process): back to its start for each host.
        foreach (var f in typeof(CasinoBank).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
            f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        // Fields are zeroed or nulled first, then the static initializer runs again to restore
        // start values. An uncollected sum from an earlier test would otherwise carry into this
        // one.
        typeof(CasinoBank).TypeInitializer?.Invoke(null, null);
        var t = new TestHost(new[] { typeof(S1API.S1APIMod).Assembly, typeof(Core).Assembly });
        t.Host.Start();
        Money.onlineBalance = credit;
        // A fixed seed makes outcomes repeat, so loops that wait for each kind of result end the
        // same way every run.
        UnityEngine.Random.InitState(7);
        return t;
    }

    private static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
    private static Phone Phone => PlayerSingleton<Phone>.Instance;
    private static Transform Icon => PlayerSingleton<HomeScreen>.Instance.transform.Find("AppIcons/HylandPointCasino");
    private static Transform App => Phone.transform.Find("phone/AppsCanvas/HylandPointCasino/Root");
    private static void Press(string path) => App.Find(path).GetComponent<Button>().Press();
    private static string Text(string path) => App.Find(path).GetComponent<Text>().text;
    private static bool Shown(string path) => App.Find(path).gameObject.activeInHierarchy;
    /// <summary>
    /// Example: "Total: 17" gives 17.
    /// </summary>
    private static int Total(string path) => int.Parse(Text(path).Substring("Total: ".Length));

    private static void OpenGame(string menuButton)
    {
        Phone.SetIsOpen(true);
        Icon.GetComponent<Button>().Press();
        Press("Menu/" + menuButton);
    }

    /// <summary>Plays one round; returns (credit taken, winnings added).</summary>
    private static (float bet, float won) Round(Action play)
    {
        // Both values are deltas. Credit 400 to 375 with pending 0 to 50 gives (25, 50).
        float credit = Money.onlineBalance, pending = CasinoBank.PendingPayout;
        play();
        return (credit - Money.onlineBalance, CasinoBank.PendingPayout - pending);
    }

    [Fact]
    public void Casino_app_is_on_the_phone_and_opens_on_the_header_and_the_lobby()
    {
        using var t = Start();
        Assert.Equal("Casino", Icon.Find("Label").GetComponent<Text>().text);
        Assert.False(Shown(""));
        Phone.SetIsOpen(true);
        Icon.GetComponent<Button>().Press();
        Assert.Equal("HYLAND POINT CASINO", Text("Header/T"));
        Assert.Equal("Credit: $2,000", Text("Header/B"));
        Assert.True(Shown("Menu"));
        Assert.Equal(new[] { "SLOT MACHINE", "BLACKJACK", "ROULETTE", "RIDE THE BUS" },
            new[] { "Slots", "BJ", "RL", "RTB" }.Select(b => Text("Menu/" + b + "/Label")));
        Press("Menu/RL");
        Assert.True(Shown("RLP"));
        Assert.False(Shown("Menu"));
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Every_game_takes_the_bet_from_credit_adds_a_win_to_pending_and_refuses_a_bet_above_credit()
    {
        using var t = Start(400f);
        // For each game: the menu button, the panel, the name of its amount row, and a play that
        // finishes one round. Blackjack stands; ride the bus picks A and cashes out if offered.
        var games = new (string menu, string panel, string amounts, Action play)[]
        {
            ("Slots", "SlotsP", "QR", () => Press("SlotsP/Spin")),
            ("BJ", "BJP", "BR", () => { Press("BJP/Deal"); if (Shown("BJP/AR")) Press("BJP/AR/Stand"); }),
            ("RL", "RLP", "QR", () => Press("RLP/Spin")),
            ("RTB", "RTBP", "BR", () => { Press("RTBP/Start"); Press("RTBP/CR2/A"); if (Shown("RTBP/COR")) Press("RTBP/COR/CO"); }),
        };
        foreach (var (menu, panel, amounts, play) in games)
        {
            OpenGame(menu);
            // The $500 bet is above the $400 credit, so nothing is taken and nothing is won.
            Press($"{panel}/{amounts}/Q500");
            Assert.Equal((0f, 0f), Round(play));
            Assert.Equal("Not enough credit!", Text(panel + "/Res"));
            Press($"{panel}/{amounts}/Q25");
            float won = 0;
            // Up to 50 rounds are played until one pays. Credit is refilled each round so no bet
            // is refused.
            for (int i = 0; won == 0 && i < 50; i++)
            {
                Money.onlineBalance = 400f;
                var (bet, w) = Round(play);
                Assert.Equal(25f, bet);
                won = w;
            }
            Assert.True(won > 0, panel + " never paid");
            Press(panel + "/Back");
        }
        Assert.StartsWith("Winnings: $", Text("Header/W"));
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Slots_pay_25x_for_three_sevens_10x_for_another_triple_2x_for_a_pair()
    {
        using var t = Start(1e6f);
        OpenGame("Slots");
        Press("SlotsP/QR/Q25");
        var seen = new HashSet<int>();
        for (int i = 0; i < 1500; i++)
        {
            var (bet, won) = Round(() => Press("SlotsP/Spin"));
            // The reel text reads like "[ 7 ] [ X ] [ 7 ]".
            var reels = Regex.Matches(Text("SlotsP/R"), @"\[ (\w+) \]").Select(m => m.Groups[1].Value).ToArray();
            int kinds = reels.Distinct().Count();
            // Three alike pays 25 for sevens and 10 otherwise. Two kinds is a pair and pays 2.
            // Three kinds pays 0. All four must appear in 1500 spins.
            int mult = kinds == 1 ? (reels[0] == "7" ? 25 : 10) : kinds == 2 ? 2 : 0;
            Assert.Equal((25f, 25f * mult), (bet, won));
            seen.Add(mult);
        }
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void Roulette_pays_2x_on_colour_parity_and_halves_36x_on_the_number_and_zero_loses_outside_bets()
    {
        using var t = Start(1e6f);
        OpenGame("RL");
        Press("RLP/QR/Q25");
        // Zero is in none of these sets, and black, even and low exclude it, so zero loses every
        // outside bet.
        int[] red = { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };
        var bets = new (string button, Func<int, bool> wins, int mult)[]
        {
            ("CR/R", n => red.Contains(n), 2), ("CR/B", n => n > 0 && !red.Contains(n), 2),
            ("OR/OD", n => n % 2 == 1, 2), ("OR/EV", n => n > 0 && n % 2 == 0, 2),
            ("OR/LO", n => n is >= 1 and <= 18, 2), ("OR/HI", n => n >= 19, 2), ("NR/P5", n => n == 5, 36),
        };
        foreach (var (button, wins, mult) in bets)
        {
            Press("RLP/" + button);
            int hits = 0;
            for (int i = 0; i < 300; i++)
            {
                var (bet, won) = Round(() => Press("RLP/Spin"));
                int n = int.Parse(Regex.Match(Text("RLP/Res"), @"^\d+").Value);
                Assert.Equal((25f, wins(n) ? 25f * mult : 0f), (bet, won));
                if (wins(n)) hits++;
            }
            Assert.True(hits > 0, button);
        }
    }

    [Fact]
    public void Blackjack_pays_2_5x_on_a_natural_2x_on_a_win_returns_the_stake_on_a_push_and_dealer_draws_to_17()
    {
        using var t = Start(1e6f);
        OpenGame("BJ");
        Press("BJP/BR/Q100");
        var seen = new HashSet<float>();
        for (int i = 0; i < 400; i++)
        {
            bool stood = false;
            var (bet, won) = Round(() =>
            {
                Press("BJP/Deal");
                // Hitting on every other round mixes the outcomes, so all four payouts turn up.
                if (Shown("BJP/AR") && i % 2 == 0) Press("BJP/AR/Hit");
                if (Shown("BJP/AR")) { Press("BJP/AR/Stand"); stood = true; }
            });
            int p = Total("BJP/PT"), d = Total("BJP/DT");
            // A natural is 21 on two cards, with the round ended at the deal rather than by
            // standing.
            bool natural = p == 21 && Text("BJP/PC").Split("  ").Length == 2 && !stood;
            // On a 100 bet: natural pays 250, win 200, push 100, bust or loss 0.
            float expected = natural ? 250 : p > 21 ? 0 : d > 21 || p > d ? 200 : p == d ? 100 : 0;
            Assert.Equal((100f, expected), (bet, won));
            if (stood) Assert.True(d >= 17);
            seen.Add(expected);
        }
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void Ride_the_bus_passes_rounds_by_its_rules_pays_per_round_on_cash_out_and_5x_on_a_full_clear()
    {
        using var t = Start(1e6f);
        OpenGame("RTB");
        Press("RTBP/BR/Q100");
        var seen = new HashSet<float>();
        for (int ride = 0; ride < 1500; ride++)
        {
            float credit = Money.onlineBalance, pending = CasinoBank.PendingPayout;
            Press("RTBP/Start");
            Assert.Equal(credit - 100, Money.onlineBalance);
            int round = 1;
            while (true)
            {
                // Round 4 offers the suits on buttons A to D in this order. ride % 4 picks one.
                if (round == 4)
                    Assert.Equal("♠♥♦♣", string.Concat("ABCD".Select(b => App.Find("RTBP/CR2/" + b).GetComponentInChildren<Text>(true).text)));
                string suit = round == 4 ? "♠♥♦♣"[ride % 4].ToString() : "";
                Press("RTBP/CR2/" + (round == 4 ? "ABCD"[ride % 4] : 'A'));
                var cards = Text("RTBP/Cards").Split("  ");
                int Rank(string c) => Array.IndexOf(new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" }, c[..^1]) + 1;
                string last = cards[^1];
                // Round 3 passes only strictly between the first two cards' ranks.
                int r = Rank(last), lo = Math.Min(Rank(cards[0]), cards.Length > 1 ? Rank(cards[1]) : 0), hi = Math.Max(Rank(cards[0]), cards.Length > 1 ? Rank(cards[1]) : 0);
                bool pass = round switch
                {
                    1 => last.EndsWith("♥") || last.EndsWith("♦"),
                    2 => r > Rank(cards[^2]),
                    3 => r > lo && r < hi,
                    _ => last.EndsWith(suit),
                };
                float paid = CasinoBank.PendingPayout - pending;
                if (!pass) { Assert.Equal(0f, paid); seen.Add(0); break; }
                if (round == 4) { Assert.Equal(500f, paid); seen.Add(500); break; }
                round++;
                // Cashing out pays 100 times the next round number: 200 after one pass, 300 after
                // two, 400 after three. When ride % 4 is 3 this never matches, so that ride plays
                // on to the 500 clear.
                if (round == 2 + ride % 4) { Press("RTBP/COR/CO"); Assert.Equal(100f * round, CasinoBank.PendingPayout - pending); seen.Add(100f * round); break; }
            }
            Assert.False(Shown("RTBP/CR2"));
        }
        Assert.Equal(new HashSet<float> { 0, 200, 300, 400, 500 }, seen);
    }

    private static DeadDrop CasinoDrop => UnityEngine.Object.FindObjectsOfType<DeadDrop>().Single(d => d.DeadDropName.Contains("Casino"));

    /// <summary>Winnings pending, then the phone closed: the next frame shows the popup.</summary>
    private static void CloseWithWinnings(TestHost t, float amount)
    {
        Phone.SetIsOpen(true);
        // Winnings are paid while the phone is open. Closing it shows the popup on the next frame.
        CasinoBank.PayWinnings(amount);
        Phone.SetIsOpen(false);
        t.Host.Frame();
    }

    [Fact]
    public void Closing_the_phone_with_winnings_offers_cash_into_the_casino_drop_or_credit()
    {
        using var t = Start();
        CloseWithWinnings(t, 300f);
        Assert.True(StandInGui.WasDrawn("COLLECT WINNINGS"));
        Assert.True(StandInGui.WasDrawn("$300"));
        StandInGui.Click("CASH");
        t.Host.Frame();
        Assert.Equal(300f, Assert.IsType<CashInstance>(Assert.Single(CasinoDrop.Storage.Items)).Balance);
        Assert.False(StandInGui.WasDrawn("COLLECT WINNINGS"));
        Assert.True(StandInGui.WasDrawn("$300 in dead drop — go collect!"));

        CloseWithWinnings(t, 150f);
        StandInGui.Click("CREDIT");
        t.Host.Frame();
        // This is the 2000 start credit plus 150.
        Assert.Equal(2150f, Money.onlineBalance);
        Assert.Equal(("Casino Winnings", "Hyland Point Casino"), (Money.Transactions[^1].Name, Money.Transactions[^1].Note));
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Hud_notice_clears_within_3_units_of_the_drop_then_collected_shows_for_4_seconds()
    {
        using var t = Start();
        CloseWithWinnings(t, 300f);
        StandInGui.Click("CASH");
        t.Host.Frame();
        var drop = CasinoDrop.transform.position;
        // Horizontal offsets of 3.5 and 2.5 sit on either side of the 3-unit radius.
        Player.Local.transform.position = drop + new Vector3(0f, -1.7f, 3.5f);
        t.Host.RunFor(1f);
        Assert.True(StandInGui.WasDrawn("in dead drop — go collect!"));
        Player.Local.transform.position = drop + new Vector3(0f, -1.7f, 2.5f);
        t.Host.RunFor(0.6f);
        Assert.True(StandInGui.WasDrawn("COLLECTED!"));
        Assert.True(StandInGui.WasDrawn("$300 collected!"));
        // At 3.8 s "COLLECTED!" still shows. By 4.8 s nothing is drawn.
        t.Host.RunFor(3.2f);
        Assert.True(StandInGui.WasDrawn("COLLECTED!"));
        t.Host.RunFor(1f);
        Assert.Empty(StandInGui.Drawn);
    }

    [Fact]
    public void Cash_goes_to_the_first_drop_when_none_is_the_casino_and_to_the_cash_balance_when_there_is_no_drop()
    {
        using var t = Start();
        var drops = UnityEngine.Object.FindObjectsOfType<DeadDrop>();
        // After the rename no drop matches, so cash goes to the first drop and a warning is
        // logged.
        CasinoDrop.DeadDropName = "Bridge";
        CasinoBank.PayWinnings(100f);
        CasinoBank.PayoutAsCash();
        Assert.Single(drops[0].Storage.Items);
        Assert.True(t.Logged("No 'casino' dead drop found"));

        foreach (var d in drops) UnityEngine.Object.Destroy(d.gameObject);
        // Destroy takes effect at the end of the frame, so the drops are gone only after it.
        t.Host.Frame();
        float cash = Money.cashBalance;
        CasinoBank.PayWinnings(80f);
        CasinoBank.PayoutAsCash();
        Assert.Equal(cash + 80f, Money.cashBalance);
        Assert.Equal("$80 added to cash (no drop found)", CasinoBank.LastCollectMessage);
    }

    [Fact]
    public void Closing_without_winnings_shows_no_popup_and_cash_payouts_add_up_until_collected()
    {
        using var t = Start();
        Phone.SetIsOpen(true);
        Phone.SetIsOpen(false);
        Assert.False(CasinoBank.ShowPayoutChoice);
        // Each cash payout adds its own item, and the uncollected amount sums them: 100 + 50 =
        // 150.
        foreach (var amount in new[] { 100f, 50f }) { CasinoBank.PayWinnings(amount); CasinoBank.PayoutAsCash(); }
        Assert.Equal(150f, CasinoBank.UncollectedAmount);
        Assert.Equal(2, CasinoDrop.Storage.Items.Count);
    }

    [Fact]
    public void Bets_need_a_chosen_amount_and_read_as_no_credit_without_the_money_system()
    {
        using var t = Start();
        OpenGame("BJ");
        Press("BJP/Deal");
        Assert.Equal("Pick a bet!", Text("BJP/Res"));
        Press("BJP/BR/Q25");
        // Without the money manager the bet reads as no credit.
        UnityEngine.Object.DestroyImmediate(Money.gameObject);
        Press("BJP/Deal");
        Assert.Equal("Not enough credit!", Text("BJP/Res"));
        // A zero bet is always refused.
        Assert.False(CasinoBank.PlaceBet(0));
    }

    [Fact]
    public void Money_shows_whole_dollars_and_negatives_as_zero()
    {
        // Cents are dropped, not rounded: 1234.9 shows as $1,234.
        Assert.Equal("$1,234", CasinoBank.FormatMoney(1234.9f));
        Assert.Equal("$0", CasinoBank.FormatMoney(-5f));
    }
}
