/*
 * Keeps a set of extra police patrols in step with configured rules, checked at most once every
 * five seconds of unscaled time. Tick builds a map from key to a factory for each patrol that the
 * current time, day, intensity and curfew allow. It disbands running extras whose keys dropped
 * out, creates only the missing ones and hands them to OfficerPool to deploy, then does the same
 * for vehicle patrols. OnSettingsEvaluate stores the vanilla settings that cloning and
 * RouteHasActiveGroup read, so clones appear only after it has run. Reset disbands extras,
 * destroys every route object built and clears all state.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Pooling;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PoliceResponseOverhaul.Ambient;

/// <summary>
/// Ambient law: sizes the vanilla foot patrols by heat and staffs the extra foot patrols, vehicle
/// patrols and sentries of routes.json (plus clones of idle vanilla routes) while their time,
/// day, intensity and curfew rules hold. Intensity is the wanted level when ScaleLawIntensity is on.
/// </summary>
public static class AmbientLaw
{
    /// <summary>
    /// Indexed by ElapsedDays % 7, so days 0, 7 and 14 all read as "mon".
    /// </summary>
    private static readonly string[] DayNames = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

    /// <summary>Running extras by key ("foot:name", "sentry:name:i:n", "clone:i", "vehicle:name").</summary>
    private static readonly Dictionary<string, PatrolInstance> Extras = new();
    /// <summary>
    /// Keyed by vehicle patrol name; keeps the leased officer and the cruiser together so both can
    /// be given back when the patrol stops.
    /// </summary>
    private static readonly Dictionary<string, (PoliceOfficer Officer, LandVehicle Vehicle)> VehicleExtras = new();
    /// <summary>
    /// Every route GameObject made here; stopping an extra leaves its object in place, and only
    /// Reset destroys them.
    /// </summary>
    private static readonly List<GameObject> BuiltRoutes = new();
    /// <summary>
    /// Null until OnSettingsEvaluate runs while enabled; the clone step and the vanilla half of
    /// RouteHasActiveGroup skip while it is null.
    /// </summary>
    private static LawActivitySettings _settings;
    /// <summary>
    /// Zero makes the first Tick after a Reset run at once.
    /// </summary>
    private static float _nextTick;

    public static void Reset()
    {
        foreach (var patrol in Extras.Values) patrol?.ActiveGroup?.DisbandGroup();
        foreach (var go in BuiltRoutes) if (go != null) Object.Destroy(go);
        Extras.Clear();
        VehicleExtras.Clear();
        BuiltRoutes.Clear();
        _settings = null;
        _nextTick = 0f;
    }

    /// <summary>Vanilla foot patrols take VanillaMin..VanillaMax members, HeatMax while anyone is wanted.</summary>
    public static void OnSettingsEvaluate(LawActivitySettings settings)
    {
        // While disabled the settings are neither changed nor stored.
        if (settings == null || !ModConfig.Enabled.Value) return;
        _settings = settings;
        // Example: VanillaMaxMembers 3 and HeatMaxMembers 6 give 6 while any star is up and 3 when
        // calm.
        int max = MembersCap();
        if (settings.Patrols == null) return;
        foreach (var patrol in settings.Patrols)
        {
            if (patrol == null) continue;
            patrol.MaxMembers = max;
            // The minimum is kept inside 1..max: VanillaMinMembers 4 with a cap of 3 gives 3, and
            // 0 gives 1.
            patrol.MinMembers = Mathf.Clamp(ModConfig.VanillaMinMembers.Value, 1, max);
        }
    }

    public static void Tick()
    {
        if (!ModConfig.Enabled.Value || Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 5f;

        // Factories rather than patrols, so a route object and patrol are built only for keys not
        // already running.
        var wanted = new Dictionary<string, System.Func<PatrolInstance>>();
        var routes = RoutesConfig.Current;
        // With scaling off intensity is 0, so any entry needing intensity 1 or more never starts.
        int intensity = ModConfig.ScaleLawIntensity.Value ? HeatTracker.Stars : 0;
        if (ModConfig.ExtraFootPatrols.Value)
            foreach (var foot in routes.ExtraFootPatrols)
            {
                if (foot == null || foot.waypoints.Count == 0 || !Active(foot.startTime, foot.endTime, foot.days, foot.intensityRequirement, foot.onlyIfCurfew, intensity)) continue;
                // A copy per iteration, so each closure keeps its own entry.
                var f = foot;
                wanted["foot:" + f.name] = () => NewPatrol(BuildRoute(f.name, f.waypoints), f.minMembers, f.maxMembers);
            }
        if (ModConfig.ExtraSentries.Value)
            foreach (var sentry in routes.ExtraSentries)
            {
                if (sentry == null || !Active(sentry.startTime, sentry.endTime, null, sentry.intensityRequirement, false, intensity)) continue;
                // A sentry stands on a one-point route; checkpoint staffing posts its full crew.
                int staff = Mathf.Max(1, ModConfig.ExtraCheckpointStaffing.Value ? sentry.maxMembers : sentry.minMembers);
                // One key per location and seat: 2 locations with staff 3 give keys ":0:0" through
                // ":1:2", each a one-member patrol with its own route object.
                for (int i = 0; i < sentry.locations.Count; i++)
                    for (int n = 0; n < staff; n++)
                    {
                        var location = new List<SerializedWaypoint> { sentry.locations[i] };
                        var name = $"{sentry.name} {i}";
                        wanted[$"sentry:{sentry.name}:{i}:{n}"] = () => NewPatrol(BuildRoute(name, location), 1, 1);
                    }
            }
        if (ModConfig.CloneVanillaFootPatrols.Value && _settings?.Patrols != null)
        {
            // One clone of an idle vanilla route per wanted star.
            int clones = 0;
            // Stops once as many clones as wanted stars are counted; with 0 stars none are made.
            for (int i = 0; i < _settings.Patrols.Length && clones < HeatTracker.Stars; i++)
            {
                var vanilla = _settings.Patrols[i];
                if (vanilla?.Route == null) continue;
                string key = "clone:" + i;
                // A route someone is already walking is skipped, unless its clone is the one
                // walking it; that clone keeps its key and stays.
                if (!Extras.ContainsKey(key) && RouteHasActiveGroup(vanilla.Route, null)) continue;
                // The clone walks the vanilla route object itself, so nothing is added to
                // BuiltRoutes.
                wanted[key] = () => NewPatrol(vanilla.Route, 1, 1);
                clones++;
            }
        }

        // Iterates a copy of the keys because entries are removed inside the loop.
        foreach (var key in new List<string>(Extras.Keys))
        {
            if (wanted.ContainsKey(key)) continue;
            Extras[key]?.ActiveGroup?.DisbandGroup();
            Extras.Remove(key);
        }
        var start = new List<PatrolInstance>();
        foreach (var pair in wanted)
        {
            // A running extra is left untouched; the factory runs only for new keys.
            if (Extras.ContainsKey(pair.Key)) continue;
            var patrol = pair.Value();
            Extras[pair.Key] = patrol;
            start.Add(patrol);
        }
        // New patrols go to OfficerPool in one batch, and only when there are some.
        if (start.Count > 0)
        {
            OfficerPool.NoteExpanded();
            MelonCoroutines.Start(OfficerPool.DeployExtraFoot(start));
        }

        // Vehicle patrols are checked on the same tick with the same intensity.
        TickVehiclePatrols(routes, intensity);
    }

    /// <summary>True when another patrol (vanilla or extra) on this route has members out.</summary>
    public static bool RouteHasActiveGroup(FootPatrolRoute route, PatrolInstance except)
    {
        if (route == null) return false;
        if (_settings?.Patrols != null)
            foreach (var p in _settings.Patrols)
                if (IsActiveOn(p, route, except)) return true;
        foreach (var p in Extras.Values)
            if (IsActiveOn(p, route, except)) return true;
        return false;
    }

    /// <summary>Usable officers walking this route on foot patrol.</summary>
    public static int CountOfficersOnRoute(FootPatrolRoute route)
    {
        // A null route counts no officers.
        if (route == null) return 0;
        int n = 0;
        foreach (var officer in OfficerPool.EnumerateOfficers())
        {
            if (!OfficerPool.IsUsable(officer)) continue;
            // Looks on the officer first, then in its children, including inactive ones.
            var foot = officer.GetComponent<FootPatrolBehaviour>() ?? officer.GetComponentInChildren<FootPatrolBehaviour>(true);
            if (foot != null && foot.Active && foot.Group != null && foot.Group.Route == route) n++;
        }
        return n;
    }

    /// <summary>
    /// The except argument lets a patrol ask about its route without counting itself.
    /// </summary>
    private static bool IsActiveOn(PatrolInstance p, FootPatrolRoute route, PatrolInstance except) =>
        p != null && p != except && p.Route == route && p.ActiveGroup?.Members != null && p.ActiveGroup.Members.Count > 0;

    private static int MembersCap()
    {
        int calm = Mathf.Max(1, ModConfig.VanillaMaxMembers.Value);
        // Taking the larger value means a HeatMaxMembers below VanillaMaxMembers never shrinks
        // groups while wanted.
        return HeatTracker.Stars > 0 ? Mathf.Max(calm, ModConfig.HeatMaxMembers.Value) : calm;
    }

    private static PatrolInstance NewPatrol(FootPatrolRoute route, int min, int max)
    {
        int cap = MembersCap();
        // Each bound is clamped on its own: with cap 3, min 0 and max 5 become 1 and 3.
        return new PatrolInstance(route) { MinMembers = Mathf.Clamp(min, 1, cap), MaxMembers = Mathf.Clamp(max, 1, cap) };
    }

    private static FootPatrolRoute BuildRoute(string name, List<SerializedWaypoint> waypoints)
    {
        var go = new GameObject("PRO_Route_" + name);
        // Tracked so Reset can destroy it.
        BuiltRoutes.Add(go);
        var route = go.AddComponent<FootPatrolRoute>();
        route.RouteName = name;
        route.Waypoints = Waypoints(go.transform, waypoints);
        return route;
    }

    private static Transform[] Waypoints(Transform parent, List<SerializedWaypoint> waypoints)
    {
        var points = new List<Transform>();
        foreach (var wp in waypoints)
        {
            // Null waypoints are skipped, and names use the running count, so they stay numbered
            // 0, 1, 2 without gaps.
            if (wp == null) continue;
            var t = new GameObject("Waypoint " + points.Count).transform;
            t.SetParent(parent, false);
            // Set after parenting, so the stored coordinates are world positions.
            t.position = RoutesConfig.ToVector(wp);
            points.Add(t);
        }
        return points.ToArray();
    }

    /// <summary>Extra vehicle patrols: a cruiser from the closest station with one leased officer driving the route.</summary>
    private static void TickVehiclePatrols(RoutesFile routes, int intensity)
    {
        // Names allowed right now; the end time of -1 lets a vehicle patrol run from its start
        // until midnight.
        var active = new HashSet<string>();
        if (ModConfig.ExtraVehiclePatrols.Value)
            foreach (var v in routes.ExtraVehiclePatrols)
                if (v != null && v.waypoints.Count > 0 && Active(v.startTime, -1, v.days, v.intensityRequirement, v.onlyIfCurfew, intensity))
                    active.Add(v.name);

        // A patrol stops when its rules no longer hold or its officer is no longer usable; its
        // officer goes back to the pool and its cruiser to the closest station.
        foreach (var name in new List<string>(VehicleExtras.Keys))
        {
            var (officer, vehicle) = VehicleExtras[name];
            if (active.Contains(name) && OfficerPool.IsUsable(officer)) continue;
            VehicleExtras.Remove(name);
            if (officer != null) OfficerPool.Release(officer);
            if (vehicle != null) OfficerPool.ReturnVehicle(OfficerPool.GetClosestStation(vehicle.transform.position), vehicle);
        }

        foreach (var v in routes.ExtraVehiclePatrols)
        {
            if (v == null || !active.Contains(v.name) || VehicleExtras.ContainsKey(v.name)) continue;
            var first = RoutesConfig.ToVector(v.waypoints[0]);
            var station = OfficerPool.GetClosestStation(first);
            // A missing station, officer or cruiser ends the pass for all remaining vehicle
            // patrols; they are tried again on the next tick.
            if (station == null) return;
            var officer = OfficerPool.LeaseIdle(first);
            if (officer == null) return;
            var vehicle = OfficerPool.TryDeployVehicle(station);
            // The lease is freed when no cruiser could be deployed.
            if (vehicle == null) { OfficerPool.FreeLease(officer); return; }
            var go = new GameObject("PRO_VehicleRoute_" + v.name);
            BuiltRoutes.Add(go);
            var route = go.AddComponent<VehiclePatrolRoute>();
            route.Waypoints = Waypoints(go.transform, v.waypoints);
            // The officer is put in the cruiser before the patrol starts on it.
            officer.EnterVehicle(null, vehicle);
            officer.StartVehiclePatrol(route, vehicle);
            VehicleExtras[v.name] = (officer, vehicle);
            OfficerPool.NoteExpanded();
        }
    }

    /// <summary>Time window (HHMM, wrapping past midnight; end -1 = until midnight), day, intensity and curfew rules.</summary>
    private static bool Active(int startTime, int endTime, List<string> days, int intensityRequirement, bool onlyIfCurfew, int intensity)
    {
        // The intensity rule is checked first, before any time lookup.
        if (intensity < intensityRequirement) return false;
        // Falls back to a search that includes inactive objects; with no TimeManager at all the
        // time and day rules are skipped.
        var tm = NetworkSingleton<TimeManager>.InstanceExists ? NetworkSingleton<TimeManager>.Instance : Object.FindObjectOfType<TimeManager>(true);
        if (tm != null)
        {
            int now = tm.CurrentTime;
            // Examples: 2200 to 600 holds at 2330 and 500 but not 1200; 900 to 1700 holds from 900
            // up to 1659; end -1 with start 1800 holds from 1800 on.
            bool inWindow = endTime < 0 ? now >= startTime
                : startTime <= endTime ? now >= startTime && now < endTime
                : now >= startTime || now < endTime;
            if (!inWindow) return false;
            // Null days means any day; names match without regard to case.
            if (days != null && !days.Exists(d => string.Equals(d, DayNames[tm.ElapsedDays % 7], System.StringComparison.OrdinalIgnoreCase)))
                return false;
        }
        if (onlyIfCurfew)
        {
            var curfew = Object.FindObjectOfType<CurfewManager>(true);
            // A curfew-only rule fails when no CurfewManager is found or curfew is off.
            if (curfew == null || !curfew.IsCurfewEnabled) return false;
        }
        return true;
    }
}
