/*
 * Adjusts how cruisers chase a player. VehicleChasePointPatch rewrites the point returned by
 * GetPlayerChasePoint for any vehicle that ResponseDispatcher has given a chase slot.
 * VehiclePursuitObstaclePatch retunes the drive flags of leased officers' cruisers once aggressive
 * driving is switched on. Both do nothing when the vehicle cannot be read.
 */
using HarmonyLib;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Vehicles;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Response;
using System.Reflection;
using UnityEngine;

namespace PoliceResponseOverhaul.Patches;

[HarmonyPatch]
internal static class VehiclePursuitChasePatch
{
    private static bool Prepare() => false;

    private static MethodBase? TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(VehiclePursuitBehaviour), "UpdateDestination");
    }

    private static void Prefix(VehiclePursuitBehaviour __instance)
    {
    }
}

// Every cruiser with a chase slot drives to a staggered point around its
// target: the first pursuer sits alongside, extras fan out behind and to
// either side rather than stacking in a line.
[HarmonyPatch]
internal static class VehicleChasePointPatch
{
    private static bool Prepare() => TargetMethod() != null;

    private static MethodBase? TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(VehiclePursuitBehaviour), "GetPlayerChasePoint");
    }

    private static void Postfix(VehiclePursuitBehaviour __instance, ref Vector3 __result)
    {
        var vehicle = GameAccess.Get<LandVehicle>(__instance, "vehicle");
        // A vehicle without a chase slot keeps the game's point unchanged.
        if (vehicle == null || !ResponseDispatcher.TryGetChaseSlot(vehicle, out int slot)) return;

        Vector3 anchor = __result;
        // Facing defaults to world forward, which stays in use when the behaviour has no Target.
        Vector3 toward = Vector3.forward;
        try
        {
            var target = GameAccess.Get<Il2CppScheduleOne.PlayerScripts.Player>(__instance, "Target");
            if (target != null)
            {
                Vector3 velocity = Vector3.zero;
                try { velocity = target.VelocityCalculator != null ? target.VelocityCalculator.Velocity : Vector3.zero; } catch { }
                velocity.y = 0f;
                // The target's horizontal velocity sets the facing once its speed exceeds 0.5
                // (squared 0.25). A slower target falls back to the direction from cruiser to
                // anchor, then to the cruiser's own forward.
                if (velocity.sqrMagnitude > 0.25f) toward = velocity.normalized;
                else
                {
                    toward = anchor - vehicle.transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude < 0.01f) toward = vehicle.transform.forward;
                    toward.Normalize();
                }
            }
        }
        catch
        {
            // If any read fails, the cruiser's flattened forward is used, with world forward when
            // that is near zero.
            toward = vehicle.transform.forward;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            else toward.Normalize();
        }

        Vector3 right = Vector3.Cross(Vector3.up, toward);
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right.Normalize();

        // Even slots go left of the facing and odd slots right. Flank grows by 4 every two slots,
        // and each slot sits 2.5 further back. So slot 0 is 7 left, slot 1 is 7 right and 2.5
        // back, slot 2 is 11 left and 5 back, and slot 3 is 11 right and 7.5 back.
        float side = slot % 2 == 0 ? -1f : 1f;
        float flank = 7f + (slot / 2) * 4f;
        __result = anchor + right * side * flank - toward * (slot * 2.5f);
    }
}

// When aggressive driving starts, leased pursuit cruisers get the default
// obstacle mode, stay on the road network and have their overridden speed
// capped at 55.
[HarmonyPatch]
internal static class VehiclePursuitObstaclePatch
{
    private static bool Prepare() => TargetMethod() != null;

    private static MethodBase? TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(VehiclePursuitBehaviour), "SetAggressiveDriving");
    }

    private static void Postfix(VehiclePursuitBehaviour __instance, bool aggressive)
    {
        if (!aggressive) return;
        LandVehicle? vehicle = null;
        try { vehicle = __instance.vehicle; }
        catch { vehicle = GameAccess.Get<LandVehicle>(__instance, "vehicle"); }
        if (vehicle == null) return;

        Il2CppScheduleOne.Police.PoliceOfficer? officer = null;
        try { officer = __instance.GetComponent<Il2CppScheduleOne.Police.PoliceOfficer>() ?? __instance.GetComponentInParent<Il2CppScheduleOne.Police.PoliceOfficer>(); }
        catch { }
        // The officer is looked for on the behaviour's object, then its parents; only a
        // pool-leased officer's cruiser is retuned.
        if (!Pooling.OfficerPool.IsLeased(officer)) return;

        try
        {
            var agent = vehicle.Agent;
            if (agent == null || agent.Flags == null) return;
            agent.Flags.ObstacleMode = Il2CppScheduleOne.Vehicles.AI.DriveFlags.EObstacleMode.Default;
            agent.Flags.UseRoads = true;
            // The cap only lowers speed: an overridden speed of 80 becomes 55, while 40 is left
            // unchanged.
            if (agent.Flags.OverriddenSpeed > 55f) agent.Flags.OverriddenSpeed = 55f;
        }
        catch { }
    }
}
