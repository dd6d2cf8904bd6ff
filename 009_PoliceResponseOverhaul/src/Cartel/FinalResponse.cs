/*
 * Spawns escalating squads of Cartel goons when officer kills reach configured milestones, and
 * keeps them hunting the most-wanted player. OnOfficerKilled decides when a new tier fires, and
 * SpawnTier then runs as a coroutine that finds the GoonPool, picks a spawn point, spawns the
 * squad and passes each goon to Configure for health, speed, weapon, target and cash. Spawned
 * goons go into the shared Active list, which Tick walks every two seconds to retarget live goons
 * and return dead ones. Lead goons' health instance IDs go into Immune, which ShouldBlockKnockout
 * reads. Reset clears both collections and the tier gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Heat;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace PoliceResponseOverhaul.Cartel;

public static class FinalResponse
{
    /// <summary>
    /// Goons this class still steers; entries may become null or dead and are pruned by Tick.
    /// </summary>
    private static readonly List<CartelGoon> Active = new();
    /// <summary>
    /// Instance IDs of the NPCHealth on lead goons, kept until ReturnGoon removes them.
    /// </summary>
    private static readonly HashSet<int> Immune = new();
    /// <summary>
    /// Highest tier fired since the last Reset; a tier fires only once and only when it is higher
    /// than this.
    /// </summary>
    private static int _lastTriggeredTier;
    /// <summary>
    /// Unscaled time before which Tick does nothing, giving a two-second retarget interval.
    /// </summary>
    private static float _nextRetarget;

    public static void Reset()
    {
        Active.Clear();
        Immune.Clear();
        // _nextRetarget is left as is; it only throttles Tick and needs no reset.
        _lastTriggeredTier = 0;
    }

    public static void OnOfficerKilled()
    {
        if (!NetworkAuthority.IsAuthoritative || !ModConfig.FinalResponseEnabled.Value) return;
        int interval = Mathf.Max(1, ModConfig.FinalResponseInterval.Value);
        // With interval 3 and 4 tiers: 6 kills gives tier 2, and 20 kills is clamped to tier 4.
        int tier = Mathf.Clamp(HeatTracker.DailyKills / interval, 0, ModConfig.FinalResponseTiers.Value);
        if (tier <= 0 || tier <= _lastTriggeredTier) return;
        // Tiers fire only on an exact multiple of the interval, so with interval 3 the seventh
        // kill gives tier 2 but still returns here.
        if (HeatTracker.DailyKills % interval != 0) return;
        _lastTriggeredTier = tier;
        MelonCoroutines.Start(SpawnTier(tier));
    }

    /// <summary>
    /// Skips the authority, enable and last-tier checks and leaves _lastTriggeredTier unchanged, so
    /// a forced tier can later fire again from kills.
    /// </summary>
    public static void ForceTier(int tier) =>
        MelonCoroutines.Start(SpawnTier(Mathf.Clamp(tier, 1, ModConfig.FinalResponseTiers.Value)));

    public static void Tick()
    {
        // Goons are only steered while the player is actually wanted; otherwise they keep their
        // current targets.
        if (HeatTracker.IgnoreWanted || HeatTracker.Stars <= 0) return;
        if (Active.Count == 0 || Time.unscaledTime < _nextRetarget) return;
        _nextRetarget = Time.unscaledTime + 2f;
        var target = PlayerQuery.MostWanted(Vector3.zero);
        if (target == null) return;
        // Iterates a copy because ReturnGoon and the null removal change Active during the loop.
        foreach (var goon in Active.ToArray())
        {
            if (goon == null) { Active.Remove(goon); continue; }
            var npc = goon.GetComponent<NPCHealth>();
            if (npc != null && npc.IsDead) { ReturnGoon(goon); continue; }
            var combat = goon.GetComponent<CombatBehaviour>() ?? goon.GetComponentInChildren<CombatBehaviour>();
            if (combat == null) continue;
            // Reapplied each pass so goons do not drop the chase when the target gets far away.
            combat.GiveUpRange = 9999f;
            // Both targeting calls are tried separately, so one failing does not stop the other.
            try { combat.SetTarget(target.NetworkObject); } catch { }
            try { combat.SetTargetAndEnable_Server(target.NetworkObject); } catch { }
        }
    }

    public static bool ShouldBlockKnockout(NPCHealth health) =>
        health != null && Immune.Contains(health.GetInstanceID());

    private static IEnumerator SpawnTier(int tier)
    {
        // Short delay before spawning so the squad appears a moment after the kill that triggered
        // it.
        yield return new WaitForSeconds(1.2f);
        // The true argument also finds an inactive pool object.
        var pool = UnityEngine.Object.FindObjectOfType<GoonPool>(true);
        if (pool == null) { MelonLogger.Warning("GoonPool not found; Final Response skipped."); yield break; }

        int count = SquadSize(tier);
        var target = PlayerQuery.MostWanted(Vector3.zero);
        Vector3 origin = ResolveSpawnOrigin(pool, target);
        MelonLogger.Msg($"Final Response tier {tier} — spawning {count} Cartel goon(s).");
        TryInfluenceBump();

        try
        {
            // Batch spawn is tried first; the first returned goon becomes the lead.
            var spawned = pool.SpawnMultipleGoons(origin, count, true);
            if (spawned != null && spawned.Count > 0)
            {
                for (int i = 0; i < spawned.Count; i++)
                {
                    var goon = spawned[i];
                    if (goon == null) continue;
                    Configure(goon, tier, lead: i == 0);
                    if (!Active.Contains(goon)) Active.Add(goon);
                }
                yield break;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("SpawnMultipleGoons failed: " + ex.Message);
        }

        // Reached when the batch call threw or returned no goons; spawns one at a time around the
        // origin, 0.35 seconds apart.
        for (int i = 0; i < count; i++)
        {
            var goon = SpawnOne(pool, origin + RandomOffset(i));
            if (goon == null) continue;
            Configure(goon, tier, lead: i == 0);
            Active.Add(goon);
            yield return new WaitForSeconds(0.35f);
        }
    }

    private static Vector3 ResolveSpawnOrigin(GoonPool pool, Player target)
    {
        // With no target the search is centered on the world origin.
        Vector3 around = target != null ? target.transform.position : Vector3.zero;
        try
        {
            NPCEnterableBuilding building = pool.GetNearestExitBuilding(around);
            if (building != null)
            {
                // Prefers a door access point of the nearest exit building so goons come out of a
                // building.
                StaticDoor door = building.GetClosestDoor(around, true);
                if (door != null && door.AccessPoint != null)
                    return door.AccessPoint.position;
            }
        }
        catch { }
        // Fallback: RandomOffset(0) puts the spawn 6 units along +X from the target.
        return around + RandomOffset(0);
    }

    private static int SquadSize(int tier)
    {
        int players = HeatTracker.ConnectedPlayers();
        // A lone player always faces a single goon, whatever the tier.
        if (players <= 1) return 1;
        // Tiers 1 and 2 give 2 goons, 3 gives 3, 4 gives 4, and any higher tier gives 5.
        return tier switch { 1 => 2, 2 => 2, 3 => 3, 4 => 4, _ => 5 };
    }

    private static void TryInfluenceBump()
    {
        if (!ModConfig.CartelInfluenceBump.Value) return;
        try
        {
            // The cartel class is looked up under four candidate names, first match wins.
            var cartelType =
                typeof(CartelGoon).Assembly.GetType("Il2CppScheduleOne.Cartel.Cartel") ??
                typeof(CartelGoon).Assembly.GetType("ScheduleOne.Cartel.Cartel") ??
                typeof(CartelGoon).Assembly.GetType("Il2CppScheduleOne.Cartel.CartelManager") ??
                typeof(CartelGoon).Assembly.GetType("ScheduleOne.Cartel.CartelManager");
            if (cartelType == null) return;
            object inst = GameAccess.GetStatic<object>(cartelType, "Instance")
                         ?? GameAccess.CallStatic(cartelType, "get_Instance");
            // Both influence method names are called with 1; any exception thrown in this method
            // is swallowed.
            GameAccess.Call(inst, "ChangeInfluence", 1f);
            GameAccess.Call(inst, "AddInfluence", 1f);
        }
        catch { }
    }

    private static CartelGoon SpawnOne(GoonPool pool, Vector3 near)
    {
        if (pool == null) return null;
        try { return pool.SpawnGoon(near); }
        catch (Exception ex)
        {
            MelonLogger.Warning("SpawnGoon failed: " + ex.Message);
            return null;
        }
    }

    private static void Configure(CartelGoon goon, int tier, bool lead)
    {
        if (goon == null) return;
        var npc = goon.GetComponent<NPCHealth>();
        var combat = goon.GetComponent<CombatBehaviour>() ?? goon.GetComponentInChildren<CombatBehaviour>();

        // Tier 2 gives 120 + 110 = 230 health, and a lead gets 270.
        float hp = 120f + tier * 55f;
        if (lead) hp += 40f;
        if (npc != null)
        {
            GameAccess.Set(npc, "MaxHealth", hp);
            GameAccess.Set(npc, "Health", hp);
            // Only the lead is registered as immune to knockouts.
            if (lead) Immune.Add(npc.GetInstanceID());
        }

        // Tier 2 gives a move-speed multiplier of 1.4.
        float speed = 1.2f + tier * 0.1f;
        try { if (goon.Movement != null) goon.Movement.MoveSpeedMultiplier = speed; } catch { }

        if (combat != null)
        {
            combat.GiveUpRange = 9999f;
            try { combat.SetWeapon("Avatar/Equippables/M1911"); } catch { }
            // Each goon targets the most-wanted player relative to its own position.
            var target = PlayerQuery.MostWanted(goon.transform.position);
            if (target != null)
            {
                try { combat.SetTargetAndEnable_Server(target.NetworkObject); } catch { }
            }
        }

        InsertCash(goon, tier);
    }

    /// <summary>
    /// Give the goon real spendable cash in its NPC inventory.
    /// </summary>
    private static void InsertCash(CartelGoon goon, int tier)
    {
        try
        {
            // Tier 2 gives 8 + 12 = 20 dollars, passed to GetDefaultInstance as 2000.
            int dollars = 8 + tier * 6;
            var inventory = goon.GetComponent<NPCInventory>() ?? goon.GetComponentInChildren<NPCInventory>(true);
            ItemDefinition cash = null;
            // Each lookup and insert falls back to calling the same operation through GameAccess
            // when the direct call throws.
            try { cash = Registry.GetItem("cash"); } catch { }
            if (cash == null && Singleton<Registry>.Instance != null)
            {
                try { cash = Singleton<Registry>.Instance._GetItem("cash", false); }
                catch { cash = GameAccess.Call<ItemDefinition>(Singleton<Registry>.Instance, "GetItem", "cash"); }
            }
            if (cash == null || inventory == null) return;

            ItemInstance instance = null;
            try { instance = cash.GetDefaultInstance(dollars * 100); }
            catch { instance = GameAccess.Call<ItemInstance>(cash, "GetDefaultInstance", dollars * 100); }
            if (instance == null) return;
            try { inventory.InsertItem(instance, true); }
            catch { GameAccess.Call(inventory, "InsertItem", instance); }
        }
        catch { }
    }

    private static void ReturnGoon(CartelGoon goon)
    {
        // Removes the goon from tracking before despawning so Tick and ShouldBlockKnockout stop
        // seeing it.
        Active.Remove(goon);
        var npc = goon.GetComponent<NPCHealth>();
        if (npc != null) Immune.Remove(npc.GetInstanceID());
        try { if (goon != null) goon.Despawn(); }
        catch
        {
            // If Despawn throws, the goon is handed back to the pool directly instead.
            var pool = UnityEngine.Object.FindObjectOfType<GoonPool>(true);
            if (pool != null)
            {
                try { pool.ReturnToPool(goon); }
                catch { GameAccess.Call(pool, "ReturnToPool", goon); }
            }
        }
    }

    private static Vector3 RandomOffset(int index)
    {
        // Each index turns a further 70 degrees and moves 1 unit further out: index 0 gives (6, 0,
        // 0), index 1 is 7 units away at 70 degrees.
        float angle = index * 70f * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (6f + index);
    }
}
