using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace TalmeMex;

internal static class VehicleRecall
{
    // Candidate spots, as a horizontal offset from the player (right-hand axis,
    // ahead-behind) in metres, tried in order. Straight ahead first - the camera
    // looks that way.
    private static readonly Vector2[] Offsets =
    {
        new(0f, 6f), new(4.5f, 3f), new(-4.5f, 3f),
        new(0f, 10f), new(5f, -2f), new(-5f, -2f),
        new(0f, -6f),
    };

    /// <summary>
    /// Returns the reason recall is refused, or null when it is allowed.
    /// </summary>
    public static string Blocker(LandVehicle v)
    {
        if (null == v)
            return "gone";
        if (v.LocalPlayerIsInVehicle)
            return "you're in it";
        var occupants = v.OccupantPlayers;
        if (null != occupants && occupants.Count > 0)
            return "someone's in it";
        if (v.IsOccupied)
            return "occupied";
        return null;
    }

    public static string Recall(LandVehicle v)
    {
        var blocked = Blocker(v);
        if (null != blocked)
            return $"Can't recall: {blocked}.";

        var player = Player.Local;
        if (null == player)
            return "Can't recall: no player.";

        var cam = Camera.main != null ? Camera.main.transform : player.transform;
        var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        forward.Normalize();
        // Up cross forward gives the right-hand axis. Up x (0,0,1) is (1,0,0).
        var right = Vector3.Cross(Vector3.up, forward);
        var rot = Quaternion.LookRotation(forward, Vector3.up);

        var playerPos = player.transform.position;
        var half = Vector3.Scale(v.BoundingBoxDimensions, new Vector3(0.5f, 0.5f, 0.5f));
        if (half.sqrMagnitude < 0.01f)
            half = new Vector3(1f, 0.8f, 2.3f);
        float baseOffset = OriginAboveBottom(v);

        // Offsets that sit over flat, empty ground win. Failing that, remember the first
        // spot that at least had ground under it - somewhere is better than a refusal.
        Vector3? chosen = null;
        Vector3? fallback = null;

        foreach (var o in Offsets)
        {
            var aim = playerPos + right * o.x + forward * o.y;
            if (!Ground(aim, out float y))
                continue;
            var pos = new Vector3(aim.x, y + baseOffset + 0.3f, aim.z);
            // Keeps only the first grounded spot, even if it is blocked.
            fallback ??= pos;
            var box = pos - Vector3.up * baseOffset + Vector3.up * (half.y + 0.05f);
            if (Clear(box, half, rot, v))
            {
                chosen = pos;
                break;
            }
        }

        if (null == chosen && null == fallback)
            return "Can't recall: no ground near you.";

        // With no clear spot, the vehicle starts 1.5 m higher and falls into place.
        var spot = chosen ?? fallback.Value + Vector3.up * 1.5f;
        Place(v, spot, rot);

        var name = VehicleTracker.DisplayName(v);
        DriftMod.Log.Msg($"Recalled {name} to {spot.x:0}, {spot.y:0}, {spot.z:0}{(chosen == null ? " (no clear spot, dropped from above)" : "")}.");
        return $"{name} is on its way.";
    }

    public static void Place(LandVehicle v, Vector3 pos, Quaternion rot)
    {
        // The vehicle is taken out of park before it is moved.
        if (v.isParked)
            v.ExitPark(false);

        var rb = v.Rb;
        // Motion is cleared only on a non-kinematic body, so the vehicle does not keep its old
        // velocity after the move.
        if (rb != null && !rb.isKinematic)
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        // Both the local transform and the server copy are set.
        v.SetTransform(pos, rot);
        v.SetTransform_Server(pos, rot);
    }

    // How far the vehicle's origin sits above the bottom of its bounding box,
    // clamped to 0-3 m; 0.5 m when there is no usable box.
    internal static float OriginAboveBottom(LandVehicle v)
    {
        var box = v.boundingBox;
        if (box != null)
        {
            var b = box.bounds; // world space, aligned with the world
            if (b.size.sqrMagnitude > 0.01f)
                return Mathf.Clamp(v.transform.position.y - b.min.y, 0f, 3f);
        }
        return 0.5f;
    }

    // The highest static, non-trigger surface in a column from 4 m above the point
    // to 8 m below it. False when there is none.
    internal static bool Ground(Vector3 at, out float y)
    {
        y = 0f;
        // Starts 4 m up and runs 12 m down, on all layers, ignoring triggers.
        var hits = Physics.RaycastAll(at + Vector3.up * 4f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
        bool any = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var col = hits[i].collider;
            // Anything on a rigidbody, including vehicles and the one being recalled, is not
            // ground.
            if (null == col || null != col.attachedRigidbody)
                continue;
            float hitY = hits[i].point.y;
            // RaycastAll results are unordered, so the highest hit is found by comparing.
            if (!any || hitY > y)
            {
                y = hitY;
                any = true;
            }
        }
        return any;
    }

    // True when the box holds no non-trigger collider but those on the vehicle's own
    // rigidbody.
    internal static bool Clear(Vector3 center, Vector3 half, Quaternion rot, LandVehicle v)
    {
        // Shrunk by 5% so surfaces just touching a face of the box don't count.
        var hits = Physics.OverlapBox(center, half * 0.95f, rot, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            var col = hits[i];
            if (null == col)
                continue;
            // The vehicle's own colliders don't block the spot it is already near.
            if (null != v.Rb && col.attachedRigidbody == v.Rb)
                continue;
            return false;
        }
        return true;
    }
}
