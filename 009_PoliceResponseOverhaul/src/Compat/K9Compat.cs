/*
 * Links this mod's police officers to an optional K9 assembly entirely through reflection. Resolve
 * finds the K9 manager, unit controller, dog NPC and network sync types by full name once and
 * caches their members in static fields. TryAttach checks config, group and proximity rules and a
 * chance roll, then starts a coroutine that creates and registers a unit controller once the
 * officer is in a car or on the NavMesh. Tick, called from outside, runs at most every 0.2 s: it
 * freezes, hides and parks each handler's dog while the handler rides a vehicle, and restores it
 * otherwise. Reset releases every seat and clears all caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using UnityEngine;
using UnityEngine.AI;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using Object = UnityEngine.Object;

namespace PoliceResponseOverhaul.Compat
{
    /// <summary>
    /// Optional soft link to K9 Patrol. No compile reference: types and members are resolved by name at runtime.
    /// </summary>
    public static class K9Compat
    {
        /// <summary>
        /// Candidate assembly names handed to GameAccess.FindLoadedType; when none of them yields a
        /// type, FindK9Type falls back to scanning every loaded assembly with a looser name test.
        /// </summary>
        private static readonly string[] AssemblyNames =
        {
            "K9 Patrol", "K9_Patrol", "K9Patrol", "K9Patrol_Mono", "K9Patrol_IL2Cpp"
        };

        /// <summary>
        /// Set before any lookup, so Resolve searches only once per Reset even when every type
        /// comes back null; an assembly loaded later is seen only after Reset.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Keeps the detection message to one per Reset.
        /// </summary>
        private static bool _logged;
        private static Type _manager;
        private static Type _controller;
        private static Type _k9Npc;
        private static Type _netSync;

        /// <summary>
        /// Members cached by Resolve, and any of them may stay null. Callers guard each one:
        /// IsAssigned returns false without _isAssigned, ForEachUnit and TryRegisterUnit do nothing
        /// without _units, and _serverSpawn is invoked null-conditionally.
        /// </summary>
        private static MethodInfo _isAssigned;
        private static MethodInfo _initialize;
        private static MethodInfo _serverSpawn;
        private static FieldInfo _units;

        // A dog seated in a vehicle: no walking, no NPC logic, colliders and renderers switched off.
        private sealed class SeatedDog
        {
            public GameObject Dog;
            /// <summary>
            /// Captured once by CaptureDog before freezing, so RestoreDogMotion puts back the
            /// earlier state instead of switching everything on.
            /// </summary>
            public bool AgentWasEnabled;
            public bool NpcWasEnabled;
            /// <summary>
            /// Holds only the components this class switched off, so a restore leaves
            /// already-disabled ones alone; a non-empty list also marks that step as done for this
            /// record.
            /// </summary>
            public readonly List<Collider> DisabledColliders = new List<Collider>();
            public readonly List<Renderer> HiddenRenderers = new List<Renderer>();
        }

        // keyed by the handler PoliceOfficer instance id
        private static readonly Dictionary<int, SeatedDog> Seated = new Dictionary<int, SeatedDog>();
        /// <summary>
        /// Unscaled time of the next allowed Tick pass; unscaled time keeps advancing when
        /// Time.timeScale is zero.
        /// </summary>
        private static float _nextSeatPass;
        /// <summary>
        /// Instance ids of officers with an AttachWhenReady coroutine running; that coroutine's
        /// finally block removes the id.
        /// </summary>
        private static readonly HashSet<int> PendingAttach = new HashSet<int>();

        public static bool Available
        {
            // Resolves lazily. Both the controller type and its Initialize method are required
            // because Attach cannot build a unit without them; the manager and sync members are
            // optional.
            get { Resolve(); return _controller != null && _initialize != null; }
        }

        public static bool CanDeploy
        {
            get { return ModConfig.K9Enabled.Value && Available; }
        }

        /// <summary>Releases every seated dog and forgets the resolved K9 Patrol types.</summary>
        public static void Reset()
        {
            // ToArray takes a copy because ReleaseSeat removes entries from Seated during the
            // loop; false skips moving dogs next to their handlers.
            foreach (var handlerId in Seated.Keys.ToArray())
                ReleaseSeat(handlerId, false);

            _resolved = false;
            _logged = false;
            _manager = null;
            _controller = null;
            _k9Npc = null;
            _netSync = null;
            _isAssigned = null;
            _initialize = null;
            _serverSpawn = null;
            _units = null;
            PendingAttach.Clear();
            Seated.Clear();
        }

        /// <summary>
        /// True when K9 Patrol has a dog assigned to this officer.
        /// </summary>
        public static bool IsHandler(PoliceOfficer officer)
        {
            if (officer == null) return false;
            Resolve();
            // Returns false when the K9 assembly is absent, because IsAssigned returns false
            // without the cached method.
            return IsAssigned(officer);
        }

        /// <summary>One extra seat for a handler's dog.</summary>
        public static int ExtraSeats(PoliceOfficer officer)
        {
            // A handler gets one extra seat and any other officer gets none; with no K9 assembly
            // loaded the result is always 0.
            return IsHandler(officer) ? 1 : 0;
        }

        /// <summary>
        /// Gives the officer a K9 unit when the feature is enabled, no nearby officer already has one
        /// and the chance roll passes (or <paramref name="force"/> is set). The unit is attached
        /// asynchronously once the officer is ready.
        /// </summary>
        public static bool TryAttach(PoliceOfficer officer, bool force = false)
        {
            if (officer == null || !ModConfig.K9Enabled.Value) return false;
            if (!Available) return false;

            // An officer who already has a dog counts as success; the dog is seated right away if
            // the officer is in a vehicle.
            if (IsAssigned(officer))
            {
                SeatIfRiding(officer);
                return true;
            }
            // Never give a second dog to the same group or a close pair.
            if (GroupOrNearbyHasHandler(officer)) return false;

            // Random.value lies in [0,1]. With K9FootChance at 0.25, a roll of 0.4 fails and a
            // roll of 0.1 passes, so about a quarter of calls continue.
            if (!force && UnityEngine.Random.value > ModConfig.K9FootChance.Value) return false;
            // Dedupe only while an attach is still in flight.
            var id = officer.GetInstanceID();
            // HashSet.Add returns false for an id that is already pending. That case still reports
            // true because an attach is already under way.
            if (!PendingAttach.Add(id)) return true;

            // The coroutine makes up to 16 checks 0.4 s apart, about 6.4 s in all, before giving
            // up.
            MelonCoroutines.Start(AttachWhenReady(officer));
            return true;
        }

        /// <summary>
        /// Throttled sit sync: seats each handler's dog while the officer rides a vehicle and
        /// releases dogs whose handler is gone.
        /// </summary>
        public static void Tick()
        {
            // Stops all seat syncing when the feature is disabled in config or the K9 assembly is
            // not usable.
            if (!CanDeploy) return;
            if (Time.unscaledTime < _nextSeatPass) return;
            // Caps the work at one pass per 0.2 s of unscaled time, whatever the frame rate.
            _nextSeatPass = Time.unscaledTime + 0.2f;

            // Takes a copy of the manager's units before seating begins; live collects the handler
            // ids seen on this pass.
            var units = SnapshotUnits();
            var live = new HashSet<int>();
            foreach (var unit in units)
            {
                // Reads the unit's "Officer" member by name; units without a live officer are
                // skipped and so never count as live.
                var officer = GameAccess.Get<PoliceOfficer>(unit, "Officer");
                if (officer == null) continue;
                live.Add(officer.GetInstanceID());
                SeatIfRiding(officer);
            }

            // Release dogs whose handler is no longer among the units.
            foreach (var handlerId in Seated.Keys.ToArray())
            {
                if (!live.Contains(handlerId)) ReleaseSeat(handlerId, false);
            }
        }

        /// <summary>
        /// The dog is released with warpOut set when the officer has no vehicle, and re-parked by
        /// KeepSeated on every call while the officer rides.
        /// </summary>
        public static void SeatIfRiding(PoliceOfficer officer)
        {
            if (officer == null) return;

            LandVehicle vehicle = null;
            // A failing CurrentVehicle read is treated as not riding.
            try { vehicle = officer.CurrentVehicle; }
            catch { vehicle = null; }

            if (vehicle == null)
            {
                ReleaseSeat(officer.GetInstanceID(), true);
                return;
            }

            KeepSeated(officer, vehicle);
        }

        // ---- attach

        private static IEnumerator AttachWhenReady(PoliceOfficer officer)
        {
            // Captured before the first yield so finally removes the same id TryAttach added, even
            // if the officer object is destroyed meanwhile.
            var id = officer != null ? officer.GetInstanceID() : 0;
            try
            {
                // If the officer never becomes ready, the loop ends without attaching and finally
                // frees the id so a later TryAttach can try again.
                for (int i = 0; i < 16; i++)
                {
                    yield return new WaitForSeconds(0.4f);
                    // Gives up when the officer is destroyed or no longer leased from the pool, so
                    // a dog is never attached to an officer that has gone back to the pool.
                    if (officer == null || !Pooling.OfficerPool.IsLeased(officer)) yield break;
                    // Something else assigned a dog during the wait, so the coroutine only seats
                    // it.
                    if (IsAssigned(officer))
                    {
                        SeatIfRiding(officer);
                        yield break;
                    }
                    // Wait until the officer is in a car or standing on the NavMesh before attaching.
                    bool inCar = false;
                    try { inCar = officer.CurrentVehicle != null; }
                    catch { inCar = false; }
                    // Neither condition holds yet, so this attempt is skipped and the loop waits
                    // another 0.4 s.
                    if (!inCar && !IsOnNavMesh(officer)) continue;

                    Attach(officer);
                    // Lets two frames pass after the controller is added and initialized before a
                    // seat is tried.
                    yield return null;
                    yield return null;
                    SeatIfRiding(officer);
                    yield break;
                }
            }
            finally
            {
                // Runs on every yield break and when the loop runs out, so PendingAttach never
                // keeps a finished officer's id.
                PendingAttach.Remove(id);
            }
        }

        private static bool IsOnNavMesh(PoliceOfficer officer)
        {
            try
            {
                // When the officer has an agent, that agent decides; a disabled agent counts as
                // off the mesh. Without an agent, any NavMesh point within 1.25 m of the officer
                // counts. Any exception gives false.
                var agent = officer.GetComponent<NavMeshAgent>() ?? officer.GetComponentInChildren<NavMeshAgent>(true);
                if (agent != null) return agent.enabled && agent.isOnNavMesh;
                return NavMesh.SamplePosition(officer.transform.position, out _, 1.25f, NavMesh.AllAreas);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the officer's patrol group or an officer close by already has a dog.
        /// </summary>
        public static bool GroupOrNearbyHasHandler(PoliceOfficer officer)
        {
            if (officer == null) return false;
            Resolve();

            // Checks group members first, then every pooled officer within range; either match
            // blocks a second dog.
            var group = GetGroup(officer);
            if (group?.Members != null)
            {
                try
                {
                    // Count is read once and members are fetched by index; any exception ends the
                    // group check and falls through to the distance check.
                    int count = group.Members.Count;
                    for (int i = 0; i < count; i++)
                    {
                        var member = group.Members[i];
                        var memberOfficer = member as PoliceOfficer;
                        // A member that is not itself a PoliceOfficer is searched for a
                        // PoliceOfficer component; members without one are skipped.
                        if (memberOfficer == null && member != null)
                            memberOfficer = member.GetComponent<PoliceOfficer>();
                        if (memberOfficer == null || memberOfficer == officer) continue;
                        if (IsAssigned(memberOfficer)) return true;
                    }
                }
                catch { }
            }

            // Strict distance test: a handler 9.5 m away blocks the attach, while one at 10 m or
            // more does not.
            const float squadRadius = 10f;
            Vector3 pos = officer.transform.position;
            foreach (var other in Pooling.OfficerPool.EnumerateOfficers())
            {
                if (other == null || other == officer) continue;
                if (!IsAssigned(other)) continue;
                if (Vector3.Distance(pos, other.transform.position) < squadRadius) return true;
            }
            return false;
        }

        private static PatrolGroup GetGroup(PoliceOfficer officer)
        {
            try
            {
                // The group comes from a FootPatrolBehaviour on the officer or any child, inactive
                // ones included; officers without one have no group.
                var foot = officer.GetComponent<FootPatrolBehaviour>()
                    ?? officer.GetComponentInChildren<FootPatrolBehaviour>(true);
                return foot != null ? foot.Group : null;
            }
            catch { return null; }
        }

        // ---- type resolution (cached; plugin may load before game mods init)

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;

            // These four full names must match the K9 assembly exactly; a missing type leaves
            // every member that depends on it null.
            _manager = FindK9Type("K9_Patrol.Source.Managers.K9Manager");
            _controller = FindK9Type("K9_Patrol.Source.Controllers.K9UnitController");
            _k9Npc = FindK9Type("K9_Patrol.Source.NPCs.K9NPC");
            _netSync = FindK9Type("K9_Patrol.Source.Networking.K9NetSync");

            if (_manager != null)
            {
                // IsOfficerAssigned may be public or non-public but must be static, because
                // IsAssigned invokes it with a null target.
                _isAssigned = _manager.GetMethod("IsOfficerAssigned",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // _units must be a non-public static field; its value is read anew on every
                // ForEachUnit and TryRegisterUnit call.
                _units = _manager.GetField("_units", BindingFlags.NonPublic | BindingFlags.Static);
            }
            if (_controller != null)
                _initialize = _controller.GetMethod("Initialize",
                    BindingFlags.Public | BindingFlags.Instance);
            if (_netSync != null)
                _serverSpawn = _netSync.GetMethod("ServerSpawn",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            if (!_logged)
            {
                _logged = true;
                // The message is logged only when the same condition as Available holds.
                if (_controller != null && _initialize != null)
                    MelonLogger.Msg("K9 Patrol detected. Response units can deploy with dogs.");
            }
        }

        // Prefer the shared game-type finder, then an explicit assembly/type lookup for managed mods.
        private static Type FindK9Type(string fullName)
        {
            // A type found by the shared finder wins, and the manual scan below runs only when it
            // returns null.
            var t = GameAccess.FindLoadedType(fullName, AssemblyNames);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = asm.GetName().Name ?? "";
                // The assembly name must contain "K9" and also "Patrol" or "K9_", ignoring case:
                // "k9patrol" passes, while "K9Dogs" is skipped.
                if (an.IndexOf("K9", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (an.IndexOf("Patrol", StringComparison.OrdinalIgnoreCase) < 0
                    && an.IndexOf("K9_", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // With throwOnError set to false, GetType returns null instead of throwing when
                // the type is absent.
                t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        private static bool IsAssigned(PoliceOfficer officer)
        {
            try
            {
                if (_isAssigned == null) return false;
                var result = _isAssigned.Invoke(null, new object[] { officer });
                // A null result, a non-bool result or an exception all count as not assigned.
                return result is bool && (bool)result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates a K9 unit controller next to the officer, initializes it for that officer and
        /// registers it with K9's manager.
        /// </summary>
        private static bool Attach(PoliceOfficer officer)
        {
            try
            {
                // The new object is named after the officer's instance id and starts at the
                // officer's position.
                var go = new GameObject("PRO_K9Unit_" + officer.GetInstanceID());
                go.transform.position = officer.transform.position;

                var comp = AddComponent(go, _controller);
                // The empty object is destroyed when no component could be added, so a failed
                // attach leaves nothing behind.
                if (comp == null)
                {
                    Object.Destroy(go);
                    return false;
                }

                // Initialize receives the officer as its only argument; any exception from here on
                // goes to the catch below, which logs only with DebugLogging on.
                _initialize.Invoke(comp, new object[] { officer });
                // Adds the unit to the manager's _units so that Tick and FindDog can find it.
                TryRegisterUnit(comp);
                // Optional: K9's own host spawn; failures are ignored.
                try { _serverSpawn?.Invoke(null, new object[] { officer }); }
                catch { }
                return true;
            }
            catch (Exception e)
            {
                if (ModConfig.DebugLogging.Value)
                    MelonLogger.Warning("K9 attach failed: " + e.Message);
                return false;
            }
        }

        // ---- strap / release

        private static void KeepSeated(PoliceOfficer officer, LandVehicle vehicle)
        {
            // Runs on every Tick pass while the handler rides; when no dog can be found yet,
            // nothing happens until a later pass.
            var dog = FindDog(officer);
            if (dog == null || vehicle == null) return;

            var handlerId = officer.GetInstanceID();
            SeatedDog seated;
            // A new record is made when none exists or the dog object has changed; the old dog is
            // restored first, so its hidden renderers and disabled colliders are switched back on.
            if (!Seated.TryGetValue(handlerId, out seated) || seated.Dog != dog)
            {
                if (seated != null) RestoreDogMotion(seated);
                seated = CaptureDog(dog);
                Seated[handlerId] = seated;
            }

            // Agent and NPC are switched off again on every pass in case something re-enabled
            // them; the collider and renderer scans run once per record.
            FreezeDog(dog, seated);
            HideDogModel(dog, seated);

            // Unparent so we do not drag the handler's hierarchy.
            try
            {
                // Passing true keeps the dog's world position as it is detached.
                if (dog.transform.parent != null)
                    dog.transform.SetParent(null, true);
            }
            catch { }

            // Park the dog at a fixed point inside the vehicle.
            var anchor = vehicle.transform.TransformPoint(0f, -0.4f, -0.35f);
            // The anchor is the vehicle-local point 0.4 m down and 0.35 m back, turned into world
            // space. With the vehicle at the origin, unrotated and unscaled, the dog lands at (0,
            // -0.4, -0.35), facing the vehicle's direction.
            dog.transform.SetPositionAndRotation(anchor, vehicle.transform.rotation);
            SetSit(dog, true);
        }

        private static void ReleaseSeat(int handlerId, bool warpOut)
        {
            SeatedDog seated;
            // The record is removed before any other work, so each seat is released only once.
            if (!Seated.TryGetValue(handlerId, out seated)) return;
            Seated.Remove(handlerId);

            var dog = seated.Dog;
            // A destroyed dog needs no restore, so only the record is dropped.
            if (dog == null) return;

            PoliceOfficer handler = null;
            // The handler is found by id among pooled officers; without a match, the dog is
            // restored where it is.
            foreach (var o in Pooling.OfficerPool.EnumerateOfficers())
            {
                    if (o != null && o.GetInstanceID() == handlerId) { handler = o; break; }
            }

            try { dog.transform.SetParent(null, true); }
            catch { }
            // Restoring comes before placement so the agent is enabled again when Warp is called.
            RestoreDogMotion(seated);
            SetSit(dog, false);

            // Place the dog next to the handler.
            if (!warpOut || handler == null) return;
            // Example: a handler at (10, 0, 5) facing +Z has right = +X, so the target is (10.9,
            // 0, 5), snapped to the nearest NavMesh point within 2.5 m if there is one.
            var target = handler.transform.position + handler.transform.right * 0.9f;
            try
            {
                if (NavMesh.SamplePosition(target, out var hit, 2.5f, NavMesh.AllAreas))
                    target = hit.position;
                dog.transform.position = target;
                var agent = dog.GetComponent<NavMeshAgent>() ??
                    dog.GetComponentInChildren<NavMeshAgent>(true);
                // Warp moves an enabled agent's own position too; the agent is enabled only if it
                // was enabled before seating.
                if (agent != null && agent.enabled) agent.Warp(target);
            }
            catch { }
        }

        private static SeatedDog CaptureDog(GameObject dog)
        {
            var seated = new SeatedDog { Dog = dog };
            var agent = dog.GetComponent<NavMeshAgent>() ?? dog.GetComponentInChildren<NavMeshAgent>(true);
            // Records whether the agent and NPC were on before FreezeDog changes them.
            seated.AgentWasEnabled = agent != null && agent.enabled;
            var npc = GetK9Npc(dog);
            seated.NpcWasEnabled = npc != null && npc.enabled;
            return seated;
        }

        private static void FreezeDog(GameObject dog, SeatedDog seated)
        {
            var agent = dog.GetComponent<NavMeshAgent>() ?? dog.GetComponentInChildren<NavMeshAgent>(true);
            if (agent != null)
            {
                // Stopping may fail, for example when the agent is not on a NavMesh; the agent is
                // disabled anyway.
                try { agent.isStopped = true; }
                catch { }
                agent.enabled = false; // stop all movement while seated
            }

            var npc = GetK9Npc(dog);
            if (npc != null) npc.enabled = false; // no NPC logic while seated

            // Colliders already recorded means an earlier pass froze this dog, so the scan is
            // skipped.
            if (seated.DisabledColliders.Count > 0) return; // already frozen; do not redo GetComponents

            // Disable the dog's own solid colliders, but leave vehicle colliders alone.
            foreach (var c in dog.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders that are already off are skipped, so a restore will not
                // switch them on.
                if (c == null || !c.enabled || c.isTrigger) continue;
                try
                {
                    // A collider under a LandVehicle is skipped unless it is the dog's own
                    // transform or one of its descendants.
                    var car = c.GetComponentInParent<LandVehicle>();
                    if (car != null)
                    {
                        var dt = dog.transform;
                        if (!c.transform.IsChildOf(dt) && c.transform != dt)
                            continue; // vehicle body collider, not the dog
                    }
                }
                catch { }
                c.enabled = false;
                seated.DisabledColliders.Add(c);
            }
        }

        /// <summary>
        /// Hide every renderer on the dog while it is seated.
        /// </summary>
        private static void HideDogModel(GameObject dog, SeatedDog seated)
        {
            if (dog == null || seated == null) return;
            // Renderers already recorded means the model is hidden; a second scan would find
            // nothing still enabled.
            if (seated.HiddenRenderers.Count > 0) return;
            var renderers = dog.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                seated.HiddenRenderers.Add(r);
            }
        }

        private static void RestoreDogMotion(SeatedDog seated)
        {
            if (seated?.Dog == null) return;
            var dog = seated.Dog;
            // Only components this class switched off are re-enabled; destroyed ones are skipped,
            // and the lists are cleared so the next seat scans again.
            foreach (var c in seated.DisabledColliders)
            {
                if (c != null) c.enabled = true;
            }
            seated.DisabledColliders.Clear();

            foreach (var r in seated.HiddenRenderers)
            {
                if (r != null) r.enabled = true;
            }
            seated.HiddenRenderers.Clear();

            var npc = GetK9Npc(dog);
            // The NPC component and the agent go back to the states CaptureDog recorded.
            if (npc != null) npc.enabled = seated.NpcWasEnabled;
            var agent = dog.GetComponent<NavMeshAgent>() ?? dog.GetComponentInChildren<NavMeshAgent>(true);
            if (agent != null) agent.enabled = seated.AgentWasEnabled;
        }

        private static void SetSit(GameObject dog, bool sit)
        {
            try
            {
                // Uses the first Animator in the dog's hierarchy, inactive ones included; a dog
                // without one is left unanimated.
                var anim = dog.GetComponentInChildren<Animator>(true);
                if (anim == null) return;
                anim.SetBool("sit", sit);
                // Sitting also clears "isWalking"; standing up leaves that parameter as it is.
                if (sit) anim.SetBool("isWalking", false);
            }
            catch { }
        }

        /// <summary>
        /// Free seat for the dog: the vehicle's first free non-driver seat, else the first
        /// non-driver seat not taken by another NPC, else the first non-driver seat.
        /// </summary>
        private static Transform FindDogSeat(LandVehicle vehicle, PoliceOfficer handler)
        {
            try
            {
                // When the game reports a free seat that is not the driver's, it is used directly;
                // otherwise the seat array is scanned.
                var free = vehicle.GetFirstFreeSeat();
                if (free != null && !free.isDriverSeat)
                    return free.transform;
            }
            catch { }

            try
            {
                var seats = vehicle.Seats;
                if (seats == null) return null;
                Transform fallback = null;
                // Example: seats [driver, A taken by another NPC, B empty] return B. When every
                // non-driver seat is taken, A, the first non-driver seat, is returned.
                for (int i = 0; i < seats.Length; i++)
                {
                    var seat = seats[i];
                    if (seat == null || seat.isDriverSeat) continue;
                    if (fallback == null) fallback = seat.transform;
                    // Prefer an empty seat when occupant data is readable.
                    if (!SeatTakenByOfficer(vehicle, i, handler))
                        return seat.transform;
                }
                return fallback;
            }
            catch { return null; }
        }

        private static bool SeatTakenByOfficer(LandVehicle vehicle, int index, PoliceOfficer handler)
        {
            try
            {
                var npcs = vehicle.OccupantNPCs;
                // Occupants are matched to seats by index; a missing list or an index out of range
                // counts as not taken.
                if (npcs == null || index < 0 || index >= npcs.Length) return false;
                var npc = npcs[index];
                // A seat held by the handler does not count as taken.
                return npc != null && npc != (NPC)handler;
            }
            catch { return false; }
        }

        // K9 holds the dog on the unit's "Dog" member.
        private static GameObject FindDog(PoliceOfficer officer)
        {
            // Scans the manager's units for one whose "Officer" is this officer and takes its
            // "Dog" member.
            if (officer == null) return null;
            Resolve();
            GameObject found = null;
            ForEachUnit(unit =>
            {
                // ForEachUnit cannot stop early, so later visits return at once after the first
                // match.
                if (found != null) return;
                var livingOfficer = GameAccess.Get<PoliceOfficer>(unit, "Officer");
                if (livingOfficer != officer) return;
                found = GameAccess.Get<GameObject>(unit, "Dog");
                if (found == null)
                {
                    // Fallback: take the dog's GameObject from its K9DogNPC component.
                    var npc = GameAccess.Get<object>(unit, "K9DogNPC") as Component;
                    // The dog object is taken from the component found under the unit's "K9DogNPC"
                    // member.
                    if (npc != null) found = npc.gameObject;
                }
            });
            return found;
        }

        private static UnityEngine.Behaviour GetK9Npc(GameObject dog)
        {
            if (dog == null) return null;
            // With no resolved dog NPC type, GetComponentOf returns null and callers treat the NPC
            // as absent.
            var comp = GetComponentOf(dog, _k9Npc);
            return comp as UnityEngine.Behaviour;
        }

        // ---- list / reflection plumbing (IL2CPP-safe)

        private static List<object> SnapshotUnits()
        {
            var list = new List<object>();
            // Copies the units into a plain list.
            ForEachUnit(list.Add);
            return list;
        }

        private static void ForEachUnit(Action<object> visit)
        {
            // Does nothing when the K9 manager or its _units field was not found.
            if (_units == null || visit == null) return;
            object collection;
            try { collection = _units.GetValue(null); }
            catch { return; }
            if (collection == null) return;

            // Il2Cpp wrappers rarely implement IList; use the Count/Item properties first.
            try
            {
                var countProp = collection.GetType().GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
                var itemProp = collection.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance);
                if (countProp != null && itemProp != null)
                {
                    // Convert.ToInt32 accepts whatever numeric type the Count property returns.
                    int count = Convert.ToInt32(countProp.GetValue(collection));
                    for (int i = 0; i < count; i++)
                    {
                        // Calls the Item indexer with the index as its argument; null entries are
                        // skipped.
                        object item = itemProp.GetValue(collection, new object[] { i });
                        if (item != null) visit(item);
                    }
                    // Returns so the IList path below does not visit the items a second time.
                    return;
                }
            }
            catch { }

            // Used only when the collection has no Count and Item properties or reading them
            // threw.
            if (collection is System.Collections.IList list)
            {
                foreach (object o in list)
                {
                    if (o != null) visit(o);
                }
            }
        }

        private static void TryRegisterUnit(object unit)
        {
            if (_units == null || unit == null) return;
            try
            {
                var collection = _units.GetValue(null);
                // A plain IList is checked for duplicates first; any other collection gets an
                // "Add" call by name through GameAccess.Call with no duplicate check.
                var list = collection as System.Collections.IList;
                if (list != null)
                {
                    if (!list.Contains(unit)) list.Add(unit);
                    return;
                }
                GameAccess.Call(collection, "Add", unit);
            }
            catch { }
        }

        private static Component GetComponentOf(GameObject go, Type type)
        {
            if (go == null || type == null) return null;
            try
            {
                // Prefer the Type-arg method (Il2Cpp may be missing the plain Type overload).
                var getMethod = typeof(GameObject).GetMethod("GetComponent", new[] { typeof(Type) });
                if (getMethod != null)
                {
                    object got = getMethod.Invoke(go, new object[] { type });
                    // Any non-Component result falls through to the hierarchy search below.
                    if (got is Component c) return c;
                }
            }
            catch { }
            try
            {
                // Searches the whole hierarchy, inactive children included. A component whose type
                // is assignable to the target matches, and so does one whose type merely has the
                // same simple name.
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    var ct = c.GetType();
                    if (type.IsAssignableFrom(ct) || ct.Name == type.Name) return c;
                }
            }
            catch { }
            return null;
        }

        private static Component AddComponent(GameObject go, Type type)
        {
            if (go == null || type == null) return null;
            // Prefer the generic AddComponent<T>; the runtime-type overload is only a fallback.
            try
            {
                // Picks the generic parameterless AddComponent<T> and closes it over the runtime
                // type.
                var generic = typeof(GameObject).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition
                        && m.GetParameters().Length == 0);
                if (generic != null)
                    return generic.MakeGenericMethod(type).Invoke(go, null) as Component;
            }
            catch { }
            try
            {
                // The AddComponent(Type) overload is tried when the generic call is missing or
                // throws; if both fail, null is returned and Attach destroys the empty object.
                var byType = typeof(GameObject).GetMethod("AddComponent", new[] { typeof(Type) });
                if (byType != null)
                    return byType.Invoke(go, new object[] { type }) as Component;
            }
            catch { }
            return null;
        }
    }
}
