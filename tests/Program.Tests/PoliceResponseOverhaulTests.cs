/*
 * Drives the police mod end to end inside a TestHost that steps the game frame by frame. Every
 * test calls Start, which resets the mod's mutable static floats and two caches, seeds Random,
 * boots the host and waits for PatchGate to go live. The tests then put the local player in a
 * pursuit, pull officers from the station and kill them, and assert on stars, leased officers,
 * loadouts, armor, queued waves, log lines and files under the host root. Because mod state is
 * static, each host is disposed by its using before the next test boots another.
 */
using System.Reflection;
using GameStandIn;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.VoiceOver;
using PoliceResponseOverhaul;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Loadout;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.Response;
using PoliceResponseOverhaul.World;
using UnityEngine;
using EPursuit = Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel;

namespace Program.Tests;

public class PoliceResponseOverhaulTests
{
    /// <summary>
    /// Used by Start twice: it is scanned by reflection for statics to reset, and it is the mod
    /// handed to TestHost.
    /// </summary>
    private static readonly Assembly Mod = typeof(PoliceResponseOverhaulMod).Assembly;

    /// <summary>A started game with the mod booted: patches applied, gate open, systems running.</summary>
    private static TestHost Start(bool moreGuns = false, Action<string> beforeInit = null)
    {
        // The mod's timers and caches are static and keyed to game time, which restarts with each host.
        foreach (var type in Mod.GetTypes())
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                // Const fields cannot be set and readonly ones are left as built, so only plain
                // mutable statics are touched.
                if (f.IsInitOnly || f.IsLiteral) continue;
                // Every private static float goes back to 0, so a timer stamped under an earlier
                // host's later clock cannot hold back events in a host whose time starts again.
                // Among non-float fields, only those named _cached or _stationCache are cleared to
                // null.
                if (f.FieldType == typeof(float)) f.SetValue(null, 0f);
                else if (f.Name is "_cached" or "_stationCache") f.SetValue(null, null);
            }
        // Seed 7 makes every Random.Range and value call repeat across runs, so loadout rolls and
        // timing-based counts below come out the same each time.
        UnityEngine.Random.InitState(7);
        // The MoreGuns assembly is loaded only on request, because the loadout tests compare rolls
        // with and without it.
        var mods = moreGuns ? new[] { Mod, typeof(MoreGuns.MoreGunsMod).Assembly } : new[] { Mod };
        var t = new TestHost(mods);
        // Receives the host root before Start, so a test can write routes.json or
        // MelonPreferences.cfg for the mod to read when it boots.
        beforeInit?.Invoke(t.Root);
        t.Host.Start();
        // Steps up to 1200 frames until the gate opens, then runs 1.1 s more of game time; the
        // assert fails the test if the gate never opened.
        for (int i = 0; i < 1200 && !PatchGate.IsLive; i++) t.Host.Frame();
        t.Host.RunFor(1.1f);
        Assert.True(PatchGate.IsLive);
        return t;
    }

    private static Player P => Player.Local;
    private static PoliceStation Station => UnityEngine.Object.FindObjectOfType<PoliceStation>();

    /// <summary>
    /// TimeSinceSighted 0 means the player is in sight right now; tests set it to 10 to model
    /// losing sight.
    /// </summary>
    private static void Chase(EPursuit level = EPursuit.NonLethal)
    {
        P.CrimeData.SetPursuitLevel(level);
        P.CrimeData.TimeSinceSighted = 0f;
    }

    private static PoliceOfficer Pull() => Station.PullOfficer();

    /// <summary>
    /// 10000 damage is far above any max health these tests see (the largest is 220), so the NPC
    /// always dies.
    /// </summary>
    private static void Kill(NPC npc) => npc.GetComponent<NPCHealth>().TakeDamage(10000f);

    private static void RunUntil(TestHost t, Func<bool> done, float seconds)
    {
        // Counts 1/60 s per frame whatever the host's own step, so seconds means frames at 60 per
        // second: 15 gives at most 900 frames. done is checked before each frame, so the loop
        // stops on the first frame it holds.
        for (float s = 0; s < seconds && !done(); s += 1f / 60f) t.Host.Frame();
    }

    /// <summary>
    /// Copies Officers into an array, then keeps only those the pool reports as leased.
    /// </summary>
    private static IEnumerable<PoliceOfficer> Leased => PoliceOfficer.Officers.ToArray().Where(OfficerPool.IsLeased);

    // ---- jobs ----------------------------------------------------------------------------

    [Fact]
    public void Officer_kills_raise_the_stars_and_losing_sight_then_the_pursuit_lowers_them()
    {
        using var t = Start();
        Chase();
        // Two frames after a chase starts, the wanted level reads 1 star.
        t.Host.Frames(2);
        Assert.Equal(1, HeatTracker.Stars);
        // Traced: the first kill lifts 1 to 2, the second holds at 2, the third reaches 3, so
        // stars climb more slowly than kills.
        Kill(Pull());
        t.Host.Frame();
        Assert.Equal(2, HeatTracker.Stars);
        Kill(Pull());
        t.Host.Frame();
        Assert.Equal(2, HeatTracker.Stars);
        Kill(Pull());
        t.Host.Frame();
        Assert.Equal(3, HeatTracker.Stars);
        Assert.Equal(3, HeatTracker.DailyKills);

        // With sight lost the phase turns Searching but the stars stay; only ending the pursuit
        // clears them.
        P.CrimeData.TimeSinceSighted = 10f;
        t.Host.Frame();
        Assert.Equal(WantedPhase.Searching, HeatTracker.PhaseFor(P));
        Assert.Equal(3, HeatTracker.Stars);
        P.CrimeData.SetPursuitLevel(EPursuit.None);
        t.Host.Frames(2);
        Assert.Equal(0, HeatTracker.Stars);
        Assert.True(t.Logged("Wanted level 0★ (lost the cops)."));
    }

    [Fact]
    public void Death_clears_the_stars_for_a_grace_period_and_a_new_day_resets_the_daily_kills()
    {
        using var t = Start();
        Chase();
        Kill(Pull());
        t.Host.Frame();
        Assert.Equal(2, HeatTracker.Stars);

        // Die clears the stars without waiting a frame. The chase restarted right after is still
        // ignored after 20 s, and after 26 s in all a new chase counts again.
        P.GetComponent<PlayerHealth>().Die();
        Assert.Equal(0, HeatTracker.Stars);
        Chase();
        t.Host.RunFor(20f);
        Assert.Equal(0, HeatTracker.Stars);
        Assert.True(HeatTracker.ShouldIgnore(P));
        t.Host.RunFor(6f);
        Chase();
        t.Host.Frames(2);
        Assert.Equal(1, HeatTracker.Stars);

        Assert.Equal(1, HeatTracker.DailyKills);
        // Moving the day on resets the daily kill count on the next frame.
        TimeManager.Instance.ElapsedDays++;
        t.Host.Frame();
        Assert.Equal(0, HeatTracker.DailyKills);
        Assert.True(t.Logged("Daily police-kill cycle reset."));
    }

    [Fact]
    public void Hud_draws_the_stars_gold_at_six_and_flashes_while_searching()
    {
        using var t = Start();
        t.Host.Frame();
        // With no pursuit, no star glyph is drawn at all.
        Assert.False(StandInGui.WasDrawn("★"));
        Chase();
        t.Host.Submit("overhaul stars 6");
        t.Host.Frames(2);
        Assert.True(StandInGui.WasDrawn("★★★★★★"));
        // Reads HeatHud's private static _style to check its colour: gold (1, 0.78, 0.12) at six
        // stars.
        var style = (GUIStyle)typeof(HeatHud).GetField("_style", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(new Color(1f, 0.78f, 0.12f, 1f), style.normal.textColor);

        t.Host.Submit("overhaul stars 2");
        P.CrimeData.TimeSinceSighted = 10f;
        var alphas = new HashSet<float>();
        // Over 40 frames while searching, alpha takes exactly the values 0 and 1, so the stars
        // blink on and off rather than fade.
        for (int i = 0; i < 40; i++) { t.Host.Frame(); alphas.Add(style.normal.textColor.a); }
        // Two stars show as two filled and three hollow glyphs, five slots in all below six stars.
        Assert.True(StandInGui.WasDrawn("★★☆☆☆"));
        Assert.Equal(new HashSet<float> { 0f, 1f }, alphas);
    }

    [Fact]
    public void A_guest_follows_the_hosts_lobby_row_for_its_player_and_sends_no_waves_itself()
    {
        // Cleared lobby data plus IsServer false make this instance a guest; the finally restores
        // IsServer for later tests.
        var lobby = SteamNetworkLib.SteamNetworkClient.LobbyData;
        lobby.Clear();
        Il2CppFishNet.InstanceFinder.IsServer = false;
        try
        {
            using var t = Start();
            Chase();
            Kill(Pull());
            (lobby["pro.heat"], lobby["pro.wanted"], lobby["pro.kills"], lobby["pro.streak"]) = ("3", P.PlayerCode + ":3:2", "4", "5");
            t.Host.RunFor(0.8f);
            Assert.True(StandInGui.WasDrawn("★★★☆☆"));
            t.Host.Submit("overhaul wanted");
            Assert.True(t.Logged("Wanted 3★ (Chasing)") && t.Logged("daily=4 streak=5"));

            // Two entries for the same player, the second with a non-numeric star count; the
            // expected result, 5 stars and Searching, comes from the first.
            lobby["pro.wanted"] = P.PlayerCode + ":5:1," + P.PlayerCode + ":many:2";
            t.Host.RunFor(0.8f);
            Assert.Equal((5, WantedPhase.Searching), (HeatTracker.StarsFor(P), HeatTracker.PhaseFor(P)));
            t.Host.RunFor(2f);
            // Although the kill at the start would send a wave on a host, the guest leases no
            // officer and holds no response.
            Assert.Equal((0, false), (OfficerPool.CountLeased(), ResponseDispatcher.HasActiveResponse));
        }
        finally { Il2CppFishNet.InstanceFinder.IsServer = true; }
    }

    [Fact]
    public void A_kill_sends_a_cruiser_crew_from_the_station_that_hunts_the_player_and_stands_down_on_death()
    {
        using var t = Start();
        Chase();
        Kill(Pull());
        // Waits up to 15 s for a Dispatched log line, then 1 s more so the crew is seated.
        RunUntil(t, () => t.Logged("Dispatched"), 15f);
        t.Host.RunFor(1f);

        // Single throws unless exactly one station vehicle has left its parking.
        var cruiser = Station.PoliceVehicles.Single(v => !v.isParked);
        var crew = Leased.Where(o => o.CurrentVehicle != null).ToList();
        Assert.InRange(crew.Count, 2, 3);
        Assert.All(crew, o =>
        {
            Assert.Equal(cruiser, o.CurrentVehicle);
            Assert.True(o.VehiclePursuitBehaviour.Active);
            Assert.Equal(P, o.VehiclePursuitBehaviour.Target);
        });
        // The response raises the player's pursuit to Lethal.
        Assert.Equal(EPursuit.Lethal, P.CrimeData.CurrentPursuitLevel);
        Assert.True(ResponseDispatcher.HasActiveResponse);

        // Death alone, with no frame after it, releases every leased officer and parks every
        // vehicle.
        P.GetComponent<PlayerHealth>().Die();
        Assert.Equal(0, OfficerPool.CountLeased());
        Assert.All(Station.PoliceVehicles, v => Assert.True(v.isParked));
        Assert.All(crew, o => Assert.True(o.isInBuilding && !o.VehiclePursuitBehaviour.Active));
    }

    [Fact]
    public void Loadouts_scale_health_by_archetype_and_roll_extra_guns_only_with_more_guns()
    {
        using var t = Start(moreGuns: true);
        var officer = Pull();
        officer.BeginFootPursuit_Networked(P.PlayerCode, true);
        Assert.True(LoadoutService.HasLoadout(officer));
        var health = officer.GetComponent<NPCHealth>();
        // Rounded because scaled health is a float; it must match one of the archetype values
        // listed.
        Assert.Contains(Math.Round(health.MaxHealth), new[] { 85.0, 110, 135, 220, 105 });

        LoadoutService.Assign(officer, OfficerArchetype.Elite, ResponsePersonality.Standard, HeatTier.Calm);
        Assert.Equal(220f, health.MaxHealth, 3);
        OfficerPool.Release(officer); // leased again in a later wave: the same health and speed, not compounded
        Assert.Equal(100f, health.MaxHealth, 3);
        Assert.Equal(1f, officer.PursuitBehaviour.DefaultMovementSpeed, 3);
        LoadoutService.Assign(officer, OfficerArchetype.Elite, ResponsePersonality.Standard, HeatTier.Calm);
        Assert.Equal(220f, health.MaxHealth, 3);
        Assert.Equal(1.05f, officer.PursuitBehaviour.DefaultMovementSpeed, 3);
        var paths = new HashSet<string>();
        for (int i = 0; i < 30; i++)
        {
            // Thirty Marksman rolls with a fresh budget each time: with MoreGuns the AK47 must
            // appear and every roll stays inside the four paths.
            LoadoutService.Assign(officer, OfficerArchetype.Marksman, ResponsePersonality.RifleTeam, HeatTier.Raid, LoadoutTheme.Rifles, new WeaponBudget());
            paths.Add(officer.PursuitBehaviour.currentWeapon.AssetPath);
        }
        Assert.Contains("Avatar/Equippables/AK47", paths);
        Assert.Subset(new HashSet<string> { "Avatar/Equippables/AK47", "Avatar/Equippables/Sniper", "Avatar/Equippables/MiniGun", "Avatar/Equippables/M1911" }, paths);
    }

    [Fact]
    public void Without_more_guns_rifle_squads_fall_back_to_shotguns_and_pistols()
    {
        using var t = Start();
        var officer = Pull();
        var paths = new HashSet<string>();
        for (int i = 0; i < 30; i++)
        {
            LoadoutService.Assign(officer, OfficerArchetype.Marksman, ResponsePersonality.RifleTeam, HeatTier.Raid, LoadoutTheme.Rifles, new WeaponBudget());
            paths.Add(officer.PursuitBehaviour.currentWeapon.AssetPath);
        }
        // Without MoreGuns the same rolls give only the pump shotgun or the M1911, and the shotgun
        // must appear.
        Assert.Contains("Avatar/Equippables/PumpShotgun", paths);
        Assert.Subset(new HashSet<string> { "Avatar/Equippables/PumpShotgun", "Avatar/Equippables/M1911" }, paths);

        // Even the juggernaut falls back to the shotgun when the rifle guns are absent.
        LoadoutService.Assign(officer, OfficerArchetype.Elite, ResponsePersonality.Juggernaut, HeatTier.Manhunt, LoadoutTheme.Rifles, juggernaut: true);
        Assert.Equal("Avatar/Equippables/PumpShotgun", officer.PursuitBehaviour.currentWeapon?.AssetPath);
    }

    [Fact]
    public void Long_gun_officers_shoot_in_a_non_lethal_pursuit_at_their_class_fire_rate_and_cuff_at_close_range()
    {
        using var t = Start();
        // No extra local-alert officers may join, so only this officer attacks.
        ModConfig.LocalAlertMaxCops.Value = 0;
        Chase();
        var officer = Pull();
        LoadoutService.GiveVanillaShotgun(officer);
        officer.PursuitBehaviour.TargetPlayer = P;
        officer.PursuitBehaviour.Enable();
        // Places the officer 8 units from the player along z, outside cuffing reach.
        officer.transform.position = P.transform.position + new Vector3(0f, 0f, 8f);
        var gun = officer.PursuitBehaviour.currentWeapon;
        Assert.Equal(WeaponClass.Shotgun, WeaponTactics.Kind(officer));
        t.Host.RunFor(2f);
        // Vanilla non-lethal never fires; the shotgun gate is 0.55 s between shots.
        Assert.Equal(EPursuit.NonLethal, P.CrimeData.CurrentPursuitLevel);
        // 2 s at one shot per 0.55 s allows 3 or 4 shots (2 / 0.55 is about 3.6), depending on
        // when the first lands.
        Assert.InRange(gun.Attacks, 3, 4);
        Assert.Equal(3.5f, officer.PursuitBehaviour.GetIdealRangedWeaponDistance());

        // At 2 units the officer cuffs instead, and the arrest leaves no stars.
        officer.transform.position = P.transform.position + new Vector3(0f, 0f, 2f);
        Chase();
        t.Host.RunFor(2f);
        Assert.True(P.IsArrested);
        Assert.Equal(0, HeatTracker.Stars);
    }

    [Fact]
    public void Six_stars_send_a_juggernaut_squad_whose_juggernaut_throws_smoke_and_grows_the_next_wave()
    {
        using var t = Start(moreGuns: true);
        Chase();
        // The juggernaut command puts the level straight at six stars.
        t.Host.Submit("overhaul juggernaut");
        Assert.Equal(6, HeatTracker.Stars);
        RunUntil(t, () => t.Logged("Dispatched Juggernaut"), 20f);
        // The wave must go out with two cars.
        Assert.True(t.Logged("Dispatched Juggernaut (2 cars"));
        var jugg = Leased.Single(JuggernautSquad.IsJuggernaut);
        Assert.Equal("Avatar/Equippables/MiniGun", jugg.PursuitBehaviour.currentWeapon.AssetPath);
        Assert.Equal(200f, jugg.GetComponent<NPCHealth>().MaxHealth);
        Assert.True(BodyArmor.OfficerHasArmor(jugg));

        // 15 units away, the juggernaut must drop a PRO_Smoke object within 8 s.
        jugg.transform.position = P.transform.position + new Vector3(0f, 0f, 15f);
        RunUntil(t, () => GameObject.Find("PRO_Smoke"), 8f);
        Assert.True(GameObject.Find("PRO_Smoke"));
        Kill(jugg);
        // Killing the juggernaut raises the next wave's juggernaut count to 2.
        Assert.Equal(2, JuggernautSquad.WaveSize);
    }

    [Fact]
    public void Body_armor_is_sold_at_thrifty_threads_halves_damage_when_worn_and_is_lost_on_death()
    {
        using var t = Start();
        var shop = UnityEngine.Object.FindObjectOfType<ShopInterface>();
        shop.Open();
        var listing = BodyArmor.ArmorListing;
        Assert.Contains(listing, shop.Listings.ToArray());
        // The shop lists the armor at 12500 under the label Body Armor.
        Assert.Equal(12500f, listing.Price);
        Assert.Equal("Body Armor", shop.listingUIs.ToArray().Single(ui => ui.Listing == listing).NameLabel.text);

        shop.Cart.AddItem(listing, 1);
        shop.Cart.Buy();
        Assert.True(t.Logged("Body Armor purchase recorded."));
        var armor = PlayerInventory.Instance.Items.Single(i => i.Definition.ID == "pro_bodyarmor");
        // Wearing means inserting the bought item as clothing; the purchase was recorded first.
        P.Clothing.InsertClothing((Il2CppScheduleOne.Clothing.ClothingInstance)armor);
        var health = P.GetComponent<PlayerHealth>();
        // 40 damage costs only 20 while the vest is worn: 100 to 80.
        health.TakeDamage(40f);
        Assert.Equal(80f, health.CurrentHealth);

        // A killing blow removes the vest; after revive the same 40 damage costs the full 40, 100
        // to 60.
        health.TakeDamage(1000f);
        Assert.False(BodyArmor.IsEquipped(P));
        health.Revive();
        health.TakeDamage(40f);
        Assert.Equal(60f, health.CurrentHealth);
    }

    [Fact]
    public void Armored_officers_wear_a_vest_and_take_half_damage()
    {
        using var t = Start();
        var officer = Pull();
        BodyArmor.EquipOfficer(officer, true);
        Assert.Contains(officer.Avatar.BodyLayers.Values, l => l.Path == "Avatar/Layers/Top/TacticalVest");
        var health = officer.GetComponent<NPCHealth>();
        health.TakeDamage(40f);
        // 40 damage to an armored officer costs 20, leaving 80.
        Assert.Equal(80f, health.Health);
        BodyArmor.EquipOfficer(officer, false);
        Assert.Empty(officer.Avatar.BodyLayers);

        // A street officer whose stable roll is 4 (ObjectId 12) is armored and carries the shotgun.
        typeof(Il2CppFishNet.Object.NetworkObject).GetField("<ObjectId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(officer.NetworkObject, 12);
        // The ObjectId, written through its backing field, feeds the roll that Activate uses to
        // choose armor and weapon.
        officer.Activate();
        Assert.True(BodyArmor.OfficerHasArmor(officer));
        Assert.Equal("Avatar/Equippables/PumpShotgun", officer.PursuitBehaviour.currentWeapon?.AssetPath);
    }

    [Fact]
    public void Every_interval_of_daily_kills_the_cartel_sends_a_tougher_squad()
    {
        using var t = Start();
        // With an interval of 2, the first kill brings no Final Response and the second brings
        // tier 1.
        ModConfig.FinalResponseInterval.Value = 2;
        Chase();
        Kill(Pull());
        t.Host.RunFor(2f);
        Assert.False(t.Logged("Final Response"));
        Kill(Pull());
        t.Host.RunFor(2f);
        Assert.True(t.Logged("Final Response tier 1 — spawning 1 Cartel goon(s)."));
        var goon = UnityEngine.Object.FindObjectsOfType<CartelGoon>().Single();
        var health = goon.GetComponent<NPCHealth>();
        // The goon has 215 health, ignores KnockOut and carries 1400 cash.
        Assert.Equal(215f, health.MaxHealth);
        health.KnockOut();
        Assert.False(health.IsKnockedOut);
        Assert.Equal(1400, goon.Inventory.ItemSlots.ToArray().Single(s => s.ItemInstance?.Definition.ID == "cash").Quantity);
    }

    [Fact]
    public void Civilian_calls_body_searches_chatter_and_curfew_follow_the_heat()
    {
        using var t = Start();
        ModConfig.HardCurfewOnPanic.Value = true;
        var civilian = UnityEngine.Object.FindObjectOfType<CallPoliceBehaviour>();
        // A civilian call at zero stars sends no response, and officers search at 0.65 chance for
        // 6 s.
        civilian.FinalizeCall();
        Assert.False(ResponseDispatcher.HasActiveResponse);
        var calm = Pull();
        Assert.Equal((0.65f, 6f), (calm.BodySearchChance, calm.BodySearchDuration));

        Chase();
        // At four stars the same call starts a response and searches become certain and shorter:
        // chance 1 for 4 s.
        HeatTracker.SetStars(4, "command");
        civilian.FinalizeCall();
        Assert.True(ResponseDispatcher.HasActiveResponse);
        var searcher = Pull();
        Assert.Equal((1f, 4f), (searcher.BodySearchChance, searcher.BodySearchDuration));

        RunUntil(t, () => t.Logged("Dispatched"), 15f);
        // Once the wave is dispatched, chatter has played once and, with HardCurfewOnPanic on, the
        // curfew is active.
        Assert.Equal(1, UnityEngine.Object.FindObjectOfType<PoliceChatterVO>().Played);
        Assert.True(UnityEngine.Object.FindObjectOfType<CurfewManager>().IsCurfewEnabled);
    }

    [Fact]
    public void Ambient_law_caps_vanilla_patrols_and_staffs_the_extra_routes_of_routes_json()
    {
        // Two routes: the first walks every day, the second only on Saturday.
        const string routes = """
            { "extraFootPatrols": [ { "name": "Harbor Loop", "startTime": 0, "endTime": 2359,
                "waypoints": [ { "x": 40, "y": 0, "z": 40 }, { "x": 60, "y": 0, "z": 40 } ] },
              { "name": "Weekend Loop", "startTime": 0, "endTime": 2359, "days": [ "sat" ],
                "waypoints": [ { "x": -40, "y": 0, "z": 40 }, { "x": -60, "y": 0, "z": 40 } ] } ] }
            """;
        using var t = Start(beforeInit: root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "UserData", "PoliceResponseOverhaul"));
            File.WriteAllText(Path.Combine(root, "UserData", "PoliceResponseOverhaul", "routes.json"), routes);
        });
        RunUntil(t, () => t.Logged("extra foot patrols"), 10f);
        Assert.True(t.Logged("Started 1 extra foot patrols"));
        var route = GameObject.Find("PRO_Route_Harbor Loop").GetComponent<FootPatrolRoute>();
        Assert.Equal(1, PoliceResponseOverhaul.Ambient.AmbientLaw.CountOfficersOnRoute(route));
        Assert.Equal(1, OfficerPool.AmbientExtraCount);
        Assert.Null(GameObject.Find("PRO_Route_Weekend Loop")); // day 0 is a Monday; this one walks on Saturdays only
        // Day 5 counted from a Monday at day 0 is Saturday, so the weekend route must start.
        TimeManager.Instance.ElapsedDays = 5;
        RunUntil(t, () => GameObject.Find("PRO_Route_Weekend Loop"), 10f);
        Assert.NotNull(GameObject.Find("PRO_Route_Weekend Loop"));

        var settings = LawManager.Instance.Settings;
        var vanilla = settings.Patrols[0];
        vanilla.ActiveGroup?.DisbandGroup();
        vanilla.MaxMembers = 4;
        // Evaluate cuts the vanilla patrol's MaxMembers from 4 to 2 and forms a group of one or
        // two.
        settings.Evaluate();
        Assert.InRange(vanilla.ActiveGroup.Members.Count, 1, 2);
        Assert.Equal(2, vanilla.MaxMembers);
    }

    [Fact]
    public void Routes_json_is_written_empty_when_absent()
    {
        using var t = Start();
        // Without a routes.json the mod writes one whose three lists are all empty.
        var file = JsonDocumentOf(Path.Combine(t.Root, "UserData", "PoliceResponseOverhaul", "routes.json"));
        Assert.Equal(0, file.GetProperty("extraFootPatrols").GetArrayLength());
        Assert.Equal(0, file.GetProperty("extraVehiclePatrols").GetArrayLength());
        Assert.Equal(0, file.GetProperty("extraSentries").GetArrayLength());
    }

    /// <summary>
    /// Parses the whole file and hands back its root element.
    /// </summary>
    private static System.Text.Json.JsonElement JsonDocumentOf(string path) => System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void Console_commands_set_and_report_the_wanted_level_and_anything_else_gets_help()
    {
        using var t = Start();
        Chase();
        t.Host.Submit("overhaul stars 4");
        Assert.Equal(4, HeatTracker.Stars);
        Assert.True(t.Logged("Forced wanted ★★★★☆."));
        Assert.True(ResponseDispatcher.HasActiveResponse);
        t.Host.Submit("overhaul wanted");
        // The report line shows stars, phase, a session label, and the daily and streak counts.
        Assert.True(t.Logged("Wanted 4★ (Chasing) session=★★★★☆ daily=0 streak=0"));
        t.Host.Submit("overhaul reset");
        Assert.Equal(0, HeatTracker.Stars);
        t.Host.Submit("overhaul armor");
        Assert.True(BodyArmor.IsEquipped(P));
        t.Host.Submit("overhaul nonsense");
        // An unknown subcommand logs this help line listing every subcommand.
        Assert.True(t.Logged("overhaul wanted|reset|stars [0-6]|alert|surge|panic|manhunt|juggernaut|dispatch|final [tier]|armor"));
        // No overhaul line reaches the game's own console output; replies go to the log only.
        Assert.DoesNotContain(Il2CppScheduleOne.Console.Output, l => l != null && l.Contains("overhaul"));
    }

    [Fact]
    public void F6_logs_the_player_position_and_the_nine_categories_persist()
    {
        // A preferences file holding ArmorPrice 999 is written before boot, so the loaded value
        // must be 999.
        using var t = Start(beforeInit: root => File.WriteAllText(Path.Combine(root, "UserData", "MelonPreferences.cfg"),
            "[PoliceResponseOverhaul_Armor]\nArmorPrice = 999.0\n"));
        P.transform.position = new Vector3(12.5f, 0f, -3f);
        StandInInput.Press(KeyCode.F6);
        t.Host.Frame();
        StandInInput.Release(KeyCode.F6);
        // F6 logs the position as a JSON object with x, y and z.
        Assert.True(t.Logged("{ \"x\": 12.5, \"y\": 0, \"z\": -3 }"));

        Assert.Equal(999f, ModConfig.ArmorPrice.Value);
        var cfg = File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"));
        // All nine preference categories must be written back to the file.
        foreach (var c in new[] { "General", "Ambient", "Heat", "Response", "Loadout", "Armor", "Cartel", "World", "Tactics" })
            Assert.Contains($"[PoliceResponseOverhaul_{c}]", cfg);
    }

    // ---- heat and dispatch rules -----------------------------------------------------------

    private static PoliceOfficer Victim() => PoliceOfficer.Officers.ToArray().First(o => o && !o.GetComponent<NPCHealth>().IsDead);

    /// <summary>
    /// Reads the dispatcher's private static Queue by reflection and counts it through ICollection.
    /// </summary>
    private static int Queued => ((System.Collections.ICollection)typeof(ResponseDispatcher)
        .GetField("Queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

    [Fact]
    public void Higher_stars_need_more_kills_and_the_sixth_only_comes_with_juggernauts()
    {
        using var t = Start();
        Chase();
        HeatTracker.SetStars(4, "command");
        // Kills here change stars without a frame. From four stars, two kills hold and the third
        // gives five.
        Kill(Victim()); Kill(Victim());
        Assert.Equal(4, HeatTracker.Stars);
        Kill(Victim());
        Assert.Equal(5, HeatTracker.Stars);
        // From five, three kills hold and the fourth gives six.
        for (int i = 0; i < 3; i++) Kill(Victim());
        Assert.Equal(5, HeatTracker.Stars);
        Kill(Victim());
        Assert.Equal(6, HeatTracker.Stars);
        Assert.Equal("★★★★★★", HeatTracker.StarLabel);

        ModConfig.JuggernautsEnabled.Value = false;
        // With juggernauts off, forcing six leaves five, and another kill cannot raise it.
        HeatTracker.SetStars(6, "command");
        Assert.Equal(5, HeatTracker.Stars);
        Kill(Victim());
        Assert.Equal(5, HeatTracker.Stars);
    }

    [Fact]
    public void Arrest_and_release_each_clear_the_wanted_level()
    {
        using var t = Start();
        Chase();
        Kill(Victim());
        Assert.Equal(2, HeatTracker.Stars);
        // An arrest clears the stars and ends the pursuit at once.
        P.Arrest_Client();
        Assert.Equal(0, HeatTracker.Stars);
        Assert.Equal(EPursuit.None, P.CrimeData.CurrentPursuitLevel);

        // Runs 26 s first, the span after which the death test saw a new chase count again.
        t.Host.RunFor(26f);
        Chase();
        HeatTracker.SetStars(3, "command");
        // Being freed clears the stars and starts a period in which the player is ignored.
        P.CrimeData.OnPlayerFreed();
        Assert.Equal(0, HeatTracker.Stars);
        Assert.True(HeatTracker.ShouldIgnore(P));
    }

    [Fact]
    public void A_pursuit_at_four_stars_does_not_time_out_while_lethal_on_panic_is_on()
    {
        using var t = Start();
        Chase();
        HeatTracker.SetStars(4, "command");
        // At four stars a timeout leaves the pursuit NonLethal; at three it ends it.
        P.CrimeData.TimeoutPursuit();
        Assert.Equal(EPursuit.NonLethal, P.CrimeData.CurrentPursuitLevel);

        HeatTracker.SetStars(3, "command");
        P.CrimeData.TimeoutPursuit();
        Assert.Equal(EPursuit.None, P.CrimeData.CurrentPursuitLevel);
    }

    [Fact]
    public void Kills_count_toward_a_response_and_one_queued_wave_takes_in_the_next_losses()
    {
        using var t = Start();
        // Two deaths per response: one kill queues nothing, the second queues one wave, and two
        // more kills still leave one.
        ModConfig.DeathsPerVehicleResponse.Value = 2;
        Chase();
        Kill(Victim());
        Assert.Equal(0, Queued);
        Kill(Victim());
        Assert.Equal(1, Queued);
        Kill(Victim()); Kill(Victim());
        Assert.Equal(1, Queued);
    }

    [Fact]
    public void A_car_wave_without_cruisers_is_requeued_and_never_sent_on_foot()
    {
        using var t = Start();
        ModConfig.LocalAlertMaxCops.Value = 0;
        // With every cruiser already out, a car wave cannot leave: after 8 s no officer is leased,
        // nothing is dispatched and the response stays active.
        foreach (var v in Station.PoliceVehicles) v.isParked = false;
        Chase();
        t.Host.Submit("overhaul dispatch");
        t.Host.RunFor(8f);
        Assert.Equal(0, OfficerPool.CountLeased());
        Assert.False(t.Logged("Dispatched"));
        Assert.True(ResponseDispatcher.HasActiveResponse);
    }

    [Fact]
    public void Response_cars_on_the_street_are_capped()
    {
        using var t = Start();
        // With a cap of 1, the manhunt wave goes out in one car and only one vehicle leaves.
        ModConfig.MaxConcurrentResponseCars.Value = 1;
        Chase();
        t.Host.Submit("overhaul manhunt");
        RunUntil(t, () => t.Logged("Dispatched"), 20f);
        Assert.True(t.Logged("Dispatched SpecialResponse (1 cars"));
        Assert.Single(Station.PoliceVehicles, v => !v.isParked);
    }

    [Fact]
    public void No_wave_goes_out_while_the_player_is_in_the_grace_period()
    {
        using var t = Start();
        // Death before the chase starts the grace period, so a forced Raid sends nobody within 8
        // s.
        P.GetComponent<PlayerHealth>().Die();
        Chase();
        ResponseDispatcher.ForceDispatch(HeatTier.Raid);
        t.Host.RunFor(8f);
        Assert.Equal(0, OfficerPool.CountLeased());
        Assert.All(Station.PoliceVehicles, v => Assert.True(v.isParked));
    }

    [Fact]
    public void Armor_worn_without_buying_it_does_not_protect()
    {
        using var t = Start();
        t.Host.Submit("overhaul armor");
        // Once the player is no longer marked as the buyer, the worn vest gives no protection: 40
        // damage costs 40.
        BodyArmor.UnmarkOwner(P);
        var health = P.GetComponent<PlayerHealth>();
        health.TakeDamage(40f);
        Assert.Equal(60f, health.CurrentHealth);
    }
}
