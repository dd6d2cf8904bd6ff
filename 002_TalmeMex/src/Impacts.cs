using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace TalmeMex;

/// Car hits: using the car's motion from before the collision, knocks people,
/// other cars and loose props out of the way, and gives the car back most of
/// its speed instead of letting it stop dead.
internal static class Impacts
{
    struct Motion { public Vector3 Velocity, AngularVelocity; }
    /// <summary>
    /// Keyed by the vehicle's instance ID. OnHit does nothing for a car with no recorded entry.
    /// </summary>
    static readonly Dictionary<int, Motion> Before = new();

    static bool _failed;

    public static void Reset() => Before.Clear();

    public static void Record(LandVehicle v)
    {
        var rb = v.Rb;
        if (rb == null || rb.isKinematic) return;
        Before[v.GetInstanceID()] = new Motion { Velocity = rb.velocity, AngularVelocity = rb.angularVelocity };
    }

    /// Cars ZaldenoGTA has stolen leave people and other cars to ZaldenoGTA;
    /// they still knock props.
    public static void OnHit(LandVehicle v, Collision collision)
    {
        try
        {
            var rb = v.Rb;
            var other = collision.collider;
            if (rb == null || rb.isKinematic || other == null) return;

            if (!Before.TryGetValue(v.GetInstanceID(), out var before)) return;

            Vector3 carVel = before.Velocity;
            // m/s to km/h; hits under 5 km/h are left to the physics engine.
            float speed = carVel.magnitude * 3.6f;
            if (speed < 5f) return;

            Vector3 point = NearestOnBounds(other.bounds, rb.worldCenterOfMass);
            float keep;
            bool stolen = GtaBridge.IsStolen(v);

            // Handlers are tried in order: people, cars, knockables, loose props. The first one
            // that succeeds sets keep. If none succeeds, the car keeps whatever velocity the
            // collision left it. Other cars are shoved only when the local player drives.
            if ((stolen || !DriftMod.Cfg.KnockPeople.Value || !TryPerson(other, carVel, point, out keep)) &&
                (stolen || !v.LocalPlayerIsDriver || !TryCar(v, rb, other, carVel, point, out keep)) &&
                (!DriftMod.Cfg.KnockProps.Value || !Knockables.TryKnock(other, carVel, point, speed, out keep)) &&
                (!DriftMod.Cfg.KnockProps.Value || !TryLooseProp(other, rb, carVel, out keep)))
                return;

            // Restores the pre-hit velocity scaled by keep, and the pre-hit spin, undoing the stop
            // and twist the collision caused.
            rb.velocity = carVel * keep;
            rb.angularVelocity = before.AngularVelocity;
            _failed = false;
        }
        catch (System.Exception e)
        {
            if (!_failed) DriftMod.Log.Error("Handling a car impact failed (logged once until it works again): " + e);
            _failed = true;
        }
    }

    static Vector3 NearestOnBounds(Bounds b, Vector3 p)
    {
        var min = b.min;
        var max = b.max;
        return new Vector3(
            Mathf.Clamp(p.x, min.x, max.x),
            Mathf.Clamp(p.y, min.y, max.y),
            Mathf.Clamp(p.z, min.z, max.z));
    }

    /// An NPC hit fast enough is knocked over; the car keeps almost all of its speed.
    static bool TryPerson(Collider other, Vector3 carVel, Vector3 point, out float keep)
    {
        keep = 1f;
        var npc = other.GetComponentInParent<NPC>();
        if (npc == null) return false;
        if (carVel.magnitude * 3.6f < DriftMod.Cfg.PeopleMinSpeed.Value) return false;
        if (!People.Knock(npc, carVel, point)) return false;
        keep = 0.95f;
        return true;
    }

    /// Shoves the other car by the closing speed, scaled by the mass ratio, and
    /// lets this car keep more of its speed the heavier it is than the other.
    static bool TryCar(LandVehicle v, Rigidbody carRb, Collider other, Vector3 carVel, Vector3 point, out float keep)
    {
        keep = 1f;
        float launch = DriftMod.Cfg.CarCrashLaunch.Value;
        if (launch <= 0f) return false;

        var other2 = other.GetComponentInParent<LandVehicle>();
        if (other2 == null || other2 == v) return false;
        var rb = other2.Rb;
        if (rb == null || rb.isKinematic) return false;

        float speed = carVel.magnitude * 3.6f;
        if (speed < 15f) return false;

        Vector3 contest = carVel - rb.velocity;
        // A 1500 kg car hitting a 1000 kg one gives 1.5. Keep then ranges from 0.6 (weight 0.5 or
        // 1) up to 0.825 (weight 2).
        float weight = Mathf.Clamp(carRb.mass / Mathf.Max(1f, rb.mass), 0.5f, 2f);
        var force = contest * (0.6f * weight * launch) + Vector3.up * Mathf.Min(4f, speed * 0.04f * launch);
        // Multiplying by mass turns the impulse into a velocity change equal to force. The upward
        // part is capped at 4 m/s; 50 km/h with launch 1 adds 2 m/s.
        rb.AddForceAtPosition(force * rb.mass, point, ForceMode.Impulse);

        keep = Mathf.Clamp(1f - 0.35f / weight, 0.6f, 0.9f);
        return true;
    }

    /// Anything loose and light the car bumps into (litter, pallets, a cone)
    /// gets flung ahead of it; the heavier it is, the more speed the car loses.
    static bool TryLooseProp(Collider other, Rigidbody carRb, Vector3 carVel, out float keep)
    {
        keep = 1f;
        var rb = other.attachedRigidbody;
        if (rb == null || rb == carRb || rb.isKinematic || rb.mass > 200f) return false;
        // Parts of any car are left to TryCar.
        if (other.GetComponentInParent<LandVehicle>() != null) return false;
        if (carVel.magnitude * 3.6f < 10f * DriftMod.Cfg.KnockSpeedMultiplier.Value) return false;

        Vector3 kick = carVel * 1.15f + Vector3.up * Mathf.Min(4f, carVel.magnitude * 0.2f);
        // Only speeds a prop up, never slows one that is already moving faster.
        if (rb.velocity.sqrMagnitude < kick.sqrMagnitude) rb.velocity = kick;
        rb.angularVelocity += Random.insideUnitSphere * 6f;
        // 20 kg clamps to 0.01, so keep is 0.99; 200 kg gives 0.1, so keep is 0.9.
        keep = 1f - Mathf.Clamp(rb.mass / 2000f, 0.01f, 0.1f);
        return true;
    }
}
