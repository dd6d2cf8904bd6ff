/*
 * Every 2.5 seconds of unscaled time, when stuck recovery is enabled in config, scans leased
 * police officers and repairs stuck situations. It warps officers out of flipped, nearly still
 * cruisers and switches off those cruisers' light and siren behaviours, and it nudges seated
 * officers whose vehicle isn't moving. It then asks the officer pool to sweep the station door and
 * pushes apart leased cruisers parked within 3.2m of each other. Tick must be called repeatedly,
 * and its only state is the next check time.
 */
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using PoliceResponseOverhaul.Pooling;
using UnityEngine;
using OPConfig = PoliceResponseOverhaul.Config.ModConfig;

namespace PoliceResponseOverhaul.Recovery
{
    public static class StuckRecovery
    {
        /// <summary>
        /// Unscaled time at which the next check may run; it starts at 0, so the first Tick runs at
        /// once.
        /// </summary>
        private static float _nextCheck;

        public static void Tick()
        {
            // Unscaled time keeps the checks running when the time scale is zero or slowed.
            if (!OPConfig.StuckRecovery.Value || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 2.5f;

            foreach (var officer in OfficerPool.EnumerateOfficers())
            {
                if (!OfficerPool.IsLeased(officer) || !OfficerPool.IsUsable(officer)) continue;
                TryRecover(officer);
            }

            UnstickStationDoor();
            UnstickClusteredVehicles();
        }

        private static void TryRecover(PoliceOfficer officer)
        {
            try
            {
                var vehicle = officer.CurrentVehicle;
                if (vehicle == null) return;
                var vt = vehicle.transform;
                // The dot of the two up vectors is the cosine of the tilt, so values below 0.25
                // mean a tilt of more than about 75 degrees.
                var tilt = Vector3.Dot(vt.up, Vector3.up);
                var flipped = tilt < 0.25f;
                var rb = vehicle.GetComponent<Rigidbody>();
                // A squared speed of 0.15 is about 0.39 m/s, and a vehicle with no Rigidbody
                // counts as slow.
                var slow = rb == null || rb.velocity.sqrMagnitude < 0.15f;

                if (flipped && slow)
                {
                    // The warp target is 2.2m to the vehicle's right and 0.5m up, beside the car
                    // rather than inside it.
                    var target = vt.position + vt.right * 2.2f + Vector3.up * 0.5f;
                    officer.Movement?.Warp(target);
                    DisableSiren(vehicle);
                    if (OPConfig.DebugLogging.Value)
                        MelonLogger.Msg("Recovered officer from flipped cruiser " + vehicle.name);
                    return;
                }

                // Stuck seated — small nudge.
                var anim = officer.GetComponentInChildren<Animator>();
                var sitting = anim != null && (anim.GetBool("Sitting") ||
                                               anim.GetCurrentAnimatorStateInfo(0).IsTag("Sit"));
                // This only fires when a check happens to land on a frame number that is a
                // multiple of 120.
                if (slow && sitting && Time.frameCount % 120 == 0)
                {
                    var nudge = vt.position + vt.right * 1.6f;
                    officer.Movement?.Warp(nudge);
                }
            }
            catch (System.Exception e)
            {
                if (OPConfig.DebugLogging.Value)
                    MelonLogger.Warning("Stuck recovery failed: " + e.Message);
            }
        }

        private static void UnstickStationDoor()
        {
            OfficerPool.SweepStationDoor();
        }

        /// <summary>
        /// Cruisers can pile up on one spot. Push any stationary cruiser
        /// that has neighbors within 3.2m so the next car can squeeze past.
        /// </summary>
        private static void UnstickClusteredVehicles()
        {
            // Several officers can share one vehicle, so each vehicle is added once.
            var units = new System.Collections.Generic.List<LandVehicle>();
            foreach (var officer in OfficerPool.EnumerateOfficers())
            {
                if (!OfficerPool.IsLeased(officer)) continue;
                var v = officer.CurrentVehicle;
                if (v != null && !units.Contains(v)) units.Add(v);
            }

            for (var i = 0; i < units.Count; i++)
            {
                var vehicle = units[i];
                if (vehicle == null || !IsStationary(vehicle)) continue;

                var neighbors = 0;
                for (var j = 0; j < units.Count; j++)
                {
                    if (i == j || units[j] == null) continue;
                    if (Vector3.Distance(vehicle.transform.position, units[j].transform.position) < 3.2f)
                        neighbors++;
                }

                if (neighbors == 0) continue;
                // With two neighbours the forward push is 4.5 + 2 × 2.0 = 8.5m, and the 3.2m
                // sideways push alternates direction by list index. Vehicles are moved one by one,
                // so later neighbour counts use positions that have already been moved.
                var push = vehicle.transform.forward * (4.5f + neighbors * 2.0f) +
                           vehicle.transform.right * ((i % 2 == 0) ? 3.2f : -3.2f);
                vehicle.transform.position += push + Vector3.up * 0.15f;
                var rb = vehicle.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Clearing the velocities and setting the Rigidbody position keeps physics
                    // from carrying the old motion past the teleport.
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.position = vehicle.transform.position;
                }
            }
        }

        private static bool IsStationary(LandVehicle vehicle)
        {
            var rb = vehicle.GetComponent<Rigidbody>();
            // Like TryRecover, a missing Rigidbody counts as stationary, but here the squared
            // speed limit is 0.2.
            return rb == null || rb.velocity.sqrMagnitude < 0.2f;
        }

        private static void DisableSiren(LandVehicle vehicle)
        {
            // Passing true includes inactive children, and matching on type name substrings
            // ignores case.
            var behaviours = vehicle.GetComponentsInChildren<Behaviour>(true);
            for (var i = 0; i < behaviours.Length; i++)
            {
                var b = behaviours[i];
                if (b == null) continue;
                var n = b.GetType().Name;
                if (n.IndexOf("PoliceLight", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Siren", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try { b.enabled = false; } catch { }
            }
        }
    }
}
