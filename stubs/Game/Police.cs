// Stand-in for the game's police (Il2CppScheduleOne.Police, .Map stations, .Doors): officers, patrol routes and groups, stations with their cruisers.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.Police
{
    public partial class PoliceOfficer : NPC
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();

        public bool AutoDeactivate = true;
        public bool IgnorePlayers;
        public float BodySearchChance = 0.1f;
        public float BodySearchDuration = 5f;
        public PursuitBehaviour PursuitBehaviour;
        public VehiclePursuitBehaviour VehiclePursuitBehaviour;
        public VehiclePatrolBehaviour VehiclePatrolBehaviour;
        public AvatarFramework.PoliceBelt belt;

        protected override void Awake()
        {
            base.Awake();
            PursuitBehaviour ??= GetComponentInChildren<PursuitBehaviour>(true);
            VehiclePursuitBehaviour ??= GetComponentInChildren<VehiclePursuitBehaviour>(true);
            VehiclePatrolBehaviour ??= GetComponentInChildren<VehiclePatrolBehaviour>(true);
            if (!Officers.Contains(this)) Officers.Add(this);
        }

        private void OnDestroy() => Officers.Remove(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => belt ??= Avatar != null ? Avatar.GetComponentInChildren<AvatarFramework.PoliceBelt>(true) : null;

        public void SetIgnorePlayers(bool ignore) => IgnorePlayers = ignore;

        /// <summary>Steps out of the station door onto the street.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            var station = Map.PoliceStation.GetClosestPoliceStation(transform.position);
            if (isInBuilding && station != null) ExitBuilding(station);
            SetVisible(true);
        }

        /// <summary>Back into the closest station: behaviours stop, the car and group are left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            foreach (var b in GetComponentsInChildren<NPCs.Behaviour.Behaviour>(true)) b.Disable();
            var foot = GetComponentInChildren<FootPatrolBehaviour>(true);
            if (foot != null && foot.Group != null) { foot.Group.Members.Remove(this); foot.Group = null; }
            ExitVehicle();
            AssignedVehicle = null;
            var station = Map.PoliceStation.GetClosestPoliceStation(transform.position);
            if (station != null) transform.position = station.transform.position;
            isInBuilding = true;
            SetVisible(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartFootPatrol(PatrolGroup group, bool warpToStartPoint)
        {
            var foot = GetComponentInChildren<FootPatrolBehaviour>(true);
            if (!group.Members.Contains(this)) group.Members.Add(this);
            foot.Group = group;
            foot.Enable();
            isInBuilding = false;
            var points = group.Route.Waypoints;
            if (warpToStartPoint && points.Length > 0) Movement.Warp(points[Mathf.Clamp(group.Route.StartWaypointIndex, 0, points.Length - 1)].position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginFootPursuit_Networked(string playerCode, bool includeColleagues = true)
        {
            PursuitBehaviour.TargetPlayer = Player.GetPlayer(playerCode);
            PursuitBehaviour.Enable();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginVehiclePursuit_Networked(string playerCode, NetworkObject vehicle, bool beginAsSighted)
        {
            VehiclePursuitBehaviour.Target = Player.GetPlayer(playerCode);
            VehiclePursuitBehaviour.vehicle = (vehicle != null ? vehicle.GetComponent<LandVehicle>() : null) ?? CurrentVehicle;
            VehiclePursuitBehaviour.visionEventReceived = beginAsSighted;
            VehiclePursuitBehaviour.Enable();
        }

        public void StartVehiclePatrol(VehiclePatrolRoute route, LandVehicle vehicle)
        {
            VehiclePatrolBehaviour.Route = route;
            VehiclePatrolBehaviour.Vehicle = vehicle;
            VehiclePatrolBehaviour.Enable();
        }
    }

    public partial class FootPatrolRoute : MonoBehaviour
    {
        public string RouteName;
        public Transform[] Waypoints = new Transform[0];
        public int StartWaypointIndex;
    }

    public partial class VehiclePatrolRoute : MonoBehaviour
    {
        public Transform[] Waypoints = new Transform[0];
    }

    public partial class PatrolGroup : Il2CppSystem.Object
    {
        public FootPatrolRoute Route;
        public Il2CppSystem.Collections.Generic.List<NPC> Members = new();

        public PatrolGroup(FootPatrolRoute route) { Route = route; }

        /// <summary>Members stop patrolling and the group empties.</summary>
        public void DisbandGroup()
        {
            foreach (var member in Members.ToArray())
            {
                var foot = member != null ? member.GetComponentInChildren<FootPatrolBehaviour>(true) : null;
                if (foot == null) continue;
                foot.Disable();
                foot.Group = null;
            }
            Members.Clear();
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public partial class NPCEnterableBuilding
    {
        public StaticDoor[] Doors = new StaticDoor[0];

        public StaticDoor GetClosestDoor(Vector3 pos, bool useableOnly) =>
            Doors.Where(d => d != null).OrderBy(d => Vector3.Distance(d.transform.position, pos)).FirstOrDefault();
    }

    /// <summary>A station: officers wait inside, cruisers are parked in its bays.</summary>
    public partial class PoliceStation : NPCEnterableBuilding
    {
        public Transform SpawnPoint;
        public Transform[] VehicleSpawnPoints = new Transform[0];
        public LandVehicle[] PoliceVehicles = new LandVehicle[0];
        public GameObject PoliceVehicleParkingLot;

        public static PoliceStation GetClosestPoliceStation(Vector3 point) =>
            FindObjectsOfType<PoliceStation>().OrderBy(s => Vector3.Distance(s.transform.position, point)).FirstOrDefault();

        /// <summary>Sends out an officer waiting inside (null when none is in).</summary>
        public Police.PoliceOfficer PullOfficer()
        {
            var officer = Police.PoliceOfficer.Officers.ToArray().FirstOrDefault(o => o != null && o.isInBuilding
                && GetClosestPoliceStation(o.transform.position) == this);
            if (officer == null) return null;
            officer.Activate();
            return officer;
        }

        /// <summary>The first parked cruiser, unparked at the first bay.</summary>
        public LandVehicle DeployVehicle()
        {
            bool ok = TryDeployVehicle(out var vehicle, VehicleSpawnPoints.FirstOrDefault());
            return ok ? vehicle : null;
        }

        public bool TryDeployVehicle(out LandVehicle vehicle, Transform spawnPoint)
        {
            vehicle = PoliceVehicles.FirstOrDefault(v => v != null && v.isParked);
            if (vehicle == null) return false;
            vehicle.isParked = false;
            if (spawnPoint != null) vehicle.transform.SetPositionAndRotation(spawnPoint.position, spawnPoint.rotation);
            return true;
        }

        /// <summary>Parks the cruiser back in the lot with everyone out.</summary>
        public void ReturnVehicle(LandVehicle vehicle)
        {
            foreach (var npc in vehicle.OccupantNPCs.ToArray()) if (npc != null) npc.ExitVehicle();
            vehicle.isParked = true;
            if (PoliceVehicleParkingLot != null) vehicle.transform.position = PoliceVehicleParkingLot.transform.position;
        }
    }
}
