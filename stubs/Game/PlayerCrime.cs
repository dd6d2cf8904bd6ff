// Stand-in for the player's crime timers and arrest, health, inventory and clothing slots (Il2CppScheduleOne.PlayerScripts[.Health]).
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player : Combat.ICombatTargetable
    {
        public string PlayerCode;
        public bool IsArrested;
        public PlayerVelocityCalculator VelocityCalculator;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public float TimeSinceVehicleExit = 999f;
        public LandVehicle CurrentVehicle;
        public bool IsInVehicle => CurrentVehicle != null;
        /// <summary>
        /// Always true here, unlike FishNet, where IsOwner is true only on the client that owns the
        /// object.
        /// </summary>
        public bool IsOwner => true;
        /// <summary>
        /// Adds a NetworkObject when none is found, unlike FishNet, whose NetworkBehaviour only
        /// returns the NetworkObject it belongs to.
        /// </summary>
        public NetworkObject NetworkObject => GetComponent<NetworkObject>() ?? gameObject.AddComponent<NetworkObject>();
        public bool IsPlayer => true;
        public Player AsPlayer => this;

        public static Player GetPlayer(string playerCode) => PlayerList.FirstOrDefault(p => p.PlayerCode == playerCode);

        /// <summary>Cuffed: the pursuit ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Arrest_Client()
        {
            IsArrested = true;
            CrimeData?.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        }
    }

    public partial class PlayerVelocityCalculator : MonoBehaviour
    {
        public Vector3 Velocity;
    }

    /// <summary>Pursuit level, sight timer and arrest progress; a pursuit unseen for PursuitTimeout seconds times out.</summary>
    public partial class PlayerCrimeData : MonoBehaviour
    {
        public const float PursuitTimeout = 30f;
        public Player Player => GetComponentInParent<Player>();
        public float TimeSinceSighted;
        public float CurrentArrestProgress;

        private void Update()
        {
            if (CurrentPursuitLevel == EPursuitLevel.None) return;
            TimeSinceSighted += Time.deltaTime;
            if (TimeSinceSighted >= PursuitTimeout) TimeoutPursuit();
        }

        /// <summary>Full progress arrests the player.</summary>
        public void SetArrestProgress(float progress)
        {
            CurrentArrestProgress = progress;
            if (progress >= 1f && !Player.IsArrested) Player.Arrest_Client();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TimeoutPursuit()
        {
            SetPursuitLevel(EPursuitLevel.None);
            ClearCrimes();
            CurrentArrestProgress = 0f;
        }

        /// <summary>Released from custody.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerFreed() => Player.IsArrested = false;
    }

    public partial class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly System.Collections.Generic.List<ItemInstance> Items = new();

        public void AddItemToInventory(ItemInstance item) => Items.Add(item);

        public uint GetAmountOfItem(string id) =>
            (uint)Items.Where(i => i.Definition != null && i.Definition.ID == id).Sum(i => i.Quantity);

        public void RemoveAmountOfItem(string id, uint amount)
        {
            foreach (var item in Items.Where(i => i.Definition != null && i.Definition.ID == id).ToArray())
            {
                if (amount == 0) break;
                uint take = (uint)Mathf.Min(item.Quantity, (int)amount);
                item.Quantity -= (int)take;
                amount -= take;
                if (item.Quantity <= 0) Items.Remove(item);
            }
        }
    }

    public partial class PlayerClothing
    {
        /// <summary>One slot per clothing slot kind.</summary>
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new(System.Enum.GetValues(typeof(EClothingSlot)).Cast<EClothingSlot>().Select(_ => new ItemSlot()));

        /// <summary>Wears the clothing in the slot of its kind.</summary>
        public void InsertClothing(ClothingInstance clothing)
        {
            var slot = clothing.Definition is ClothingDefinition def ? (int)def.Slot : 0;
            ItemSlots[slot].SetStoredItem(clothing, false);
            RefreshAppearance();
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    public partial class PlayerHealth : NetworkBehaviour
    {
        public const float MAX_HEALTH = 100f;
        public float CurrentHealth = MAX_HEALTH;
        public bool IsAlive = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool flinch = true, bool playBloodMist = true)
        {
            if (!IsAlive) return;
            CurrentHealth = Mathf.Max(0f, CurrentHealth - damage);
            if (CurrentHealth <= 0f) Die();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die() => IsAlive = false;

        public void Revive()
        {
            IsAlive = true;
            CurrentHealth = MAX_HEALTH;
        }
    }
}
