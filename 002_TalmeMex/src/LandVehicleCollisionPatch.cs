/*
 * Passes every LandVehicle collision to Impacts.OnHit after the game's own OnCollisionEnter has
 * run.
 */
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;

namespace TalmeMex;

[HarmonyPatch(typeof(LandVehicle), "OnCollisionEnter")]
internal static class LandVehicleCollisionPatch
{
    static void Postfix(LandVehicle __instance, UnityEngine.Collision collision)
        => Impacts.OnHit(__instance, collision);
}
