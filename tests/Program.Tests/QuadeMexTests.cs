/*
 * Runs the mod end to end inside a TestHost that loads the mod's assembly, plus any extra
 * assemblies a test names, and advances the game loop one frame at a time. Each test goes through
 * Start, which uses reflection to reset the mod's static fields before it builds the host. The
 * test then sets preferences or Main state and acts as a player would: it accepts offers through
 * DealWindowSelector, taps keys or gamepad buttons, and clicks drawn GUI text. Every simulated
 * input is followed by a few frames, so the mod's per-frame handlers react before the asserts read
 * contracts, drawn items, log lines or the saved preferences file.
 */
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using QuadeMex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using GameStandIn;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class QuadeMexTests
{
    /// <summary>
    /// Returns a started host, and the caller disposes it with using. The mod's own assembly always
    /// comes first and extra assemblies follow in the order given.
    /// </summary>
    private static TestHost Start(params Assembly[] more)
    {
        // The mod's statics outlive a host; clear what a finished test leaves behind (time restarts at zero with each host).
        Set(typeof(InputBlockGate), "_suppressHeldUntilFrame", -1);
        Set(typeof(InputBlockGate), "_suppressHeldUntilRealtime", -1f);
        Set(typeof(InputBlockGate), "_forceReleaseUntilRealUp", false);
        Set(typeof(NativeScreenBlocker), "_isRegistered", false);
        Set(typeof(Main), "_gameInputBlocked", false);
        Set(typeof(UIManager), "_lastPositionUpdateTime", 0f);
        Set(typeof(UIManager), "_lastSaveTime", 0f);
        Set(typeof(NPCTracker), "_lastGreetingClearTime", 0f);
        Set(typeof(LocationPickerUI), "_isActive", false);
        Set(typeof(LocationPickerUI), "_waitingForMouseRelease", false);
        Set(typeof(LocationPickerUI), "_lastSearchCharTime", -1f);
        // This is game state rather than a mod static, but the Escape and input-blocking tests
        // assert on it, so it must start false.
        GameInput.IsTyping = false;
        var t = new TestHost(new[] { typeof(Main).Assembly }.Concat(more).ToArray());
        t.Host.Start();
        return t;
    }

    /// <summary>
    /// The fields are private statics, so there is no instance and the target is null. A renamed
    /// field makes GetField return null, and the call then throws, so an outdated reset list fails
    /// at once.
    /// </summary>
    private static void Set(Type type, string field, object value) => type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

    /// <summary>
    /// Looks the customer up again on each call, so asserts read current contract state. First
    /// throws if no unlocked customer has that NPC object name.
    /// </summary>
    private static Customer Customer(string name) => Il2CppScheduleOne.Economy.Customer.UnlockedCustomers.First(c => c.NPC.name == name);
    /// <summary>
    /// Null while the picker is still open or after a cancel. Some tests therefore assert on
    /// CurrentContract directly.
    /// </summary>
    private static string Loc(Customer c) => c.CurrentContract?.DeliveryLocation?.LocationName;
    /// <summary>
    /// Throws KeyNotFoundException for a name the LocationManager table does not hold.
    /// </summary>
    private static string Guid(string location) => LocationManager.locationGuids[location];

    /// <summary>The player accepts the customer's offer in the messages app and picks the delivery window.</summary>
    private static void Accept(TestHost t, Customer c, EDealWindow window = EDealWindow.Morning)
    {
        // Opens the real window selector so the acceptance goes through the same callback a
        // player's click would reach.
        var selector = Object.FindObjectOfType<DealWindowSelector>();
        // The callback is the customer's own PlayerAcceptedContract, which is where the mod steps
        // in, either redirecting at once or opening the picker.
        selector.SetIsOpen(true, new MSGConversation(c.NPC), new Action<EDealWindow>(c.PlayerAcceptedContract));
        selector.ButtonClicked(window);
        // Four frames give the mod time to redirect or to open and draw the picker before the
        // caller asserts.
        t.Host.Frames(4);
    }

    private static void Auto(Main.DealMode mode)
    {
        // Clears both the saved preference and the live Main.UsePopupMode flag, so accepted deals
        // are redirected at once with no picker.
        Main.prefMode.Value = mode;
        Main.prefUsePopupMode.Value = false;
        Main.UsePopupMode = false;
    }

    private static void Tap(TestHost t, KeyCode key, int frames = 1)
    {
        // The key is held for exactly one frame and then released, so handlers see a single press
        // and do not repeat it.
        StandInInput.Press(key);
        t.Host.Frame();
        StandInInput.Release(key);
        // The extra frames after release let effects such as confirming and closing the picker
        // finish.
        t.Host.Frames(frames);
    }

    private static void Tap(TestHost t, ButtonControl button, int frames = 1)
    {
        // Same one-frame press as the keyboard Tap, applied to a gamepad control.
        button.SetPressed(true);
        t.Host.Frame();
        button.SetPressed(false);
        t.Host.Frames(frames);
    }

    private static void Click(TestHost t, string text, int frames = 2)
    {
        // Clicks the drawn item whose text matches. The two following frames let the GUI process
        // the click and redraw.
        StandInGui.Click(text);
        t.Host.Frames(frames);
    }

    /// <summary>
    /// Picks the nth drawn item with exactly this text. ElementAt throws when there are fewer
    /// matches, which matters where the same label is drawn twice.
    /// </summary>
    private static StandInGui.Item Drawn(string text, int nth = 0) => StandInGui.Drawn.Where(d => d.Text == text).ElementAt(nth);

    // ---- Job 1: redirect by mode ----

    [Fact]
    public void Closest_mode_sends_accepted_deals_to_the_nearest_location_with_room_skipping_banned_ones()
    {
        using var t = Start();
        Auto(Main.DealMode.Closest);
        // With a cap of one, each accepted deal fills its location. The next deal must move
        // further out, and Park is skipped because it is banned.
        Main.prefMaxContractsPerLocation.Value = 1;
        Main.BannedLocations.Add("Park");
        Accept(t, Customer("Beth"));
        Accept(t, Customer("Chloe"));
        // The third deal uses a different window, to check that the window survives the redirect.
        Accept(t, Customer("Doris"), EDealWindow.Night);
        Assert.Equal("Docks", Loc(Customer("Beth")));
        Assert.Equal("Motel", Loc(Customer("Chloe")));
        Assert.Equal("Church", Loc(Customer("Doris")));
        Assert.Equal(EDealWindow.Night, Customer("Doris").CurrentContract.DeliveryWindow);
        // Acceptance consumes the offer, so nothing is left pending for the first customer.
        Assert.Null(Customer("Beth").OfferedContractInfo);
        // Three deals were accepted but only two are counted, so the counter does not rise on
        // every acceptance.
        Assert.Equal(2, Statistics.totalRedirected);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Random_mode_leaves_the_offered_location()
    {
        using var t = Start();
        Auto(Main.DealMode.Random);
        Accept(t, Customer("Beth"));
        // Church is where this customer's offer already pointed, so Random mode changes nothing
        // and opens no picker.
        Assert.Equal("Church", Loc(Customer("Beth")));
        Assert.False(LocationPickerUI.IsActive);
    }

    [Fact]
    public void Choose_and_favorites_modes_fall_back_to_the_sort_order_when_their_pick_is_full_or_banned()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Choose;
        Main.prefSelectedLocation.Value = "Gas Station";
        // Choose mode returns the stored selection whatever the position.
        Assert.Equal("Gas Station", LocationResolver.Resolve(Vector3.zero));
        Main.BannedLocations.Add("Gas Station");
        // With the selection banned, the resolver falls back to the nearest free location from the
        // origin.
        Assert.Equal("Docks", LocationResolver.Resolve(Vector3.zero));

        Main.prefMode.Value = Main.DealMode.Favorites;
        // Favorites are a comma-separated string, and the spaces after commas are tolerated.
        Main.prefFavoriteLocations.Value = "Park, Church";
        Assert.Equal("Park", LocationResolver.Resolve(new Vector3(70, 0, 0)));
        Main.prefMaxContractsPerLocation.Value = 1;
        Auto(Main.DealMode.Favorites);
        Accept(t, Customer("Beth"));
        Accept(t, Customer("Chloe"));
        // With a cap of one, the first favorite fills and the second deal moves to the next
        // favorite in list order.
        Assert.Equal(new[] { "Park", "Church" }, new[] { Loc(Customer("Beth")), Loc(Customer("Chloe")) });
        // Once both favorites are full, the fallback is the plain sort order, and nearest from the
        // origin is Docks.
        Assert.Equal("Docks", LocationResolver.Resolve(Vector3.zero));
    }

    [Fact]
    public void Distributing_closest_deals_follows_the_sort_priority()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Closest;
        Main.prefDistributeDeals.Value = true;
        Main.prefSortMode.Value = Main.LocationSortMode.Alphabetical;
        // When distributing, the sort mode picks among free locations instead of distance, and
        // alphabetical order puts Church first.
        Assert.Equal("Church", LocationResolver.Resolve(Vector3.zero));
        Main.prefSortMode.Value = Main.LocationSortMode.Favorites;
        Main.prefFavoriteLocations.Value = "Motel, Gas Station";
        // Favorites sort puts the first listed favorite, Motel, ahead even though Docks is nearer.
        Assert.Equal("Motel", LocationResolver.Resolve(Vector3.zero));
        Main.prefDistributeDeals.Value = false;
        // With distributing off, plain distance decides again.
        Assert.Equal("Docks", LocationResolver.Resolve(Vector3.zero));
    }

    [Fact]
    public void Closest_random_picks_only_within_the_nearest_pool()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.ClosestRandom;
        Main.prefClosestRandomPoolSize.Value = 2;
        // Three hundred draws are enough to see both members of a two-location pool, and the set
        // must hold nothing else.
        var picks = Enumerable.Range(0, 300).Select(_ => LocationResolver.Resolve(Vector3.zero)).ToHashSet();
        Assert.Equal(new HashSet<string> { "Docks", "Motel" }, picks);
        Main.prefClosestRandomPoolSize.Value = 1;
        // A pool size of 1 is read back as 2, so the effective pool never drops below two.
        Assert.Equal(2, Main.ClosestRandomPoolSize);
    }

    [Fact]
    public void HighBaller_auto_accepts_are_redirected_and_tracked()
    {
        // Loading the extra assembly lets the mod find and patch DelayedScheduler at start, which
        // the log line confirms.
        using var t = Start(typeof(HighBaller.DelayedScheduler).Assembly);
        Auto(Main.DealMode.Closest);
        Assert.True(t.Logged("DelayedScheduler patched"));
        // Building the scheduler is enough to auto-accept the deal, and the mod redirects it with
        // no player action.
        new HighBaller.DelayedScheduler(Customer("Beth"), EDealWindow.Afternoon);
        Assert.Equal("Docks", Loc(Customer("Beth")));
        // Auto-accepted customers are tracked by GUID string for the greeting skip, just like
        // accepts made by hand.
        Assert.Contains(Customer("Beth").NPC.GUID.ToString(), NPCTracker.greetingSkipNPCs);
        Assert.True(t.Logged("AUTO - Beth at Docks"));
    }

    // ---- Job 2: the location picker ----

    [Fact]
    public void Accepting_opens_the_picker_whose_keyboard_choice_becomes_the_delivery_location()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Closest;
        // A cap of two makes the row's load read 0/2.
        Main.prefMaxContractsPerLocation.Value = 2;
        Accept(t, Customer("Beth"), EDealWindow.Night);
        Assert.True(LocationPickerUI.IsActive);
        // No contract exists until the picker confirms, so the deal waits on the player's choice.
        Assert.Null(Customer("Beth").CurrentContract);
        Assert.True(StandInGui.WasDrawn("Beth") && StandInGui.WasDrawn("2x ogkush"));
        var docks = Drawn("Docks").Rect;
        // Items on one row are matched by vertical centres within 10 pixels of the location's
        // label.
        Assert.Contains(StandInGui.Drawn, d => d.Text == "10" && Mathf.Abs(d.Rect.center.y - docks.center.y) < 10);
        Assert.Contains(StandInGui.Drawn, d => d.Text == "0/2" && Mathf.Abs(d.Rect.center.y - docks.center.y) < 10);
        Tap(t, KeyCode.DownArrow);
        Tap(t, KeyCode.DownArrow);
        // After two steps down, Motel is the selection, as the confirm button text shows.
        Assert.True(StandInGui.WasDrawn("CONFIRM: Motel"));
        Tap(t, KeyCode.Return, 4);
        Assert.False(LocationPickerUI.IsActive);
        Assert.Equal("Motel", Loc(Customer("Beth")));
        // The window picked in the selector is carried through the picker into the final contract.
        Assert.Equal(EDealWindow.Night, Customer("Beth").CurrentContract.DeliveryWindow);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void A_deal_accepted_outside_the_messages_app_goes_through_the_picker_every_time()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Closest;
        var beth = Customer("Beth");
        // Called directly, without the messages app's selector, and the picker still opens.
        beth.PlayerAcceptedContract(EDealWindow.Night);
        t.Host.Frames(4);
        Click(t, "Park");
        Click(t, "CONFIRM: Park", 4);
        Assert.Equal("Park", Loc(beth));
        beth.HandoverChosen();
        // Ends the first contract and sets up a fresh offer, so a second acceptance can be checked
        // on its own.
        beth.OfferedContractInfo = new Il2CppScheduleOne.Quests.ContractInfo { DeliveryLocationGUID = Guid("Church") };
        beth.PlayerAcceptedContract(EDealWindow.Morning);
        t.Host.Frames(4);
        Assert.True(LocationPickerUI.IsActive);
        // The earlier choice of Park is not reused, and the picker opens again with no contract
        // yet.
        Assert.Null(beth.CurrentContract);
    }

    [Fact]
    public void Picker_rows_are_clicked_starred_and_confirmed_with_the_mouse()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Closest;
        Accept(t, Customer("Beth"));
        var park = Drawn("Park").Rect;
        // The star glyph on Park's row is found by position, because every row draws the same
        // glyph.
        var star = StandInGui.Drawn.First(d => d.Text == "☆" && Mathf.Abs(d.Rect.center.y - park.center.y) < 10);
        StandInGui.MouseClick(star.Rect.center);
        t.Host.Frames(2);
        Assert.Contains("Park", Main.FavoriteLocations);
        // Starring updates both the in-memory list and the saved preference string.
        Assert.Contains("Park", Main.prefFavoriteLocations.Value);
        Click(t, "Park");
        Click(t, "CONFIRM: Park", 4);
        Assert.Equal("Park", Loc(Customer("Beth")));
    }

    [Fact]
    public void Escape_cancels_the_picker_and_the_deal_stays_unaccepted()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Favorites;
        Accept(t, Customer("Beth"));
        // While the picker is open, the customer already counts as player-accepted.
        Assert.True(ContractTracking.IsPlayerAccepted(Customer("Beth").NPC.GUID.ToString()));
        Tap(t, KeyCode.Escape, 3);
        Assert.False(LocationPickerUI.IsActive);
        Assert.Null(Customer("Beth").CurrentContract);
        // Cancelling leaves the original offer as it was, still pointing at Church.
        Assert.Equal(Guid("Church"), Customer("Beth").OfferedContractInfo.DeliveryLocationGUID);
        Assert.False(ContractTracking.IsPlayerAccepted(Customer("Beth").NPC.GUID.ToString()));
        // Closing the picker also releases the typing flag, so game input works again.
        Assert.False(GameInput.IsTyping);
    }

    [Fact]
    public void Picker_sorts_by_name_and_search_narrows_to_one_row_that_enter_confirms()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Choose;
        Accept(t, Customer("Beth"));
        Click(t, "Name");
        // The Name header stores sort mode 3 in the popup preference.
        Assert.Equal(3, Main.prefPopupSortMode.Value);
        var names = World.DeliveryLocations.Select(l => l.name).ToArray();
        // Rows are read top to bottom by their y position and must come out in alphabetical order.
        Assert.Equal(names.OrderBy(n => n), StandInGui.Drawn.Where(d => names.Contains(d.Text)).OrderBy(d => d.Rect.y).Select(d => d.Text));
        var sortBar = Drawn("Name ▲").Rect;
        StandInGui.MouseClick(new Vector2(sortBar.xMax + 23, sortBar.center.y)); // the search button right of the sort buttons
        t.Host.Frame();
        Tap(t, KeyCode.M, 4);
        Tap(t, KeyCode.O, 4);
        // Typed letters appear as the lowercase search text.
        Assert.True(StandInGui.WasDrawn("mo"));
        // Only rows whose names match the query are still drawn.
        Assert.Equal(new[] { "Motel" }, StandInGui.Drawn.Where(d => names.Contains(d.Text)).Select(d => d.Text));
        // With one row left, Enter confirms it without any navigation.
        Tap(t, KeyCode.Return, 4);
        Assert.Equal("Motel", Loc(Customer("Beth")));
    }

    [Fact]
    public void Gamepad_moves_through_rows_changes_sort_and_confirms()
    {
        using var t = Start();
        var pad = Gamepad.Connect();
        Main.prefMode.Value = Main.DealMode.Closest;
        Accept(t, Customer("Beth"));
        Tap(t, pad.dpad.down);
        Tap(t, pad.dpad.down);
        Assert.True(StandInGui.WasDrawn("CONFIRM: Motel"));
        Tap(t, pad.rightShoulder);
        // The right shoulder cycles the popup sort, here to Favorites.
        Assert.Equal((int)LocationPickerUI.PopupSortMode.Favorites, Main.prefPopupSortMode.Value);
        // South confirms the current selection, which is still Motel after the sort change.
        Tap(t, pad.buttonSouth, 4);
        Assert.Equal("Motel", Loc(Customer("Beth")));
    }

    // ---- Job 3: the main window ----

    [Fact]
    public void F1_opens_the_window_where_mode_cap_preset_and_mode_settings_are_set()
    {
        using var t = Start();
        Tap(t, KeyCode.F1);
        Assert.True(UIManager.IsUIOpen);
        Assert.True(StandInGui.WasDrawn("Smart Deal Location"));
        // Each click changes the live Main value at once, and the asserts read it before any save.
        Click(t, "Closest");
        Assert.Equal(Main.DealMode.Closest, Main.CurrentMode);
        Click(t, "Distribute deals across free locations");
        Assert.True(Main.DistributeDeals);
        Click(t, "A to Z");
        Assert.Equal(Main.LocationSortMode.Alphabetical, Main.SortMode);
        Click(t, "10");
        Assert.Equal(10, Main.MaxContractsPerLocation);
        // Picking this mode reveals the pool-size presets, which are drawn above the cap presets.
        Click(t, "Closest random (x3)");
        StandInGui.MouseClick(Drawn("5").Rect.center); // the pool preset, above the cap presets
        t.Host.Frames(2);
        Assert.Equal(5, Main.ClosestRandomPoolSize);
        Click(t, "Choose manually");
        // Choose mode shows a location list, and clicking a name stores it as the selection.
        Click(t, "Church");
        Assert.Equal("Church", Main.SelectedLocation);
        Tap(t, KeyCode.F1);
        Assert.False(UIManager.IsUIOpen);
    }

    [Fact]
    public void Window_lists_edit_favorites_and_bans_and_manage_tracked_npcs()
    {
        using var t = Start();
        Auto(Main.DealMode.Closest);
        Accept(t, Customer("Beth"));
        Tap(t, KeyCode.F1);
        // The header counts tracked NPCs, and the one auto-redirected deal makes it one.
        Assert.True(StandInGui.WasDrawn("NPC MANAGEMENT · 1 TRACKED"));
        Click(t, "Show list");
        // Show list writes the tracked NPCs to the log and does not draw them.
        Assert.True(t.Logged("TOTAL TRACKED: 1"));
        Click(t, "★ Favorites (0)");
        var motel = Drawn("Motel").Rect;
        // Rows here sit closer together, so a 5-pixel tolerance is used to match the star to the
        // Motel row.
        StandInGui.MouseClick(StandInGui.Drawn.First(d => d.Text == "☆" && Mathf.Abs(d.Rect.center.y - motel.center.y) < 5).Rect.center);
        t.Host.Frames(2);
        StandInGui.MouseClick(StandInGui.Drawn.First(d => d.Text == "Ban" && Mathf.Abs(d.Rect.center.y - Drawn("Park").Rect.center.y) < 5).Rect.center);
        t.Host.Frames(2);
        // A list with one entry is saved as the bare name, with no separators.
        Assert.Equal("Motel", Main.prefFavoriteLocations.Value);
        Assert.Equal("Park", Main.prefBannedLocations.Value);
        // The back button returns from the favorites page to the main page.
        Click(t, "<");
        Click(t, "Banned (1)");
        Click(t, "Unban");
        Assert.Empty(Main.BannedLocations);
    }

    [Fact]
    public void Settings_page_rebinds_keys_and_resets_settings()
    {
        using var t = Start();
        Tap(t, KeyCode.F1);
        Click(t, "Settings >");
        Assert.True(StandInGui.WasDrawn("HOTKEYS"));
        StandInGui.MouseClick(Drawn("Rebind").Rect.center);
        t.Host.Frames(2);
        Assert.True(StandInGui.WasDrawn("press a key"));
        // The next key pressed after Rebind becomes the menu key, and it is written to the
        // preferences file at once.
        Tap(t, KeyCode.F2, 2);
        Assert.Equal(KeyCode.F2, Main.ToggleKey);
        Assert.Contains("10_MenuKey = \"F2\"", File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg")));
        Click(t, "Enable deal selection popup");
        Assert.False(Main.UsePopupMode);
        Click(t, "Reset settings");
        // Reset brings back the defaults, with the popup on and window alpha at 0.85.
        Assert.True(Main.UsePopupMode);
        Assert.Equal(0.85f, Main.prefWindowAlpha.Value);
        Tap(t, KeyCode.F2);
        Assert.False(UIManager.IsUIOpen);
    }

    [Fact]
    public void Window_is_dragged_by_its_title_bar_and_resized_by_its_corner()
    {
        using var t = Start();
        Tap(t, KeyCode.F1);
        // The press on the title bar starts a drag, and the 50 by 30 delta moves the window to
        // (150, 130).
        StandInGui.MouseEvent(EventType.MouseDown, new Vector2(200, 110));
        StandInGui.MouseEvent(EventType.MouseDrag, new Vector2(250, 140), 0, new Vector2(50, 30));
        StandInGui.MouseEvent(EventType.MouseUp, new Vector2(250, 140));
        t.Host.Frame();
        // The press is measured from the moved window's corner. Dragging it out to (750, 930)
        // leaves a window 600 wide and 800 tall.
        StandInGui.MouseEvent(EventType.MouseDown, new Vector2(150 + 470, 130 + 690));
        StandInGui.MouseEvent(EventType.MouseDrag, new Vector2(150 + 600, 130 + 800));
        StandInGui.MouseEvent(EventType.MouseUp, new Vector2(150 + 600, 130 + 800));
        t.Host.Frame();
        Tap(t, KeyCode.F1);
        // The position and size are read after F1 closes the window.
        Assert.Equal(new[] { 150f, 130f, 600f, 800f }, new[] { Main.prefWindowX.Value, Main.prefWindowY.Value, Main.prefWindowWidth.Value, Main.prefWindowHeight.Value });
    }

    [Fact]
    public void Gamepad_combo_toggles_the_window_and_keeps_the_phone_shut()
    {
        using var t = Start();
        var pad = Gamepad.Connect();
        // Both shoulders stay held, so North is read as the open combo and East closes the window.
        pad.leftShoulder.SetPressed(true);
        pad.rightShoulder.SetPressed(true);
        Tap(t, pad.buttonNorth);
        Assert.True(UIManager.IsUIOpen);
        Phone.Instance.SetIsOpen(true);
        // While the window is open, attempts to open the phone are refused.
        Assert.False(Phone.Instance.IsOpen);
        Tap(t, pad.buttonEast);
        Assert.False(UIManager.IsUIOpen);
    }

    // ---- Job 4: multiplayer relay ----

    [Fact]
    public void A_guests_pick_in_the_picker_reaches_the_host_and_applies_when_the_deal_is_accepted()
    {
        using var t = Start();
        Main.prefMode.Value = Main.DealMode.Closest;
        // Being a guest is a static setting, so the finally block restores it even when an assert
        // fails.
        Il2CppFishNet.InstanceFinder.IsServer = false;
        try
        {
            Accept(t, Customer("Beth"), EDealWindow.Afternoon);
            Click(t, "Park");
            Click(t, "CONFIRM: Park", 4);
            // No redirect request value is left behind in the local player's synced values.
            Assert.False(Player.Local.SyncedValues.ContainsKey("SDL_REDIRECT_REQ_1"));
            Assert.True(t.Logged("[MANUAL-CLIENT] OK Beth (client 0)") && t.Logged("→ Redirected: Park"));
            Assert.Equal("Park", Loc(Customer("Beth")));
        }
        finally { Il2CppFishNet.InstanceFinder.IsServer = true; }
    }

    [Fact]
    public void Relay_rejects_window_mismatches_and_unknown_locations_and_passes_other_values()
    {
        using var t = Start();
        Auto(Main.DealMode.Random);
        // The request names Morning, but the deal is accepted at Night. The request is rejected
        // and the offered Church stands.
        DeliveryRedirectAuthority.SubmitRedirectRequest(Customer("Beth"), EDealWindow.Morning, true, "Gas Station");
        Accept(t, Customer("Beth"), EDealWindow.Night);
        Assert.Equal("Church", Loc(Customer("Beth")));
        Assert.True(t.Logged("windowMismatch=True"));
        // The request value holds three fields separated by bars, and a location GUID the table
        // lacks is rejected and logged.
        Player.Local.SendValue("SDL_REDIRECT_REQ_1", Customer("Chloe").NPC.GUID + "|nowhere|0", true);
        Assert.True(t.Logged("unknown delivery GUID 'nowhere'"));
        // A value with only two fields is rejected as malformed.
        Player.Local.SendValue("SDL_REDIRECT_REQ_1", "a|b", true);
        Assert.True(t.Logged("Rejected malformed redirect request"));
        // Keys that are not redirect requests pass through to the synced values untouched.
        Player.Local.SendValue("cash", "12", false);
        Assert.Equal("12", Player.Local.SyncedValues["cash"]);
    }

    // ---- Job 5: greeting skip ----

    [Fact]
    public void Tracked_customers_lose_their_greeting_until_the_contract_ends_and_the_hotkey_clears_all()
    {
        using var t = Start();
        Auto(Main.DealMode.Closest);
        Accept(t, Customer("Beth"));
        // Only the tracked customer loses the greeting, and other customers keep theirs.
        Assert.Null(Customer("Beth").awaitingDealGreeting);
        Assert.NotNull(Customer("Chloe").awaitingDealGreeting);
        Customer("Beth").awaitingDealGreeting = ScriptableObject.CreateInstance<Il2CppScheduleOne.Dialogue.DialogueContainer>();
        // A greeting set again is cleared once more within 0.2 seconds, so the skip is applied
        // over and over, not once.
        t.Host.RunFor(0.2f);
        Assert.Null(Customer("Beth").awaitingDealGreeting);

        Main.prefSkipGreeting.Value = false;
        Customer("Beth").awaitingDealGreeting = ScriptableObject.CreateInstance<Il2CppScheduleOne.Dialogue.DialogueContainer>();
        t.Host.RunFor(0.2f);
        Assert.NotNull(Customer("Beth").awaitingDealGreeting);
        // Left Alt stays held while E is tapped, which forms the clear-all hotkey.
        StandInInput.Press(KeyCode.LeftAlt);
        Tap(t, KeyCode.E);
        // The hotkey clears greetings even with the skip preference off.
        Assert.Null(Customer("Beth").awaitingDealGreeting);
        Assert.True(t.Logged("=== CLEARED 1 GREETINGS ==="));

        Customer("Beth").HandoverChosen();
        // Ending the contract removes the customer from tracking.
        Assert.Empty(NPCTracker.greetingSkipNPCs);
    }

    [Fact]
    public void With_greeting_skip_on_npc_interactions_ignore_the_angle_limit()
    {
        using var t = Start();
        var interaction = World.Create<InteractableObject>("Talk", Customer("Beth").transform);
        // This point lies 5 units behind the NPC on the z axis, outside the interaction's angle
        // limit.
        var behind = Customer("Beth").transform.position - new Vector3(0, 0, 5);
        // With the greeting skip on, which is the default here, the angle check passes anyway.
        Assert.True(interaction.CheckAngleLimit(behind));
        Main.prefSkipGreeting.Value = false;
        Assert.False(interaction.CheckAngleLimit(behind));
    }

    // ---- Job 6: input blocking ----

    [Fact]
    public void Game_input_is_blocked_while_the_window_is_open_and_released_after()
    {
        using var t = Start();
        var canvas = World.Create<GraphicRaycaster>("HUD");
        World.Create<Image>("Button", canvas.transform);
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        // The y value is flipped from screen space, which puts the mouse over the HUD button.
        StandInInput.MousePosition = new Vector3(300, Screen.height - 300);
        StandInInput.Axes["Horizontal"] = 1;
        Tap(t, KeyCode.F1);
        StandInInput.Press(KeyCode.W);
        t.Host.Frames(2);
        Assert.True(GameInput.IsTyping);
        // The mod hides held keys, zeroes movement axes and swallows button presses from the game
        // while the window is open.
        Assert.False(Input.GetKey(KeyCode.W));
        Assert.Equal(Vector2.zero, GameInput.MotionAxis);
        Object.FindObjectOfType<GameInput>().OnJump();
        Assert.False(GameInput.GetButtonDown(GameInput.ButtonCode.Jump));
        canvas.Raycast(new PointerEventData(), hits);
        // HUD raycasts find nothing, so clicks cannot reach game UI behind the window.
        Assert.Equal(0, hits.Count);
        Phone.Instance.SetIsOpen(true);
        Assert.False(Phone.Instance.IsOpen);
        // The mod registers an active UI screen for the game's screen manager while the window is
        // open.
        Assert.True(UIScreenManager.Instance.HasActiveScreen);

        Tap(t, KeyCode.F1);
        // A key still held from when the window was open stays suppressed after closing, until it
        // is released.
        Assert.False(Input.GetKey(KeyCode.W));
        StandInInput.Release(KeyCode.W);
        // After release and half a second, a fresh press of W reaches the game again.
        t.Host.RunFor(0.5f);
        StandInInput.Press(KeyCode.W);
        t.Host.Frame();
        Assert.True(Input.GetKey(KeyCode.W));
        Assert.False(GameInput.IsTyping);
        Assert.False(UIScreenManager.Instance.HasActiveScreen);
        Assert.Equal(1f, GameInput.MotionAxis.x);
        canvas.Raycast(new PointerEventData(), hits);
        Assert.Equal(1, hits.Count);
        Phone.Instance.SetIsOpen(true);
        Assert.True(Phone.Instance.IsOpen);
    }

    [Fact]
    public void The_picker_blocks_every_raycaster_and_gameplay_keys()
    {
        using var t = Start();
        var canvas = World.Create<GraphicRaycaster>("HUD");
        World.Create<Image>("Button", canvas.transform);
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        Main.prefMode.Value = Main.DealMode.Closest;
        Accept(t, Customer("Beth"));
        StandInInput.Press(KeyCode.Space);
        t.Host.Frame();
        // Gameplay keys such as Space are blocked while the picker is open, as well as while the
        // window is.
        Assert.False(Input.GetKey(KeyCode.Space));
        canvas.Raycast(new PointerEventData(), hits);
        Assert.Equal(0, hits.Count);
    }

    // ---- Job 7: settings ----

    [Fact]
    public void Settings_are_saved_in_the_category_and_read_back_on_the_next_start()
    {
        string cfg;
        using (var t = Start())
        {
            Tap(t, KeyCode.F1);
            Click(t, "Favorites");
            // Sets the cap to 3, which the restart check below edits in the saved file.
            Click(t, "3");
            Main.prefBannedLocations.Value = "Motel";
            Main.FavoriteLocations.Add("Motel"); // as the picker's star does: favourite and unban
            Main.BannedLocations.Remove("Motel");
            Main.SaveListsToPrefs();
            Assert.Empty(Main.BannedLocations);
            cfg = File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"));
        }
        // Settings are written under their own bracketed category in the shared preferences file.
        Assert.Contains("[LORVOZASmartDealLocation]", cfg);
        Assert.Contains("01_Mode = \"Favorites\"", cfg);
        // The second host is built but not started, so the edited file can be written under its
        // root before the mod loads.
        var t2 = new TestHost(new[] { typeof(Main).Assembly });
        // Raises the saved cap to 80 to check what the mod does with an out-of-range value on
        // load.
        File.WriteAllText(Path.Combine(t2.Root, "UserData", "MelonPreferences.cfg"), cfg.Replace("05_MaxContractsPerLocation = 3", "05_MaxContractsPerLocation = 80"));
        using (t2)
        {
            t2.Host.Start();
            Assert.Equal(Main.DealMode.Favorites, Main.CurrentMode);
            // The out-of-range cap of 80 is read back as 50.
            Assert.Equal(50, Main.MaxContractsPerLocation);
            Assert.Contains("Motel", Main.FavoriteLocations);
            // Unbanning Motel before the save leaves the banned list empty after the restart.
            Assert.Empty(Main.BannedLocations);
        }
    }
}
