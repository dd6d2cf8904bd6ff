using System.Reflection;
using BetterCasino.Config;
using BetterCasino.Features;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Casino.UI;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;

namespace Program.Tests;

public class BetterCasinoTests
{
    /// <summary>
    /// The mod keeps its per-process state in private static fields, so they can only be reset
    /// through reflection.
    /// </summary>
    private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>The mod's statics live for a game process; each test is a new one.</summary>
    private static void NewProcess()
    {
        // Clearing these to null or zero puts them where a fresh game process has them. Otherwise
        // state from an earlier test leaks into this one.
        typeof(Settings).GetField("Changed", Static).SetValue(null, null);
        typeof(Safehouse).GetField("_nextCheck", Static).SetValue(null, 0f);
        typeof(SlotMachines).GetField("_nativeBets", Static).SetValue(null, null);
        typeof(SlotMachines).GetField("_ladder", Static).SetValue(null, null);
        typeof(ModManagerBridge).GetField("_available", Static).SetValue(null, null);
        // The game's bet list is static as well. Restoring the native five gives every test the
        // same base, which the turn-off check at the end expects back.
        SlotMachine.BetAmounts = new[] { 5, 10, 25, 50, 100 };
    }

    /// <summary>
    /// This builds the host without starting it, so a test can write the preferences file first.
    /// </summary>
    private static TestHost Create(bool withManager = false)
    {
        NewProcess();
        // With the manager's assembly loaded beside the mod, the mod takes its in-game settings
        // path.
        var mods = withManager
            ? new[] { typeof(BetterCasino.Core).Assembly, typeof(ModManagerPhoneApp.ModSettingsEvents).Assembly }
            : new[] { typeof(BetterCasino.Core).Assembly };
        return new TestHost(mods);
    }

    private static TestHost Start(bool withManager = false)
    {
        var t = Create(withManager);
        t.Host.Start();
        return t;
    }

    private static TimedAccessZone Zone(string name) => GameObject.Find(name).GetComponent<TimedAccessZone>();
    private static SlotMachine Machine => GameObject.Find("SlotMachine 0").GetComponent<SlotMachine>();
    private static int[] Bets => SlotMachine.BetAmounts;

    [Fact]
    public void Always_open_forces_only_the_casino_open_and_a_toggle_reevaluates_it()
    {
        using var t = Start();
        Assert.True(Zone("CasinoAccessZone").IsOpen);
        Assert.False(Zone("NightClubAccessZone").IsOpen);

        Settings.AlwaysOpen.Value = false;
        Assert.False(Zone("CasinoAccessZone").IsOpen);
        Settings.AlwaysOpen.Value = true;
        Assert.True(Zone("CasinoAccessZone").IsOpen);
        Assert.False(Zone("NightClubAccessZone").IsOpen);
    }

    [Fact]
    public void Safehouse_clears_a_wanted_player_inside_the_casino_once_per_check()
    {
        using var t = Start();
        var crime = Player.Local.CrimeData;
        crime.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.NonLethal);
        crime.Crimes.Add("Assault");
        // The player is wanted but outside the casino, so after 0.6 s the level is unchanged.
        // Clearing depends on position, not time.
        t.Host.RunFor(0.6f);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.NonLethal, crime.CurrentPursuitLevel);

        Player.Local.transform.position = GameStandIn.World.CasinoPosition + new Vector3(5f, 1f, 5f);
        t.Host.RunFor(0.6f);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.None, crime.CurrentPursuitLevel);
        Assert.Empty(crime.Crimes);
        Assert.True(t.Logged("Safehouse cleared wanted level (NonLethal)."));

        crime.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Lethal);
        // One frame after the level is raised again, it still holds. Clearing happens on a spaced
        // check, not every frame, and the next check falls within 0.5 s.
        t.Host.Frame();
        Assert.Equal(PlayerCrimeData.EPursuitLevel.Lethal, crime.CurrentPursuitLevel);
        t.Host.RunFor(0.5f);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.None, crime.CurrentPursuitLevel);
    }

    [Fact]
    public void Safehouse_leaves_a_player_who_is_not_wanted_alone()
    {
        using var t = Start();
        Player.Local.transform.position = GameStandIn.World.CasinoPosition;
        t.Host.RunFor(1.1f);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.None, Player.Local.CrimeData.CurrentPursuitLevel);
        Assert.False(t.Logged("Safehouse cleared"));
    }

    [Fact]
    public void Sign_changer_replaces_the_hours_sign_and_restores_it_when_off()
    {
        using var t = Start();
        var sign = GameObject.Find("HoursSign").GetComponent<TextMeshPro>();
        Assert.Equal("4PM-5AM", sign.text);
        // The sign is untouched at start. After about five seconds the search has run once and
        // found the single sign.
        t.Host.RunFor(5.1f);
        Assert.Equal("OPEN 24/7", sign.text);
        Assert.True(t.Logged("Found 1 casino sign(s)."));

        Settings.SignText.Value = "Open all night";
        // Setting changes apply to the sign at once, without waiting for the next search.
        Assert.Equal("Open all night", sign.text);
        Settings.SignChanger.Value = false;
        Assert.Equal("4PM-5AM", sign.text);
    }

    [Fact]
    public void Slot_machines_get_the_ladder_compact_labels_and_a_clamped_rebuild()
    {
        using var t = Start();
        // With the default limits the ladder runs 1 to 100000 in 1, 2.5, 5 steps.
        Assert.Equal(new[] { 1, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 25000, 50000, 100000 }, Bets);
        // Index 9 is 2500, shown as $2.5k. Index 99 clamps to the last step, 100000.
        Machine.ChangeBetAmount(9);
        Assert.Equal("$2.5k", Machine.BetAmountLabel.text);
        Machine.ChangeBetAmount(99);
        Assert.Equal("$100k", Machine.BetAmountLabel.text);

        // Raising the upper limit rebuilds the ladder with 2000000 as the last step. Free play
        // then puts 0 in front.
        Settings.SlotUpperLimit.Value = 2000000;
        Assert.Equal(2000000, Bets[^1]);
        Settings.FreePlay.Value = true;
        Assert.Equal(0, Bets[0]);
        Machine.ChangeBetAmount(-99);
        Assert.Equal("FREE", Machine.BetAmountLabel.text);

        Machine.ChangeBetAmount(99);
        // The machine sat on the top step, so after the rebuild it stays on the new top, $50. The
        // other machine is still on step 0, which is FREE.
        Settings.SlotUpperLimit.Value = 50;
        Assert.Equal(Bets.Length - 1, Machine.currentBetIndex);
        Assert.Equal("$50", Machine.BetAmountLabel.text);
        Assert.Equal("FREE", GameObject.Find("SlotMachine 1").GetComponent<SlotMachine>().BetAmountLabel.text);

        Settings.SlotMachines.Value = false;
        // Turning slots off restores the native bets, and the selected index clamps to their top,
        // $100.
        Assert.Equal(new[] { 5, 10, 25, 50, 100 }, Bets);
        Assert.Equal("$100", Machine.BetAmountLabel.text);
    }

    [Theory]
    [InlineData(5, 300, false, new[] { 5, 10, 25, 50, 100, 250, 300 })]
    [InlineData(1, 10, true, new[] { 0, 1, 5, 10 })]
    [InlineData(7, 7, false, new[] { 7 })]
    public void Ladder_holds_the_limits_native_bets_and_one_two_and_a_half_five_steps(int min, int max, bool free, int[] expected)
    {
        using var t = Create();
        // The file must exist before Start, because the mod reads it on load.
        File.WriteAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"),
            $"[BetterCasino]\nSlotLowerLimit = {min}\nSlotUpperLimit = {max}\nFreePlay = {(free ? "true" : "false")}\n");
        t.Host.Start();
        Assert.Equal(expected, Bets);
    }

    [Theory]
    [InlineData(0, "FREE")]
    [InlineData(999, "$999")]
    [InlineData(1500, "$1.5k")]
    [InlineData(2000000, "$2M")]
    [InlineData(1250000, "$1.25M")]
    public void Compact_labels(int amount, string expected) => Assert.Equal(expected, SlotMachines.FormatCompact(amount));

    [Fact]
    public void Table_panels_take_the_configured_limits_and_snap_bets()
    {
        using var t = Start();
        var panel = UnityEngine.Object.FindObjectOfType<CasinoGameBetPanel>();
        var blackjack = UnityEngine.Object.FindObjectOfType<BlackjackGameController>();
        panel.Open(blackjack);
        // These are the blackjack defaults, 10 to 50000, with the slider starting at the lower
        // limit.
        Assert.Equal((10f, 50000f, 10f, 10f), (panel._betSlider.minValue, panel._betSlider.maxValue, panel._betSlider.value, blackjack.LocalPlayerBet));

        panel._betSlider.value = 1234f;
        // Snapping happens on a frame, not on assignment. 1234 keeps two significant digits: 1200.
        t.Host.Frame();
        Assert.Equal((1200f, 1200f, "$1,200"), (panel._betSlider.value, blackjack.LocalPlayerBet, panel._betAmount.text));
        panel.Close();

        Settings.RideTheBusLowerLimit.Value = 100;
        Settings.RideTheBusUpperLimit.Value = 1260;
        var rtb = UnityEngine.Object.FindObjectOfType<RTBGameController>();
        panel.Open(rtb);
        // 1259 rounds to 1300 at two significant digits, then clamps to the 1260 limit.
        panel._betSlider.value = 1259f;
        t.Host.Frame();
        Assert.Equal((100f, 1260f, 1260f), (panel._betSlider.minValue, panel._betSlider.maxValue, rtb.LocalPlayerBet));

        Settings.TableGames.Value = false;
        panel.Close();
        panel.Open(blackjack);
        // With table games off, a reopened panel shows the game's own maximum of 1000.
        Assert.Equal(1000f, panel._betSlider.maxValue);
    }

    [Theory]
    [InlineData(1234f, 10f, 5000f, 1200f)]
    [InlineData(47f, 10f, 5000f, 47f)]
    [InlineData(7.3f, 0f, 100f, 7f)]
    [InlineData(5f, 10f, 100f, 10f)]
    [InlineData(9000f, 10f, 5000f, 5000f)]
    public void Snap_clamps_and_keeps_two_significant_digits(float bet, float lower, float upper, float expected)
    {
        var snap = typeof(TableGames).GetMethod("Snap", Static);
        Assert.Equal(expected, (float)snap.Invoke(null, new object[] { bet, lower, upper }));
    }

    [Fact]
    public void Settings_are_read_from_and_written_to_the_preferences_file()
    {
        using var t = Create();
        var cfg = Path.Combine(t.Root, "UserData", "MelonPreferences.cfg");
        File.WriteAllText(cfg, "[BetterCasino]\nSignText = \"Never closed\"\nAlwaysOpen = false\n");
        t.Host.Start();
        Assert.True(t.Logged("Settings can be changed in UserData/MelonPreferences.cfg."));
        Assert.Equal("Never closed", Settings.SignText.Value);
        Assert.False(Zone("CasinoAccessZone").IsOpen);

        Settings.BlackjackUpperLimit.Value = 777;
        // Quit writes the preferences back. The value changed in game and the value read from the
        // file must both survive.
        t.Host.Quit();
        var text = File.ReadAllText(cfg);
        Assert.Contains("BlackjackUpperLimit = 777", text);
        Assert.Contains("Never closed", text);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void With_the_mod_manager_a_change_asks_it_to_refresh()
    {
        using var t = Start(withManager: true);
        Assert.True(t.Logged("Mod Manager detected, settings can be changed in-game."));
        // The count is compared with its value before the change, since starting may already have
        // requested refreshes.
        var before = ModManagerPhoneApp.ModSettingsEvents.RefreshRequests;
        Settings.FreePlay.Value = true;
        Assert.Equal(before + 1, ModManagerPhoneApp.ModSettingsEvents.RefreshRequests);
    }
}
