/*
 * Tests for the car-handling mod loaded from DriftMod's assembly, covering the drift key, nitro,
 * the double-tap jump, air control, the flip, crash reactions, the hydrant jet, owned-car markers,
 * the phone's Vehicles app, recall and placement, and moving settings out of the old config
 * section. Each test builds a fresh TestHost and starts it. It then steps the host with Frame,
 * Frames or RunFor, presses keys through StandInInput, and checks rigidbody, wheel, UI and log
 * state. Some state is static and outlives a host: CarControl.Nitro, DriftMod.Cfg and Carjack's
 * private `_stolen` list. Tests that add to that list clear it in a finally block.
 */
using System.Reflection;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.Vehicles;
using TalmeMex;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class TalmeMexTests
{
    /// <summary>
    /// Writes the optional cfg text into UserData/MelonPreferences.cfg after the host object exists
    /// but before Host.Start. The mod therefore finds the file already in place when it starts.
    /// </summary>
    private static TestHost Start(string cfg = null)
    {
        _ = typeof(ZaldenoGTA.Carjack).Assembly; // the other mod is installed alongside
        var t = new TestHost(new[] { typeof(DriftMod).Assembly });
        if (cfg != null) File.WriteAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"), cfg);
        t.Host.Start();
        return t;
    }

    /// <summary>
    /// GameObject.Find only sees active objects and returns null for a missing name, so a renamed
    /// scene object fails here with a NullReferenceException.
    /// </summary>
    private static LandVehicle Car(string name) => GameObject.Find(name).GetComponent<LandVehicle>();
    private static Collider Col(string name) => GameObject.Find(name).GetComponent<Collider>();

    /// <summary>The local player drives the car at the given velocity, one physics step recorded.</summary>
    private static LandVehicle Drive(TestHost t, string name, Vector3 velocity)
    {
        var car = Car(name);
        // Both flags are set because the mod's driving features look at the local player being the
        // driver, not just a passenger.
        car.LocalPlayerIsDriver = car.LocalPlayerIsInVehicle = true;
        // Pointing the nose along the velocity starts the car with zero slip, so forward speed
        // equals the velocity's length.
        car.transform.rotation = Quaternion.LookRotation(velocity);
        car.Rb.velocity = velocity;
        // One frame lets the mod record this state before the test changes anything else.
        t.Host.Frame();
        return car;
    }

    /// <summary>
    /// Unity's Vector3 == compares approximately, so small float error in computed positions or
    /// velocities still passes.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

    /// <summary>
    /// Reaches the Carjack type's private static list of stolen cars. Entries added to it stay for
    /// later tests unless they are removed.
    /// </summary>
    private static FieldInfo Stolen => typeof(ZaldenoGTA.Carjack).GetField("_stolen", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Path from the scene root to the local player's phone. Every app and button path in these
    /// tests is appended to it.
    /// </summary>
    private const string P = "Players/Player_Local/CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone/phone/";

    /// <summary>
    /// The status Text is looked up before the press because some buttons (Place) close the app,
    /// and GameObject.Find can no longer see an inactive object. The `?.` yields null when the app
    /// is not open yet, as with the home-screen icon.
    /// </summary>
    private static Text Press(string path)
    {
        var status = GameObject.Find(P + "AppsCanvas/Vehicles App/Status")?.GetComponent<Text>();
        GameObject.Find(path).GetComponent<Button>().Press();
        return status;
    }

    /// <summary>
    /// The key is down for exactly one frame and up for the next. Calling Tap twice therefore gives
    /// the mod two separate presses, which is how the double-tap jump is made.
    /// </summary>
    private static void Tap(TestHost t, KeyCode key) { StandInInput.Press(key); t.Host.Frame(); StandInInput.Release(key); t.Host.Frame(); }

    /// <summary>
    /// Heading-to-velocity angle about world up, in degrees. A velocity turned toward the car's
    /// right gives a positive value, e.g. Euler(0,80,0) applied to forward gives +80.
    /// </summary>
    private static float Slip(LandVehicle car) => Vector3.SignedAngle(car.transform.forward, car.Rb.velocity, Vector3.up);

    [Fact]
    public void Holding_the_drift_key_lowers_rear_grip_releases_the_handbrake_pushes_yaw_and_caps_slip()
    {
        using var t = Start();
        // The "first drift" log line is guarded by a static flag that a previous test may already
        // have set. Resetting it makes the log assertion below independent of test order.
        typeof(Drift).GetField("_loggedFirstDrift", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        // 15 m/s is fast enough to drift; the next test shows 5 m/s is not.
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 15));
        // Full steering and an applied handbrake give the mod something to push yaw from and a
        // handbrake to release.
        car.CurrentSteerAngle = 35f;
        car.handbrakeApplied = true;
        StandInInput.Press(KeyCode.Space);
        // 25 frames give the grip time to fade all the way; the next test sees about halfway after
        // 9 frames.
        t.Host.Frames(25);
        // Rear wheel index 2 drops to 0.5 while front wheel 0 keeps full grip 1.
        Assert.Equal(0.5f, car.wheels[2].wheelCollider.sidewaysFriction.stiffness, 3);
        Assert.Equal(1f, car.wheels[0].wheelCollider.sidewaysFriction.stiffness, 3);
        // While drifting the handbrake torque is zeroed; it comes back as 3000 after release.
        Assert.Equal(0f, car.handbrakeWheels[0].brakeTorque);
        Assert.True(car.Rb.angularVelocity.y > 0.1f);
        Assert.True(t.Logged("Drifting in shitbox (4 wheels). Only logged the first time."));
        // After the wheel's own ApplyFriction runs again, the stiffness must still read 0.5, so
        // the wheel's friction update does not restore full grip.
        car.wheels[2].ApplyFriction();
        Assert.Equal(0.5f, car.wheels[2].wheelCollider.sidewaysFriction.stiffness, 3);

        // Turns the velocity 80° off the nose at 15 m/s. One frame later the slip reads 65°, so
        // anything past 65 is pulled back to 65.
        car.Rb.velocity = Quaternion.Euler(0, 80, 0) * car.transform.forward * 15f;
        t.Host.Frame();
        Assert.Equal(65f, Slip(car), 1);
        // The Veeper is not driven and keeps grip 1, so only the local player's car is changed.
        Assert.Equal(1f, Car("Veeper").wheels[2].wheelCollider.sidewaysFriction.stiffness);

        StandInInput.Release(KeyCode.Space);
        t.Host.Frames(25);
        Assert.Equal(1f, car.wheels[2].wheelCollider.sidewaysFriction.stiffness, 3);
        Assert.Equal(3000f, car.handbrakeWheels[0].brakeTorque);
    }

    [Fact]
    public void Drift_needs_the_driver_and_the_minimum_speed_and_fades_grip_in()
    {
        using var t = Start();
        // At 5 m/s the car is below the drift minimum, so holding the key for 10 frames leaves
        // grip at 1.
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 5));
        StandInInput.Press(KeyCode.Space);
        t.Host.Frames(10);
        Assert.Equal(1f, car.wheels[2].wheelCollider.sidewaysFriction.stiffness);
        car.Rb.velocity = new Vector3(0, 0, 15);
        // Fast enough, but the local player is no longer the driver, so grip still stays at 1.
        car.LocalPlayerIsDriver = false;
        t.Host.Frames(10);
        Assert.Equal(1f, car.wheels[2].wheelCollider.sidewaysFriction.stiffness);
        car.LocalPlayerIsDriver = true;
        // With both conditions met again, 9 frames bring grip to about 0.75, halfway between 1 and
        // the drift value 0.5, so the drop is gradual rather than instant.
        t.Host.Frames(9);
        float halfway = car.wheels[2].wheelCollider.sidewaysFriction.stiffness;
        Assert.InRange(halfway, 0.7f, 0.8f);
    }

    [Fact]
    public void Nitro_drains_and_recharges_a_double_tap_jumps_air_control_turns_and_the_flip_rights_the_car()
    {
        using var t = Start();
        // The flip key and a double-tap jump are pressed on foot. The asserts after Drive show
        // that neither the flip (kinematic body) nor the jump (vertical speed) is carried into the
        // drive.
        Tap(t, KeyCode.R);
        Tap(t, KeyCode.Space);
        Tap(t, KeyCode.Space);
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 15));
        Assert.False(car.Rb.isKinematic); // presses made on foot are not kept for the next drive
        Assert.Equal(0f, car.Rb.velocity.y);
        StandInInput.Press(KeyCode.LeftShift);
        // Boost held for 11 frames. The asserts count 10 boosted steps of 0.02 s: speed 15 +
        // 10·12·0.02 = 17.4, and nitro 4 − 10·0.02 = 3.8.
        t.Host.Frames(11);
        Assert.Equal(15f + 10 * 12f * 0.02f, car.Rb.velocity.z, 2);
        Assert.Equal(4f - 10 * 0.02f, CarControl.Nitro, 3);
        StandInInput.Release(KeyCode.LeftShift);
        // After release, nitro shows one more 0.02 drain and then 10 recharge steps of 0.008: 4 −
        // 0.22 + 0.08 = 3.86.
        t.Host.Frames(11);
        Assert.Equal(4f - 11 * 0.02f + 10 * 0.008f, CarControl.Nitro, 3);
        // With 0.02 nitro left, 5 held frames end with nitro at exactly 0, not negative. Speed
        // shows 13 boosted steps in all, three more than before.
        CarControl.Nitro = 0.02f;
        StandInInput.Press(KeyCode.LeftShift);
        t.Host.Frames(5);
        Assert.Equal(0f, CarControl.Nitro);
        Assert.Equal(15f + 13 * 12f * 0.02f, car.Rb.velocity.z, 2);
        StandInInput.Release(KeyCode.LeftShift);

        // Two taps while driving make the double-tap jump and set vertical speed to 7.
        Tap(t, KeyCode.Space);
        Tap(t, KeyCode.Space);
        Assert.Equal(7f, car.Rb.velocity.y, 3);
        Assert.True(t.Logged("Jump in Shitbox"));

        // Ungrounding every wheel puts the car in the air, so W drives pitch. Five steps of 8·0.02
        // give 0.8 rad/s about x.
        foreach (var w in car.wheels) w.wheelCollider.isGrounded = false;
        StandInInput.Press(KeyCode.W);
        t.Host.Frames(6);
        Assert.Equal(5 * 8f * 0.02f, car.Rb.angularVelocity.x, 3);
        Assert.True(t.Logged("Airborne in Shitbox"));
        StandInInput.Release(KeyCode.W);
        // Grounding the wheels again brings a "Landed after" log line within two frames.
        foreach (var w in car.wheels) w.wheelCollider.isGrounded = true;
        t.Host.Frames(2);
        Assert.True(t.Logged("Landed after"));

        // Upside down (roll 180) while facing yaw 90, so the flip has something to right.
        car.transform.rotation = Quaternion.Euler(0, 90, 180);
        var at = car.transform.position;
        // The flip makes the body kinematic, lifts it 1.5 m, and keeps only the yaw, giving
        // Euler(0,90,0).
        Tap(t, KeyCode.R);
        Assert.True(car.Rb.isKinematic);
        Near(at + Vector3.up * 1.5f, car.transform.position);
        Assert.True(Quaternion.Euler(0, 90, 0) == car.transform.rotation);
        // After 1.1 s the body is no longer kinematic, so the hold after a flip ends within that
        // time.
        t.Host.RunFor(1.1f);
        Assert.False(car.Rb.isKinematic);
    }

    [Fact]
    public void Speed_and_torque_boost_once_per_car()
    {
        using var t = Start();
        var car = Car("Shitbox");
        // The 1.15 boost is already in place at start: top speed 60 → 69 and the first torque key
        // 300 → 345.
        Assert.Equal(60f * 1.15f, car.TopSpeed, 3);
        Assert.Equal(300f * 1.15f, car.motorTorque.keys[0].value, 3);
        // Five more frames leave 69, so the boost is not applied again on each frame.
        t.Host.Frames(5);
        Assert.Equal(60f * 1.15f, car.TopSpeed, 3);
    }

    [Fact]
    public void Crashes_ragdoll_people_shove_cars_knock_props_and_fling_light_bodies()
    {
        using var t = Start();
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 15));
        var npc = GameObject.Find("Pedestrian").GetComponent<NPC>();
        // Hitting the pedestrian ragdolls them and keeps 95% of the car's speed: 15 → 14.25.
        car.OnCollisionEnter(new Collision(npc.GetComponent<Collider>()));
        Assert.True(npc.Avatar.Ragdolled);
        Assert.Equal(15f * 0.95f, car.Rb.velocity.z, 3);
        t.Host.Frame();
        // A frame later the first ragdoll body moves at (0, 3.75, 12), that is 0.25 and 0.8 of the
        // car's 15 m/s.
        Near(new Vector3(0, 3.75f, 12f), npc.Avatar.Ragdoll.Rigidbodies[0].velocity);
        // 15 m/s × 3.6 = 54 km/h is the speed written in the log line.
        Assert.True(t.Logged("Knocked over Pedestrian at 54 km/h."));

        // Drive is called again before each hit because the previous hit slowed the car; each case
        // starts from 15 m/s.
        Drive(t, "Shitbox", new Vector3(0, 0, 15));
        var other = Car("Veeper");
        car.OnCollisionEnter(new Collision(Col("Veeper")));
        // The struck car gets 9 forward and 2.16 up, while the driver keeps 65% (9.75).
        Near(new Vector3(0, 2.16f, 9f), other.Rb.velocity);
        Assert.Equal(15f * 0.65f, car.Rb.velocity.z, 3);

        Drive(t, "Shitbox", new Vector3(0, 0, 15));
        car.OnCollisionEnter(new Collision(Col("Fire hydrant")));
        var hydrantBody = GameObject.Find("Fire hydrant").GetComponent<Rigidbody>();
        // The hydrant is kinematic until it is hit; the hit frees it with mass 70.
        Assert.False(hydrantBody.isKinematic);
        Assert.Equal(70f, hydrantBody.mass);
        Assert.True(t.Logged("Knocked over Fire hydrant at 54 km/h."));

        Drive(t, "Shitbox", new Vector3(0, 0, 15));
        car.OnCollisionEnter(new Collision(Col("Cardboard box")));
        // The light box is flung faster than the car (17.25 = 1.15 × 15), and the car loses only
        // 1%.
        Near(new Vector3(0, 3f, 17.25f), GameObject.Find("Cardboard box").GetComponent<Rigidbody>().velocity);
        Assert.Equal(15f * 0.99f, car.Rb.velocity.z, 3);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void A_person_is_knocked_at_most_once_a_second_and_stolen_cars_leave_people_and_cars_alone()
    {
        using var t = Start();
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 15));
        var npc = Col("Pedestrian");
        car.OnCollisionEnter(new Collision(npc));
        Drive(t, "Shitbox", new Vector3(0, 0, 15));
        car.OnCollisionEnter(new Collision(npc));
        // The second hit comes within the same second, so only one knock-over is logged.
        Assert.Single(t.Log, l => l.Contains("Knocked over Pedestrian"));
        // Waiting 1.05 s passes the one-second window, so the third hit logs again.
        t.Host.RunFor(1.05f);
        Drive(t, "Shitbox", new Vector3(0, 0, 15));
        car.OnCollisionEnter(new Collision(npc));
        Assert.Equal(2, t.Log.Count(l => l.Contains("Knocked over Pedestrian")));

        var stolen = (List<LandVehicle>)Stolen.GetValue(null);
        // Once the car is in the stolen list, neither the pedestrian nor the Veeper reacts to it.
        // The finally block empties the list because it is static and outlives this host.
        stolen.Add(car);
        try
        {
            t.Host.RunFor(1.05f);
            Drive(t, "Shitbox", new Vector3(0, 0, 15));
            car.OnCollisionEnter(new Collision(npc));
            car.OnCollisionEnter(new Collision(Col("Veeper")));
            Assert.Equal(2, t.Log.Count(l => l.Contains("Knocked over Pedestrian")));
            Near(Vector3.zero, Car("Veeper").Rb.velocity);
        }
        finally { stolen.Clear(); }
    }

    [Fact]
    public void Knocked_hydrant_sprays_for_the_set_time_and_lifts_bodies_in_the_jet()
    {
        using var t = Start();
        // The config entry is changed while running; the spray length follows it without a
        // restart.
        DriftMod.Cfg.HydrantSeconds.Value = 1f;
        var car = Drive(t, "Shitbox", new Vector3(0, 0, 15));
        var hydrant = GameObject.Find("Fire hydrant").transform;
        var crate = GameObject.Find("Cardboard box").GetComponent<Rigidbody>();
        // The crate is placed 2 m above the hydrant so it sits in the jet.
        crate.transform.position = hydrant.position + Vector3.up * 2f;
        car.OnCollisionEnter(new Collision(Col("Fire hydrant")));
        t.Host.Frames(3);
        Assert.True(crate.velocity.y > 1f);
        // After 1.1 s the 1 s spray has ended. The crate is stopped by hand and stays at zero
        // vertical speed, so nothing lifts it any more.
        t.Host.RunFor(1.1f);
        crate.velocity = Vector3.zero;
        t.Host.Frames(3);
        Assert.Equal(0f, crate.velocity.y);
    }

    [Fact]
    public void Vehicles_app_lists_owned_cars_with_markers_and_recalls_one_to_the_player()
    {
        using var t = Start();
        var car = Car("Shitbox");
        // Only the owned Shitbox gets a POI named after it and one compass element; the Veeper
        // gets neither.
        Assert.Equal("Shitbox", car.GetComponentInChildren<POI>().MainText);
        Assert.Single(CompassManager.Instance.Elements, e => e.Transform == car.transform);
        Assert.Null(Car("Veeper").GetComponentInChildren<POI>());

        // Press returns null here because the Vehicles app is closed, so its status text cannot be
        // found yet.
        Press(P + "HomeScreen/AppIcons/Vehicles");
        var app = GameObject.Find(P + "AppsCanvas/Vehicles App");
        Assert.True(app.activeInHierarchy);
        // The list fills one frame after opening, with one row for the one owned car.
        t.Host.Frame();
        Assert.Equal(1, app.transform.Find("List").childCount);
        Assert.StartsWith("Shitbox - 42 m", app.transform.Find("List/Row/Name").GetComponent<Text>().text);

        // Recall puts the car at (0, 0.8, 6), and the status read before the press shows the
        // confirmation.
        Assert.Equal("Shitbox is on its way.", Press(P + "AppsCanvas/Vehicles App/List/Row/Recall").text);
        Near(new Vector3(0, 0.8f, 6f), car.transform.position);
        // Recall is refused while the player sits in the car.
        car.LocalPlayerIsInVehicle = true;
        Assert.Equal("Can't recall: you're in it.", Press(P + "AppsCanvas/Vehicles App/List/Row/Recall").text);
    }

    [Fact]
    public void Placement_previews_the_car_and_places_it_where_aimed_with_distance_and_rotation()
    {
        using var t = Start();
        var car = Car("Shitbox");
        Press(P + "HomeScreen/AppIcons/Vehicles");
        t.Host.Frame();
        // Choosing Place closes the app, which is why Press captures the status Text first.
        Assert.Equal("Place it with left click.", Press(P + "AppsCanvas/Vehicles App/List/Row/Place").text);
        Assert.False(GameObject.Find(P + "AppsCanvas/Vehicles App"));
        Assert.StartsWith("Left click: place", GameObject.Find("TalmeMex PlacementHint/Hint").GetComponent<Text>().text);
        t.Host.Frames(20);
        // During placement the preview is drawn with Graphics.DrawMesh on the frames that follow.
        Assert.True(Graphics.DrawMeshCalls > 0);
        // One scroll notch and E held for 0.5 s adjust the aimed spot and turn before the click.
        // The placed car ends at z 8 with yaw 60.
        StandInInput.MouseScroll = new Vector2(0, 1);
        t.Host.Frame();
        StandInInput.MouseScroll = Vector2.zero;
        StandInInput.Press(KeyCode.E);
        t.Host.RunFor(0.5f);
        StandInInput.Release(KeyCode.E);
        Tap(t, KeyCode.Mouse0);
        Near(new Vector3(0, 0.8f, 8f), car.transform.position);
        Assert.Equal(60f, car.transform.eulerAngles.y, 0);
        Assert.False(VehiclePlacer.Active);
        Assert.Equal("Shitbox placed.", GameObject.Find("TalmeMex PlacementHint/Hint").GetComponent<Text>().text);
    }

    [Fact]
    public void Placement_ignores_the_opening_click_refuses_blocked_spots_and_cancels()
    {
        using var t = Start();
        var car = Car("Shitbox");
        var start = car.transform.position;
        // Begin returns the same message the Place button shows and can be called without the app.
        Assert.Equal("Place it with left click.", VehiclePlacer.Begin(car));
        // The click made right after Begin does not place the car; the placer stays active.
        Tap(t, KeyCode.Mouse0);
        Assert.True(VehiclePlacer.Active);
        // Moving the Veeper to z 7 blocks the aimed spot, so the next click is refused with a hint
        // instead of placing.
        Car("Veeper").transform.position = new Vector3(0, 0.5f, 7f);
        t.Host.Frames(20);
        Tap(t, KeyCode.Mouse0);
        Assert.True(VehiclePlacer.Active);
        Assert.StartsWith("Something's in the way.", GameObject.Find("TalmeMex PlacementHint/Hint").GetComponent<Text>().text);
        // Right click cancels, and the car stays where it started.
        Tap(t, KeyCode.Mouse1);
        Assert.False(VehiclePlacer.Active);
        Assert.Equal(start, car.transform.position);
        VehiclePlacer.Begin(car);
        // If the car becomes occupied during placement, placement is cancelled on the next frame
        // with a hint.
        car.IsOccupied = true;
        t.Host.Frame();
        Assert.False(VehiclePlacer.Active);
        Assert.Equal("Recall cancelled: the vehicle is busy.", GameObject.Find("TalmeMex PlacementHint/Hint").GetComponent<Text>().text);
    }

    [Fact]
    public void Stolen_cars_are_tracked_and_markers_follow_the_settings()
    {
        using var t = Start();
        var stolen = (List<LandVehicle>)Stolen.GetValue(null);
        // Adding a car to Carjack's stolen list makes it tracked. Within 1.1 s it gets a map POI
        // named after it.
        stolen.Add(Car("Veeper"));
        try
        {
            t.Host.RunFor(1.1f);
            Assert.Equal("Veeper", Car("Veeper").GetComponentInChildren<POI>().MainText);
            // With both marker settings off, every POI and compass element is gone within two
            // frames.
            DriftMod.Cfg.MapMarkers.Value = false;
            DriftMod.Cfg.CompassMarkers.Value = false;
            t.Host.Frames(2);
            Assert.Empty(Object.FindObjectsOfType<POI>());
            Assert.Empty(CompassManager.Instance.Elements);
        }
        finally { stolen.Clear(); }
    }

    [Fact]
    public void Recall_skips_a_blocked_spot_and_refuses_without_ground()
    {
        using var t = Start();
        var car = Car("Shitbox");
        // The Veeper is parked on the usual recall spot (0, _, 6), so recall uses (4.5, 0.8, 3)
        // instead.
        Car("Veeper").transform.position = new Vector3(0, 0.5f, 6f);
        Assert.Equal("Shitbox is on its way.", VehicleRecall.Recall(car));
        Near(new Vector3(4.5f, 0.8f, 3f), car.transform.position);
        // 1000 m away from the scene there is no ground near the player, so recall refuses.
        Player.Local.transform.position = new Vector3(1000, 0, 1000);
        Assert.Equal("Can't recall: no ground near you.", VehicleRecall.Recall(car));
    }

    [Fact]
    public void Settings_move_from_the_old_category_and_old_defaults_are_upgraded()
    {
        // Old-section config at ConfigVersion 3. After start the version is 7. RearGrip 0.7
        // becomes 0.5 and JumpKey J becomes Space, while YawAssist 0.9 is kept as written.
        using var t = Start("[ZaldenoDrifting]\nConfigVersion = 3\nRearGrip = 0.7\nYawAssist = 0.9\nJumpKey = \"J\"\n");
        Assert.Equal(7, DriftMod.Cfg.ConfigVersion.Value);
        Assert.Equal(0.5f, DriftMod.Cfg.RearGrip.Value);
        Assert.Equal(0.9f, DriftMod.Cfg.YawAssist.Value);
        Assert.Equal("Space", DriftMod.Cfg.JumpKeyName.Value);
        Assert.True(t.Logged("setting(s) from the old [ZaldenoDrifting] section"));
        // The moved settings are written back under the new [TalmeMex] section in the same file.
        Assert.Contains("[TalmeMex]", File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg")));
    }
}
