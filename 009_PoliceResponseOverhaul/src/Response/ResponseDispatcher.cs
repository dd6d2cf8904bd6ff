/*
 * Turns police officer deaths and heat into queued response waves, then paces, spawns, tracks and
 * reclaims the units each wave brings. Kill events go through QueueFor, which builds a
 * PendingResponse and merges it into a short queue through Enqueue. Tick runs repeatedly on the
 * authoritative side: it reaps dead crew, reclaims finished cars, keeps chases alive, pulls nearby
 * free officers in as local support, and starts the ProcessQueue coroutine when work is waiting.
 * ProcessQueue waits on the crew and car caps, then runs Dispatch for each entry; Dispatch leases
 * cars and officers from OfficerPool, outfits and seats them, and starts their pursuits. All state
 * is static and shared by these paths, so Reset and StandDown clear it together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Compat;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Loadout;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.World;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Map;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;

namespace PoliceResponseOverhaul.Response
{
    /// <summary>
    /// Queues and paces police response waves, scaled by the wanted level.
    /// </summary>
    public static class ResponseDispatcher
    {
        /// <summary>
        /// Pending waves. Enqueue folds a new wave into the first queued entry rather than adding a
        /// second one, and Dispatch may requeue a wave it could not field.
        /// </summary>
        private static readonly Queue<PendingResponse> Queue = new Queue<PendingResponse>();
        /// <summary>
        /// Officers leased by Dispatch for cars and foot. Dead members stay here until
        /// CorpseLingerSeconds has passed, and ReapFinishedCrew then releases them to the pool.
        /// </summary>
        private static readonly List<PoliceOfficer> ActiveCrew = new List<PoliceOfficer>();
        /// <summary>
        /// Response cruisers deployed by Dispatch. A car leaves this list when its Unity object is
        /// gone, when it is reclaimed, or at StandDown.
        /// </summary>
        private static readonly List<LandVehicle> ActiveVehicles = new List<LandVehicle>();
        /// <summary>
        /// Vehicle instance ID mapped to the car's index within its wave (0 for the first car
        /// spawned), exposed through TryGetChaseSlot.
        /// </summary>
        private static readonly Dictionary<int, int> VehicleChaseSlot = new Dictionary<int, int>();
        /// <summary>
        /// Officer instance ID mapped to the unscaled time the officer was first seen unusable,
        /// used to time the linger before release.
        /// </summary>
        private static readonly Dictionary<int, float> CorpseSince = new Dictionary<int, float>();
        /// <summary>
        /// Vehicle instance ID mapped to its deploy time; the resulting age drives the grace
        /// periods in ReclaimFinishedResponseVehicles.
        /// </summary>
        private static readonly Dictionary<int, float> VehicleDeployedAt = new Dictionary<int, float>();
        /// <summary>
        /// Vehicle instance ID mapped to the instance IDs of the crew seated at dispatch. This lets
        /// the code tell a dead crew from an empty car after the riders have got out.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> VehicleCrewIds = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Instance IDs of officers pulled in by AlertNearbyUnits. They hold a chase claim but are
        /// never added to ActiveCrew.
        /// </summary>
        private static readonly HashSet<int> LocalSupport = new HashSet<int>();

        /// <summary>
        /// Seconds a dead crew member stays in ActiveCrew before it is released back to the pool.
        /// </summary>
        private const float CorpseLingerSeconds = 75f;

        /// <summary>
        /// Kills counted since the last kill-triggered response. With DeathsPerVehicleResponse at
        /// 2, the first kill sets this to 1 and returns; the second reaches 2, resets it to 0 and
        /// queues a wave.
        /// </summary>
        private static int _deathsTowardResponse;
        /// <summary>
        /// True while ProcessQueue runs. Tick starts a new coroutine only while this is false, and
        /// HasActiveResponse counts it as activity.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Handle from MelonCoroutines.Start, kept so StandDown can stop the running coroutine.
        /// </summary>
        private static object? _queueRoutine;
        /// <summary>
        /// Unscaled time of the last dispatch that spawned at least one unit. QueueFor and
        /// ReapFinishedCrew both measure against it.
        /// </summary>
        private static float _lastDispatchTime;
        /// <summary>
        /// Throttle for RefreshVehicleChases, which runs at most every 2.5 seconds.
        /// </summary>
        private static float _nextChaseRefresh;
        /// <summary>
        /// Throttle for the routine reclaim in ReapFinishedCrew, which runs at most every 5
        /// seconds.
        /// </summary>
        private static float _nextVehicleReclaim;
        /// <summary>
        /// Throttle for AlertNearbyUnits, which scans at most every 2.25 seconds.
        /// </summary>
        private static float _nextNearbyAlert;

        // ---- lifecycle ---------------------------------------------------

        public static void Reset()
        {
            // Only forgets tracked state: unlike StandDown, it releases no crew, returns no cars
            // and leaves _queueRoutine as it is. The one exception is ClearLocalSupport, which
            // frees the leases of local helpers.
            Queue.Clear();
            ActiveCrew.Clear();
            ActiveVehicles.Clear();
            VehicleChaseSlot.Clear();
            VehicleDeployedAt.Clear();
            VehicleCrewIds.Clear();
            ClearLocalSupport();
            CorpseSince.Clear();
            _deathsTowardResponse = 0;
            _running = false;
            JuggernautSquad.Reset();
        }

        /// <summary>Everyone clocks out - called when the player gets an ignore.</summary>
        public static void StandDown()
        {
            // The queue is emptied and the coroutine stopped. _running is then set here directly
            // rather than being left to the coroutine's finally block.
            Queue.Clear();
            if (_queueRoutine != null)
            {
                MelonCoroutines.Stop(_queueRoutine);
                _queueRoutine = null;
            }
            _running = false;
            _deathsTowardResponse = 0;

            // Every tracked officer, living or dead, goes back to the pool.
            foreach (var officer in ActiveCrew.ToArray())
            {
                if (officer == null) continue;
                OfficerPool.Release(officer);
            }
            ActiveCrew.Clear();
            ClearLocalSupport();
            CorpseSince.Clear();

            // Every car goes to the station closest to the world origin rather than to the nearest
            // station per car; ReclaimFinishedResponseVehicles makes the same choice.
            var station = OfficerPool.GetClosestStation(Vector3.zero);
            foreach (var vehicle in ActiveVehicles.ToArray())
            {
                if (vehicle == null) continue;
                // The per-vehicle entries are dropped before the car is returned, so
                // TryGetChaseSlot stops reporting it.
                int id = vehicle.GetInstanceID();
                VehicleChaseSlot.Remove(id);
                VehicleDeployedAt.Remove(id);
                VehicleCrewIds.Remove(id);
                OfficerPool.ReturnVehicle(station, vehicle);
            }
            ActiveVehicles.Clear();
            // A forced sweep with no keep-list then collects any other stranded pool vehicles.
            OfficerPool.RecoverStrandedVehicles(null, true);
            JuggernautSquad.Reset();
        }

        public static void OnOfficerKilled(PoliceOfficer officer)
        {
            // On a non-authoritative instance, or when the mod is disabled, the method returns
            // before freeing the lease or counting the kill.
            if (!NetworkAuthority.IsAuthoritative || !ModConfig.Enabled.Value) return;

            // Whether or not we respond, the corpse frees its lease for reuse.
            OfficerPool.FreeLease(officer);

            // Waves come once per threshold of kills, not once per kill.
            _deathsTowardResponse++;
            if (_deathsTowardResponse < ModConfig.DeathsPerVehicleResponse.Value) return;
            _deathsTowardResponse = 0;

            // QueueFor decides between topping up the queued wave and adding a new one.
            QueueFor(officer);
        }

        public static void OnOfficerDown(PoliceOfficer officer)
        {
            // A downed officer only gives back its lease. It does not count toward the kill
            // threshold.
            OfficerPool.FreeLease(officer);
        }

        public static bool HasActiveResponse
        {
            get
            {
                // CountLiveResponseCars also prunes destroyed cars from ActiveVehicles as a side
                // effect of this read.
                return CountLiveResponseCars() > 0 || CountLiveCrew() > 0 || Queue.Count > 0 || _running;
            }
        }

        public static void ForceDispatch(HeatTier? tier = null)
        {
            // Skips the kill counter and the authority check. Because forceCars is true,
            // PickPersonality returns a car personality, and Enqueue may still merge the wave into
            // an existing entry.
            var target = ResolveTarget();
            if (target == null) return;
            Enqueue(BuildPending(target.transform.position, target, tier ?? HeatTracker.CurrentTier, false, false, true));
        }

        public static void Tick()
        {
            // Only the authoritative instance manages waves; any other instance returns before
            // touching state.
            if (!NetworkAuthority.IsAuthoritative) return;
            // Reaping and reclaiming run before anything is counted, so dead crew and stale cars
            // do not hold back new waves.
            ReapFinishedCrew();
            ReapLocalSupport();
            EnsureActiveVehiclesVisible();

            if (HeatTracker.IgnoreWanted)
            {
                // No dispatch while they're not wanted. Any already-deployed units
                // keep their current ignore (bust/ransom) and get reclaimed when
                // their crews finish.
                return;
            }

            // Local alerts and chase refreshes run only while the player is wanted, after the
            // ignore check above.
            AlertNearbyUnits();
            RefreshVehicleChases();
            // At most one ProcessQueue runs at a time. It clears _running when the queue drains,
            // which lets a later Tick start it again.
            if (!_running && Queue.Count > 0)
                _queueRoutine = MelonCoroutines.Start(ProcessQueue());
        }

        // ---- queueing ----------------------------------------------------

        private static void QueueFor(PoliceOfficer officer)
        {
            // The target is the most wanted player relative to where the officer died.
            var target = ResolveTarget(officer);
            if (target == null) return;

            // A null officer falls back to the target's own position as the origin of the wave.
            Vector3 origin = officer != null ? officer.transform.position : target.transform.position;
            HeatTier tier = HeatTracker.CurrentTier;

            // Counts the usable members of the current crew at the moment of this kill.
            int crewAfterDownedOfficer = CountLiveCrew();
            // With two or more crew still up, no new squad is added. The loss only updates or
            // creates one delayed car wave.
            if (crewAfterDownedOfficer >= 2)
            {
                // They have crews on the road already - donate the loss to the pool
                // instead of clogging the queue with more finishers.
                EnsureSinglePendingRefill(origin, target, tier);
                return;
            }

            // Set when no crew is left and the last real dispatch was under 90 seconds ago. For
            // example, a dispatch at t=100 whose crew are all dead by a kill at t=160 gives 60 <
            // 90, so the wave is forced into cars.
            bool wasDowned = crewAfterDownedOfficer <= 0 && Time.unscaledTime - _lastDispatchTime < 90f;
            Enqueue(BuildPending(origin, target, tier, false, false,
                forceCars: wasDowned || WantsVehicleChase(target)));

            // One topped-up surge only. Never stack alpha after alpha in a streak.
            if (crewAfterDownedOfficer <= 1
                && !QueueHasFollowUp()
                && HeatTracker.Stars >= 2
                && UnityEngine.Random.value < Mathf.Min(0.55f, ModConfig.DelayedWaveChance.Value))
            {
                // The queue is never empty at this point, so Enqueue folds this wave into the
                // first queued entry. That entry is car-promoted and takes the longer delay and
                // the follow-up flag instead of being queued separately.
                Enqueue(BuildPending(origin, target, HeatTracker.CurrentTier, delayed: true, late: false, forceCars: true));
            }
        }

        private static void EnsureSinglePendingRefill(Vector3 origin, Player target, HeatTier tier)
        {
            // Do not enqueue another squad - donate the loss to the queued one.
            foreach (var p in Queue)
            {
                if (p == null) continue;
                p.Origin = origin;
                if (target != null) p.Target = target;
                UpgradePendingToContext(p, target, tier, forceCars: true);
                return;
            }
            // With nothing queued, a delayed car wave is built with a delay of at least 4 seconds.
            var pending = BuildPending(origin, target, tier, delayed: true, late: false, forceCars: true);
            pending.Delay = Mathf.Max(pending.Delay, 4f);
            Enqueue(pending);
        }

        private static void UpgradePendingToContext(PendingResponse pending, Player target, HeatTier tier, bool forceCars)
        {
            if (pending == null) return;
            // forceCars or the chase rules can turn a queued foot wave into a car wave.
            // PickPersonality may also consume RevengePending here.
            bool wantCar = forceCars || WantsVehicleChase(target);
            var updated = PickPersonality(tier, pending.IsDelayedWave, pending.IsLateWave, wantCar);
            // The personality never goes down: the fresh pick replaces the queued one only if it
            // ranks strictly higher.
            pending.Personality = StrongerPersonality(pending.Personality, updated);

            // A car wave gets at least one car and zero foot. If the higher-ranked personality is
            // still a foot type, it is replaced by the tier's car personality.
            if (wantCar || IsCarWave(pending.Personality))
            {
                if (!IsCarWave(pending.Personality)) pending.Personality = CarPersonalityFor(tier);
                // DesiredStreetCars ignores how many cars are already live. RollCars applies that
                // cap, and Dispatch enforces it again when spawning.
                pending.Cars = Mathf.Max(1, Mathf.Max(pending.Cars, DesiredStreetCars(tier, pending.Personality)));
                pending.Foot = 0;
            }
            else
            {
                // A foot wave can gain foot units here but never loses any.
                pending.Foot = Mathf.Max(pending.Foot, DesiredFootUnits(pending.Personality));
            }

            // The theme is recomputed from the final personality, so it always matches it.
            pending.Theme = LoadoutService.ThemeFor(pending.Personality);
        }

        private static bool QueueHasFollowUp()
        {
            // True if any queued entry, not just the first, is a delayed or late follow-up.
            foreach (var p in Queue)
            {
                if (p != null && (p.IsDelayedWave || p.IsLateWave)) return true;
            }
            return false;
        }

        private static void Enqueue(PendingResponse pending)
        {
            // Every path inside this loop returns, so an incoming wave either merges into the
            // first non-null queued entry or is dropped. It is only ever added when the queue
            // holds no such entry.
            if (pending == null) return;

            // Car waves always beat foot waves - never foot-droop because an older
            // foot pickup sat in the queue. Minimal queue: one pending max under pressure.
            foreach (var p in Queue)
            {
                if (p == null) continue;
                bool pCar = IsCarWave(p.Personality);
                bool incomingCar = IsCarWave(pending.Personality);

                // Mixed car and foot types. When the incoming wave is a car wave, or at three
                // stars or more, the queued entry becomes a car wave and takes the newer origin
                // and target, the longer delay and any follow-up flags. A foot wave arriving below
                // three stars against a queued car wave is simply dropped.
                if (pCar != incomingCar)
                {
                    // Promote the survivor to the stronger personality and drop foot.
                    if (incomingCar || HeatTracker.Stars >= 3)
                    {
                        // When the incoming wave is the foot one, the queued car entry is compared
                        // against the tier's car personality instead.
                        p.Personality = StrongerPersonality(p.Personality,
                            incomingCar ? pending.Personality : CarPersonalityFor(HeatTracker.CurrentTier));
                        if (!IsCarWave(p.Personality))
                            p.Personality = CarPersonalityFor(HeatTracker.CurrentTier);
                        p.Cars = Mathf.Max(1, Mathf.Max(p.Cars, pending.Cars));
                        p.Foot = 0;
                        p.Theme = LoadoutService.ThemeFor(p.Personality);
                        p.Origin = pending.Origin;
                        if (pending.Target != null) p.Target = pending.Target;
                        p.Delay = Mathf.Max(p.Delay, pending.Delay);
                        p.IsDelayedWave = p.IsDelayedWave || pending.IsDelayedWave;
                        p.IsLateWave = p.IsLateWave || pending.IsLateWave;
                    }
                    return; // do not add a second squad from the opposite queue type
                }

                // Wanted-cleared refills outrank pre-queued alphas.
                if (!pending.IsDelayedWave && !pending.IsLateWave && (p.IsDelayedWave || p.IsLateWave)
                    && incomingCar == pCar)
                {
                    p.Cars = Mathf.Max(p.Cars, pending.Cars);
                    p.Foot = Mathf.Max(p.Foot, pending.Foot);
                    p.Personality = StrongerPersonality(p.Personality, pending.Personality);
                    p.Theme = LoadoutService.ThemeFor(p.Personality);
                    p.Origin = pending.Origin;
                    if (pending.Target != null) p.Target = pending.Target;
                    if (IsCarWave(p.Personality)) { p.Cars = Mathf.Max(1, p.Cars); p.Foot = 0; }
                    return;
                }

                // Same type otherwise: counts and personality take the larger value. Delay and
                // flags only grow when the incoming wave is itself a follow-up.
                p.Cars = Mathf.Max(p.Cars, pending.Cars);
                p.Foot = Mathf.Max(p.Foot, pending.Foot);
                p.Personality = StrongerPersonality(p.Personality, pending.Personality);
                p.Theme = LoadoutService.ThemeFor(p.Personality);
                p.Origin = pending.Origin;
                if (pending.Target != null) p.Target = pending.Target;
                if (pending.IsDelayedWave || pending.IsLateWave)
                {
                    p.IsDelayedWave = p.IsDelayedWave || pending.IsDelayedWave;
                    p.IsLateWave = p.IsLateWave || pending.IsLateWave;
                    p.Delay = Mathf.Max(p.Delay, pending.Delay);
                }
                // Car entries are normalised to at least one car and no foot units.
                if (IsCarWave(p.Personality)) { p.Cars = Mathf.Max(1, p.Cars); p.Foot = 0; }
                return;
            }

            // Never stack more than one pending beyond active crew - avoids alpha chains.
            int cap = CountLiveCrew() >= 2 ? 1 : Mathf.Max(2, Mathf.Min(3, ModConfig.MaxPendingVehicleResponses.Value));
            if (Queue.Count >= cap) return;
            Queue.Enqueue(pending);
        }

        private static PendingResponse BuildPending(Vector3 origin, Player target, HeatTier tier,
            bool delayed = false, bool late = false, bool forceCars = false)
        {
            // A null target counts as wanting cars, because IsNearPoliceStation returns false for
            // it.
            bool wantCar = forceCars || WantsVehicleChase(target);
            var personality = PickPersonality(tier, delayed, late, wantCar);
            int cars = 0;
            int foot = 0;

            // Follow-ups wait 3 to 10 seconds depending on stars; immediate waves get a short
            // stagger of 0.5 to 2.5 seconds.
            float delay = (delayed || late) ? DelayedWaveDelay() : HeatStagger(tier);

            if (IsCarWave(personality))
            {
                // RollCars returns 0 when the live cars already fill ConcurrentCap. The wave still
                // asks for one car but becomes a delayed wave of at least 6 seconds, so the later
                // waits can free a slot. For example, a cap of 2 with two live cars gives Cars 1
                // and Delay of at least 6.
                cars = RollCars(tier, personality);
                if (cars <= 0)
                {
                    cars = 1;
                    foot = 0;
                    delay = Mathf.Max(delay, 6f);
                    delayed = true;
                }
                else
                {
                    foot = 0;
                }
            }
            else
            {
                // Foot waves never carry cars.
                foot = DesiredFootUnits(personality);
            }

            return new PendingResponse
            {
                Cars = cars,
                Foot = foot,
                Personality = personality,
                Theme = LoadoutService.ThemeFor(personality),
                Delay = delay,
                Origin = origin,
                Target = target,
                IsDelayedWave = delayed,
                IsLateWave = late
            };
        }

        private static bool WantsVehicleChase(Player target)
        {
            // Checked in this order: the player is in a vehicle, left one under 12 seconds ago, is
            // at five stars, or is more than 100 m from the closest station's spawn point.
            if (PlayerInVehicle(target)) return true; // §15: chases in the street use cruisers
            if (target != null)
            {
                // A failed read of the exit timer is treated as no recent exit.
                try { if (target.TimeSinceVehicleExit < 12f) return true; } catch { }
            }
            if (HeatTracker.Stars >= 5) return true;
            return !IsNearPoliceStation(target, 100f);
        }

        /// <summary>True once game code has put them behind the wheel.</summary>
        private static bool PlayerInVehicle(Player target)
        {
            if (target == null) return false;
            // Each check is guarded on its own, so one failing property read does not hide the
            // other.
            try { if (target.IsInVehicle) return true; } catch { }
            try { if (target.CurrentVehicle != null) return true; } catch { }
            return false;
        }

        private static bool IsNearPoliceStation(Player target, float maxDist)
        {
            if (target == null) return false;
            try
            {
                var pos = target.transform.position;
                var station = OfficerPool.GetClosestStation(pos);
                // Measures to the station's SpawnPoint, or to the station transform when that is
                // null or unreadable.
                if (station == null) return false;
                Transform? sp = null;
                try { sp = station.SpawnPoint; } catch { }
                if (sp == null) sp = station.transform;
                return Vector3.Distance(pos, sp.position) <= maxDist;
            }
            catch
            {
                // Any failure counts as not near, which makes WantsVehicleChase choose cars.
                return false;
            }
        }

        private static float DelayedWaveDelay()
        {
            // More stars means a shorter follow-up delay: 3 to 6 seconds at four stars or more, up
            // to 6 to 10 seconds below two stars.
            if (HeatTracker.Stars >= 4) return UnityEngine.Random.Range(3f, 6f);
            if (HeatTracker.Stars >= 3) return UnityEngine.Random.Range(4f, 8f);
            if (HeatTracker.Stars >= 2) return UnityEngine.Random.Range(5f, 9f);
            return UnityEngine.Random.Range(6f, 10f);
        }

        private static float HeatStagger(HeatTier tier)
        {
            // Snappier arrivals at high heat so the encounter keeps feeling pressed.
            if (HeatTracker.Stars >= 4) return UnityEngine.Random.Range(0.5f, 1.4f);
            // Driven by the current star count, with ranges narrowing as heat rises.
            if (HeatTracker.Stars >= 2) return UnityEngine.Random.Range(0.8f, 2.0f);
            return UnityEngine.Random.Range(1.0f, 2.5f);
        }

        private static bool IsCarWave(ResponsePersonality personality)
        {
            // The listed personalities spawn cruisers. Any other personality, such as FootSweep or
            // Tactical, is fielded on foot.
            switch (personality)
            {
                case ResponsePersonality.Standard:
                case ResponsePersonality.Swarm:
                case ResponsePersonality.Panic:
                case ResponsePersonality.AllHands:
                case ResponsePersonality.Understaffed:
                case ResponsePersonality.Aggressive:
                case ResponsePersonality.K9Unit:
                case ResponsePersonality.SpecialResponse:
                case ResponsePersonality.RifleTeam:
                case ResponsePersonality.ShotgunTeam:
                case ResponsePersonality.Juggernaut:
                    return true;
                default:
                    return false;
            }
        }

        private static ResponsePersonality FootFallback(HeatTier tier)
        {
            return ResponsePersonality.FootSweep;
        }

        private static ResponsePersonality CarPersonalityFor(HeatTier tier)
        {
            // Checks run from the highest tier down, so the first threshold the tier reaches
            // decides. Juggernaut needs JuggernautSquad.Enabled as well.
            int t = (int)tier;
            if (t >= (int)HeatTier.Manhunt && JuggernautSquad.Enabled) return ResponsePersonality.Juggernaut;
            if (t >= (int)HeatTier.CityHunt) return ResponsePersonality.SpecialResponse;
            if (t >= (int)HeatTier.Raid) return SwatRoll();
            // At Siege, 55% RifleTeam and 45% ShotgunTeam; at Wanted, 45% RifleTeam, otherwise
            // Standard.
            if (t >= (int)HeatTier.Siege) return UnityEngine.Random.value < 0.55f ? ResponsePersonality.RifleTeam : ResponsePersonality.ShotgunTeam;
            if (t >= (int)HeatTier.Wanted) return UnityEngine.Random.value < 0.45f ? ResponsePersonality.RifleTeam : ResponsePersonality.Standard;
            return ResponsePersonality.Standard;
        }

        private static ResponsePersonality PickPersonality(HeatTier tier, bool delayed, bool late, bool preferCars)
        {
            int t = (int)tier;
            // Juggernaut wins outright whenever the tier and the feature flag allow it.
            if (t >= (int)HeatTier.Manhunt && JuggernautSquad.Enabled) return ResponsePersonality.Juggernaut;

            // RevengePending is a one-shot flag set by ReapFinishedCrew after a crew wipe. The
            // first pick after it clears the flag and returns the tier's car personality, even
            // when a foot wave was being built or Dispatch is only re-checking a queued wave.
            if (HeatTracker.RevengePending)
            {
                HeatTracker.RevengePending = false;
                return CarPersonalityFor(tier);
            }

            // Car chases and the hottest tiers want rolling units.
            if (preferCars || t >= (int)HeatTier.CityHunt)
            {
                if (late || delayed)
                {
                    if (t >= (int)HeatTier.CityHunt) return ResponsePersonality.SpecialResponse;
                    if (t >= (int)HeatTier.Raid) return UnityEngine.Random.value < 0.35f ? ResponsePersonality.K9Unit : SwatRoll();
                    if (t >= (int)HeatTier.Siege) return UnityEngine.Random.value < 0.3f ? ResponsePersonality.K9Unit : SwatRoll();
                    return CarPersonalityFor(tier);
                }

                if (t >= (int)HeatTier.CityHunt) return ResponsePersonality.SpecialResponse;
                // At Raid: 22% K9Unit, 26% RifleTeam, 26% ShotgunTeam and 26% SpecialResponse.
                if (t >= (int)HeatTier.Raid)
                {
                    float pick = UnityEngine.Random.value;
                    if (pick < 0.22f) return ResponsePersonality.K9Unit;
                    if (pick < 0.48f) return ResponsePersonality.RifleTeam;
                    if (pick < 0.74f) return ResponsePersonality.ShotgunTeam;
                    return ResponsePersonality.SpecialResponse;
                }
                // At Siege: 18% Swarm, 18% K9Unit, 32% RifleTeam and 32% ShotgunTeam.
                if (t >= (int)HeatTier.Siege)
                {
                    float pick = UnityEngine.Random.value;
                    if (pick < 0.18f) return ResponsePersonality.Swarm;
                    if (pick < 0.36f) return ResponsePersonality.K9Unit;
                    if (pick < 0.68f) return ResponsePersonality.RifleTeam;
                    return ResponsePersonality.ShotgunTeam;
                }
                return CarPersonalityFor(tier);
            }

            // Low heat still gets foot-only walk-and-talks.
            if (late)
            {
                // Both outcomes are Tactical, so late waves on this path are Tactical at every
                // tier.
                return t >= (int)HeatTier.Siege ? ResponsePersonality.Tactical : ResponsePersonality.Tactical;
            }

            if (delayed)
            {
                // Some results here are car personalities by IsCarWave (SwatRoll, RifleTeam,
                // Standard), so a delayed wave that did not ask for cars can still get them.
                if (t >= (int)HeatTier.Raid) return UnityEngine.Random.value < 0.45f ? ResponsePersonality.FootSweep : SwatRoll();
                if (t >= (int)HeatTier.Siege) return UnityEngine.Random.value < 0.55f ? ResponsePersonality.Tactical : ResponsePersonality.RifleTeam;
                return UnityEngine.Random.value < 0.55f ? ResponsePersonality.Standard : ResponsePersonality.Tactical;
            }

            // At Wanted: 40% Standard, 30% FootSweep and 30% RifleTeam. Standard, RifleTeam and
            // ShotgunTeam count as car waves, so this path is not foot-only.
            float r = UnityEngine.Random.value;
            if (t >= (int)HeatTier.Raid)
            {
                if (r < 0.4f) return ResponsePersonality.FootSweep;
                if (r < 0.65f) return ResponsePersonality.RifleTeam;
                return ResponsePersonality.ShotgunTeam;
            }
            if (t >= (int)HeatTier.Siege)
            {
                if (r < 0.45f) return ResponsePersonality.FootSweep;
                if (r < 0.7f) return ResponsePersonality.RifleTeam;
                return ResponsePersonality.Tactical;
            }
            if (t >= (int)HeatTier.Wanted)
            {
                if (r < 0.4f) return ResponsePersonality.Standard;
                if (r < 0.7f) return ResponsePersonality.FootSweep;
                return ResponsePersonality.RifleTeam;
            }
            // Below Wanted: 55% FootSweep and 45% Tactical, both fielded on foot.
            return r < 0.55f ? ResponsePersonality.FootSweep : ResponsePersonality.Tactical;
        }

        private static ResponsePersonality RollPersonality(HeatTier tier, bool delayed, bool late)
        {
            // Asks for cars when the current most wanted player meets the chase rules or heat is
            // at three stars or more.
            return PickPersonality(tier, delayed, late, WantsVehicleChase(ResolveTarget()) || HeatTracker.Stars >= 3);
        }

        private static ResponsePersonality SwatRoll()
        {
            // 40% RifleTeam, 40% ShotgunTeam and 20% SpecialResponse.
            float r = UnityEngine.Random.value;
            if (r < 0.4f) return ResponsePersonality.RifleTeam;
            if (r < 0.8f) return ResponsePersonality.ShotgunTeam;
            return ResponsePersonality.SpecialResponse;
        }

        private static ResponsePersonality StrongerPersonality(ResponsePersonality a, ResponsePersonality b)
        {
            // Ties keep the first argument. RifleTeam against ShotgunTeam, both rank 8, leaves the
            // existing one in place.
            return PersonalityRank(b) > PersonalityRank(a) ? b : a;
        }

        private static int PersonalityRank(ResponsePersonality personality)
        {
            // Unlisted personalities rank 0, so any listed one beats them.
            switch (personality)
            {
                case ResponsePersonality.Juggernaut: return 10;
                case ResponsePersonality.SpecialResponse: return 9;
                case ResponsePersonality.RifleTeam: return 8;
                case ResponsePersonality.ShotgunTeam: return 8;
                case ResponsePersonality.K9Unit: return 7;
                case ResponsePersonality.Panic: return 6;
                case ResponsePersonality.AllHands: return 5;
                case ResponsePersonality.Aggressive: return 4;
                case ResponsePersonality.Tactical: return 4;
                case ResponsePersonality.Swarm: return 3;
                case ResponsePersonality.FootSweep: return 2;
                case ResponsePersonality.Standard: return 1;
                default: return 0;
            }
        }

        private static int ConcurrentCap()
        {
            // The config value is clamped to 1 to 3; a setting of 5 gives 3, and 0 gives 1.
            return Mathf.Clamp(ModConfig.MaxConcurrentResponseCars.Value, 1, 3);
        }

        private static int DesiredStreetCars(HeatTier tier, ResponsePersonality personality)
        {
            // Understaffed gets 1 car and Juggernaut 2. SWAT and K9 get 2 at four stars or more,
            // otherwise 1. Every other personality gets 1 at two stars or less, and otherwise
            // min(2, cap).
            if (personality == ResponsePersonality.Understaffed) return 1;
            if (personality == ResponsePersonality.Juggernaut) return 2;
            if (IsSwat(personality) || personality == ResponsePersonality.K9Unit)
                return HeatTracker.Stars >= 4 ? 2 : 1;
            // Streets get one cruiser; 2-3 cars is the stationhouse parking lot.
            if (HeatTracker.Stars <= 2) return 1;
            return Mathf.Min(2, ConcurrentCap());
        }

        private static int RollCars(HeatTier tier, ResponsePersonality personality)
        {
            if (!IsCarWave(personality)) return 0;

            // Room is the cap minus cars that still carry living crew. With a cap of 3, one live
            // car and a wish for 2, the result is min(2, 2) = 2.
            int live = CountLiveResponseCars();
            int remaining = Mathf.Max(0, ConcurrentCap() - live);
            if (remaining == 0) return 0;

            int wanted = DesiredStreetCars(tier, personality);
            return Mathf.Clamp(Mathf.Min(wanted, remaining), 0, ConcurrentCap());
        }

        private static int CountLiveCrew()
        {
            int alive = 0;
            foreach (var o in ActiveCrew)
            {
                // Counts only members OfficerPool still reports usable; dead members waiting out
                // the linger are not counted.
                if (OfficerPool.IsUsable(o)) alive++;
            }
            return alive;
        }

        private static int CountLiveResponseCars()
        {
            int alive = 0;
            // Walks backward so that RemoveAt does not skip the next entry.
            for (int i = ActiveVehicles.Count - 1; i >= 0; i--)
            {
                var vehicle = ActiveVehicles[i];
                // Cars whose Unity object is gone are pruned here. Cars that still exist but carry
                // no living crew stay listed and are only not counted.
                if (vehicle == null || vehicle.gameObject == null)
                {
                    ActiveVehicles.RemoveAt(i);
                    continue;
                }
                if (VehicleHasLivingResponseCrew(vehicle)) alive++;
            }
            return alive;
        }

        private static bool VehicleHasLivingResponseCrew(LandVehicle vehicle)
        {
            if (vehicle == null) return false;
            // Three checks in turn: any living seated occupant; else a recorded roster with a live
            // member still in ActiveCrew; else any live crew member whose current or assigned
            // vehicle is this car.
            if (OfficerPool.CountLivingOccupants(vehicle) > 0) return true;

            int instanceId = vehicle.GetInstanceID();
            if (VehicleCrewIds.TryGetValue(instanceId, out var crewIds) && crewIds != null && crewIds.Count > 0)
            {
                foreach (var m in ActiveCrew)
                {
                    if (m == null || !OfficerPool.IsLive(m)) continue;
                    if (crewIds.Contains(m.GetInstanceID())) return true;
                }
                // Once a roster exists, the looser vehicle-reference scan below is skipped.
                return false;
            }

            foreach (var member in ActiveCrew)
            {
                if (member == null || !OfficerPool.IsLive(member)) continue;
                try
                {
                    if (member.CurrentVehicle == vehicle || member.AssignedVehicle == vehicle)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>True only after we've seen the rider IDs die (or lose them).</summary>
        private static bool VehicleCrewConfirmedDead(LandVehicle vehicle)
        {
            // A null car has nothing left to wait for.
            if (vehicle == null) return true;
            // If they're still seated we know they're still alive.
            if (OfficerPool.CountLivingOccupants(vehicle) > 0) return false;

            int instanceId = vehicle.GetInstanceID();
            if (!VehicleCrewIds.TryGetValue(instanceId, out var crewIds) || crewIds == null || crewIds.Count == 0)
                return false; // no roster → assume unknown, never auto-reap

            // A roster member no longer in ActiveCrew, for example one released after the linger,
            // counts as dead.
            foreach (var m in ActiveCrew)
            {
                if (m == null || !OfficerPool.IsLive(m)) continue;
                if (crewIds.Contains(m.GetInstanceID())) return false;
            }
            return true;
        }

        private static void RememberVehicleCrew(LandVehicle vehicle, List<PoliceOfficer> crew)
        {
            // Overwrites any earlier roster for the same vehicle ID; null crew entries are
            // skipped.
            if (vehicle == null || crew == null || crew.Count == 0) return;
            var set = new HashSet<int>();
            for (int i = 0; i < crew.Count; i++)
            {
                if (crew[i] != null) set.Add(crew[i].GetInstanceID());
            }
            VehicleCrewIds[vehicle.GetInstanceID()] = set;
        }

        // ---- pacing ------------------------------------------------------

        private static IEnumerator ProcessQueue()
        {
            // The finally block clears _running when the loop ends normally or the enumerator is
            // disposed.
            _running = true;
            try
            {
                while (Queue.Count > 0)
                {
                    // Hold the next wave while 3+ crew are still up (at most ~45s).
                    float waitedFight = 0f;
                    // Holds the next wave while three or more crew are up, polling every 0.75
                    // seconds. After 60 polls waitedFight reaches 45 and the wave goes anyway.
                    while (CountLiveCrew() >= 3 && waitedFight < 45f)
                    {
                        if (Queue.Count == 0) break;
                        yield return new WaitForSeconds(0.75f);
                        waitedFight += 0.75f;
                    }
                    if (Queue.Count == 0) break;

                    // Once dequeued, the wave is out of reach of Enqueue during its delay, so
                    // kills that happen meanwhile create or update a separate entry.
                    var pending = Queue.Dequeue();
                    if (pending == null) continue;

                    if (pending.Delay > 0f)
                        yield return new WaitForSeconds(pending.Delay);

                    // If we're still on car cap after the wait, keep waiting (no foot).
                    float waited = 0f;
                    // Car waves wait up to another 12 seconds for a free car slot, reclaiming
                    // every 0.5 seconds. Dispatch then has its own 20-second hold.
                    bool carWave = pending.Cars > 0 && IsCarWave(pending.Personality);
                    while (carWave && CountLiveResponseCars() >= ConcurrentCap() && waited < 12f)
                    {
                        ReclaimFinishedResponseVehicles();
                        yield return new WaitForSeconds(0.5f);
                        waited += 0.5f;
                    }

                    // Runs Dispatch as a nested coroutine before the gap and the next entry.
                    yield return Dispatch(pending);

                    // Spacing: minimal queue at 3★+, calm pacing at low heat.
                    float gap = WaveGap();
                    if (gap > 0f) yield return new WaitForSeconds(gap);
                }
            }
            finally
            {
                _running = false;
            }
        }

        private static float WaveGap()
        {
            // With nothing queued, the loop is about to end, so no gap is needed.
            if (Queue.Count == 0) return 0f;
            // The base gap is at least 8 seconds. With WaveGapSeconds at 20 and four stars it
            // becomes min(20, 10) = 10; with two or more crew up it becomes max(20, 14) = 20.
            float baseGap = Mathf.Max(8f, ModConfig.WaveGapSeconds.Value);
            // Longer gap while a crew is still up.
            if (CountLiveCrew() >= 2) return Mathf.Max(baseGap, 14f);
            if (HeatTracker.Stars >= 5) return Mathf.Min(baseGap, 8f);
            if (HeatTracker.Stars >= 4) return Mathf.Min(baseGap, 10f);
            if (HeatTracker.Stars >= 3) return Mathf.Min(baseGap, 12f);
            return baseGap;
        }

        private static IEnumerator Dispatch(PendingResponse pending)
        {
            // A wave reaching here while wanted is ignored is dropped, not requeued.
            if (HeatTracker.IgnoreWanted)
            {
                yield break;
            }

            // A stored target that has gone null is re-resolved; with no target at all, the wave
            // is dropped.
            if (pending.Target == null) pending.Target = ResolveTarget();
            if (pending.Target == null) yield break;

            // If they got into a cruiser while this wave was waiting, the car-chase
            // rule flips — e.g. a queued foot wave becomes cruiser cover.
            UpgradePendingToContext(pending, pending.Target, HeatTracker.CurrentTier,
                WantsVehicleChase(pending.Target));

            ReclaimFinishedResponseVehicles();

            bool carWave = pending.Cars > 0 && IsCarWave(pending.Personality);
            // If the car slots are still full, the wave holds up to 20 seconds and is then
            // requeued as a delayed car wave, never turned into a foot wave.
            if (carWave && CountLiveResponseCars() >= ConcurrentCap())
            {
                float hold = 0f;
                while (CountLiveResponseCars() >= ConcurrentCap() && hold < 20f)
                {
                    ReclaimFinishedResponseVehicles();
                    yield return new WaitForSeconds(0.5f);
                    hold += 0.5f;
                }

                if (CountLiveResponseCars() >= ConcurrentCap())
                {
                    // Never slap the player with infantry — requeue the car wave.
                    pending.Delay = Mathf.Max(6f, pending.Delay);
                    pending.IsDelayedWave = true;
                    Enqueue(pending);
                    yield break;
                }
            }

            // From here on the wave is committed, and hooks and pool capacity are prepared before
            // anything spawns.
            WorldHooks.OnResponseDispatched(pending.Personality);
            OfficerPool.EnsureCapacity();

            // Cars and foot units are leased near the station closest to where the wave
            // originated.
            var station = OfficerPool.GetClosestStation(pending.Origin);
            int spawnedCars = 0;
            int spawnedFoot = 0;
            int spawnedK9 = 0;

            // Car waves spawn between 1 and ConcurrentCap cars and no foot. Foot waves spawn at
            // most 4 units for SWAT personalities and 3 otherwise. For example, Cars 3 with a cap
            // of 2 gives 2 slots.
            int carSlots = carWave ? Mathf.Min(ConcurrentCap(), Mathf.Max(1, pending.Cars)) : 0;
            int footWanted = carWave ? 0 : Mathf.Clamp(pending.Foot, 0, IsSwat(pending.Personality) ? 4 : 3);
            if (carSlots <= 0 && footWanted <= 0) yield break;

            // Cruisers first. If something goes wrong we never fall back to infantry;
            // we requeue a car wave instead.
            int concurrent = ConcurrentCap();
            // Juggernaut waves cap the total people across all their cars; -1 leaves the count
            // unlimited.
            int remainingPeople = pending.Personality == ResponsePersonality.Juggernaut
                ? JuggernautSquad.CrewWanted() : -1; // -1 = unlimited (normal waves)
            int juggsLeft = pending.Personality == ResponsePersonality.Juggernaut
                ? JuggernautSquad.JuggernautsThisWave() : 0;
            if (pending.Personality == ResponsePersonality.Juggernaut) JuggernautSquad.BeginWaveOutfit();

            // The loop also stops as soon as live cars reach the cap, and carSlots can grow inside
            // it for SWAT waves.
            for (int i = 0; i < carSlots && CountLiveResponseCars() < concurrent; i++)
            {
                if (remainingPeople == 0) break; // squad's fully spawned
                // A failed deployment gets one retry after a reclaim and a 0.5-second wait. A slot
                // that still fails is skipped rather than ending the loop.
                var vehicle = OfficerPool.TryDeployVehicle(station, i, carSlots);
                if (vehicle == null)
                {
                    ReclaimFinishedResponseVehicles();
                    yield return new WaitForSeconds(0.5f);
                    vehicle = OfficerPool.TryDeployVehicle(station, i, carSlots);
                }
                if (vehicle == null) continue;

                ActiveVehicles.Add(vehicle);
                // The chase slot is the number of cars this wave has already spawned, so cars are
                // numbered 0, 1, 2 within the wave.
                VehicleChaseSlot[vehicle.GetInstanceID()] = spawnedCars;
                VehicleDeployedAt[vehicle.GetInstanceID()] = Time.unscaledTime;
                OfficerPool.EnsureVehicleVisible(vehicle);

                // Crew size comes from CrewForVehicle, trimmed to the Juggernaut people left.
                // Seats use the vehicle capacity, with crew size as the fallback.
                int crewSize = CrewForVehicle(vehicle, pending.Personality);
                if (remainingPeople >= 0) crewSize = Mathf.Min(crewSize, remainingPeople);
                int seats = VehicleSeats(vehicle, crewSize);

                // K9 rides as backup, not as a separate cruiser.
                bool k9Car = WantVehicleK9(pending.Personality);
                // A K9 car keeps at least one seat for the dog. With 4 seats and a crew of 2 the
                // cap stays 2; with 2 seats it drops to 1.
                int officerCap = k9Car ? Mathf.Min(crewSize, Mathf.Max(1, seats - 1)) : crewSize;

                var crew = new List<PoliceOfficer>();
                int remainingSeats = seats;
                // Each leased officer costs one seat plus any extra seats K9Compat reports. An
                // officer who does not fit is handed straight back, and the n bound limits how
                // many such misses are tried.
                for (int n = 0; crew.Count < officerCap && remainingSeats > 0 && n < seats + 6; n++) // +6: concurrent squads can hold spots
                {
                    Vector3 leaseNear = station != null ? station.transform.position : pending.Origin;
                    var member = OfficerPool.LeaseForResponse(leaseNear);
                    if (member == null)
                    {
                        OfficerPool.EnsureCapacity();
                        yield return new WaitForSeconds(0.15f);
                        // One retry after raising pool capacity; a second null ends crew filling
                        // for this car.
                        member = OfficerPool.LeaseForResponse(leaseNear);
                    }
                    if (member == null) break;

                    int cost = 1 + K9Compat.ExtraSeats(member);
                    if (cost > remainingSeats)
                    {
                        OfficerPool.FreeLease(member);
                    }
                    else
                    {
                        crew.Add(member);
                        remainingSeats -= cost;
                    }
                }

                // With nobody to crew it, the car is returned and the whole car loop ends. No
                // roster has been recorded for it yet.
                if (crew.Count == 0)
                {
                    ActiveVehicles.Remove(vehicle);
                    VehicleChaseSlot.Remove(vehicle.GetInstanceID());
                    VehicleDeployedAt.Remove(vehicle.GetInstanceID());
                    OfficerPool.ReturnVehicle(station, vehicle);
                    break;
                }

                // Outfitting runs before seating and uses up juggsLeft in crew order.
                OutfitVehicleCrew(crew, pending, ref juggsLeft);
                if (remainingPeople >= 0) remainingPeople -= crew.Count;
                RememberVehicleCrew(vehicle, crew);

                // Seat the crew first and give it time to land before the vehicle hunt starts.
                for (int n = 0; n < crew.Count; n++)
                {
                    var m = crew[n];
                    if (!ActiveCrew.Contains(m)) ActiveCrew.Add(m);
                    TryEnterVehicle(m, vehicle);
                }
                yield return new WaitForSeconds(0.35f);

                // Re-apply visibility once the crew is seated.
                OfficerPool.EnsureVehicleVisible(vehicle);

                // Pursuits start only after the settle wait, with the car as the shared pursuit
                // vehicle.
                for (int n = 0; n < crew.Count; n++)
                {
                    var m = crew[n];
                    BeginVehicleHunt(m, pending.Target, vehicle);
                    K9Compat.SeatIfRiding(m);
                }

                // Dog car: the K9 goes with the handler (or the first crew member)
                // and rides along in the car.
                if (k9Car)
                {
                    // The dog goes to the first crew member K9Compat flags as a handler, or to the
                    // first member if none is flagged.
                    var handler = crew[0];
                    for (int n = 0; n < crew.Count; n++)
                    {
                        if (K9Compat.IsHandler(crew[n])) { handler = crew[n]; break; }
                    }

                    if (K9Compat.TryAttach(handler, true))
                    {
                        spawnedK9++;
                    }
                    K9Compat.SeatIfRiding(handler);
                }

                spawnedCars++;
                // A SWAT car that seated fewer than three adds one more car slot, up to the cap.
                // For example, 1 slot with a cap of 3 and a crew of 2 becomes 2 slots, so the loop
                // runs again.
                if (IsSwat(pending.Personality) && crew.Count < 3 && carSlots < concurrent)
                {
                    carSlots = Mathf.Min(concurrent, carSlots + 1);
                }

                // Cars are spaced 2.25 seconds apart, with no wait after the last slot.
                if (i < carSlots - 1) yield return new WaitForSeconds(2.25f);
            }

            // A car wave that fielded no car is requeued with a delay of at least 12 seconds.
            // footWanted is 0 for car waves, so nothing would be sent on foot.
            if (spawnedCars == 0 && carWave)
            {
                if (ModConfig.DebugLogging.Value)
                {
                    MelonLogger.Warning($"Car wave {pending.Personality} got no cruisers — requeueing instead of foot.");
                }
                pending.Cars = Mathf.Max(1, pending.Cars);
                pending.Foot = 0;
                pending.Delay = Mathf.Max(12f, pending.Delay);
                pending.IsDelayedWave = true;
                Enqueue(pending);
                yield break;
            }

            // Foot units are only the overflow on top of the cruisers.
            Vector3 footLeaseNear = station != null ? station.transform.position : pending.Origin;
            // Only foot waves reach this loop with units to send. Each extra is outfitted without
            // a weapon budget, sent out, and followed by a 1-second wait.
            for (int i = 0; i < footWanted; i++)
            {
                var extra = OfficerPool.LeaseForResponse(footLeaseNear);
                if (extra == null)
                {
                    // Free leases still held by downed crew and try again.
                    ReleaseDownedCrewLeases();
                    extra = OfficerPool.LeaseForResponse(footLeaseNear);
                }
                if (extra == null) break;

                if (!ActiveCrew.Contains(extra)) ActiveCrew.Add(extra);
                OutfitOfficer(extra, pending, budget: null, ref juggsLeft);
                OfficerPool.DeployResponseFoot(extra, station, 40 + i);
                spawnedFoot += SendOnFoot(extra, pending.Target, pending.Personality, ref spawnedK9);
                yield return new WaitForSeconds(1.0f);
            }

            // Escalation runs even when nothing spawned, before the empty-dispatch check.
            EscalatePursuit(pending.Target, pending.Personality);

            if (spawnedCars == 0 && spawnedFoot == 0)
            {
                if (ModConfig.DebugLogging.Value)
                {
                    MelonLogger.Warning($"Dispatch produced nobody ({pending.Personality}) — station pool may be empty.");
                }
                yield break;
            }

            // Only a dispatch that fielded someone resets the clock used by QueueFor and
            // ReapFinishedCrew.
            _lastDispatchTime = Time.unscaledTime;

            MelonLogger.Msg($"Dispatched {pending.Personality} ({spawnedCars} cars, {spawnedFoot} foot, {spawnedK9} K9, {pending.Theme}) at {HeatTracker.StarLabel}.");
        }

        private static int CrewWanted(ResponsePersonality personality)
        {
            // Juggernaut uses the squad's own size. A deployable K9Unit asks for 1 handler. Other
            // non-SWAT personalities use OfficersPerCruiser clamped to 1 to 2, and SWAT asks for
            // 3, or 4 at four stars or more.
            if (personality == ResponsePersonality.Juggernaut) return JuggernautSquad.CrewWanted();
            // K9 waves ride in regular cruisers (one dog handler) — no bare dog taxi.
            if (personality == ResponsePersonality.K9Unit && K9Compat.CanDeploy) return 1;
            if (!IsSwat(personality))
                return Mathf.Clamp(ModConfig.OfficersPerCruiser.Value, 1, 2);
            return HeatTracker.Stars >= 4 ? 4 : 3;
        }

        /// <summary>One dog handler in a regular cruiser — backup, never a solo taxi.</summary>
        private static bool WantVehicleK9(ResponsePersonality personality)
        {
            // The dog rides in a car only for K9Unit waves, and only when K9Compat reports it can
            // deploy.
            return personality == ResponsePersonality.K9Unit && K9Compat.CanDeploy;
        }

        private static int VehicleSeats(LandVehicle vehicle, int fallback)
        {
            try
            {
                // Reads the vehicle capacity with a minimum of 1; a null vehicle or a failed read
                // falls back to the given value, also at least 1.
                if (vehicle != null) return Mathf.Max(1, vehicle.Capacity);
            }
            catch { }
            return Mathf.Max(1, fallback);
        }

        private static int CrewForVehicle(LandVehicle vehicle, ResponsePersonality personality)
        {
            // Capacity defaults to 2 when the vehicle is null or unreadable.
            int cap = 2;
            try
            {
                if (vehicle != null) cap = Mathf.Max(1, vehicle.Capacity);
            }
            catch { cap = 2; }

            // Non-SWAT crews are held to between 1 and min(2, capacity). SWAT crews are raised to
            // at least 2 and capped at capacity, so a deployable K9Unit asking for 1 gets 2 in a
            // car with two or more seats.
            int wanted = CrewWanted(personality);
            if (!IsSwat(personality))
                return Mathf.Clamp(wanted, 1, Mathf.Min(2, cap));

            // SWAT packs into the car if the vehicle allows it.
            return Mathf.Clamp(wanted, 2, cap);
        }

        private static int DesiredFootUnits(ResponsePersonality personality)
        {
            // Car waves have no foot units. SWAT foot waves field 3, or 4 at four stars; other
            // foot waves field 2, or 3 at three stars.
            if (IsCarWave(personality)) return 0;
            if (IsSwat(personality)) return HeatTracker.Stars >= 4 ? 4 : 3;
            return HeatTracker.Stars >= 3 ? 3 : 2;
        }

        /// <summary>Weapon budget for a car: the SWAT budget for SWAT waves, the vehicle budget otherwise.</summary>
        private static void OutfitVehicleCrew(List<PoliceOfficer> crew, PendingResponse pending, ref int juggsLeft)
        {
            if (crew == null || crew.Count == 0) return;

            // One budget is shared across the whole car crew; for SWAT it is sized by the number
            // of crew.
            WeaponBudget budget = IsSwat(pending.Personality)
                ? WeaponBudget.ForSwat(crew.Count)
                : WeaponBudget.ForVehicle();

            foreach (var officer in crew)
                OutfitOfficer(officer, pending, budget, ref juggsLeft);
        }

        /// <summary>Gear one responder. <paramref name="juggsLeft"/> is consumed in order.</summary>
        private static void OutfitOfficer(PoliceOfficer officer, PendingResponse pending, WeaponBudget? budget, ref int juggsLeft)
        {
            // The first juggsLeft officers of a Juggernaut wave become Elite juggernauts. The
            // counter is shared by reference across every car and foot unit of the wave, so with
            // juggsLeft at 1 and three crew, only the first is a juggernaut.
            bool isJugg = (pending.Personality == ResponsePersonality.Juggernaut) && juggsLeft > 0;
            if (isJugg) juggsLeft -= 1;

            var archetype = isJugg
                ? OfficerArchetype.Elite
                : LoadoutService.RollArchetype(HeatTracker.CurrentTier, pending.Personality);

            LoadoutService.Assign(officer, archetype, pending.Personality, HeatTracker.CurrentTier, pending.Theme, budget, juggernaut: isJugg);

            // Smoke only for the squad's Juggernauts, and SpecialResponse at 4★+.
            if (isJugg || (pending.Personality == ResponsePersonality.SpecialResponse
                           && HeatTracker.Stars >= 4))
            {
                SmokeTactics.Arm(officer);
            }

            // Membership is ensured here too, so any outfitted officer is reaped and counted.
            if (!ActiveCrew.Contains(officer)) ActiveCrew.Add(officer);
        }

        /// <summary>Single hunter on foot (overflow beyond the cruiser crews).</summary>
        private static int SendOnFoot(PoliceOfficer officer, Player target, ResponsePersonality personality, ref int k9)
        {
            if (officer == null) return 0;

            // The hunt starts before any dog is attached.
            BeginFootHunt(officer, target);

            // Only one dog on the foot side per wave.
            bool wantsK9 = personality == ResponsePersonality.K9Unit;
            if (k9 == 0 && wantsK9 && K9Compat.TryAttach(officer, true))
                k9++;
            else if (k9 == 0 && personality == ResponsePersonality.FootSweep && K9Compat.TryAttach(officer, force: false))
                k9++;

            // Counts the officer as sent whether or not a dog was attached.
            return 1;
        }

        private static bool IsSwat(ResponsePersonality personality)
        {
            // K9Unit counts as SWAT for crew size, weapon budget and foot caps.
            return personality == ResponsePersonality.SpecialResponse
                || personality == ResponsePersonality.K9Unit
                || personality == ResponsePersonality.RifleTeam
                || personality == ResponsePersonality.ShotgunTeam;
        }

        /// <summary>Foot-hunt should be valid even before they've seen the player.</summary>
        private static void BeginFootHunt(PoliceOfficer officer, Player target)
        {
            if (officer == null || target == null) return;

            // The networked call is tried twice, then the method is called by name through
            // GameAccess.
            try
            {
                officer.BeginFootPursuit_Networked(target.PlayerCode, true);
            }
            catch
            {
                // Retry once, then fall back to the method by name.
                try { officer.BeginFootPursuit_Networked(target.PlayerCode, true); }
                catch { GameAccess.Call(officer, "BeginFootPursuit", target.PlayerCode); }
            }
        }

        /// <summary>Pulls free officers near the wanted player into the chase,
        /// on top of the dispatched waves.</summary>
        private static void AlertNearbyUnits()
        {
            // Runs only at one star or more, and at most every 2.25 seconds. The timer is set
            // before the target checks, so a scan without a target also waits for the next window.
            if (HeatTracker.Stars < 1) return;
            if (Time.unscaledTime < _nextNearbyAlert) return;
            _nextNearbyAlert = Time.unscaledTime + 2.25f;

            var target = ResolveTarget();
            if (target == null || HeatTracker.ShouldIgnore(target)) return;

            Vector3 pos;
            try { pos = target.transform.position; }
            catch { return; }

            // Missing config entries fall back to an 80 m minimum, a 120 m maximum and 2 officers.
            float minR = ModConfig.LocalAlertMinRadius != null ? ModConfig.LocalAlertMinRadius.Value : 80f;
            float maxR = ModConfig.LocalAlertMaxRadius != null ? ModConfig.LocalAlertMaxRadius.Value : 120f;
            if (maxR < minR) maxR = minR;
            // The radius grows by 6 m per star within the configured bounds. At 3 stars with 80
            // and 120 it is 98 m, and very high stars stop at 120.
            float radius = Mathf.Clamp(minR + HeatTracker.Stars * 6f, minR, maxR);
            int maxCops = ModConfig.LocalAlertMaxCops != null ? Mathf.Clamp(ModConfig.LocalAlertMaxCops.Value, 0, 6) : 2;
            // Keep local alerts on a short leash — they should never become a free
            // foot squad.
            int cap = Mathf.Clamp(HeatTracker.Stars <= 2 ? 1 : maxCops, 0, maxCops);
            if (cap <= 0) return;
            // Only the shortfall against the cap is filled, counting the helpers still alive.
            int livingLocal = CountLiveLocalSupport();
            if (livingLocal >= cap) return;
            int added = 0;
            int want = cap - livingLocal;

            foreach (var officer in OfficerPool.EnumerateOfficers())
            {
                if (added >= want) break;
                // A candidate must be usable, unleased, away from any station and inside the
                // radius.
                if (officer == null || !OfficerPool.IsUsable(officer)) continue;
                if (OfficerPool.IsLeased(officer)) continue;           // skip anyone already leased
                if (OfficerPool.IsAtStation(officer, null)) continue;

                float d;
                try { d = Vector3.Distance(officer.transform.position, pos); }
                catch { continue; }
                if (d > radius) continue;

                // Don't steal a proper pursuit from the car crews.
                try
                {
                    if (officer.VehiclePursuitBehaviour != null
                        && officer.VehiclePursuitBehaviour.Active
                        && officer.VehiclePursuitBehaviour.Target == target)
                        continue;
                }
                catch { }
                try
                {
                    if (officer.PursuitBehaviour != null
                        && officer.PursuitBehaviour.Active
                        && officer.PursuitBehaviour.TargetPlayer == target)
                        continue;
                }
                catch { }

                LandVehicle? vehicle = null;
                try { vehicle = officer.CurrentVehicle; } catch { vehicle = null; }

                // Only officers the pool agrees to claim are recorded and sent.
                if (!OfficerPool.ClaimForChase(officer)) continue;
                LocalSupport.Add(officer.GetInstanceID());

                // An officer already driving is put on a vehicle chase that starts as sighted;
                // anyone else hunts on foot.
                if (vehicle != null)
                    BeginVehicleHunt(officer, target, vehicle, true);
                else
                    BeginFootHunt(officer, target);

                // Each helper also raises the target's pursuit level, as an Aggressive wave would.
                try { EscalatePursuit(target, ResponsePersonality.Aggressive); } catch { }

                added++;
            }
        }

        private static int CountLiveLocalSupport()
        {
            int live = 0;
            // Scans every officer for each stored ID; an ID with no matching officer counts as not
            // live.
            foreach (var id in LocalSupport)
            {
                foreach (var o in OfficerPool.EnumerateOfficers())
                {
                    if (o == null || o.GetInstanceID() != id) continue;
                    if (OfficerPool.IsUsable(o)) live++;
                    break;
                }
            }
            return live;
        }

        // Dead/despawned local helpers give their lease back right away.
        private static void ReapLocalSupport()
        {
            if (LocalSupport.Count == 0) return;
            // Iterates a copy because IDs are removed inside the loop. Officers who can no longer
            // be found are dropped without a FreeLease call.
            foreach (var id in LocalSupport.ToArray())
            {
                PoliceOfficer? officer = null;
                foreach (var o in OfficerPool.EnumerateOfficers())
                {
                    if (o != null && o.GetInstanceID() == id) { officer = o; break; }
                }
                if (officer == null || !OfficerPool.IsUsable(officer))
                {
                    if (officer != null) OfficerPool.FreeLease(officer);
                    LocalSupport.Remove(id);
                }
            }
        }

        private static void ClearLocalSupport()
        {
            // Frees the leases of helpers that can still be found; every ID is then forgotten.
            foreach (var id in LocalSupport.ToArray())
            {
                foreach (var officer in OfficerPool.EnumerateOfficers())
                {
                    if (officer == null || officer.GetInstanceID() != id) continue;
                    OfficerPool.FreeLease(officer);
                    break;
                }
            }
            LocalSupport.Clear();
        }

        // §12: read by the keep-the-chase-alive patch – gone once the wave
        // is reaped, so it never holds anyone on the road.
        public static bool TryGetChaseSlot(LandVehicle vehicle, out int slot)
        {
            // Returns false with a slot of 0 for any car not in the current chase map.
            slot = 0;
            return vehicle != null && VehicleChaseSlot.TryGetValue(vehicle.GetInstanceID(), out slot);
        }

        /// <summary>
        /// §12: a leased cruiser on a hunt keeps its awareness on and its last
        /// sighting fresh, so it doesn't drop the chase the moment it loses sight.
        /// </summary>
        public static void KeepVehicleChaseAlive(VehiclePursuitBehaviour pursuit)
        {
            if (pursuit == null) return;

            // The officer is looked up on the same object or a parent; only leased officers are
            // touched.
            var officer = pursuit.GetComponent<PoliceOfficer>() ?? pursuit.GetComponentInParent<PoliceOfficer>();
            if (!OfficerPool.IsLeased(officer)) return;

            try { officer.IgnorePlayers = false; } catch { }
            try { officer.Awareness?.SetAwarenessActive(true); } catch { }

            // Private pursuit fields are written by name through GameAccess.
            GameAccess.Set(pursuit, "visionEventReceived", true);
            try
            {
                float since = GameAccess.Get<float>(pursuit, "timeSinceLastSighting");
                // More than 8 seconds since the last sighting is rewound to 4; for example, 10
                // becomes 4, while 6 is left as it is.
                if (since > 8f) GameAccess.Set(pursuit, "timeSinceLastSighting", 4f);
            }
            catch { }
        }

        /// <summary>
        /// Nudge living response cruisers to stay on their chase if the base
        /// game let them drift back to patrol - that's the orbit seam between waves.
        /// </summary>
        private static void RefreshVehicleChases()
        {
            // Every 2.5 seconds, each usable crew member with an active vehicle pursuit gets its
            // awareness and sighting refreshed.
            if (ActiveCrew.Count == 0) return;
            if (Time.unscaledTime < _nextChaseRefresh) return;
            _nextChaseRefresh = Time.unscaledTime + 2.5f;

            foreach (var officer in ActiveCrew)
            {
                if (!OfficerPool.IsUsable(officer)) continue;
                if (officer.CurrentVehicle == null) continue;

                var pursuit = officer.VehiclePursuitBehaviour;
                if (pursuit == null || !pursuit.Active) continue;

                KeepVehicleChaseAlive(pursuit);
            }
        }

        private static void BeginVehicleHunt(PoliceOfficer officer, Player target, LandVehicle vehicle, bool beginAsSighted = false)
        {
            if (officer == null || target == null) return;

            // Any failure in the networked vehicle pursuit falls back to a foot hunt on the same
            // target.
            try { officer.IgnorePlayers = false; } catch { }

            try
            {
                // Prefer the vehicle's network object and fall back to the officer's own.
                NetworkObject? net = vehicle != null ? vehicle.NetworkObject : officer.NetworkObject;
                if (net == null) net = vehicle != null ? vehicle.GetComponent<NetworkObject>() : officer.GetComponent<NetworkObject>();

                officer.BeginVehiclePursuit_Networked(target.PlayerCode, net, beginAsSighted);
            }
            catch { BeginFootHunt(officer, target); }
        }

        private static void TryEnterVehicle(PoliceOfficer officer, LandVehicle vehicle)
        {
            if (officer == null || vehicle == null) return;

            try { officer.IgnorePlayers = false; } catch { }

            // Each step first calls the member directly, then falls back to a by-name call or set
            // through GameAccess.
            try { officer.AssignedVehicle = vehicle; }
            catch { GameAccess.Set(officer, "AssignedVehicle", vehicle); }

            // The patrol behaviour is pointed at this car and disabled before the officer enters
            // it.
            var patrol = officer.VehiclePatrolBehaviour;
            if (patrol != null)
            {
                try { patrol.Vehicle = vehicle; } catch { }
                try { patrol.Disable(); }
                catch { GameAccess.Call(patrol, "Disable"); }
            }

            try { officer.EnterVehicle(null, vehicle); }
            catch { GameAccess.Call(officer, "EnterVehicle", null, vehicle); }

            try { officer.Awareness?.SetAwarenessActive(true); } catch { }
        }

        /// <summary>
        /// Raise the target's pursuit level so the dispatched officers actually
        /// engage the wanted player.
        /// </summary>
        private static void EscalatePursuit(Player target, ResponsePersonality personality)
        {
            // Returns for ignored players, players without stars and players without crime data.
            if (HeatTracker.ShouldIgnore(target)) return;
            if (HeatTracker.StarsFor(target) <= 0) return;
            if (target?.CrimeData == null) return;

            // Non-lethal by default. With LethalOnPanic, SWAT and Panic waves lean
            // to lethal, and so do low-star runners.
            var EPursuit = PlayerCrimeData.EPursuitLevel.NonLethal;
            if (ModConfig.LethalOnPanic.Value
                && (IsSwat(personality) || personality == ResponsePersonality.Panic
                    || HeatTracker.StarsFor(target) < 4))
                EPursuit = PlayerCrimeData.EPursuitLevel.Lethal;

            // Only ever raises the level; a higher current level is left alone.
            if (target.CrimeData.CurrentPursuitLevel < EPursuit)
                target.CrimeData.SetPursuitLevel(EPursuit);
        }

        private static Player ResolveTarget(PoliceOfficer? fromOfficer = null)
        {
            // The reference point is the officer, else the local player, else the world origin; a
            // failed read leaves it at the origin.
            Vector3 from = Vector3.zero;
            try
            {
                if (fromOfficer != null) from = fromOfficer.transform.position;
                else if (Player.Local != null) from = Player.Local.transform.position;
            }
            catch { }

            return PlayerQuery.MostWanted(from);
        }

        private static void ReapFinishedCrew()
        {
            // Nothing tracked means nothing to reap or reclaim.
            if (ActiveCrew.Count == 0 && ActiveVehicles.Count == 0) return;

            // Crew = foot units + occupants still in LIVE cars. A totalled car with
            // dead/gone riders must NOT keep a response "alive" forever.
            bool anyLiveCrew = false;
            foreach (var officer in ActiveCrew.ToArray())
            {
                // Officers whose Unity object is gone are dropped without a Release call.
                if (officer == null) { ActiveCrew.Remove(officer); continue; }

                // §6.4: a downed body still holds its lease - hand it back now
                // rather than making the next wave wait out the linger.
                if (!OfficerPool.IsUsable(officer)) OfficerPool.FreeLease(officer);

                int id = officer.GetInstanceID();
                // Dead bodies stay in the crew list for the linger time before
                // they are released.
                if (OfficerPool.IsUsable(officer))
                {
                    anyLiveCrew = true;
                    CorpseSince.Remove(id);
                    continue;
                }

                // Linger timing: first seen dead at t=100, the member is released on the first
                // pass at or after t=175.
                if (!CorpseSince.ContainsKey(id)) CorpseSince[id] = Time.unscaledTime;
                if (Time.unscaledTime - CorpseSince[id] < CorpseLingerSeconds) continue;

                OfficerPool.Release(officer);
                ActiveCrew.Remove(officer);
                CorpseSince.Remove(id);
            }

            // No crew left standing: once no car carries a living crew, reclaim
            // every car and queue a late wave while the player is still wanted.
            if (!anyLiveCrew && Time.unscaledTime - _lastDispatchTime > 5f)
            {
                bool anyLiveOccupants = false;
                for (int v = 0; v < ActiveVehicles.Count; v++)
                {
                    if (VehicleHasLivingResponseCrew(ActiveVehicles[v]))
                    {
                        anyLiveOccupants = true;
                        break;
                    }
                }
                // A car that still carries living crew keeps the response alive.
                if (anyLiveOccupants) return;

                // The next PickPersonality call returns the tier's car personality.
                HeatTracker.RevengePending = true;
                ReclaimFinishedResponseVehicles(forceAll: true);

                // A late car wave is queued only when nothing is queued or running and the player
                // still has a star, with a delay of at least 2.5 seconds.
                if (!HeatTracker.IgnoreWanted && Queue.Count == 0 && !_running && HeatTracker.Stars >= 1)
                {
                    var target = ResolveTarget();
                    if (target != null)
                    {
                        var pending = BuildPending(target.transform.position, target,
                            HeatTracker.CurrentTier, delayed: false, late: true, forceCars: true);
                        pending.Delay = Mathf.Max(2.5f, pending.Delay);
                        Enqueue(pending);
                    }
                }
            }
            else if (Time.unscaledTime >= _nextVehicleReclaim)
            {
                // Normal cooldown reclaim: emptied cruisers + totalled cars with
                // dead occupants both come back without waiting for full crew wipe.
                _nextVehicleReclaim = Time.unscaledTime + 5f;
                ReclaimFinishedResponseVehicles();
            }
        }

        private static void ReclaimFinishedResponseVehicles(bool forceAll = false)
        {
            if (ActiveVehicles.Count > 0)
            {
                // Reclaimed cars return to the station closest to the world origin.
                var station = OfficerPool.GetClosestStation(Vector3.zero);
                for (int i = ActiveVehicles.Count - 1; i >= 0; i--)
                {
                    var vehicle = ActiveVehicles[i];
                    if (vehicle == null || vehicle.gameObject == null)
                    {
                        ActiveVehicles.RemoveAt(i);
                        continue;
                    }

                    int id = vehicle.GetInstanceID();
                    // A car with living crew is never reclaimed here.
                    if (VehicleHasLivingResponseCrew(vehicle)) continue;

                    // Mid-spawn: seats often read empty for a few seconds until the
                    // board + RPC land. Never yank a freshly deployed car for that.
                    float age = 999f;
                    if (VehicleDeployedAt.TryGetValue(id, out float deployedAt))
                        age = Time.unscaledTime - deployedAt;

                    // Brief grace unless the crew is confirmed dead.
                    if (age < 16f && !VehicleCrewConfirmedDead(vehicle)) continue;

                    // Never yank the chase response while they're still hunting.
                    if (!forceAll && age < 6f) continue;

                    // Unknown (no roster) cars only go after a long hold, not "empty".
                    if (!forceAll && !VehicleCrewConfirmedDead(vehicle) && age < 20f) continue;

                    VehicleChaseSlot.Remove(id);
                    VehicleDeployedAt.Remove(id);
                    VehicleCrewIds.Remove(id);
                    OfficerPool.ReturnVehicle(station, vehicle);
                    ActiveVehicles.RemoveAt(i);
                }
            }

            // The stranded-vehicle sweep runs only on a forced reclaim while no queue coroutine is
            // running, and is given the surviving ActiveVehicles.
            if (forceAll && !_running)
                OfficerPool.RecoverStrandedVehicles(ActiveVehicles, force: true);
        }

        /// <summary>
        /// Keep response cruisers that still carry a living crew visible.
        /// </summary>
        private static void EnsureActiveVehiclesVisible()
        {
            // Runs on every Tick and skips cars that no longer carry living crew.
            for (int i = 0; i < ActiveVehicles.Count; i++)
            {
                var vehicle = ActiveVehicles[i];
                if (vehicle == null || !VehicleHasLivingResponseCrew(vehicle)) continue;
                OfficerPool.EnsureVehicleVisible(vehicle);
            }
        }

        /// <summary>Free leases for downed crew (used before a foot squad / emergency pick).</summary>
        private static void ReleaseDownedCrewLeases()
        {
            // Frees the leases of unusable crew but leaves them in ActiveCrew, where
            // ReapFinishedCrew still releases them after the linger.
            foreach (var officer in ActiveCrew)
            {
                if (officer == null || OfficerPool.IsUsable(officer)) continue;
                OfficerPool.FreeLease(officer);
            }
        }
    }
}
