/*
 * Tests for RegularsMod, a mod that watches and steers the game's special-customer crews. They
 * cover its snapshot (Crews.Now), the first-visit repair, the sleep watchdog, timing and
 * order-size settings, steering, alerts, co-op sync, call-in/send-away actions, history files,
 * products, the forecast, the debug dump and settings saving. TheRegularsPhoneTests drive the same
 * features through the phone app's buttons. The mod keeps state in statics, so every Start clears
 * them through reflection before building a host, writes an optional TheRegulars.cfg, starts, and
 * runs 1 s. The helpers Sleep and LaterGame move the game's own SpecialCustomerSaveData along so a
 * visit comes due.
 */
using System.Collections;
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.UI;
using TheRegulars;
using TheRegulars.Data;
using TheRegulars.Engine;
using UnityEngine;

namespace Program.Tests;

public class TheRegularsTests
{
    // The mod keeps its state in statics, as one game process would; a new test is a new process.
    internal static void ResetStatics()
    {
        // Each field is put back to the value a fresh process would have. Otherwise settings, the
        // ledger, paused features and the order cross-check would carry over between tests.
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(Settings).GetField("_category", F).SetValue(null, null);
        typeof(VisitLedger).GetField("_loaded", F).SetValue(null, false);
        ((IDictionary)typeof(VisitLedger).GetField("Records", F).GetValue(null)).Clear();
        ((IList)typeof(Guard).GetField("Paused", F).GetValue(null)).Clear();
        ((HashSet<string>)typeof(Guard).GetField("PausedSet", F).GetValue(null)).Clear();
        // The paused view is reset to an empty array to match the cleared Paused list and set.
        typeof(Guard).GetField("_pausedView", F).SetValue(null, Array.Empty<string>());
        typeof(NextPick).GetField("_crossChecked", F).SetValue(null, false);
    }

    private static TestHost Start(string cfg = null, Action<TestHost> beforeStart = null)
    {
        // Statics are cleared before the host is built, so the mod's loading starts from the reset
        // values.
        ResetStatics();
        var t = new TestHost(new[] { typeof(RegularsMod).Assembly });
        // Settings go into the mod's own file under a [TheRegulars] header, not into
        // MelonPreferences.cfg.
        if (cfg != null) File.WriteAllText(Path.Combine(t.Root, "UserData", "TheRegulars.cfg"), "[TheRegulars]\n" + cfg + "\n");
        // beforeStart runs after the host's root exists but before Start, so a test can put files
        // where the mod reads them at startup.
        beforeStart?.Invoke(t);
        t.Host.Start();
        // One second of host time lets the mod finish its startup work before any assertion.
        t.Host.RunFor(1f);
        return t;
    }

    private static SpecialCustomerManager Mgr => NetworkSingleton<SpecialCustomerManager>.Instance;
    private static SpecialCustomerSaveData Data => Mgr._currentData;
    /// <summary>
    /// Each shown notification is flattened to "Title: Subtitle", the form the alert assertions
    /// compare against.
    /// </summary>
    private static List<string> Shown => NotificationsManager.Instance.Shown.Select(n => n.Title + ": " + n.Subtitle).ToList();

    /// <summary>One night: the sleep, the post-sleep step and the wait after waking.</summary>
    private static void Sleep(TestHost t, int nights = 1)
    {
        for (int i = 0; i < nights; i++)
        {
            NetworkSingleton<SleepController>.Instance.StartSleep();
            // 2.8 s of host time are run for each StartSleep, and nights are run one after
            // another.
            t.Host.RunFor(2.8f);
        }
    }

    /// <summary>Past the fixed first visit, every crew has visited once; the wait ends tonight.</summary>
    private static void LaterGame(float chance = 1f)
    {
        NetworkSingleton<TimeManager>.Instance.ElapsedDays = 20;
        int days = 5;
        // Waits are set to 5, 6, 7, 8 in GroupData order, so each crew has a different wait and
        // the game's longest-waiting pick is fixed.
        foreach (var g in Data.GroupData) { g.VisitCount = 1; g.DaySinceLastVisit = days++; }
        // One day left with chance 1 means the next sleep ends the wait and the roll succeeds.
        Data.DaysLeftInPhase = 1;
        Data.ChanceToAppear = chance;
    }

    [Fact]
    public void Engine_follows_a_visit_through_the_nights_and_builds_the_snapshot()
    {
        using var t = Start();
        var events = new List<string>();
        // The handlers are kept in locals so the finally block can unsubscribe them from the
        // static events, which outlive this host.
        Action<string> arrived = id => events.Add("arrived " + id), left = id => events.Add("left " + id);
        CrewEvents.Arrived += arrived;
        CrewEvents.Left += left;
        try
        {
            var s = Crews.Now;
            Assert.True(s.Ready && s.IsHost);
            Assert.Equal(4, Crews.All.Count);
            // At start the crews are quiet with 7 sleeps left, and picks begin in 7 sleeps.
            Assert.Equal((CrewPhase.Quiet, 7, 7), (s.Phase, s.SleepsLeft, s.SleepsUntilRolls));
            // Before the first visit the forecast is certain: hippies with chance 1.
            Assert.Equal(("hippies", 1f), Crews.Now.LikelyNext.Single());
            LaterGame();
            Sleep(t);
            s = Crews.Now;
            // One sleep after LaterGame the party bus is coming, 3 sleeps out.
            Assert.Equal((CrewPhase.Coming, "partybus", 3), (s.Phase, s.ActiveCrewId, s.SleepsLeft));
            Sleep(t, 3);
            s = Crews.Now;
            Assert.Equal((CrewPhase.InTown, "partybus", 3), (s.Phase, s.ActiveCrewId, s.SleepsLeft));
            // The day's budget comes from the crew's own OrderPerDay for 3.
            Assert.Equal(Crews.Get("partybus").OrderPerDay(3), s.BudgetToday);
            Assert.NotNull(s.MeetPoint);
            Assert.Equal(new[] { "energizing" }, s.WantedEffectIds);
            Sleep(t, 3);
            s = Crews.Now;
            Assert.Equal(CrewPhase.Quiet, s.Phase);
            Assert.Null(s.ActiveCrewId);
            // LaterGame set VisitCount 1 and this visit adds one, giving 2.
            Assert.Equal(2, s.History.Single(h => h.CrewId == "partybus").Visits);
            // The events fire once each and in this order across the whole visit.
            Assert.Equal(new[] { "arrived partybus", "left partybus" }, events);
            Assert.Empty(t.Host.Errors);
        }
        finally
        {
            CrewEvents.Arrived -= arrived;
            CrewEvents.Left -= left;
        }
    }

    [Fact]
    public void First_visit_repair_fixes_the_hippies_id_and_notifies()
    {
        using var t = Start();
        // The first wait ends on this sleep. The repair then replaces the game's group id with
        // "hippies", sets calming and glowing, and sends a notification.
        Data.DaysLeftInPhase = 1;
        Data.ChanceToAppear = 1f;
        Sleep(t);
        Assert.Equal("hippies", Data.GroupId);
        Assert.Equal(new[] { "calming", "glowing" }, Data.DesiredEffects.ToArray());
        Assert.Contains(Shown, n => n.StartsWith("The Regulars fixed a visit: The game broke this visit. The Hippies are on the way."));
        Assert.Equal(1, TheRegulars.Services.History.RepairsThisSave);
        Sleep(t, 3);
        // With the repair the crew sets up camp after three more nights, unlike the next test.
        Assert.True(Mgr._currentCamp);
    }

    [Fact]
    public void Without_the_repair_the_first_visit_never_sets_up_camp()
    {
        using var t = Start("FixFirstVisit = false");
        Data.DaysLeftInPhase = 1;
        Data.ChanceToAppear = 1f;
        Sleep(t, 4);
        // Without the repair the id stays "Hippies" and the phase reaches AtLocation, yet no camp
        // is made.
        Assert.Equal(("Hippies", SpecialCustomerPhase.AtLocation), (Data.GroupId, Data.Phase));
        Assert.False(Mgr._currentCamp);
    }

    [Fact]
    public void Sleep_watchdog_moves_a_skipped_night_along_and_alerts()
    {
        using var t = Start();
        Sleep(t);
        // A normal sleep counts 7 down to 6 without the watchdog firing.
        Assert.Equal(6, Data.DaysLeftInPhase);
        Assert.Equal(0, SleepWatchdog.Fires);
        // A stuck phase transition makes the game skip tonight's step. The watchdog counts 6 → 5
        // itself, clears the flag and shows an alert.
        Mgr._inPhaseTransition = true;
        Sleep(t);
        Assert.Equal(1, SleepWatchdog.Fires);
        Assert.Equal(5, Data.DaysLeftInPhase);
        Assert.False(Mgr._inPhaseTransition);
        Assert.Contains("The game skipped special customers tonight: The Regulars caught it", Shown);
    }

    [Fact]
    public void Timing_settings_set_the_first_wait_warning_stay_and_between_nights()
    {
        using var t = Start("FirstVisitDelay = 2\nWarningNights = 1\nStayNights = 1\nNightsBetweenVisits = 2\nGuaranteedWhenDue = true\nOrderSizePercent = 200");
        // FirstVisitDelay 2 replaces the usual 7-night first wait.
        Assert.Equal(2, Data.DaysLeftInPhase);
        Sleep(t);
        Assert.Equal(1, Crews.Now.SleepsUntilRolls);
        // GuaranteedWhenDue sets tonight's chance to 1 once the rolls are due.
        Assert.Equal(1f, Crews.Now.ChanceTonight);
        Sleep(t);
        // WarningNights 1 gives one night of Coming.
        Assert.Equal((SpecialCustomerPhase.Coming, "hippies", 1), (Data.Phase, Data.GroupId, Data.DaysLeftInPhase));
        Sleep(t);
        Assert.Equal((SpecialCustomerPhase.AtLocation, 1), (Data.Phase, Data.DaysLeftInPhase));
        // StayNights 1 gives one night in town. OrderSizePercent 200 makes the day's budget 16.
        Assert.Equal(16, Crews.Now.BudgetToday);
        Sleep(t);
        // After the stay the wait before the next visit is NightsBetweenVisits, 2.
        Assert.Equal((SpecialCustomerPhase.Waiting, 2), (Data.Phase, Data.DaysLeftInPhase));
    }

    [Fact]
    public void Order_size_scales_the_crews_and_puts_them_back_at_scene_end()
    {
        using var t = Start("OrderSizePercent = 50");
        var bikers = Mgr._specialCustomerGroups[0];
        // At 50% the bikers' quantities are half of 4, 2, 20.
        Assert.Equal((2, 1, 10), (bikers.BaseBuyQuantity, bikers.AdditionalBuyQuantityPerRank, bikers.MaxBuyQuantity));
        Settings.OrderSizePercent = 150;
        t.Host.Frames(2);
        // At 150% they become 6, 3, 30. That is 1.5 × the unscaled 4, 2, 20, not 1.5 × the halved
        // values, so scaling always starts from the stored base.
        Assert.Equal((6, 3, 30), (bikers.BaseBuyQuantity, bikers.AdditionalBuyQuantityPerRank, bikers.MaxBuyQuantity));
        t.Host.LoadScene("Menu");
        // Loading the menu scene restores the unscaled 4, 2, 20.
        Assert.Equal((4, 2, 20), (bikers.BaseBuyQuantity, bikers.AdditionalBuyQuantityPerRank, bikers.MaxBuyQuantity));
    }

    [Fact]
    public void Skipped_crews_are_steered_away_and_credited_the_night()
    {
        using var t = Start("SkippedCrews = \"partybus, Businessmen bikers\"");
        LaterGame();
        Sleep(t);
        // Party bus has waited longest but is skipped, as are businessmen and bikers, so hippies
        // are picked.
        Assert.Equal("hippies", Data.GroupId);
        var bikers = Data.GroupData.ToArray().Single(g => g.GroupId == "bikers");
        // Bikers were skipped and still had the night counted: 5 from LaterGame becomes 6.
        Assert.Equal(6, bikers.DaySinceLastVisit);
        // The list is stored lower-case and comma-joined, and the space inside "Businessmen
        // bikers" splits it into two ids.
        Assert.Equal("partybus,businessmen,bikers", Settings.SkippedCrews);
    }

    [Fact]
    public void Only_servable_crews_leaves_the_crews_whose_drug_you_have()
    {
        using var t = Start("OnlyServableCrews = true\nSkippedCrews = \"hippies\"");
        // Servable-only filtering plus skipping hippies leaves just bikers allowed.
        Assert.Equal(new[] { "bikers" }, Steering.AllowedIds());
        LaterGame();
        Sleep(t);
        Assert.Equal("bikers", Data.GroupId);
    }

    [Fact]
    public void Alerts_tell_coming_in_town_last_night_and_left_with_the_cash_but_not_while_asleep()
    {
        using var t = Start();
        LaterGame();
        NetworkSingleton<SleepController>.Instance.StartSleep();
        // 1.5 s into the sleep, alerts are queued but none is shown while the player is asleep.
        t.Host.RunFor(1.5f);
        Assert.True(Alerts.QueuedCount > 0);
        Assert.Empty(Shown);
        t.Host.RunFor(1.5f);
        // After waking, the queued alert is shown exactly once.
        Assert.Equal("Party Bus is coming: They arrive in 3 sleeps · they buy MDMA", Shown.Single());
        Sleep(t, 3);
        Assert.Equal("Party Bus is in town: Up to 15 a day for 3 nights", Shown.Last());
        // A 12,500 deal is credited to the crew's visit and appears with a thousands separator
        // when they leave.
        Mgr.OnDealCompleted.Invoke(new SpecialCustomerDealReceipt { Leader = Mgr._leaderInstance, Seller = Player.Local, Payment = 12500 });
        Sleep(t, 2);
        Assert.Equal("Last night for the Party Bus: They leave when you sleep", Shown.Last());
        Sleep(t);
        Assert.Equal("Party Bus left town: You made $12,500 from them", Shown.Last());
    }

    [Fact]
    public void Late_joiner_gets_the_phase_and_a_guest_gets_a_map_pin()
    {
        using var t = Start();
        new GameObject("Remote player").AddComponent<Player>();
        // No join message yet after 2 s, but one by 3.5 s, so syncing a late joiner waits between
        // those times.
        t.Host.RunFor(2f);
        Assert.False(t.Logged("A player joined"));
        t.Host.RunFor(1.5f);
        Assert.True(t.Logged("A player joined: sent them the special-customer phase (0, 7 sleeps left)."));
        CrewActions.CallIn("hippies");
        Sleep(t);
        // IsServer is switched off to see the guest side, where the host-only send-away is refused
        // and the pin follows the group events. The finally block restores it because it is
        // static.
        InstanceFinder.IsServer = false;
        try
        {
            Mgr.OnGroupAdded.Invoke("hippies");
            t.Host.Frames(40);
            Assert.Equal((false, CrewPhase.InTown, "hippies"), (Crews.Now.IsHost, Crews.Now.Phase, Crews.Now.ActiveCrewId));
            var pin = GameObject.Find("TheRegulars_CrewPin").GetComponent<SpecialCustomerGroupPOI>();
            Assert.Equal("Hippies", pin.MainText);
            // The guest's pin sits on the camp's leader location and carries the crew name.
            Assert.Equal(Mgr._currentCamp.LeaderLocation.position, pin.transform.position);
            Assert.Equal("Only the host can send a crew away", CrewActions.SendAway().Message);
            Mgr.OnGroupRemoved.Invoke("hippies");
            Assert.False(GameObject.Find("TheRegulars_CrewPin"));
        }
        finally { InstanceFinder.IsServer = true; }
    }

    [Fact]
    public void Alerts_off_shows_nothing()
    {
        using var t = Start("Alerts = false");
        LaterGame();
        Sleep(t);
        Assert.Empty(Shown);
    }

    [Fact]
    public void Crew_actions_call_in_send_away_and_mark_on_map()
    {
        using var t = Start();
        Assert.Equal("They're not in town", CrewActions.MarkOnMap("bikers").Message);
        // With nobody in town, CanSendAway refuses and its out reason tells why.
        Assert.False(CrewActions.CanSendAway(out var reason));
        Assert.Equal("Nobody is in town", reason);
        var r = CrewActions.CallIn("bikers");
        Assert.True(r.Ok, r.Message);
        Assert.Equal("Called in. The Bikers are coming after your next sleep.", r.Message);
        t.Host.Frames(2);
        // While the bikers are on the way, another crew cannot be called, and the bikers cannot be
        // called again.
        Assert.False(CrewActions.CanCallIn("hippies", out reason));
        Assert.Equal("One crew at a time — the Bikers are already on their way.", reason);
        Assert.False(CrewActions.CanCallIn("bikers", out reason));
        Assert.Equal("They already arrive when you sleep", reason);
        Sleep(t);
        Assert.Equal(CrewPhase.InTown, Crews.Now.Phase);
        Assert.True(CrewActions.MarkOnMap("bikers").Ok);
        r = CrewActions.SendAway();
        Assert.Equal((true, "The Bikers leave when you sleep."), (r.Ok, r.Message));
        // Sending away sets DaysLeftInPhase to 1, so they leave at the next sleep, and the ledger
        // marks the visit as sent away.
        Assert.Equal(1, Data.DaysLeftInPhase);
        Assert.True(VisitLedger.Current.SentAway);
        Settings.AllowCallIn = false;
        // With AllowCallIn off, a call-in is refused with the settings message.
        Assert.Equal("Call-ins are turned off in settings", CrewActions.CallIn("hippies").Message);
        Sleep(t);
        Assert.Equal(CrewPhase.Quiet, Crews.Now.Phase);
    }

    [Fact]
    public void History_is_kept_per_save_and_an_unreadable_file_is_set_aside()
    {
        string saves = null;
        using var t = Start(beforeStart: h =>
        {
            saves = Path.Combine(h.Root, "UserData", "TheRegulars", "saves");
            Directory.CreateDirectory(saves);
            // A history file with broken JSON is placed before start; the mod sets it aside as
            // .bad and starts with empty history.
            File.WriteAllText(Path.Combine(saves, "Saves_SaveGame_1.json"), "{ not json");
        });
        Assert.Empty(TheRegulars.Services.History.Visits);
        Assert.True(File.Exists(Path.Combine(saves, "Saves_SaveGame_1.json.bad")));
        CrewActions.CallIn("hippies");
        Sleep(t);
        Mgr.OnDealCompleted.Invoke(new SpecialCustomerDealReceipt { Leader = Mgr._leaderInstance, Seller = Player.Local, Payment = 300 });
        // 2.5 s after the deal, the per-save JSON and the engine TSV have been written.
        t.Host.RunFor(2.5f);
        var json = File.ReadAllText(Path.Combine(saves, "Saves_SaveGame_1.json"));
        Assert.Contains("\"CrewId\": \"hippies\"", json);
        Assert.Contains("\"Cash\": 300", json);
        var tsv = File.ReadAllText(Path.Combine(t.Root, "UserData", "TheRegulars", "engine-visits.tsv"));
        Assert.Contains("\thippies\t3\t3\t", tsv);
        // TotalFrom matches the crew id regardless of case.
        Assert.Equal(300, TheRegulars.Services.History.TotalFrom("HIPPIES"));
    }

    [Fact]
    public void Stay_after_loading_counts_from_the_recorded_visit()
    {
        using var t = Start("StayNights = 5");
        CrewActions.CallIn("hippies");
        Sleep(t, 2);
        // StayNights 5 after a call-in and two sleeps leaves 4.
        Assert.Equal(4, Data.DaysLeftInPhase);
        t.Host.LoadScene("Menu");
        t.Host.LoadScene("Main");
        // After a reload the game's data claims 3 days left, and within 1 s the mod puts back the
        // 4 from its recorded visit.
        Mgr._currentData = new SpecialCustomerSaveData { Phase = SpecialCustomerPhase.AtLocation, GroupId = "hippies", DaysLeftInPhase = 3 };
        t.Host.RunFor(1f);
        Assert.Equal(4, Data.DaysLeftInPhase);
    }

    [Fact]
    public void Products_match_wanted_drugs_and_effects()
    {
        using var t = Start();
        var best = TheRegulars.Services.Products.BestFor("bikers", 3).Single();
        // Blue glass is the bikers' best product for 3 units: two matching effects, multiplier
        // 1.8, about 126 a unit.
        Assert.Equal(("blue_glass", 2, 1.8f, 126), (best.ProductId, best.Matches, best.Multiplier, best.EstPricePerUnit));
        Assert.Equal(new[] { "energizing", "focused" }, TheRegulars.Services.Products.MatchingEffectIds("bikers"));
        Assert.False(TheRegulars.Services.Products.CanServe("businessmen"));
        // An unknown crew id yields no products rather than failing.
        Assert.Empty(TheRegulars.Services.Products.BestFor("nobody", 3));
    }

    [Fact]
    public void Forecast_names_the_two_longest_waiting_allowed_crews()
    {
        using var t = Start("SkippedCrews = \"partybus\"");
        LaterGame();
        t.Host.RunFor(1f);
        // With party bus skipped, the two allowed crews that waited longest after LaterGame are
        // hippies and businessmen, given 0.7 and 0.3.
        Assert.Equal(new[] { ("hippies", 0.7f), ("businessmen", 0.3f) }, Crews.Now.LikelyNext);
    }

    [Fact]
    public void Debug_dump_and_a_paused_feature()
    {
        using var t = Start("DebugKey = true");
        // F10 only dumps because DebugKey is on; the dump includes the game's pick order and a
        // check that the mod's copy of it agrees.
        StandInInput.Press(KeyCode.F10);
        t.Host.Frame();
        StandInInput.Release(KeyCode.F10);
        Assert.True(t.Logged("===== The Regulars debug dump (F10) ====="));
        Assert.True(t.Logged("Game pick order (shuffle + absence)"));
        Assert.True(t.Logged("Next-crew order check: the game's shuffle and the built-in copy agree."));
        // A throwing action run through Guard pauses that feature, which shows in the snapshot and
        // the log.
        Guard.Run("Alerts", () => throw new InvalidOperationException("boom"));
        Assert.True(Guard.IsPaused("Alerts"));
        t.Host.Frames(40);
        Assert.Equal(new[] { "Alerts" }, Crews.Now.PausedFeatures);
        Assert.True(t.Logged("\"Alerts\" hit an error and is paused until you restart the game."));
        // Clears Host.Errors after the deliberate failure.
        t.Host.Errors.Clear();
    }

    [Fact]
    public void Settings_live_in_their_own_file_and_are_saved_shortly_after_a_change()
    {
        using var t = Start("StayNights = 40\nOrderSizePercent = 137");
        var file = Path.Combine(t.Root, "UserData", "TheRegulars.cfg");
        // The out-of-range 40 and 137 come back as 7 and 125, and the file is rewritten with the
        // corrected value.
        Assert.Equal((7, 125), (Settings.StayNights, Settings.OrderSizePercent));
        Assert.Contains("StayNights = 7", File.ReadAllText(file));
        Settings.WarningNights = 2;
        t.Host.Frame();
        // A change is not saved on the next frame. After 600 ms and a frame it is, so saves are
        // delayed and batched.
        Assert.DoesNotContain("WarningNights = 2", File.ReadAllText(file));
        Thread.Sleep(600);
        t.Host.Frame();
        Assert.Contains("WarningNights = 2", File.ReadAllText(file));
    }
}

public class TheRegularsPhoneTests
{
    private static TestHost Start(string cfg = null)
    {
        typeof(TheRegularsTests).GetMethod("ResetStatics", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // The app installer's static watch is cleared too, so each test installs the phone app
        // again.
        typeof(TheRegulars.Phone.Kit.KitPhoneAppInstaller).GetField("_watch", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        var t = new TestHost(new[] { typeof(RegularsMod).Assembly });
        if (cfg != null) File.WriteAllText(Path.Combine(t.Root, "UserData", "TheRegulars.cfg"), "[TheRegulars]\n" + cfg + "\n");
        t.Host.Start();
        t.Host.RunFor(1f);
        return t;
    }

    private static GameObject OpenApp(TestHost t)
    {
        PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.SetIsOpen(true);
        PlayerSingleton<Il2CppScheduleOne.UI.Phone.HomeScreen>.Instance.transform.Find("AppIcons/TheRegulars_App").GetComponent<UnityEngine.UI.Button>().Press();
        // The app is read 1.2 s after the icon press, once it has opened.
        t.Host.RunFor(1.2f);
        return PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.transform.Find("phone/AppsCanvas/TheRegulars_App").gameObject;
    }

    /// <summary>
    /// Empty labels are dropped so the assertions see only visible wording.
    /// </summary>
    private static List<string> Texts(GameObject root) => root.GetComponentsInChildren<Il2CppTMPro.TMP_Text>().Select(x => x.text).Where(x => x.Length > 0).ToList();

    private static UnityEngine.UI.Button ButtonWith(GameObject root, string label) =>
        root.GetComponentsInChildren<UnityEngine.UI.Button>().Last(b => b.GetComponentsInChildren<Il2CppTMPro.TMP_Text>().Any(x => x.text == label));

    private static void Tap(TestHost t, GameObject app, string label)
    {
        ButtonWith(app, label).Press();
        // 1.2 s after each tap lets the page or sheet settle before texts are read.
        t.Host.RunFor(1.2f);
    }

    [Fact]
    public void App_opens_from_the_home_screen_in_portrait_and_back_steps_inside_it()
    {
        using var t = Start();
        var app = OpenApp(t);
        Assert.True(app.activeSelf);
        // The app opens upright, with no z rotation.
        Assert.Equal(0f, app.transform.localEulerAngles.z);
        Tap(t, app, "Crews");
        Tap(t, app, "Bikers");
        Assert.Contains("Never visited", Texts(app));
        Assert.Equal(TheRegulars.Phone.TabId.Crews, TheRegulars.Phone.AppShell.Current.CurrentTab);
        Assert.True(TheRegulars.Phone.AppShell.Current.CanGoBack);
        // The first Exit steps back within the app and leaves it open; only the second closes it.
        Il2CppScheduleOne.GameInput.Exit();
        t.Host.RunFor(1f);
        Assert.False(TheRegulars.Phone.AppShell.Current.CanGoBack);
        Assert.True(app.activeSelf);
        Il2CppScheduleOne.GameInput.Exit();
        Assert.False(app.activeSelf);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Overview_shows_the_hero_countdown_its_call_to_action_and_the_paused_banner()
    {
        using var t = Start();
        var app = OpenApp(t);
        var texts = Texts(app);
        Assert.Contains("Next crew picked", texts);
        Assert.Contains("in 7 sleeps", texts);
        Tap(t, app, "See crews");
        Assert.Equal(TheRegulars.Phone.TabId.Crews, TheRegulars.Phone.AppShell.Current.CurrentTab);
        Tap(t, app, "Overview");
        // Tripping the guard directly shows a paused banner on the overview within 1.5 s.
        Guard.Trip("Alerts", new InvalidOperationException("boom"));
        t.Host.RunFor(1.5f);
        Assert.Contains(Texts(app), x => x.Contains("Alerts") && x.Contains("paused"));
        t.Host.Errors.Clear();
    }

    [Fact]
    public void Crew_detail_calls_in_and_sends_away_with_a_confirm_sheet_and_a_toast()
    {
        using var t = Start();
        var app = OpenApp(t);
        Tap(t, app, "Crews");
        Tap(t, app, "Bikers");
        var texts = Texts(app);
        Assert.Contains("Energizing", texts);
        Assert.Contains("Blue Glass", texts);
        Assert.Contains("Bikers Member 1", texts);
        Tap(t, app, "Call them in");
        Assert.Contains("Call the Bikers in?", Texts(app));
        Tap(t, app, "Call them in");
        Assert.Contains("Called in. The Bikers are coming after your next sleep.", Texts(app));
        // Three days left on the coming phase makes "Bring them sooner" available, and confirming
        // it brings arrival to the next sleep.
        NetworkSingleton<SpecialCustomerManager>.Instance._currentData.DaysLeftInPhase = 3;
        t.Host.RunFor(1.5f);
        Tap(t, app, "Bring them sooner");
        Assert.Contains("Bring the Bikers sooner?", Texts(app));
        Tap(t, app, "Bring them sooner");
        Assert.Contains("The Bikers are coming sooner. They arrive after your next sleep.", Texts(app));
        NetworkSingleton<SleepController>.Instance.StartSleep();
        t.Host.RunFor(3f);
        Assert.Equal(CrewPhase.InTown, Crews.Now.Phase);
        Assert.Contains("Left to buy today", Texts(app));
        Assert.Contains("3 nights left", Texts(app));
        Tap(t, app, "Send them away");
        // The send-away confirm sheet labels its button "Send away", not the trigger's wording.
        Tap(t, app, "Send away");
        Assert.Contains("The Bikers leave when you sleep.", Texts(app));
        Tap(t, app, "Show on map");
        Assert.Contains("Marked on your map", Texts(app));
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Guests_see_the_host_only_controls_disabled()
    {
        using var t = Start();
        var app = OpenApp(t);
        InstanceFinder.IsServer = false;
        try
        {
            Tap(t, app, "Crews");
            Tap(t, app, "Bikers");
            // Guests see the host-only buttons but cannot use them, and a "Host only" note is
            // shown.
            Assert.False(ButtonWith(app, "Call them in").IsInteractable());
            Assert.Contains("Host only", Texts(app));
        }
        finally { InstanceFinder.IsServer = true; }
    }

    [Fact]
    public void Calendar_shows_the_coming_nights()
    {
        using var t = Start();
        var app = OpenApp(t);
        Tap(t, app, "Calendar");
        var texts = Texts(app);
        Assert.Contains("Picks start in 7 sleeps", texts);
        // Before the first visit the calendar gives hippies 100%.
        Assert.Contains("Hippies — 100%", texts);
    }

    [Fact]
    public void Settings_page_has_every_preference_and_about()
    {
        using var t = Start();
        var app = OpenApp(t);
        Tap(t, app, "Settings");
        var texts = Texts(app);
        foreach (var label in new[] { "Fix the first visit", "Sleep watchdog", "Sync late joiners", "Map pin for co-op players", "Alerts",
            "First visit delay", "Nights between visits", "Skip the luck roll", "Warning nights", "Stay nights", "Order size", "Party Bus", "Only crews I can serve",
            "Call-ins and send-aways", "Version 1.0.0" })
            Assert.Contains(label, texts);
        var alerts = app.GetComponentsInChildren<Il2CppTMPro.TMP_Text>().First(x => x.text == "Alerts").transform;
        while (alerts.GetComponentInChildren<UnityEngine.UI.Button>() == null) alerts = alerts.parent;
        alerts.GetComponentInChildren<UnityEngine.UI.Button>().Press();
        t.Host.Frame();
        // Pressing the toggle turns alerts off on the next frame.
        Assert.False(Settings.Alerts);
        Assert.Empty(t.Host.Errors);
    }
}
