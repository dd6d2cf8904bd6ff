/*
 * Tracks which police officers and cruisers the mod is using, and moves them out of stations onto
 * the street. Officers come from a snapshot of the game's officer list that is rebuilt at most
 * every 250 ms. The lease methods pick an officer by distance and status and record its instance
 * ID. Release or FreeLease removes that ID again. Foot units are warped to a four-column street
 * grid in front of the station door, using NavMesh sampling and a shared cursor; cruisers deploy
 * from a free bay or a street marker ahead of it and stay tracked by ID until
 * RecoverStrandedVehicles returns them. Deaths are tracked by native pointer, and Clear resets the
 * shared sets and counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using PoliceResponseOverhaul.Compat;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Loadout;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.AI;

namespace PoliceResponseOverhaul.Pooling;

/// <summary>
/// Native officer pool — expands game capacity, leases officers for chases, DeployResponse foot units.
/// Officers outside police stations are still real <see cref="PoliceOfficer"/> instances (not spawned clones).
/// </summary>
public static partial class OfficerPool
{
    /// <summary>
    /// Instance IDs of officers currently leased. Every lease path adds here, Release and FreeLease
    /// remove, and all lease searches skip IDs found here.
    /// </summary>
    private static readonly HashSet<int> Leased = new();
    /// <summary>
    /// Instance IDs checked by IsPooledClone. Such officers get the strongest preference in
    /// candidate scoring, and Clear destroys their game objects.
    /// </summary>
    private static readonly HashSet<int> PooledClones = new();
    // Native pointers of officers known to be dead
    private static readonly HashSet<nint> DeadNative = new();
    /// <summary>
    /// Instance IDs of cruisers deployed through this pool. RecoverStrandedVehicles considers only
    /// these. ReturnVehicle, CancelDeployLease or finding the vehicle parked removes them.
    /// </summary>
    private static readonly HashSet<int> ProDeployedVehicles = new();
    /// <summary>
    /// Officers started on extra foot patrols by DeployExtraFoot; both passes of
    /// FindAmbientStaffCandidate skip them.
    /// </summary>
    private static readonly List<PoliceOfficer> AmbientExtras = new();
    private static bool _expanded;
    /// <summary>
    /// Number of extra foot patrols staffed by DeployExtraFoot; reset to zero by Clear.
    /// </summary>
    private static int _staffed;
    /// <summary>
    /// Next street slot for TryAssignSpreadPoint to probe, shared by every station and caller; it
    /// always stays in 0..31.
    /// </summary>
    private static int _spreadCursor;
    /// <summary>
    /// Street grid geometry. Slot 5 lands in column 1, row 1: that is (1 − 1.5) × 8.5 = 4.25 m to
    /// the left of the door axis and 14 + 1 × 7.5 = 21.5 m out.
    /// </summary>
    private const int StreetColumns = 4;
    private const float StreetColSpace = 8.5f;
    private const float StreetRowSpace = 7.5f;
    private const float StreetFirstRow = 14f;
    /// <summary>
    /// Radius in which any other officer marks a street point as taken.
    /// </summary>
    private const float MinOfficerSpacing = 6.5f;
    /// <summary>
    /// Stations from a scene search, reused until _stationCacheUntil, which is 8 seconds of
    /// unscaled time after the search.
    /// </summary>
    private static PoliceStation[]? _stationCache;
    private static float _stationCacheUntil;
    /// <summary>
    /// A single marker transform reused by GetStreetOverflowSpawn and GetLaunchPoint. Each call
    /// moves it, so a returned point holds only until the next call to either method.
    /// </summary>
    private static Transform? _launchMarker;
    /// <summary>
    /// Unscaled time before which RecoverStrandedVehicles returns 0, unless it is called with
    /// force.
    /// </summary>
    private static float _nextStrandedRecover;
    /// <summary>
    /// Unscaled time at which EnumerateOfficers next rebuilds OfficerSnap.
    /// </summary>
    private static float _officerSnapUntil;
    // Snapshot of the officer list, refreshed at most every 250 ms so repeated
    // scans don't re-enumerate the Il2Cpp list each time.
    private static readonly List<PoliceOfficer> OfficerSnap = new List<PoliceOfficer>(64);

    /// <summary>
    /// Leases are keyed by Unity instance ID; a null officer is never leased.
    /// </summary>
    public static bool IsLeased(PoliceOfficer? officer) =>
        officer != null && Leased.Contains(officer.GetInstanceID());

    public static bool IsPooledClone(PoliceOfficer? officer) =>
        officer != null && PooledClones.Contains(officer.GetInstanceID());

    /// <summary>Clears stale IsInBuilding + game-side building caches.</summary>
    public static void ClearBuildingOccupancy(NPC npc)
    {
        if (npc == null) return;
        // Writes null to the building references, empty strings to the three ID members and false
        // to both in-building flags, all through GameAccess.
        GameAccess.Set(npc, "CurrentBuilding", null);
        GameAccess.Set(npc, "OccupiedBuilding", null);
        GameAccess.Set(npc, "BuildingID", string.Empty);
        GameAccess.Set(npc, "currentBuildingID", string.Empty);
        GameAccess.Set(npc, "CurrentBuildingID", string.Empty);
        GameAccess.Set(npc, "isInBuilding", false);
        GameAccess.Set(npc, "IsInBuilding", false);
    }

    // =========================================================
    // Lease lifecycle
    // =========================================================

    public static void Release(PoliceOfficer officer)
    {
        // A null officer is ignored, and its lease set is left untouched.
        if (officer == null) return;
        // The lease is dropped before any restore step, so the officer is free for other lookups
        // even when a later step throws.
        Leased.Remove(officer.GetInstanceID());
        try
        {
            // The loadout is restored first. Then a dead or knocked-out officer is revived and its
            // dead mark cleared, so IsLive accepts it again.
            LoadoutService.Restore(officer);
            var health = officer.GetComponent<NPCHealth>();
            if (health != null && (health.IsDead || health.IsKnockedOut))
            {
                // If the direct Revive call throws, the same method is invoked through GameAccess
                // instead.
                try { health.Revive(); }
                catch { GameAccess.Call(health, "Revive"); }
                UnmarkDead(officer);
            }
            // Deactivation is handed back to the officer. A failing Deactivate is swallowed on its
            // own, so the outer handler only sees restore and revive errors.
            officer.AutoDeactivate = true;
            try { officer.Deactivate(); } catch { }
        }
        catch (Exception ex)
        {
            // Failures are logged only when debug logging is on; the officer stays unleased either
            // way.
            if (ModConfig.DebugLogging.Value) MelonLogger.Warning($"Failed to return officer: {ex.Message}");
        }
    }

    /// <summary>Drop the lease only, without restoring the officer.</summary>
    public static void FreeLease(PoliceOfficer? officer)
    {
        // Unlike Release, this leaves the officer's loadout, health state and AutoDeactivate value
        // as they are.
        if (officer == null) return;
        Leased.Remove(officer.GetInstanceID());
    }

    public static bool ClaimForChase(PoliceOfficer officer)
    {
        // Returns false for null, unusable or already-leased officers. On success the lease is
        // recorded before the officer is set up.
        if (officer == null || !IsUsable(officer) || IsLeased(officer)) return false;
        Leased.Add(officer.GetInstanceID());
        // Each setting is tried on its own, so one failing call does not stop the rest: the
        // officer stays active, stops ignoring players and gets awareness switched on.
        try { officer.AutoDeactivate = false; } catch { }
        try { officer.IgnorePlayers = false; } catch { }
        try { officer.SetIgnorePlayers(false); } catch { }
        try { officer.Awareness?.SetAwarenessActive(true); } catch { }
        ClearBuildingOccupancy(officer);
        return true;
    }

    /// <summary>
    /// Lease any idle usable officer near the target (no station teleport).
    /// Used for chase reinforcements — avoids pulling officers onto foot patrols.
    /// </summary>
    public static PoliceOfficer? LeaseIdle(Vector3 near)
    {
        // Search order: first the nearest officer not on patrol or pursuit, then an officer pulled
        // from a station (closest station first), then any free officer, including those on
        // ambient duty.
        var pick = FindCandidate(near, allowPatrol: false);
        if (pick == null) pick = PullFromStations(near);
        if (pick == null) pick = FindCandidate(near, allowPatrol: true);
        if (pick == null) return null;
        // The chosen officer is leased, kept from auto-deactivating and cleared of building state;
        // its position is not changed.
        Leased.Add(pick.GetInstanceID());
        pick.AutoDeactivate = false;
        ClearBuildingOccupancy(pick);
        return pick;
    }

    /// <summary>Lease an officer to respond — prefer idle stationed officers far from the target.</summary>
    public static PoliceOfficer? LeaseForResponse(Vector3 stationNear)
    {
        // The order is the reverse of LeaseIdle: a station pull comes first, then scored
        // candidates off duty, then scored candidates on duty.
        var pick = PullFromStations(stationNear);
        if (pick == null) pick = FindCandidatePreferStation(stationNear, allowPatrol: false);
        if (pick == null) pick = FindCandidatePreferStation(stationNear, allowPatrol: true);
        if (pick == null) return null;
        // Example: a street officer 20 m from a player is swapped for the best candidate at least
        // 35 m from every player. If no such candidate exists, the officer is kept only when it is
        // at a station or is a pooled clone; otherwise nothing is leased and null is returned.
        if (IsNearAnyPlayer(pick.transform.position, minDist: 35f))
        {
            // Prefer an officer away from players; otherwise only a station officer or pooled clone.
            var fromStation = FindCandidatePreferStation(stationNear, allowPatrol: true, avoidPlayers: true);
            if (fromStation != null) pick = fromStation;
            else if (!IsAtStation(pick) && !IsPooledClone(pick))
                return null;
        }
        Leased.Add(pick.GetInstanceID());
        pick.AutoDeactivate = false;
        ClearBuildingOccupancy(pick);
        return pick;
    }

    /// <summary>True when any player is closer than <paramref name="minDist"/> to the position.</summary>
    private static bool IsNearAnyPlayer(Vector3 pos, float minDist)
    {
        // Checks every listed player. If enumerating the list throws, only the local player is
        // checked, and a failure there counts as no player nearby.
        try
        {
            foreach (var p in Il2CppScheduleOne.PlayerScripts.Player.PlayerList)
            {
                if (p == null) continue;
                if (Vector3.Distance(pos, p.transform.position) < minDist) return true;
            }
        }
        catch
        {
            try
            {
                if (Il2CppScheduleOne.PlayerScripts.Player.Local != null &&
                    Vector3.Distance(pos, Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position) < minDist)
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Lowest score wins. The score is the distance to the target, minus 1000 for a pooled clone,
    /// minus 400 for an officer at a station, or plus 500 for any other officer within 35 m of a
    /// player. Example: a clone 100 m away scores −900, a station officer 300 m away scores −100,
    /// and a street officer 20 m away but near a player scores 520.
    /// </summary>
    private static PoliceOfficer? FindCandidatePreferStation(
        Vector3 near, bool allowPatrol, bool avoidPlayers = false)
    {
        PoliceOfficer? best = null;
        float bestDist = float.MaxValue;
        foreach (var officer in EnumerateOfficers())
        {
            if (!IsUsable(officer) || IsLeased(officer)) continue;
            if (!allowPatrol && IsOnAmbientDuty(officer)) continue;
            // With avoidPlayers, officers near players are dropped outright instead of only being
            // penalised.
            if (avoidPlayers && IsNearAnyPlayer(officer.transform.position, minDist: 35f)) continue;
            float score = Vector3.Distance(officer.transform.position, near);
            if (IsPooledClone(officer)) score -= 1000f;
            else if (IsAtStation(officer)) score -= 400f;
            else if (IsNearAnyPlayer(officer.transform.position, minDist: 35f)) score += 500f;
            if (score < bestDist) { bestDist = score; best = officer; }
        }
        return best;
    }

    /// <summary>
    /// Same idea as FindCandidatePreferStation, but with no player penalty and a smaller station
    /// bonus. Example: a station officer 150 m away scores −50 and beats a street officer 40 m
    /// away, which scores 40.
    /// </summary>
    private static PoliceOfficer? FindCandidate(Vector3 near, bool allowPatrol)
    {
        PoliceOfficer? best = null;
        float bestDist = float.MaxValue;
        foreach (var officer in EnumerateOfficers())
        {
            if (!IsUsable(officer) || IsLeased(officer)) continue;
            // Officers in an active pursuit or patrol are skipped unless allowPatrol is set.
            if (!allowPatrol && IsOnAmbientDuty(officer))
                continue;

            float dist = Vector3.Distance(officer.transform.position, near);
            // Prefer station-out officers (real PoliceOfficers at the station vicinity)
            // over random street officers when both could respond.
            float score = dist;
            if (IsPooledClone(officer)) score -= 1000f;
            else if (IsAtStation(officer)) score -= 200f;
            if (score < bestDist) { bestDist = score; best = officer; }
        }
        return best;
    }

    /// <summary>
    /// Tries the closest station first, then every other cached station in cache order. It returns
    /// the first usable, unleased officer any station gives out.
    /// </summary>
    private static PoliceOfficer? PullFromStations(Vector3 near)
    {
        var closest = GetClosestStation(near);
        var pulled = TryPull(closest);
        if (pulled != null) return pulled;

        foreach (var station in EnumerateStations())
        {
            if (station == null || station == closest) continue;
            pulled = TryPull(station);
            if (pulled != null) return pulled;
        }
        return null;
    }

    /// <summary>
    /// If PullOfficer throws, or the pulled officer is unusable or already leased, the result is
    /// null so the caller moves on to the next station.
    /// </summary>
    private static PoliceOfficer? TryPull(PoliceStation? station)
    {
        if (station == null) return null;
        PoliceOfficer? pulled = null;
        try { pulled = station.PullOfficer(); } catch { pulled = null; }
        if (pulled == null || !IsUsable(pulled) || IsLeased(pulled)) return null;
        return pulled;
    }

    /// <summary>
    /// Counts as on duty when pursuit, vehicle pursuit, vehicle patrol, or a foot patrol on the
    /// officer or its children is active. Any exception reads as off duty.
    /// </summary>
    private static bool IsOnAmbientDuty(PoliceOfficer officer)
    {
        try
        {
            if (officer.PursuitBehaviour != null && officer.PursuitBehaviour.Active)
                return true;
            if (officer.VehiclePursuitBehaviour != null && officer.VehiclePursuitBehaviour.Active)
                return true;
            var vp = officer.VehiclePatrolBehaviour;
            if (vp != null && vp.Active)
                return true;
            var fp = officer.GetComponent<FootPatrolBehaviour>() ?? officer.GetComponentInChildren<FootPatrolBehaviour>(true);
            if (fp != null && fp.Active)
                return true;
        }
        catch { /* ignore */ }
        return false;
    }

    public static bool IsAtDoor(PoliceOfficer officer, PoliceStation? station = null)
    {
        if (officer == null) return false;
        // Without a station argument, the station closest to the officer is used.
        station ??= GetClosestStation(officer.transform.position);
        if (station == null) return false;

        Transform origin = station.SpawnPoint != null ? station.SpawnPoint : station.transform;
        // The officer must be within 4.5 m of the SpawnPoint, or of the station transform when the
        // station has no SpawnPoint.
        return Vector3.Distance(officer.transform.position, origin.position) < 4.5f;
    }

    /// <summary>At HQ — inside the building or parked at the door.</summary>
    public static bool IsAtStation(PoliceOfficer officer, PoliceStation? station = null)
    {
        if (officer == null) return false;
        // An officer flagged as inside a building counts as at the station. If reading the flag
        // throws, the door distance check decides.
        try { if (officer.isInBuilding) return true; } catch { }
        return IsAtDoor(officer, station);
    }

    /// <summary>Dispatch origin — foot units go to a free street point in front of the station.</summary>
    public static void DeployFromStation(
        PoliceOfficer officer, PoliceStation station, int slot, LandVehicle? vehicle = null)
    {
        if (officer == null) return;
        officer.AutoDeactivate = false;
        ClearBuildingOccupancy(officer);
        // The station falls back to the one closest to the officer only when null is passed.
        station ??= GetClosestStation(officer.transform.position);

        if (vehicle != null)
            return; // driver + passenger stay seated; vehicle pops out at station

        // A foot officer gets the next free spread point. If all 32 cursor slots fail, the officer
        // stays where it is.
        if (!TryAssignSpreadPoint(station, officer, out var dest)) return;
        WarpOntoNavMesh(officer, dest);
    }

    /// <summary>Place the officer at a roadside point in front of the station.</summary>
    public static void DeployResponseFoot(PoliceOfficer officer, PoliceStation? station, int slot)
    {
        if (officer == null) return;
        officer.AutoDeactivate = false;
        ClearBuildingOccupancy(officer);
        station ??= GetClosestStation(officer.transform.position);
        // The shared spread cursor is tried first. The requested slot is used only when all 32
        // cursor probes fail, and that point must pass the same NavMesh, distance and spacing
        // checks.
        if (!TryAssignSpreadPoint(station, officer, out var dest))
        {
            // Fall back to the requested slot.
            if (!TryGetStreetNavPoint(station, slot, out dest, ignore: officer))
                return;
        }
        WarpOntoNavMesh(officer, dest);
    }

    /// <summary>
    /// Tries successive street slots until a free one is found.
    /// </summary>
    public static bool TryAssignSpreadPoint(PoliceStation? station, PoliceOfficer? ignore, out Vector3 dest)
    {
        // On failure dest ends as Vector3.zero, because TryGetStreetNavPoint resets it on every
        // probe.
        dest = Vector3.zero;
        const int maxAttempts = 32;
        for (int t = 0; t < maxAttempts; t++)
        {
            // The cursor advances on every attempt, including failed ones, and it is shared by all
            // stations and callers. It wraps back to slot 0 after 32 slots, so probing stays within
            // the first eight rows from the door. The 32 attempts span those eight rows.
            int slot = _spreadCursor;
            _spreadCursor = (slot + 1) % maxAttempts;
            if (TryGetStreetNavPoint(station, slot, out dest, ignore))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Street grid point in front of the station door: four columns, rows stepping away from the building.
    /// </summary>
    public static bool TryGetStreetNavPoint(PoliceStation? station, int slot, out Vector3 dest, PoliceOfficer? ignore = null)
    {
        // Missing station axes, a failed NavMesh sample, a point too close to the door or a
        // crowded point all return false, with dest left at zero.
        dest = Vector3.zero;
        if (!TryGetDoorAxes(station, out var spawn, out var away, out var right)) return false;

        var origin = spawn.position;

        // Negative slots use their absolute value, so slot −5 gives the same point as slot 5.
        // Example: slot 0 is column 0, row 0, which is 12.75 m to the left and 14 m out.
        int col = Mathf.Abs(slot) % StreetColumns;
        int row = Mathf.Abs(slot) / StreetColumns;
        float colOff = (col - (StreetColumns - 1) * 0.5f) * StreetColSpace;
        float depth = StreetFirstRow + row * StreetRowSpace;
        // The probe is raised 0.25 m, so the NavMesh sample starts just above ground level.
        var probe = origin + away * depth + right * colOff + Vector3.up * 0.25f;

        // The nearest NavMesh point must lie within 1.75 m of the probe; otherwise the slot is
        // rejected.
        if (!NavMesh.SamplePosition(
                probe,
                out var hit,
                maxDistance: 1.75f,
                NavMesh.AllAreas))
            return false;
        const float MinNearFoot = 8f;
        // A sampled point that lands within 8 m of the door is rejected.
        if (Vector3.Distance(hit.position, origin) < MinNearFoot) return false;
        // Any other officer within 6.5 m, except ignore, marks the slot as taken.
        if (IsOccupied(hit.position, MinOfficerSpacing, ignore)) return false;

        dest = hit.position;
        return true;
    }

    private static bool IsOccupied(Vector3 pos, float minDist, PoliceOfficer? ignore)
    {
        try
        {
            // Counts any collider in the sphere whose parent chain holds a PoliceOfficer other
            // than ignore. A physics failure reads as free.
            var cols = Physics.OverlapSphere(pos, minDist);
            for (int i = 0; i < cols.Length; i++)
            {
                var other = cols[i] != null ? cols[i].GetComponentInParent<PoliceOfficer>() : null;
                if (other != null && other != ignore) return true;
            }
        }
        catch { }
        return false;
    }

    public static void WarpOntoNavMesh(PoliceOfficer officer, Vector3 dest)
    {
        if (officer == null) return;
        // The officer is moved three ways, each guarded on its own: through its Movement, by
        // warping its NavMeshAgent after enabling it, and by setting the transform directly.
        try { officer.Movement?.Warp(dest); } catch { /* ignore */ }
        try
        {
            var agent = officer.GetComponent<NavMeshAgent>() ?? officer.GetComponentInChildren<NavMeshAgent>(true);
            if (agent != null)
            {
                if (!agent.enabled) agent.enabled = true;
                agent.Warp(dest);
            }
        }
        catch { /* ignore */ }
        try { officer.transform.position = dest; } catch { /* ignore */ }
    }

    public static PoliceStation? GetClosestStation(Vector3 position)
    {
        try
        {
            // Asks GetClosestPoliceStation first. If that throws or returns null, a straight-line
            // search over the cached stations decides, and an empty cache gives null.
            var s = PoliceStation.GetClosestPoliceStation(position);
            if (s != null) return s;
        }
        catch { }

        PoliceStation? best = null;
        float bestDist = float.MaxValue;
        foreach (var station in EnumerateStations())
        {
            if (station == null) continue;
            float d = Vector3.Distance(station.transform.position, position);
            if (d < bestDist)
            {
                bestDist = d;
                best = station;
            }
        }
        return best;
    }

    private static IEnumerable<PoliceStation> EnumerateStations()
    {
        if (_stationCache == null || Time.unscaledTime >= _stationCacheUntil)
        {
            // The search includes inactive station objects.
            _stationCache = UnityEngine.Object.FindObjectsOfType<PoliceStation>(true);
            _stationCacheUntil = Time.unscaledTime + 8f;
        }
        return _stationCache;
    }

    public static int CountUnleasedUsable()
    {
        int n = 0;
        // Counts from the snapshot, so the number can lag up to 250 ms behind the game's list.
        foreach (var o in EnumerateOfficers())
            if (IsUsable(o) && !IsLeased(o)) n++;
        return n;
    }

    public static LandVehicle? TryDeployVehicle(PoliceStation station, int slot = 0, int slots = 1)
    {
        // The given station is tried first, then every other cached station with the same slot and
        // slots values. The result is null when none of them deploys a vehicle.
        var v = TryDeployFrom(station, slot, slots);
        if (v != null) return v;

        foreach (var other in EnumerateStations())
        {
            if (other == null || other == station) continue;
            v = TryDeployFrom(other, slot, slots);
            if (v != null) return v;
        }
        return null;
    }

    private static LandVehicle? TryDeployFrom(PoliceStation station, int slot, int slots)
    {
        if (station == null) return null;
        LandVehicle? vehicle = null;
        try
        {
            // When PickVehicleSpawnPoint yields a bay or an overflow marker, the station deploys
            // onto that point.
            var spawn = PickVehicleSpawnPoint(station, slot);
            if (spawn != null)
            {
                station.TryDeployVehicle(out vehicle, spawn);
            }
            else
            {
                // Without a picked point, the station's default DeployVehicle is used only if some
                // bay is free of moving vehicles and not crowded. Otherwise an overflow marker
                // ahead of the first bay is used.
                Transform[]? stationBays = null;
                try { stationBays = (Transform[])station.VehicleSpawnPoints; } catch { }

                bool bayEmpty = false;
                if (stationBays != null)
                {
                    for (int i = 0; i < stationBays.Length; i++)
                    {
                        if (IsVehicleSpawnFree(stationBays[i]) && !IsSpawnCrowdedWithOfficers(stationBays[i]))
                        {
                            bayEmpty = true;
                            break;
                        }
                    }
                }

                if (bayEmpty)
                {
                    vehicle = station.DeployVehicle();
                }
                else
                {
                    var overflow = GetStreetOverflowSpawn(
                        station,
                        stationBays is { Length: > 0 } bays ? bays[0] : null,
                        slot);
                    if (overflow != null)
                        station.TryDeployVehicle(out vehicle, overflow);
                }
            }
        }
        catch
        {
            // Any exception during deployment yields no vehicle.
            vehicle = null;
        }

        if (vehicle != null)
        {
            // A deployed cruiser is tracked for recovery, forced visible and brought to rest.
            ProDeployedVehicles.Add(vehicle.GetInstanceID());
            EnsureVehicleVisible(vehicle);
            ZeroVehicleMotion(vehicle);
        }
        return vehicle;
    }

    private static void ZeroVehicleMotion(LandVehicle vehicle)
    {
        if (vehicle == null) return;
        try
        {
            // Clears linear and angular velocity through Rb. If that access throws, the Rigidbody
            // component found on the vehicle is used instead.
            var rb = vehicle.Rb;
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
        catch
        {
            try
            {
                var alt = vehicle.GetComponent<Rigidbody>();
                if (alt != null)
                {
                    alt.velocity = Vector3.zero;
                    alt.angularVelocity = Vector3.zero;
                }
            }
            catch { }
        }
    }

    /// <summary>Ensure a dispatched cruiser renders and blue lights (trailer spawn can land hidden).</summary>
    public static void EnsureVehicleVisible(LandVehicle? vehicle)
    {
        if (vehicle == null) return;
        try
        {
            // A parked vehicle is left as it is; visibility and the model are restored only on
            // vehicles that read as unparked.
            if (vehicle.isParked) return;
        }
        catch { }
        try
        {
            if (!vehicle.IsVisible)
                vehicle.SetVisible(true);
        }
        catch
        {
            // If SetVisible throws, the same call is made through GameAccess.
            try { GameAccess.Call(vehicle, "SetVisible", true); }
            catch { }
        }
        try
        {
            // The model object is read through GameAccess and re-activated when inactive.
            var model = GameAccess.Get<GameObject>(vehicle, "vehicleModel");
            if (model != null && !model.activeSelf)
                model.SetActive(true);
        }
        catch { }
    }

    /// <summary>
    /// Each dispatch uses a different bay — never spawns every cruiser on the same spot.
    /// </summary>
    private static Transform? PickVehicleSpawnPoint(PoliceStation station, int slot)
    {
        if (station == null) return null;
        Transform? fallback = null;
        try
        {
            // Walks the bays starting at slot modulo their count; with 3 bays and slot 5 the order
            // is 2, 0, 1. The first non-null bay becomes the fallback. The first bay free of
            // moving vehicles and not crowded by officers is returned.
            var bays = (Transform[])station.VehicleSpawnPoints;
            if (bays != null && bays.Length > 0)
            {
                for (int i = 0; i < bays.Length; i++)
                {
                    var b = bays[Math.Abs(slot + i) % bays.Length];
                    if (b == null) continue;
                    if (fallback == null) fallback = b;
                    if (!IsVehicleSpawnFree(b)) continue;
                    if (IsSpawnCrowdedWithOfficers(b)) continue;
                    return b;
                }
            }
        }
        catch { }

        // With no bay array or no non-null bay, the named spawn is returned if it is free.
        // Otherwise it becomes the base for the overflow marker.
        if (fallback == null)
        {
            var named = FindNamedVehicleSpawn(station);
            if (named != null && IsVehicleSpawnFree(named) && !IsSpawnCrowdedWithOfficers(named))
                return named;
            fallback = named;
        }
        // When every bay is busy, the cruiser goes onto the street ahead of the fallback bay.
        return GetStreetOverflowSpawn(station, fallback, slot);
    }

    /// <summary>No unparked vehicle stands on this spot.</summary>
    private static bool IsVehicleSpawnFree(Transform spawnPoint)
    {
        if (spawnPoint == null) return false;
        try
        {
            // Searches 3.5 m around the point on the Vehicle layer, or on all layers if that layer
            // name is unknown. Parked vehicles do not block the spot, and a physics failure counts
            // as free.
            int layer = LayerMask.NameToLayer("Vehicle");
            var cols = Physics.OverlapSphere(spawnPoint.position, 3.5f, layer >= 0 ? 1 << layer : -1);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                var other = cols[i].GetComponentInParent<LandVehicle>();
                if (other == null) continue;
                try
                {
                    if (other.isParked) continue;
                }
                catch { }
                return false;
            }
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// True when two or more officers stand on this spot.
    /// </summary>
    private static bool IsSpawnCrowdedWithOfficers(Transform spawnPoint)
    {
        if (spawnPoint == null) return false;
        // One officer may stand at the bay; two or more count as crowded.
        const float CrowdRadius = 4.5f;
        try
        {
            // Stops at the second hit; a physics failure reads as not crowded.
            var cols = Physics.OverlapSphere(spawnPoint.position, CrowdRadius);
            int officers = 0;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                if (cols[i].GetComponentInParent<PoliceOfficer>() != null)
                {
                    officers++;
                    if (officers >= 2) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Marker on the street ahead of the bay for overflow vehicle spawns.</summary>
    private static Transform? GetStreetOverflowSpawn(PoliceStation station, Transform? bay, int slot)
    {
        // Returns null only when both arguments are null. Otherwise the bay is the origin, or the
        // station transform when there is no bay.
        if (bay == null && station == null) return null;
        var origin = bay != null ? bay : station.transform;

        // The away direction comes from the origin's flattened forward. If that is nearly zero,
        // the offset from the station centre is used, then world forward.
        var away = origin.forward;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = origin.position - (station != null ? station.transform.position : origin.position);
            away.y = 0f;
        }
        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
        away.Normalize();

        // Right is perpendicular to away on the ground plane, with the origin's right and then
        // world right as fallbacks.
        var right = Vector3.Cross(Vector3.up, away);
        if (right.sqrMagnitude < 0.01f) right = origin.right;
        right.y = 0f;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right.Normalize();

        // Depth grows with the slot; alternate sides.
        float depth = 22f + Mathf.Abs(slot) * 7f;
        // Example: slot 3 gives depth 22 + 3 × 7 = 43 m and lateral +1 × (3.5 + 1 × 2.5) = 6 m;
        // slot 0 gives 22 m out and −3.5 m to the side.
        float lateral = ((slot % 2 == 0) ? -1f : 1f) * (3.5f + (Mathf.Abs(slot) / 2) * 2.5f);

        Vector3 dest = origin.position + away * depth + right * lateral;
        // Height is the origin's height plus 0.15 m; the ground is not sampled.
        dest.y = origin.position.y + 0.15f;

        var rot = Quaternion.LookRotation(away, Vector3.up);
        // The marker is created once, kept across scene loads, and repositioned on every call.
        if (_launchMarker == null)
        {
            var go = new GameObject("PRO_VehicleStreetOverflow");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _launchMarker = go.transform;
        }
        _launchMarker.SetPositionAndRotation(dest, rot);
        return _launchMarker;
    }

    /// <summary>Door transform plus horizontal away/right axes from the station.</summary>
    private static bool TryGetDoorAxes(
        PoliceStation? station, out Transform? spawn, out Vector3 away, out Vector3 right)
    {
        // Defaults are set before any return, so a caller sees world forward and right when this
        // returns false.
        spawn = null;
        away = Vector3.forward;
        right = Vector3.right;
        if (station == null) return false;
        spawn = station.SpawnPoint != null ? station.SpawnPoint : station.transform;
        if (spawn == null) return false;

        // Away is the flattened direction from the station centre to the door. If that is shorter
        // than 0.5 m, the door's own forward is used, then world forward; right is built from away
        // in the same way.
        away = spawn.position - station.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 0.25f)
        {
            away = spawn.forward;
            away.y = 0f;
        }
        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
        away.Normalize();
        right = Vector3.Cross(Vector3.up, away);
        if (right.sqrMagnitude < 0.01f) right = spawn.right;
        right.y = 0f;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right.Normalize();
        return true;
    }

    /// <summary>One launch point in front of the station's parking area — facing the road.</summary>
    private static Transform? GetLaunchPoint(PoliceStation station, int slot, int slots)
    {
        // The origin is the named vehicle spawn, else the door, else the station transform.
        var origin = FindNamedVehicleSpawn(station)
            ?? (station.SpawnPoint != null ? station.SpawnPoint : station.transform);
        if (origin == null) return null;

        // Ahead of the lot = away from station building center
        var ahead = origin.position - station.transform.position;
        ahead.y = 0f;
        if (ahead.sqrMagnitude < 0.25f)
        {
            ahead = origin.forward;
            ahead.y = 0f;
        }
        if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
        ahead.Normalize();

        var side = Vector3.Cross(Vector3.up, ahead);
        if (side.sqrMagnitude < 0.01f) side = origin.right;
        side.y = 0f;
        side.Normalize();

        // Launch points spread sideways around the middle slot and step further out with each
        // slot. With 3 slots, slot 0 sits 5.5 m left and 12 m ahead, and slot 2 sits 5.5 m right
        // and 17 m ahead.
        float lateral = (slot - (slots - 1) * 0.5f) * 5.5f;
        var dest = origin.position + ahead * (12f + slot * 2.5f) + side * lateral;
        dest.y = origin.position.y + 0.2f;

        var rot = Quaternion.LookRotation(ahead, Vector3.up);
        // This shares the marker with GetStreetOverflowSpawn, so only the latest point from either
        // method is held.
        if (_launchMarker == null)
        {
            var go = new GameObject("PRO_VehicleLaunch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _launchMarker = go.transform;
        }
        _launchMarker.SetPositionAndRotation(dest, rot);
        return _launchMarker;
    }

    /// <summary>
    /// Named vehicle spawn of the station, else its first bay, else a child named like a vehicle spawn.
    /// </summary>
    private static Transform? FindNamedVehicleSpawn(PoliceStation station)
    {
        // Tries members named VehicleSpawnPoint, then VehicleSpawn, through GameAccess.
        var named = GameAccess.Get<Transform>(station, "VehicleSpawnPoint")
            ?? GameAccess.Get<Transform>(station, "VehicleSpawn");
        if (named != null) return named;
        try
        {
            var bays = (Transform[])station.VehicleSpawnPoints;
            if (bays != null)
            {
                for (int i = 0; i < bays.Length; i++)
                {
                    if (bays[i] != null) return bays[i];
                }
            }
        }
        catch { }

        // As a last resort, returns the first child, inactive ones included, whose name contains
        // VehicleSpawn, CarSpawn or CruiserSpawn, ignoring case.
        foreach (var t in station.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            var n = t.name;
            if (n.IndexOf("VehicleSpawn", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("CarSpawn", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("CruiserSpawn", StringComparison.OrdinalIgnoreCase) >= 0)
                return t;
        }
        return null;
    }

    /// <summary>True when the vehicle holds a living occupant.</summary>
    public static bool VehicleOccupied(LandVehicle? vehicle) =>
        CountLivingOccupants(vehicle) > 0;

    public static int CountLivingOccupants(LandVehicle? vehicle)
    {
        if (vehicle == null) return 0;
        int count = 0;
        try
        {
            // A police occupant counts only when IsLive; any other non-null NPC counts regardless.
            // If reading OccupantNPCs directly throws, the same member is read through GameAccess
            // and enumerated instead.
            var occupants = vehicle.OccupantNPCs;
            if (occupants != null)
            {
                for (int i = 0; i < occupants.Length; i++)
                {
                    var npc = occupants[i];
                    if (npc == null) continue;
                    if (npc is PoliceOfficer po)
                    {
                        if (IsLive(po)) count++;
                    }
                    else
                        count++;
                }
            }
        }
        catch
        {
            try
            {
                var raw = GameAccess.Get<object>(vehicle, "OccupantNPCs");
                if (raw is System.Collections.IEnumerable en)
                {
                    foreach (var item in en)
                    {
                        if (item == null) continue;
                        if (item is PoliceOfficer po)
                        {
                            if (IsLive(po)) count++;
                        }
                        else
                            count++;
                    }
                }
            }
            catch { }
        }
        return count;
    }

    public static void BeginDeployLease(LandVehicle? vehicle)
    {
        // Marks a vehicle as deployed by this pool, so RecoverStrandedVehicles may return it
        // later.
        if (vehicle != null) ProDeployedVehicles.Add(vehicle.GetInstanceID());
    }

    public static void CancelDeployLease(LandVehicle? vehicle)
    {
        // Removes the mark, which keeps the vehicle out of recovery.
        if (vehicle != null) ProDeployedVehicles.Remove(vehicle.GetInstanceID());
    }

    private static HashSet<int> BuildOccupiedVehicleIds()
    {
        // Collects the IDs of vehicles that any usable officer is sitting in or is assigned to;
        // each of the two reads is guarded on its own.
        var ids = new HashSet<int>();
        foreach (var officer in EnumerateOfficers())
        {
            if (!IsUsable(officer)) continue;
            try
            {
                var cur = officer.CurrentVehicle;
                if (cur != null) ids.Add(cur.GetInstanceID());
            }
            catch { }
            try
            {
                var assigned = officer.AssignedVehicle;
                if (assigned != null) ids.Add(assigned.GetInstanceID());
            }
            catch { }
        }
        return ids;
    }

    private static bool IsStationDeployed(PoliceStation station, LandVehicle vehicle)
    {
        try
        {
            // Either way the result is true only for a vehicle that reads as unparked; a failed
            // read counts as not deployed.
            if (station.PoliceVehicleParkingLot != null && vehicle.isParked) return false;
        }
        catch { }
        try { return !vehicle.isParked; }
        catch { return false; }
    }

    private static bool VehicleHasLivingOccupant(LandVehicle? vehicle)
    {
        if (vehicle == null) return false;
        int id = vehicle.GetInstanceID();
        // Occupancy here means a usable officer is in or assigned to the vehicle, not the
        // vehicle's own occupant list. The full ID set is rebuilt on every call.
        var occupied = BuildOccupiedVehicleIds();
        return occupied.Contains(id);
    }

    /// <summary>Eject dead occupants so a returned vehicle doesn't keep them seated.</summary>
    private static void EjectDeadOccupants(LandVehicle vehicle)
    {
        if (vehicle == null) return;
        try
        {
            var occupants = vehicle.OccupantNPCs;
            if (occupants == null) return;
            for (int i = 0; i < occupants.Length; i++)
            {
                var npc = occupants[i];
                if (npc == null) continue;
                // Every occupant except a live police officer is told to exit, non-police NPCs
                // included. A failed ExitVehicle is retried through GameAccess.
                if (npc is PoliceOfficer po && IsLive(po)) continue;
                try { npc.ExitVehicle(); }
                catch
                {
                    try { GameAccess.Call(npc, "ExitVehicle"); }
                    catch { }
                }
            }
        }
        catch { }
    }

    public static void ReturnVehicle(PoliceStation station, LandVehicle? vehicle)
    {
        // Tracking is dropped first, even when the station is null and nothing is returned.
        if (vehicle != null) ProDeployedVehicles.Remove(vehicle.GetInstanceID());
        if (station == null || vehicle == null) return;
        // Occupants are ejected before the station takes the vehicle back. A failing ReturnVehicle
        // is retried through GameAccess.
        EjectDeadOccupants(vehicle);
        try { station.ReturnVehicle(vehicle); }
        catch { GameAccess.Call(station, "ReturnVehicle", vehicle); }
    }

    /// <summary>
    /// Put driven/despawned cruisers back in the waiting lot. Never touches
    /// <paramref name="keepAlive"/> or any vehicle someone is inside.
    /// </summary>
    public static int RecoverStrandedVehicles(ICollection<LandVehicle>? keepAlive = null, bool force = false)
    {
        // Returns at once when nothing is tracked. Otherwise it runs at most once every 5 s of
        // unscaled time unless forced, and the timer is reset before the scan starts.
        if (ProDeployedVehicles.Count == 0) return 0;
        if (!force && Time.unscaledTime < _nextStrandedRecover) return 0;
        _nextStrandedRecover = Time.unscaledTime + 5f;

        var occupied = BuildOccupiedVehicleIds();
        int recovered = 0;
        foreach (var station in EnumerateStations())
        {
            if (station == null) continue;
            LandVehicle[]? bays = null;
            // Only vehicles in a station's PoliceVehicles array are checked, and each is returned
            // to that same station.
            try { bays = (LandVehicle[])station.PoliceVehicles; }
            catch { bays = null; }
            if (bays == null) continue;

            for (int i = 0; i < bays.Length; i++)
            {
                var vehicle = bays[i];
                if (vehicle == null) continue;
                int id = vehicle.GetInstanceID();
                if (!ProDeployedVehicles.Contains(id)) continue;
                if (keepAlive != null && keepAlive.Contains(vehicle)) continue;
                // A tracked vehicle that reads as parked is untracked and left where it is.
                if (!IsStationDeployed(station, vehicle))
                {
                    ProDeployedVehicles.Remove(id);
                    continue;
                }
                // Skipped when any usable officer is in or assigned to it, or when its occupant
                // list holds a living occupant.
                if (occupied.Contains(id)) continue;
                if (VehicleOccupied(vehicle)) continue;
                // A failing return is not counted, but ReturnVehicle has already dropped the
                // vehicle's tracking by then.
                try
                {
                    ReturnVehicle(station, vehicle);
                    recovered++;
                }
                catch { /* next vehicle */ }
            }
        }
        return recovered;
    }

    /// <summary>Live game officers — cached snapshot of the native <see cref="PoliceOfficer.Officers"/> list.</summary>
    public static IEnumerable<PoliceOfficer> EnumerateOfficers()
    {
        // Returns the same list every time; it is cleared and refilled in place on each refresh,
        // at most every 250 ms.
        if (Time.unscaledTime >= _officerSnapUntil)
            RefreshOfficerSnap();
        return OfficerSnap;
    }

    /// <summary>Rebuild the cached list. Game list first; optional scene fallback.</summary>
    private static void RefreshOfficerSnap()
    {
        OfficerSnap.Clear();
        bool gameListHit = false;
        try
        {
            var gameList = PoliceOfficer.Officers;
            if (gameList != null)
            {
                // Copies the game's Officers list without nulls. A null list or a throw switches
                // to a scene search that includes inactive objects.
                foreach (var o in gameList.AsEnumerable())
                    if (o != null) OfficerSnap.Add(o);
                gameListHit = true;
            }
        }
        catch { gameListHit = false; }

        if (!gameListHit)
        {
            try
            {
                var scene = UnityEngine.Object.FindObjectsOfType<PoliceOfficer>(true);
                if (scene != null)
                {
                    for (int i = 0; i < scene.Length; i++)
                        if (scene[i] != null) OfficerSnap.Add(scene[i]);
                }
            }
            catch { /* ignore */ }
        }

        // The next refresh is allowed after 250 ms, whichever source filled the list.
        _officerSnapUntil = Time.unscaledTime + 0.25f;
    }

    // ---- IL2CPP-safe death tracking (native pointer identity) ----------
    public static void MarkDead(PoliceOfficer officer)
    {
        // Keyed by the native pointer from TryNative; when that yields none, nothing is recorded.
        if (!TryNative(officer, out nint ptr)) return;
        DeadNative.Add(ptr);
    }

    public static void UnmarkDead(PoliceOfficer officer)
    {
        if (!TryNative(officer, out nint ptr)) return;
        DeadNative.Remove(ptr);
    }

    public static bool IsKnownDead(PoliceOfficer? officer)
    {
        // An officer without a native pointer is never reported as known dead.
        return TryNative(officer, out nint ptr) && DeadNative.Contains(ptr);
    }

    /// <summary>Officer with a valid wrapper that we have not killed.</summary>
    public static bool IsLive(PoliceOfficer? officer)
    {
        // Needs a native pointer and no dead mark; Release clears the mark after reviving.
        return TryNative(officer, out nint ptr) && !IsKnownDead(officer);
    }

    public static bool IsUsable(PoliceOfficer? officer)
    {
        // A live officer is usable when visible, or when invisible but seated in a vehicle. A
        // throwing visibility read counts as usable.
        if (!IsLive(officer)) return false;
        try
        {
            if (!officer!.isVisible)
            {
                try
                {
                    if (officer.CurrentVehicle != null) return true;
                }
                catch { }
                return false;
            }
        }
        catch { }
        return true;
    }

    public static int CountLeased() => Leased.Count;

    public static void Clear()
    {
        AmbientExtras.Clear();
        // Pooled clones are destroyed while the snapshot still lists them, before their ID set is
        // emptied.
        foreach (var o in EnumerateOfficers())
        {
            if (o == null || !PooledClones.Contains(o.GetInstanceID())) continue;
            try { UnityEngine.Object.Destroy(o.gameObject); } catch { }
        }
        // Leases, clone and dead marks, deployed vehicles, the expanded flag, the staffed count
        // and the spread cursor all start over.
        Leased.Clear();
        PooledClones.Clear();
        DeadNative.Clear();
        ProDeployedVehicles.Clear();
        _expanded = false;
        _staffed = 0;
        _spreadCursor = 0;
    }

    /// <summary>
    /// Only sets the flag; no officers are created.
    /// </summary>
    public static void EnsureCapacity() => _expanded = true;

    public static int AmbientExtraCount => AmbientExtras.Count;

    public static IEnumerator DeployExtraFoot(IReadOnlyList<PatrolInstance> extras)
    {
        if (extras == null || extras.Count == 0) yield break;
        // The coroutine waits 2 s of real time before staffing any patrol.
        yield return new WaitForSecondsRealtime(2f);
        int spawned = 0;
        foreach (var patrol in extras)
        {
            // Patrols without a route or waypoints are skipped.
            if (patrol?.Route == null || patrol.Route.Waypoints == null || patrol.Route.Waypoints!.Length == 0) continue;
            try
            {
                // A patrol whose active group already has members counts as spawned without taking
                // another officer.
                if (patrol.ActiveGroup != null && patrol.ActiveGroup?.Members != null && patrol.ActiveGroup!.Members!.Count > 0)
                {
                    spawned++;
                    continue;
                }
            }
            catch { /* fresh patrol */ }

            var officer = FindAmbientStaffCandidate(patrol);
            if (officer == null)
            {
                // If no officer is free, it tries once more after 0.35 s of scaled time.
                yield return new WaitForSeconds(0.35f);
                officer = FindAmbientStaffCandidate(patrol);
            }
            if (officer == null) continue;

            // The start index is clamped to the waypoint range, so an out-of-range index becomes
            // the first or last waypoint.
            int startIndex = Mathf.Clamp(
                patrol.Route.StartWaypointIndex,
                0,
                patrol.Route.Waypoints!.Length - 1);
            var start = patrol.Route.Waypoints![startIndex];
            var group = new PatrolGroup(patrol.Route);
            if (start != null) WarpOntoNavMesh(officer, start.position);

            try { officer.AutoDeactivate = false; } catch { }
            // A missing belt reference is filled from the avatar's PoliceBelt, searching inactive
            // children too.
            if (officer.belt == null && officer.Avatar != null)
                officer.belt = officer.Avatar.GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.PoliceBelt>(true);
            try
            {
                // The group is stored on the patrol only after StartFootPatrol succeeds. On
                // failure a debug log is written and the patrol is skipped.
                officer.StartFootPatrol(group, true);
                GameAccess.Set(patrol, "ActiveGroup", group);
            }
            catch (Exception ex)
            {
                if (ModConfig.DebugLogging.Value) MelonLogger.Warning($"Ambient StartFootPatrol failed: {ex.Message}");
                continue;
            }

            // A staffed officer joins AmbientExtras, and the loop yields one frame per staffed
            // patrol.
            if (!AmbientExtras.Contains(officer)) AmbientExtras.Add(officer);
            spawned++;
            _staffed++;
            yield return null;
        }

        // The flag is set after the loop even when no patrol was staffed.
        _expanded = true;
        if (spawned > 0)
            MelonLogger.Msg($"Started {spawned} extra foot patrols (native pool — no Instantiate).");
    }

    /// <summary>Free officer to staff an extra foot patrol.</summary>
    private static PoliceOfficer? FindAmbientStaffCandidate(PatrolInstance patrol)
    {
        Vector3 nearPos = Vector3.zero;
        try
        {
            int idx = Mathf.Clamp(
                patrol.Route.StartWaypointIndex, 0, patrol.Route.Waypoints!.Length - 1);
            var wp = patrol.Route.Waypoints![idx];
            if (wp != null) nearPos = wp.position;
        }
        catch { /* unknown */ }

        // First pass: officers at the station or not on ambient duty.
        foreach (var spawnerOfficer in EnumerateOfficers())
        {
            // Officers that are unusable, leased, already on an extra patrol, K9 handlers or
            // without an avatar are never chosen in either pass.
            if (!IsUsable(spawnerOfficer) || IsLeased(spawnerOfficer) || AmbientExtras.Contains(spawnerOfficer)) continue;
            if (K9Compat.IsHandler(spawnerOfficer)) continue;
            if (spawnerOfficer.Avatar == null) continue;
            // With the next line, the first pass returns the first remaining officer that is at a
            // station or off duty.
            if (IsOnAmbientDuty(spawnerOfficer) && !IsAtStation(spawnerOfficer)) continue;
            if (IsAtStation(spawnerOfficer) || !IsOnAmbientDuty(spawnerOfficer)) return spawnerOfficer;
        }
        // Second pass: any free officer with an avatar.
        foreach (var proximityOfficer in EnumerateOfficers())
        {
            // The second pass also accepts officers on duty away from a station.
            if (!IsUsable(proximityOfficer) || IsLeased(proximityOfficer) || AmbientExtras.Contains(proximityOfficer)) continue;
            if (K9Compat.IsHandler(proximityOfficer) || proximityOfficer.Avatar == null) continue;
            return proximityOfficer;
        }

        return null;
    }

    private static void RebindBehaviours(PoliceOfficer officer)
    {
        if (officer == null) return;
        // Gives every Behaviour under the officer, inactive ones included, the officer's
        // NPCBehaviour when its beh reference is null; existing references are kept.
        var chain = officer.GetComponent<NPCBehaviour>() ?? officer.GetComponentInChildren<NPCBehaviour>(true);
        if (chain == null) return;
        foreach (var b in officer.GetComponentsInChildren<Il2CppScheduleOne.NPCs.Behaviour.Behaviour>(true))
        {
            if (b == null) continue;
            if (b.beh == null) b.beh = chain;
        }
    }

    /// <summary>Spread officers crowding the station door onto free street points.</summary>
    public static void SweepStationDoor()
    {
        PoliceStation? closest = null;
        var parked = new List<PoliceOfficer>();
        foreach (var officer in EnumerateOfficers())
        {
            if (!IsUsable(officer) || officer.CurrentVehicle != null) continue;
            if (K9Compat.IsHandler(officer)) continue; // K9 handlers are left alone.
            // The station is looked up once, from the first usable officer on foot, and used for
            // every door check.
            if (closest == null) closest = GetClosestStation(officer.transform.position);
            if (!IsAtDoor(officer, closest)) continue;
            parked.Add(officer);
        }

        int leaveShown = 0;
        foreach (var officer in parked)
        {
            // Leased or pooled officers are always moved. Other officers all stay when fewer than
            // three stand at the door; with three or more, only the first of them stays. Example:
            // four game officers at the door leave one standing and spread three.
            bool mine = IsPooledClone(officer) || IsLeased(officer);
            if (!mine)
            {
                if (parked.Count < 3 || leaveShown == 0)
                {
                    leaveShown++;
                    continue;
                }
            }
            // An officer stays at the door if no spread slot is free.
            if (closest != null && TryAssignSpreadPoint(closest, officer, out var dest))
                WarpOntoNavMesh(officer, dest);
        }
    }

    public static void NoteExpanded() => _expanded = true;

    public static bool HasExpanded => _expanded;
}
