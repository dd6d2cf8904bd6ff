// Stand-in for the police side of the game's vehicles (Il2CppScheduleOne.Vehicles[.AI]): seats, occupants, visibility and drive flags.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public partial class LandVehicle
    {
        public bool IsVisible = true;
        public int Capacity = 4;
        public VehicleSeat[] Seats = new VehicleSeat[0];
        public NPC[] OccupantNPCs;
        public AI.VehicleAgent Agent;
        public GameObject vehicleModel;

        private void Awake()
        {
            Agent ??= GetComponent<AI.VehicleAgent>();
            OccupantNPCs ??= new NPC[Capacity];
        }

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
            if (vehicleModel != null) vehicleModel.SetActive(visible);
        }

        public VehicleSeat GetFirstFreeSeat()
        {
            for (int i = 0; i < Seats.Length && i < OccupantNPCs.Length; i++)
                if (OccupantNPCs[i] == null) return Seats[i];
            return null;
        }

        /// <summary>Seats an NPC in the first free seat; false when full.</summary>
        public bool AddOccupant(NPC npc)
        {
            for (int i = 0; i < OccupantNPCs.Length; i++)
                if (OccupantNPCs[i] == null) { OccupantNPCs[i] = npc; return true; }
            return false;
        }

        public void RemoveOccupant(NPC npc)
        {
            for (int i = 0; i < OccupantNPCs.Length; i++)
                if (OccupantNPCs[i] == npc) OccupantNPCs[i] = null;
        }
    }

    public partial class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
    }
}

namespace Il2CppScheduleOne.Vehicles.AI
{
    public partial class VehicleAgent : MonoBehaviour
    {
        public DriveFlags Flags = new();
    }

    public partial class DriveFlags
    {
        public enum EObstacleMode { Default, IgnoreOnlySquishy, IgnoreAll }
        public EObstacleMode ObstacleMode;
        public bool UseRoads = true;
        public float OverriddenSpeed = 50f;
    }
}
