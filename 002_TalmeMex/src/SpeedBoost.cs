/*
 * Multiplies each land vehicle's top speed and motor torque curve by the configured factors, run
 * as a postfix on the vehicle's Start. The set of instance ids turns repeat Start calls into
 * no-ops until Reset clears it.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Vehicles;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeMex;

internal static class SpeedBoost
{
    // vehicles already patched, by instance id - Start can fire more than once per prefab
    private static readonly HashSet<int> Boosted = new();

    public static void Reset() => Boosted.Clear();

    public static void Apply(LandVehicle v)
    {
        // The id is recorded before the try block, so a vehicle whose boost throws stays marked
        // and is not retried.
        if (null == v || !Boosted.Add(v.GetInstanceID()))
            return;
        try
        {
            var speedMultiplier = DriftMod.Cfg.SpeedMultiplier.Value;
            var torqueMultiplier = DriftMod.Cfg.TorqueMultiplier.Value;
            v.TopSpeed *= speedMultiplier;

            var curve = v.motorTorque;
            // A torque factor of about 1 leaves the curve alone. Otherwise each key's value and
            // both tangents scale together, which keeps the curve's shape: at 1.5, a key of 400
            // with tangent 2 becomes 600 with tangent 3.
            if (null != curve && !Mathf.Approximately(torqueMultiplier, 1f))
            {
                var keys = curve.keys;
                for (int i = 0; i < keys.Length; i++)
                {
                    var k = keys[i];
                    k.value *= torqueMultiplier;
                    k.inTangent *= torqueMultiplier;
                    k.outTangent *= torqueMultiplier;
                    keys[i] = k;
                }

                // The edited keys are a copy, so they are written back as a new curve.
                v.motorTorque = new AnimationCurve(keys);
            }
        }
        catch (System.Exception e)
        {
            DriftMod.Log.Warning($"Could not boost {v.vehicleCode}: {e.Message}");
        }
    }
}

// Runs when the vehicle (or its prefab instance) comes alive.
[HarmonyLib.HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.Start))]
internal static class LandVehicleStartPatch
{
    private static void Postfix(LandVehicle __instance) => SpeedBoost.Apply(__instance);
}
