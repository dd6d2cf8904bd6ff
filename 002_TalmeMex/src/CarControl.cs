using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TalmeMex;

/// <summary>
/// What the local driver can do beyond the game's own controls: air control (W/S pitch, A/D roll
/// while no wheel touches the ground), a flip that lifts the car, sets it upright and drops it a
/// second later, nitro from a tank that recharges, and a jump on a double tap of the jump key.
/// Keys are sampled each frame by ReadInput and used on the physics steps by Tick.
/// </summary>
internal static class CarControl
{
    private const float DoubleTapWindow = 0.3f; // seconds between the two taps of a jump
    private const float FlipHoldSeconds = 1f;   // how long the flipped car hangs before it drops
    private const float AirLogInterval = 1f;    // seconds between in-air log lines

    // Input, sampled once per frame. Presses made while the player drives are latched until a tick uses them.
    private static bool _nitroHeld;
    private static bool _flipPressed;
    private static bool _jumpPressed;
    private static float _pitch;
    private static float _roll;
    private static float _lastJumpTap = -1f;

    /// <summary>Seconds of nitro left in the tank; below 0 until the first tick fills it.</summary>
    internal static float Nitro = -1f;

    private static int _flipId;
    private static float _flipUntil;

    private static int _airId;
    private static bool _airborne;
    private static float _takeOffTime;
    private static float _takeOffY;
    private static float _peakY;
    private static float _nextAirLog;

    public static void Reset()
    {
        _nitroHeld = _flipPressed = _jumpPressed = false;
        _pitch = _roll = 0f;
        _lastJumpTap = -1f;
        Nitro = -1f;
        _flipId = 0;
        _airId = 0;
        _airborne = false;
    }

    public static void ReadInput()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            _nitroHeld = false;
            _pitch = _roll = 0f;
            return;
        }

        DriftConfig cfg = DriftMod.Cfg;
        _nitroHeld = kb[cfg.NitroKey].isPressed;
        if (kb[cfg.FlipKey].wasPressedThisFrame && Driving())
            _flipPressed = true;
        if (kb[cfg.JumpKey].wasPressedThisFrame && Driving())
        {
            float now = Time.unscaledTime;
            if (_lastJumpTap >= 0f && now - _lastJumpTap <= DoubleTapWindow)
            {
                _jumpPressed = true;
                _lastJumpTap = -1f; // a third tap starts a new pair
            }
            else
            {
                _lastJumpTap = now;
            }
        }
        _pitch = (kb[Key.W].isPressed ? 1f : 0f) - (kb[Key.S].isPressed ? 1f : 0f);
        _roll = (kb[Key.D].isPressed ? 1f : 0f) - (kb[Key.A].isPressed ? 1f : 0f);
    }

    private static bool Driving() => System.Array.Exists(Object.FindObjectsOfType<LandVehicle>(), v => v.LocalPlayerIsDriver);

    /// <summary>One physics step of a vehicle; only the local driver's car is controlled.</summary>
    public static void Tick(LandVehicle v)
    {
        Rigidbody rb = v.Rb;
        if (rb == null)
            return;

        // A flipped car is dropped after its hold even if the player got out meanwhile.
        if (_flipId == v.GetInstanceID() && Time.time >= _flipUntil)
        {
            _flipId = 0;
            rb.isKinematic = false;
        }

        if (!v.LocalPlayerIsDriver)
            return;

        DriftConfig cfg = DriftMod.Cfg;
        float dt = Time.fixedDeltaTime;

        if (_flipPressed)
        {
            _flipPressed = false;
            Flip(v, rb, cfg.FlipHeight.Value);
        }
        if (rb.isKinematic)
        {
            _jumpPressed = false;
            return;
        }

        bool grounded = Drift.AnyWheelGrounded(v);
        RunNitro(v, rb, cfg, dt);

        if (_jumpPressed)
        {
            _jumpPressed = false;
            if (grounded && cfg.JumpStrength.Value > 0f)
            {
                // The launch replaces the vertical speed, so a jump is as high uphill as on the flat.
                rb.velocity = Vector3.ProjectOnPlane(rb.velocity, Vector3.up) + Vector3.up * cfg.JumpStrength.Value;
                if (cfg.LogAir.Value)
                    DriftMod.Log.Msg($"Jump in {VehicleTracker.DisplayName(v)} at {Mathf.Abs(v.Speed_Kmh):0} km/h.");
            }
        }

        if (cfg.AirControl.Value && !grounded && (_pitch != 0f || _roll != 0f))
        {
            Transform t = v.transform;
            float strength = cfg.AirControlStrength.Value;
            // W tips the nose down (positive turn about the right axis), D rolls to the right.
            rb.AddTorque((t.right * _pitch - t.forward * _roll) * strength, ForceMode.Acceleration);
        }

        TrackAir(v, rb, grounded, cfg.LogAir.Value);
    }

    private static void Flip(LandVehicle v, Rigidbody rb, float height)
    {
        if (rb.isKinematic && _flipId != v.GetInstanceID())
            return; // held by the game, not by a flip of ours
        Transform t = v.transform;
        float yaw = t.eulerAngles.y;
        t.SetPositionAndRotation(t.position + Vector3.up * Mathf.Max(0f, height), Quaternion.Euler(0f, yaw, 0f));
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.isKinematic = true;
        _flipId = v.GetInstanceID();
        _flipUntil = Time.time + FlipHoldSeconds;
        DriftMod.Log.Msg($"Flipped {VehicleTracker.DisplayName(v)} upright.");
    }

    /// <summary>
    /// The tank holds NitroSeconds of boost. Holding the key pushes forward at NitroPower m/s² below
    /// NitroMaxSpeed and drains it; otherwise it refills, empty to full in NitroRechargeSeconds.
    /// </summary>
    private static void RunNitro(LandVehicle v, Rigidbody rb, DriftConfig cfg, float dt)
    {
        float capacity = Mathf.Max(0f, cfg.NitroSeconds.Value);
        if (Nitro < 0f || Nitro > capacity)
            Nitro = capacity;
        if (cfg.NitroPower.Value <= 0f)
            return;

        bool pushing = _nitroHeld && Nitro > 0f && v.Speed_Kmh < cfg.NitroMaxSpeed.Value;
        if (pushing)
        {
            rb.AddForce(v.transform.forward * cfg.NitroPower.Value, ForceMode.Acceleration);
            Nitro = Mathf.Max(0f, Nitro - dt);
        }
        else if (!_nitroHeld)
        {
            float recharge = cfg.NitroRechargeSeconds.Value;
            Nitro = recharge <= 0f ? capacity : Mathf.Min(capacity, Nitro + capacity / recharge * dt);
        }
    }

    /// <summary>Take-off, a line a second in the air, and the landing, when LogAir is on.</summary>
    private static void TrackAir(LandVehicle v, Rigidbody rb, bool grounded, bool log)
    {
        int id = v.GetInstanceID();
        float y = v.transform.position.y;
        if (!grounded && (!_airborne || _airId != id))
        {
            _airborne = true;
            _airId = id;
            _takeOffTime = Time.time;
            _takeOffY = _peakY = y;
            _nextAirLog = Time.time + AirLogInterval;
            if (log)
                DriftMod.Log.Msg($"Airborne in {VehicleTracker.DisplayName(v)} at {rb.velocity.magnitude * 3.6f:0} km/h.");
        }
        else if (!grounded)
        {
            _peakY = Mathf.Max(_peakY, y);
            if (log && Time.time >= _nextAirLog)
            {
                _nextAirLog = Time.time + AirLogInterval;
                DriftMod.Log.Msg($"In the air for {Time.time - _takeOffTime:0.0} s, {y - _takeOffY:0.0} m above take-off, rising at {rb.velocity.y:0.0} m/s.");
            }
        }
        else if (_airborne && _airId == id)
        {
            _airborne = false;
            if (log)
                DriftMod.Log.Msg($"Landed after {Time.time - _takeOffTime:0.0} s in the air, {_peakY - _takeOffY:0.0} m at the highest.");
        }
    }
}
