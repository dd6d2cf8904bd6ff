using System;
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace TalmeMex;

/// <summary>
/// Running someone over. The same person can be hit at most once a second.
///
/// The ragdoll is started through the game's server call, which takes a point, a direction
/// and a force only, so the car's velocity is put on the ragdoll's bodies over the next
/// few physics steps.
/// </summary>
internal static class People
{
    private sealed class Throw
    {
        public NPC Npc;
        public Vector3 Velocity;
        public int Ticks;
    }

    /// <summary>
    /// With 8 the velocity is applied on 8 physics steps and the entry is dropped on the ninth.
    /// </summary>
    private const int ThrowTicks = 8; // physics steps the throw is applied for
    private const float Cooldown = 1f;
    private static readonly List<Throw> Pending = new();
    /// <summary>
    /// Entries are removed only by Reset.
    /// </summary>
    private static readonly Dictionary<int, float> LastHit = new();
    private static bool _failed;

    public static void Reset()
    {
        Pending.Clear();
        LastHit.Clear();
    }

    /// <param name="carVel">What the car was doing when it hit them.</param>
    /// <param name="point">Where on them it hit.</param>
    public static bool Knock(NPC npc, Vector3 carVel, Vector3 point)
    {
        if (npc.IsInVehicle)
        {
            return false;
        }
        int id = npc.GetInstanceID();
        if (LastHit.TryGetValue(id, out float at) && Time.time - at < Cooldown)
        {
            return false;
        }
        // Stamped before the movement check, so a person without movement also waits out the
        // cooldown.
        LastHit[id] = Time.time;

        float kmh = carVel.magnitude;
        // A unit direction; at zero speed this is the zero vector.
        Vector3 along = carVel / Mathf.Max(kmh, 0.01f);
        // Lift example: 10 gives 2.5, anything from 28 up gives 7, anything under 6 gives 1.5.
        Vector3 launch = carVel * DriftMod.Cfg.PeopleLaunch.Value
            + Vector3.up * Mathf.Clamp(kmh * 0.25f, 1.5f, 7f);

        NPCMovement move = npc.Movement;
        if (move == null)
        {
            return false;
        }
        move.ActivateRagdoll_Server(point, along, kmh * 10f);
        Pending.Add(new Throw { Npc = npc, Velocity = launch, Ticks = ThrowTicks });

        DriftMod.Log.Msg($"Knocked over {npc.name} at {kmh * 3.6f:0} km/h.");
        return true;
    }

    public static void FixedTick()
    {
        if (Pending.Count == 0)
        {
            return;
        }
        try
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Throw t = Pending[i];
                // Steps on which the ragdoll isn't active yet still use up ticks.
                if (t.Npc == null || --t.Ticks < 0)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                Apply(t);
            }
            _failed = false;
        }
        catch (Exception e)
        {
            if (!_failed)
            {
                DriftMod.Log.Error("Throwing a ragdoll failed (logged once until it works again): " + e);
            }
            _failed = true;
        }
    }

    private static void Apply(Throw t)
    {
        Avatar avatar = t.Npc.Avatar;
        Ragdoll rd = avatar != null ? avatar.ActiveRagdoll : null;
        if (rd == null)
        {
            return;
        }
        var bodies = rd.Rigidbodies;
        if (bodies == null)
        {
            return;
        }
        // 0.25 is 0.5 squared: with a launch speed of 10, bodies slower than 5 are set to the
        // launch velocity.
        float minSq = t.Velocity.sqrMagnitude * 0.25f;
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody b = bodies[i];
            if (b == null || b.isKinematic)
            {
                continue;
            }
            // Bodies already moving at half the launch speed or more keep their own motion.
            if (b.velocity.sqrMagnitude < minSq)
            {
                b.velocity = t.Velocity;
                b.angularVelocity += UnityEngine.Random.insideUnitSphere * 3f;
            }
        }
    }
}
