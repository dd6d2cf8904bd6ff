/*
 * Hooks the game's vehicle physics and wheel friction through Harmony postfixes, and holds the
 * mod's MelonPreferences settings. After each LandVehicle fixed update the vehicle goes to
 * Drift.Tick, and after each Wheel.ApplyFriction call the drift grip is put back when that wheel's
 * vehicle is the one drifting. DriftConfig creates every entry in one category, copies values from
 * the ZaldenoDrifting category on a fresh config, and moves stored values that still equal earlier
 * defaults. It then turns the key-name strings into Input System Key values that the rest of the
 * mod reads through DriftMod.Cfg.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TalmeMex;

/// <summary>
/// Runs the drift tick after every vehicle's physics update.
/// </summary>
[HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.FixedUpdate))]
internal static class LandVehicleFixedUpdatePatch
{
    /// <summary>
    /// Runs for every vehicle, not just the player's; Drift.Tick decides per vehicle whether
    /// anything happens and catches its own exceptions so the vanilla FixedUpdate carries on.
    /// </summary>
    private static void Postfix(LandVehicle __instance) => Drift.Tick(__instance);
}

/// <summary>
/// While we hold drift, re-apply our grip value any time the game re-applies
/// friction to that wheel, so the vanilla sync can't stomp it.
/// </summary>
[HarmonyPatch(typeof(Wheel), nameof(Wheel.ApplyFriction))]
internal static class WheelApplyFrictionPatch
{
    /// <summary>
    /// Runs after vanilla friction has been written, so the grip set here is the value the wheel
    /// collider keeps for that tick.
    /// </summary>
    private static void Postfix(Wheel __instance)
    {
        // End clears the drifting id before it calls ApplyFriction on each wheel, so during that
        // reset this check fails and the vanilla friction stays.
        if (Drift.IsDrifting(__instance.vehicle))
            Drift.ApplyGrip(__instance);
    }
}

/// <summary>
/// Owns the TalmeMex preferences. The constructor's order matters: entries are created first, then
/// old values are copied, then defaults are migrated, and only then are key names parsed, so the
/// keys see migrated values such as the J-to-Space jump key.
/// </summary>
internal class DriftConfig
{
    /// <summary>
    /// MigrateDefaults compares the stored ConfigVersion against this; once stamped with it, later
    /// runs skip migration entirely.
    /// </summary>
    private const int CurrentVersion = 7; // bump when changing defaults below
    public readonly MelonPreferences_Category Category;

    /// <summary>
    /// A stored 0 means no saved version yet, which is what lets CopyFromOldName run at all.
    /// </summary>
    public readonly MelonPreferences_Entry<int> ConfigVersion;
    public readonly MelonPreferences_Entry<string> DriftKey;
    /// <summary>
    /// Multiplies each rear wheel's own default sideways stiffness, blended from 1 by the drift
    /// blend in Drift.ApplyGrip.
    /// </summary>
    public readonly MelonPreferences_Entry<float> RearGrip;
    public readonly MelonPreferences_Entry<float> FrontGrip;
    /// <summary>
    /// Drift turns this into a per-tick blend step of fixedDeltaTime / fade; at a 0.02 s step and
    /// 0.35 s that is about 0.057, so roughly 18 ticks to full drift. Values at or below 0.001 make
    /// the blend jump straight to full.
    /// </summary>
    public readonly MelonPreferences_Entry<float> GripFadeTime;
    public readonly MelonPreferences_Entry<bool> KeepPower;
    public readonly MelonPreferences_Entry<float> YawAssist;
    public readonly MelonPreferences_Entry<float> MinDriftSpeed;
    public readonly MelonPreferences_Entry<float> SpeedMultiplier;
    public readonly MelonPreferences_Entry<float> TorqueMultiplier;
    public readonly MelonPreferences_Entry<bool> KnockProps;
    public readonly MelonPreferences_Entry<float> KnockSpeedMultiplier;
    public readonly MelonPreferences_Entry<float> HydrantSeconds;
    public readonly MelonPreferences_Entry<bool> KnockPeople;
    public readonly MelonPreferences_Entry<float> PeopleMinSpeed;
    public readonly MelonPreferences_Entry<float> PeopleLaunch;

    // Slide stability
    public readonly MelonPreferences_Entry<float> DriftTraction;
    /// <summary>
    /// Stabilize raises anything below 5 degrees to 5 before clamping the slip.
    /// </summary>
    public readonly MelonPreferences_Entry<float> MaxSlipAngle;
    /// <summary>
    /// Scaled by the blend and the tick length, then clamped to 0..1, as the fraction of yaw spin
    /// removed per tick.
    /// </summary>
    public readonly MelonPreferences_Entry<float> YawDamping;

    // Air control + flip
    public readonly MelonPreferences_Entry<bool> AirControl;
    public readonly MelonPreferences_Entry<float> AirControlStrength;
    public readonly MelonPreferences_Entry<string> FlipKeyName;
    public readonly MelonPreferences_Entry<float> FlipHeight;

    // Nitro
    public readonly MelonPreferences_Entry<string> NitroKeyName;
    public readonly MelonPreferences_Entry<float> NitroPower;
    public readonly MelonPreferences_Entry<float> NitroSeconds;
    public readonly MelonPreferences_Entry<float> NitroRechargeSeconds;
    public readonly MelonPreferences_Entry<float> NitroMaxSpeed;
    public readonly MelonPreferences_Entry<float> CarCrashLaunch;

    // Jump (double-tap the key)
    public readonly MelonPreferences_Entry<string> JumpKeyName;
    public readonly MelonPreferences_Entry<float> JumpStrength;
    public readonly MelonPreferences_Entry<bool> LogAir;

    // Vehicles app markers
    public readonly MelonPreferences_Entry<bool> MapMarkers;
    public readonly MelonPreferences_Entry<bool> CompassMarkers;

    // Rotating a recalled vehicle while placing it
    public readonly MelonPreferences_Entry<string> RotateLeftKeyName;
    public readonly MelonPreferences_Entry<string> RotateRightKeyName;

    /// <summary>
    /// These initial values are the fallbacks ParseKey keeps when an entry's text doesn't name a
    /// usable key.
    /// </summary>
    public Key Key { get; private set; } = Key.Space;
    public Key FlipKey { get; private set; } = Key.R;
    public Key NitroKey { get; private set; } = Key.LeftShift;
    public Key JumpKey { get; private set; } = Key.Space;
    public Key RotateLeftKey { get; private set; } = Key.Q;
    public Key RotateRightKey { get; private set; } = Key.E;

    public DriftConfig()
    {
        // Creating the category first means every CreateEntry below registers into it, and
        // Category.Entries later lists them for the copy loop.
        Category = MelonPreferences.CreateCategory("TalmeMex", "TalmeMex");

        // Default 0 so a config without a saved version is seen as new by CopyFromOldName.
        ConfigVersion = Category.CreateEntry("ConfigVersion", 0,
            description: "Used to update old defaults. Don't change.");
        DriftKey = Category.CreateEntry("DriftKey", "Space",
            description: "Hold this key while driving to drift (UnityEngine.InputSystem.Key name, e.g. " +
                         "Space, LeftShift).");
        RearGrip = Category.CreateEntry("RearGrip", 0.5f,
            description: "Rear tire sideways grip while drifting, as a fraction of normal (lower = slidier).");
        FrontGrip = Category.CreateEntry("FrontGrip", 1.0f,
            description:
            "Front tire sideways grip while drifting, as a fraction of normal. Keep high so you can still steer.");
        GripFadeTime = Category.CreateEntry("GripFadeTime", 0.35f,
            description:
            "Seconds the grip takes to fade out when you press the key, and back in when you let go (0 = instant).");
        KeepPower = Category.CreateEntry("KeepPower", true,
            description:
            "Release the vanilla handbrake while drifting so the rear wheels keep driving instead of locking up.");
        YawAssist = Category.CreateEntry("YawAssist", 0.7f,
            description:
            "Extra rotation pushed into the slide in the direction you steer (0 = none).");
        MinDriftSpeed = Category.CreateEntry("MinDriftSpeed", 20f,
            description: "Below this speed (km/h) drifting does nothing.");
        SpeedMultiplier = Category.CreateEntry("SpeedMultiplier", 1.15f,
            description: "Top speed multiplier for every car (1 = vanilla).");
        TorqueMultiplier = Category.CreateEntry("TorqueMultiplier", 1.15f,
            description: "Engine power multiplier for every car (1 = vanilla).");
        KnockProps = Category.CreateEntry("KnockProps", true,
            description: "Cars knock over lamp posts, street/traffic lights, hydrants, mailboxes, benches " +
                         "and payphones, and send loose props flying.");
        KnockSpeedMultiplier = Category.CreateEntry("KnockSpeedMultiplier", 1.0f,
            description:
            "Scales the speed needed to knock a prop over (0.5 = half the speed, 2 = twice).");
        HydrantSeconds = Category.CreateEntry("HydrantSeconds", 30f,
            description: "How long a knocked-over fire hydrant sprays water.");
        KnockPeople = Category.CreateEntry("KnockPeople", true,
            description: "People hit by a car ragdoll and get thrown.");
        PeopleMinSpeed = Category.CreateEntry("PeopleMinSpeed", 10f,
            description: "Speed (km/h) needed to knock a person over.");
        PeopleLaunch = Category.CreateEntry("PeopleLaunch", 0.8f,
            description: "How much of the car's speed a person is thrown with.");

        DriftTraction = Category.CreateEntry("DriftTraction", 11f,
            description:
            "How fast (degrees per second) a slide straightens itself out toward where the car points. " +
            "Higher = more planted, lower = more ice.");
        MaxSlipAngle = Category.CreateEntry("MaxSlipAngle", 65f,
            description:
            "Largest angle (degrees) the car can slide sideways while drifting, so it can't spin out.");
        YawDamping = Category.CreateEntry("YawDamping", 0.3f,
            description: "Calms the car's spin while drifting (0 = none).");

        AirControl = Category.CreateEntry("AirControl", true,
            description: "GTA-style air control: while all wheels are off the ground, W/S tip the nose down/up " +
                         "and A/D roll left/right.");
        AirControlStrength = Category.CreateEntry("AirControlStrength", 8f,
            description: "How fast air control spins the car up (rad/s per second).");
        FlipKeyName = Category.CreateEntry("FlipKey", "R",
            description: "Press while driving to lift the car, set it upright and drop it back down after a second (unstuck / unflip).");
        FlipHeight = Category.CreateEntry("FlipHeight", 1.5f,
            description: "How high (m) the flip lifts the car.");

        NitroKeyName = Category.CreateEntry("NitroKey", "LeftShift",
            description: "Hold while driving for a nitro boost.");
        NitroPower = Category.CreateEntry("NitroPower", 12f,
            description: "Nitro push (m/s²). 0 turns nitro off.");
        NitroSeconds = Category.CreateEntry("NitroSeconds", 4f, description: "Seconds of nitro in a full tank.");
        NitroRechargeSeconds = Category.CreateEntry("NitroRechargeSeconds", 10f,
            description: "Seconds to refill an empty nitro tank.");
        NitroMaxSpeed = Category.CreateEntry("NitroMaxSpeed", 220f,
            description: "Nitro stops pushing above this speed (km/h).");
        CarCrashLaunch = Category.CreateEntry("CarCrashLaunch", 1f,
            description: "How hard other cars get shoved when you ram them (0 = vanilla).");

        JumpKeyName = Category.CreateEntry("JumpKey", "Space",
            description:
            "Double-tap this key while driving (with a wheel on the ground) to make the car jump. Space by default, " +
            "so a single press/hold still drifts.");
        JumpStrength = Category.CreateEntry("JumpStrength", 7f,
            description: "Jump launch speed (m/s). 7 is about 2.5 m high; 0 turns jumping off.");

        MapMarkers = Category.CreateEntry("MapMarkers", true,
            description: "Show your owned cars and bikes on the phone map, labelled with their names.");
        CompassMarkers = Category.CreateEntry("CompassMarkers", true,
            description: "Show your owned cars and bikes on the compass.");

        RotateLeftKeyName = Category.CreateEntry("RecallRotateLeftKey", "Q",
            description: "While placing a recalled vehicle: hold to rotate the hologram left.");
        RotateRightKeyName = Category.CreateEntry("RecallRotateRightKey", "E",
            description: "While placing a recalled vehicle: hold to rotate the hologram right.");

        LogAir = Category.CreateEntry("LogAir", true,
            description: "Log every jump (take-off, in-air state, landing) to the MelonLoader log.");

        // A failed copy is only warned about; the constructor still migrates and parses keys with
        // whatever values the entries hold.
        try
        {
            CopyFromOldName();
        }
        catch (Exception e)
        {
            // DriftMod.Log is assigned before this constructor runs in OnInitializeMelon, so
            // logging here and in ParseKey works.
            DriftMod.Log.Warning("Couldn't copy settings from the old [ZaldenoDrifting] section, using defaults: " +
                                 e.Message);
        }

        // Runs after the copy because the copy also brings over the ZaldenoDrifting ConfigVersion,
        // so copied values are upgraded from that stored version.
        MigrateDefaults();
        Key = ParseKey(DriftKey, Key);
        FlipKey = ParseKey(FlipKeyName, FlipKey);
        NitroKey = ParseKey(NitroKeyName, NitroKey);
        JumpKey = ParseKey(JumpKeyName, JumpKey);
        RotateLeftKey = ParseKey(RotateLeftKeyName, RotateLeftKey);
        RotateRightKey = ParseKey(RotateRightKeyName, RotateRightKey);
    }

    /// <summary>Accepts any <see cref="Key" /> name, warns and keeps the default otherwise.</summary>
    private static Key ParseKey(MelonPreferences_Entry<string> entry, Key fallback)
    {
        // Trims and ignores case, so " space " gives Key.Space; a null value fails the parse, and
        // a name that parses to Key.None is rejected as well.
        if (Enum.TryParse(entry.Value?.Trim(), ignoreCase: true, out Key key) && key != Key.None)
            return key;

        DriftMod.Log.Warning($"{entry.Identifier} '{entry.Value}' is not a valid key name, using {fallback}.");
        return fallback;
    }

    private void MigrateDefaults()
    {
        // Already current: returns without writing or saving the file.
        if (ConfigVersion.Value >= CurrentVersion)
            return;

        // Every block whose version is above the stored one runs in order. Upgrade always writes
        // the current default, not the next step's, so a version 1 RearGrip of 0.35 becomes 0.5
        // here and then matches none of 0.55, 0.7 or 0.62 below. A value equal to any later
        // block's listed default is moved too.
        if (ConfigVersion.Value < 2)
        {
            Upgrade(RearGrip, 0.35f);
            Upgrade(FrontGrip, 0.9f);
            Upgrade(YawAssist, 1.2f);
            Upgrade(MinDriftSpeed, 10f);
        }

        if (ConfigVersion.Value < 3)
        {
            Upgrade(PeopleMinSpeed, 12f);
        }

        if (ConfigVersion.Value < 4)
        {
            Upgrade(RearGrip, 0.55f);
            Upgrade(YawAssist, 0.4f);
        }

        if (ConfigVersion.Value < 5)
        {
            Upgrade(RearGrip, 0.7f);
            Upgrade(YawAssist, 0.35f);
            Upgrade(DriftTraction, 55f);
            Upgrade(MaxSlipAngle, 45f);
            Upgrade(YawDamping, 1.2f);
            Upgrade(AirControlStrength, 5f);
        }

        if (ConfigVersion.Value < 6)
        {
            Upgrade(RearGrip, 0.62f);
            Upgrade(YawAssist, 0.38f);
            Upgrade(DriftTraction, 30f);
            Upgrade(MaxSlipAngle, 55f);
            Upgrade(YawDamping, 0.6f);
        }

        if (ConfigVersion.Value < 7)
        {
            Upgrade(RearGrip, 0.55f);
            Upgrade(YawAssist, 0.6f);
            Upgrade(DriftTraction, 15f);

            // The only string entry migrated; it runs before ParseKey, so a saved "J" (any case,
            // trimmed) is parsed as Space.
            if (string.Equals(JumpKeyName.Value?.Trim(), "J", StringComparison.OrdinalIgnoreCase))
                JumpKeyName.Value = "Space";
        }

        // Stamping the version and saving makes the migration run once per config.
        ConfigVersion.Value = CurrentVersion;
        Category.SaveToFile(false);
    }

    /// <summary>
    /// Settings used to live in a category named <c>ZaldenoDrifting</c> and moved to
    /// <c>TalmeMex</c>. On first run, copies every setting from the old category over
    /// to the new one (typed as what the default says it should be); a setting missing there takes
    /// its default.
    /// </summary>
    private void CopyFromOldName()
    {
        // Once ConfigVersion is non-zero, including after a copy brings one over, this never runs
        // again.
        if (ConfigVersion.Value != 0)
            return;

        // Creating the category and its entries is how values saved under ZaldenoDrifting are read
        // back.
        MelonPreferences_Category old =
            MelonPreferences.CreateCategory("ZaldenoDrifting", "ZaldenoDrifting (old name, no longer used)");

        // A 0 there means nothing was saved under that category, so the new entries keep their
        // defaults and nothing is saved yet.
        if (OldEntry(old, "ConfigVersion", 0).Value == 0)
            return; // no settings file there

        int copied = 0;
        // ConfigVersion is one of these entries, so it is copied too. Entries of any type other
        // than float, int, bool or string are skipped and not counted.
        foreach (MelonPreferences_Entry raw in Category.Entries)
        {
            switch (raw)
            {
                case MelonPreferences_Entry<float> e:
                    e.Value = OldEntry(old, e.Identifier, e.DefaultValue).Value;
                    copied++;
                    break;
                case MelonPreferences_Entry<int> e:
                    e.Value = OldEntry(old, e.Identifier, e.DefaultValue).Value;
                    copied++;
                    break;
                case MelonPreferences_Entry<bool> e:
                    e.Value = OldEntry(old, e.Identifier, e.DefaultValue).Value;
                    copied++;
                    break;
                case MelonPreferences_Entry<string> e:
                    e.Value = OldEntry(old, e.Identifier, e.DefaultValue).Value;
                    copied++;
                    break;
            }
        }

        Category.SaveToFile(false);
        DriftMod.Log.Msg($"Copied {copied} setting(s) from the old [ZaldenoDrifting] section; that section isn't used anymore.");
    }

    /// <summary>
    /// Reuses an entry already on the old category, such as the ConfigVersion read above, instead
    /// of creating it a second time.
    /// </summary>
    private static MelonPreferences_Entry<T> OldEntry<T>(MelonPreferences_Category old, string id, T fallback)
        => old.GetEntry<T>(id) ?? old.CreateEntry(id, fallback);

    // Only move a value when it still matches the previous built-in default,
    // so anything the player tuned themselves is kept as-is.
    private static void Upgrade(MelonPreferences_Entry<float> entry, float oldDefault)
    {
        // Float compare with a small tolerance, so a stored 0.55 that reads back as 0.5500001
        // still counts as the earlier default.
        if (Math.Abs(entry.Value - oldDefault) < 0.0001f)
            entry.Value = entry.DefaultValue;
    }
}
