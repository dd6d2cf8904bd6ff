using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TalmeMex;

/// <summary>
/// Makes the local player's car drift by easing off sideways grip while the drift key
/// is held above the minimum speed. While drifting, the handbrake is released so the
/// rear wheels keep driving, a yaw torque pushes the car into the direction you steer,
/// and the slide angle and spin are held in check.
/// </summary>
internal static class Drift
{
    // 0 when not drifting. Blends the grip fade in and out, so letting go
    // eases grip back in and the slide isn't abruptly snapped taut on release.
    private static int _driftingId;
    /// <summary>
    /// Between 0 and 1. It is the share of the drift grip currently applied.
    /// </summary>
    private static float _blend;

    // Set once the tick throws, so the exception is logged once rather than on
    // every physics tick. Cleared again after the next full tick.
    private static bool _tickFailed;
    /// <summary>
    /// Reset doesn't clear this, so the first-drift message appears once per game session.
    /// </summary>
    private static bool _loggedFirstDrift;

    /// <summary>Clears the drift state, e.g. when a scene is unloaded.</summary>
    public static void Reset()
    {
        _driftingId = 0;
        _blend = 0;
    }

    /// <summary>
    /// A null vehicle is never drifting.
    /// </summary>
    public static bool IsDrifting(LandVehicle v)
        => _driftingId != 0 && v != null && v.GetInstanceID() == _driftingId;

    /// <summary>Wrapped so a failure in any effect can't take down the vanilla
    /// vehicle physics tick it's hooked into; logs once until it works again.</summary>
    public static void Tick(LandVehicle v)
    {
        try
        {
            DoTick(v);
        }
        catch (Exception e)
        {
            if (!_tickFailed)
                DriftMod.Log.Error("Drift tick failed (logged once until it works again): " + e);

            _tickFailed = true;
        }
    }

    /// <summary>
    /// These effects run first and for every vehicle. If any of them throws, Tick's catch skips the
    /// drift logic for that tick.
    /// </summary>
    private static void DoTick(LandVehicle v)
    {
        SpeedBoost.Apply(v);
        Impacts.Record(v);
        CarControl.Tick(v);

        int id = v.GetInstanceID();

        bool local = v.LocalPlayerIsDriver;

        // Only drift while the local player drives above MinDriftSpeed with the key held.
        bool wanted = local
                      && DriftMod.DriftHeld
                      && Mathf.Abs(v.Speed_Kmh) >= DriftMod.Cfg.MinDriftSpeed.Value;

        // Another car holds the drift: leave it alone unless we want to take it over.
        if (_driftingId != 0 && _driftingId != id)
        {
            if (!wanted)
                return;

            // Start the fade from zero for the new car instead of inheriting the other car's grip
            // level.
            _blend = 0;
        }

        // A car the player isn't driving never drifts. If it held the drift, for example after the
        // player got out, its grip goes back to vanilla.
        if (!local)
        {
            if (_driftingId == id)
                End(v);

            return;
        }

        // Fade grip in/out over GripFadeTime rather than snapping, so pressing/releasing
        // the key eases it in/out instead of an abrupt pull.
        float fade = DriftMod.Cfg.GripFadeTime.Value;
        // Example: GripFadeTime 0.35 with a 0.02 s physics step gives about 0.057 per tick, so
        // roughly 18 ticks from 0 to full. Values at or below 0.001 jump straight there, which
        // also avoids dividing by zero.
        float step = fade <= 0.001f ? 1f : Time.fixedDeltaTime / fade;
        _blend = Mathf.Clamp01(_blend + (wanted ? step : -step));

        // Fully faded out: give the wheels back vanilla friction and free the drift slot.
        if (_blend <= 0f)
        {
            if (_driftingId == id)
                End(v);

            return;
        }

        if (!_loggedFirstDrift)
        {
            _loggedFirstDrift = true;

            DriftMod.Log.Msg($"Drifting in {v.vehicleCode} " +
                             $"({v.wheels?.Count ?? 0} wheels). Only logged the first time.");
        }

        _driftingId = id;

        Il2CppSystem.Collections.Generic.List<Wheel> wheels = v.wheels;

        if (wheels != null)
            for (int i = 0; i < wheels.Count; i++)
                ApplyGrip(wheels[i]);

        // While fading out after release, grip and stabilising still apply, but the handbrake
        // release and yaw push stop.
        if (wanted)
        {
            if (DriftMod.Cfg.KeepPower.Value)
                ReleaseHandbrake(v);

            PushYaw(v);
        }

        // Keep the slide angle within limits and calm the spin.
        Stabilize(v);

        _tickFailed = false;
    }

    /// <summary>
    /// Sets a wheel's sideways friction for the current grip amount on the
    /// real collider, from that wheel's own vanilla grip values.
    /// </summary>
    public static void ApplyGrip(Wheel w)
    {
        if (w == null)
            return;

        WheelCollider wc = w.wheelCollider;

        if (wc == null)
            return;

        float grip = w.IsSteerWheel ? DriftMod.Cfg.FrontGrip.Value : DriftMod.Cfg.RearGrip.Value;
        // WheelFrictionCurve is a struct, so it is copied, edited and assigned back for the
        // collider to take the change.
        WheelFrictionCurve side = wc.sidewaysFriction;
        // This is scaled from the wheel's own default, so repeated calls never compound. Example:
        // RearGrip 0.5 at blend 0.5 gives 0.75 of default.
        side.stiffness = w.defaultSidewaysStiffness * Mathf.Lerp(1f, grip, _blend);
        wc.sidewaysFriction = side;

        if (DriftMod.Cfg.KeepPower.Value)
        {
            WheelFrictionCurve fwd = wc.forwardFriction;
            // With KeepPower on, forward grip is held at the wheel's default whatever else set it.
            fwd.stiffness = w.defaultForwardStiffness;
            wc.forwardFriction = fwd;
        }
    }

    /// <summary>Takes the brake torque back off the handbrake wheels so they keep driving.</summary>
    private static void ReleaseHandbrake(LandVehicle v)
    {
        Il2CppReferenceArray<WheelCollider> handbrakeWheels = v.handbrakeWheels;

        if (handbrakeWheels == null)
            return;

        for (int i = 0; i < handbrakeWheels.Length; i++)
        {
            WheelCollider wc = handbrakeWheels[i];

            if (wc != null)
                wc.brakeTorque = 0f;
        }
    }

    /// <summary>
    /// Pushes yaw into the slide in the direction the player steers, scaled by the
    /// grip blend and ramping in up to 40 km/h. Only while rolling forwards.
    /// </summary>
    private static void PushYaw(LandVehicle v)
    {
        float assist = DriftMod.Cfg.YawAssist.Value * _blend;
        Rigidbody rb = v.Rb;

        if (assist <= 0f || rb == null || rb.isKinematic)
            return;

        Transform t = v.transform;

        // Rolling backwards gets no push.
        if (Vector3.Dot(rb.velocity, t.forward) < 0f)
            return;

        float maxSteer = v.ActualMaxSteeringAngle;

        // Also guards the division below.
        if (maxSteer <= 0.01f)
            return;

        float steer = Mathf.Clamp(v.CurrentSteerAngle / maxSteer, -1f, 1f);
        // Example: at 20 km/h on full lock with YawAssist 0.7 and full blend, the push is 0.7 ×
        // 0.5 = 0.35 rad/s². Acceleration mode ignores the car's mass.
        float speedFactor = Mathf.Clamp01(Mathf.Abs(v.Speed_Kmh) / 40f);
        rb.AddTorque(t.up * (steer * assist * speedFactor), ForceMode.Acceleration);
    }

    /// <summary>
    /// Turns the sideways slide back toward where the car points at DriftTraction degrees
    /// per second, caps it at MaxSlipAngle, and damps the spin around the car's up axis.
    /// Only on the ground, moving forwards faster than 3 m/s.
    /// </summary>
    private static void Stabilize(LandVehicle v)
    {
        Rigidbody rb = v.Rb;

        if (rb == null || rb.isKinematic || !AnyWheelGrounded(v))
            return;

        Transform t = v.transform;
        Vector3 up = t.up;
        Vector3 velocity = rb.velocity;
        Vector3 planar = Vector3.ProjectOnPlane(velocity, up);

        // 9 is 3 m/s squared.
        if (planar.sqrMagnitude < 9f)
            return;

        Vector3 forward = Vector3.ProjectOnPlane(t.forward, up);

        // A slide at 90° or more, or reversing, is left alone.
        if (Vector3.Dot(planar, forward) <= 0f)
            return;

        float dt = Time.fixedDeltaTime;
        float slip = Vector3.SignedAngle(forward, planar, up);
        float maxSlip = Mathf.Max(5f, DriftMod.Cfg.MaxSlipAngle.Value);
        // Example: a 40° slip with DriftTraction 11 at full blend and a 0.02 s step moves to
        // 39.78°. The clamp below is applied after this, so a slip past the cap snaps straight to
        // it.
        float target = Mathf.MoveTowards(slip, 0f, DriftMod.Cfg.DriftTraction.Value * _blend * dt);
        target = Mathf.Clamp(target, -maxSlip, maxSlip);

        if (!Mathf.Approximately(target, slip))
            rb.velocity = Quaternion.AngleAxis(target - slip, up) * planar + (velocity - planar);

        // Example: YawDamping 0.3 removes 0.6% of the yaw rate per 0.02 s step. Clamp01 stops
        // large settings from reversing the spin.
        float damping = Mathf.Clamp01(DriftMod.Cfg.YawDamping.Value * _blend * dt);
        Vector3 angular = rb.angularVelocity;
        // Removes only the spin around the car's up axis. Pitch and roll are untouched.
        rb.angularVelocity = angular - up * (Vector3.Dot(angular, up) * damping);
    }

    internal static bool AnyWheelGrounded(LandVehicle v)
    {
        Il2CppSystem.Collections.Generic.List<Wheel> wheels = v.wheels;

        if (wheels == null)
            return true; // unknown: treat as grounded

        for (int i = 0; i < wheels.Count; i++)
        {
            Wheel w = wheels[i];
            WheelCollider wc = w != null ? w.wheelCollider : null;

            if (wc != null && wc.isGrounded)
                return true;
        }

        // An empty wheel list counts as airborne.
        return false;
    }

    private static void End(LandVehicle v)
    {
        // Cleared before ApplyFriction so the postfix sees no drift and leaves the vanilla values.
        _driftingId = 0;
        _blend = 0;

        Il2CppSystem.Collections.Generic.List<Wheel> wheels = v.wheels;

        if (wheels == null)
            return;

        for (int i = 0; i < wheels.Count; i++)
        {
            Wheel w = wheels[i];

            if (w != null)
                w.ApplyFriction(); // back to vanilla grip immediately
        }
    }
}

/// <summary>
/// Mod entry point. It holds the logger, config and input state that the other classes read.
/// </summary>
public class DriftMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static DriftConfig Cfg;
    internal static bool DriftHeld;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        // Cfg stays null until this line, so nothing may read it earlier.
        Cfg = new DriftConfig();

        Log.Msg($"TalmeMex loaded. Hold [{Cfg.Key}] while driving to drift. " +
                $"Cars are x{Cfg.SpeedMultiplier.Value:0.##} top speed, x{Cfg.TorqueMultiplier.Value:0.##} power. " +
                $"Knock over props: {(Cfg.KnockProps.Value ? "on" : "off")}, people: {(Cfg.KnockPeople.Value ? "on" : "off")}. " +
                $"Flip: [{Cfg.FlipKey}], jump: double-tap [{Cfg.JumpKey}], nitro: [{Cfg.NitroKey}], " +
                $"air control: {(Cfg.AirControl.Value ? "WASD" : "off")}.");
    }

    public override void OnLateInitializeMelon()
    {
        GtaBridge.Resolve();
    }

    public override void OnUpdate()
    {
        try
        {
            Keyboard keyboard = Keyboard.current;
            // Sampled once per frame and read by the physics-step ticks. Any input error counts as
            // not held, which fades the drift out.
            DriftHeld = keyboard != null && keyboard[Cfg.Key].isPressed;
            CarControl.ReadInput();
        }
        catch
        {
            DriftHeld = false;
        }

        VehicleTracker.Update();
        VehiclePlacer.Update();

        try
        {
            // UiTick may be unset. A failure is warned about on every frame it happens.
            VehicleTracker.UiTick?.Invoke();
        }
        catch (Exception e)
        {
            Log.Warning("Vehicles app tick failed: " + e.Message);
        }
    }

    public override void OnFixedUpdate()
    {
        Hydrant.FixedTick();
        People.FixedTick();
    }

    public override void OnLateUpdate()
    {
        Knockables.Draw();
        Hydrant.Draw();
        VehiclePlacer.Draw();
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Cleared along with the drift state so a held key doesn't carry into the next scene.
        DriftHeld = false;
        Drift.Reset();
        SpeedBoost.Reset();
        Impacts.Reset();
        Knockables.Reset();
        Hydrant.Reset();
        People.Reset();
        CarControl.Reset();
        VehicleTracker.Reset();
        VehiclePlacer.Reset();
    }
}
