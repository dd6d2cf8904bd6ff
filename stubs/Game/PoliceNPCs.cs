// Stand-in for the police side of the game's NPCs (Il2CppScheduleOne.NPCs[.Behaviour]): buildings, vehicles, visibility, health, inventory, awareness, and their behaviours.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC
    {
        public NPCInventory Inventory;
        public NPCAwareness Awareness;
        public bool isInBuilding;
        public bool isVisible = true;
        public LandVehicle CurrentVehicle;
        public LandVehicle AssignedVehicle;
        public StaticDoor LastEnteredDoor;

        protected virtual void Awake()
        {
            Movement ??= GetComponent<NPCMovement>();
            Inventory ??= GetComponent<NPCInventory>();
            Awareness ??= GetComponent<NPCAwareness>();
            Avatar ??= GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool visible, bool network = false)
        {
            isVisible = visible;
            Avatar.SetVisible(visible);
        }

        /// <summary>Leaves the building by the door last entered (else its first door).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitBuilding(NPCEnterableBuilding building)
        {
            var door = LastEnteredDoor ?? building.Doors[0];
            isInBuilding = false;
            Movement.Warp(door.AccessPoint.position);
            SetVisible(true);
        }

        public void EnterVehicle(NetworkConnection connection, LandVehicle vehicle)
        {
            if (CurrentVehicle == vehicle) return;
            ExitVehicle();
            if (!vehicle.AddOccupant(this)) return;
            CurrentVehicle = vehicle;
            transform.position = vehicle.transform.position;
        }

        public void ExitVehicle()
        {
            if (CurrentVehicle == null) return;
            CurrentVehicle.RemoveOccupant(this);
            CurrentVehicle = null;
        }

        public AvatarEquippable SetEquippable_Return(string assetPath) => Avatar != null ? Avatar.SetEquippable(assetPath) : null;
    }

    public partial class NPCMovement
    {
        public float MoveSpeedMultiplier = 1f;
        public void Warp(Vector3 position) => transform.position = position;
    }

    public partial class NPCAwareness : MonoBehaviour
    {
        public bool AwarenessActive = true;
        public void SetAwarenessActive(bool active) => AwarenessActive = active;
    }

    public partial class NPCHealth : NetworkBehaviour
    {
        public float Health = 100f;
        public float MaxHealth = 100f;
        public bool IsDead;
        public bool IsKnockedOut;
        public NPC npc => GetComponentInParent<NPC>();

        /// <summary>Damage below zero health kills (lethal) or knocks out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            Health = Mathf.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) Die();
            else KnockOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            IsDead = true;
            Health = 0f;
            if (npc is Police.PoliceOfficer officer && officer.AutoDeactivate) officer.Deactivate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut() => IsKnockedOut = true;

        public void Revive()
        {
            IsDead = false;
            IsKnockedOut = false;
            Health = MaxHealth;
        }
    }

    public partial class NPCInventory : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new();

        /// <summary>Stacks onto a slot of the same item, else fills an empty slot, else adds one.</summary>
        public void InsertItem(ItemInstance item, bool network = true)
        {
            foreach (var slot in ItemSlots)
                if (slot.ItemInstance != null && slot.ItemInstance.Definition == item.Definition) { slot.ItemInstance.Quantity += item.Quantity; return; }
            foreach (var slot in ItemSlots)
                if (slot.ItemInstance == null) { slot.SetStoredItem(item, false); return; }
            var added = new ItemSlot();
            added.SetStoredItem(item, false);
            ItemSlots.Add(added);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>An NPC's behaviour stack; behaviours reach their NPC through it.</summary>
    public partial class NPCBehaviour : MonoBehaviour
    {
        public NPC Npc => GetComponentInParent<NPC>();
    }

    public partial class Behaviour : NetworkBehaviour
    {
        public NPCBehaviour beh;
        public bool Active;
        public NPC Npc => beh != null ? beh.Npc : null;

        protected virtual void Awake() { beh ??= GetComponentInParent<NPCBehaviour>(); }

        public virtual void Enable() => Active = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disable() => Active = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disable_Networked(NetworkConnection conn) => Disable();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate_Networked(NetworkConnection conn) => Active = false;
    }

    public partial class FootPatrolBehaviour : Behaviour
    {
        public Police.PatrolGroup Group;
    }

    public partial class VehiclePatrolBehaviour : Behaviour
    {
        public LandVehicle Vehicle;
        public Police.VehiclePatrolRoute Route;
    }

    public partial class CallPoliceBehaviour : Behaviour
    {
        /// <summary>The call went through: the caller's behaviour ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeCall() => Disable();
    }

    public partial class VehiclePursuitBehaviour : Behaviour
    {
        public PlayerScripts.Player Target;
        public LandVehicle vehicle;
        public Vector3 Destination;
        public bool visionEventReceived;
        public float timeSinceLastSighting;

        public override void Enable()
        {
            base.Enable();
            SetAggressiveDriving(true);
        }

        private void Update()
        {
            if (Active && Target != null) UpdateDestination();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDestination() => Destination = GetPlayerChasePoint();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetPlayerChasePoint() => Target != null ? Target.transform.position : transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAggressiveDriving(bool aggressive)
        {
            var agent = vehicle != null ? vehicle.Agent : null;
            if (agent == null) return;
            agent.Flags.ObstacleMode = aggressive ? Vehicles.AI.DriveFlags.EObstacleMode.IgnoreOnlySquishy : Vehicles.AI.DriveFlags.EObstacleMode.Default;
            agent.Flags.UseRoads = !aggressive;
            agent.Flags.OverriddenSpeed = aggressive ? 80f : 50f;
        }
    }

    /// <summary>An officer's foot pursuit: each frame runs the arrest, non-lethal or lethal step by the target's pursuit level, then the arrest timer.</summary>
    public partial class PursuitBehaviour : Combat.CombatBehaviour
    {
        public PlayerScripts.Player TargetPlayer;
        public AvatarWeapon Weapon_Gun;
        public bool arrestingEnabled = true;
        public float timeWithinArrestRange;
        public bool wasInArrestCircleLastFrame;
        public int leaveArrestCircleCount;
        public float MovementSpeed = 1f;
        public Police.PoliceOfficer officer => Npc as Police.PoliceOfficer;
        public bool IsTargetRecentlyVisible => TargetPlayer != null && TargetPlayer.CrimeData != null && TargetPlayer.CrimeData.TimeSinceSighted < 4.5f;

        private void Update()
        {
            if (!Active || TargetPlayer == null || TargetPlayer.CrimeData == null) return;
            switch (TargetPlayer.CrimeData.CurrentPursuitLevel)
            {
                case PlayerScripts.PlayerCrimeData.EPursuitLevel.Lethal: UpdateLethalBehaviour(); break;
                case PlayerScripts.PlayerCrimeData.EPursuitLevel.NonLethal: UpdateNonLethalBehaviour(); break;
                default: UpdateArrestBehaviour(); break;
            }
            UpdateArrest(Time.deltaTime);
        }

        public void ResetArrestProgress() => timeWithinArrestRange = 0f;

        public void SetMovementSpeed(float speed, string label, int priority) => MovementSpeed = speed;

        /// <summary>Baton chase: no shots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateArrestBehaviour() => MovementSpeed = 1f;

        /// <summary>Taser/baton chase: no gunfire.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateNonLethalBehaviour() => MovementSpeed = 1f;

        /// <summary>Gun out: fires the current weapon whenever it is ready.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLethalBehaviour()
        {
            if (currentWeapon != null && currentWeapon.IsReadyToAttack()) currentWeapon.Attack();
        }

        /// <summary>Within 2.5 m the arrest timer builds the target's arrest progress (full at 1.75 s).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateArrest(float tick)
        {
            if (TargetPlayer == null) return;
            bool inRange = arrestingEnabled && Vector3.Distance(transform.position, TargetPlayer.transform.position) < 2.5f;
            timeWithinArrestRange = inRange ? timeWithinArrestRange + tick : 0f;
            if (inRange) TargetPlayer.CrimeData.SetArrestProgress(timeWithinArrestRange / 1.75f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetIdealRangedWeaponDistance() => base.GetIdealRangedWeaponDistance();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnCurrentWeaponChanged(AvatarWeapon weapon) => Weapon_Gun = weapon ?? Weapon_Gun;
    }
}
