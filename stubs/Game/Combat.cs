// Stand-in for the game's combat and avatars (Il2CppScheduleOne.Combat, Il2CppScheduleOne.AvatarFramework[.Equipping]): weapons, rig, clothing layers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Combat
{
    /// <summary>Something combat can aim at.</summary>
    public interface ICombatTargetable
    {
        bool IsPlayer { get; }
        PlayerScripts.Player AsPlayer { get; }
    }

    public partial class CombatBehaviour : NPCs.Behaviour.Behaviour
    {
        public AvatarWeapon VirtualPunchWeapon;
        public AvatarWeapon currentWeapon;
        protected AvatarWeapon _defaultWeapon;
        public float GiveUpRange = 20f;
        public float DefaultMovementSpeed = 1f;
        public ICombatTargetable Target;
        public int Hits;

        /// <summary>The RPC: runs its logic directly on the single host.</summary>
        public void SetWeapon(string weaponPath) => RpcLogic___SetWeapon_3615296227(weaponPath);
        public void ClearWeapon() => RpcLogic___ClearWeapon_2166136261();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetWeapon_3615296227(string weaponPath)
        {
            if (currentWeapon != null) ClearWeapon();
            currentWeapon = Npc != null ? Npc.SetEquippable_Return(weaponPath) as AvatarWeapon : null;
            OnCurrentWeaponChanged(currentWeapon);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ClearWeapon_2166136261()
        {
            currentWeapon.Unequip();
            currentWeapon = null;
        }

        private void SucessfulHit() => Hits++;

        public virtual void OnCurrentWeaponChanged(AvatarWeapon weapon) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCombat() => Enable();

        /// <summary>Middle of the current weapon's use range (melee reach without one).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetIdealRangedWeaponDistance() =>
            currentWeapon != null ? (currentWeapon.MinUseRange + currentWeapon.MaxUseRange) * 0.5f : 1.5f;

        public void SetDefaultWeapon(AvatarWeapon weapon) => _defaultWeapon = weapon;

        public void SetTarget(NetworkObject target) => Target = target != null ? target.GetComponent<ICombatTargetable>() : null;

        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            SetTarget(target);
            StartCombat();
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public partial class Avatar : MonoBehaviour
    {
        public Transform HipBone;
        public AvatarSettings CurrentSettings;
        public bool UseCombinedLayer;
        public bool Visible = true;
        public AvatarEquippable CurrentEquippable;
        /// <summary>Body layers set by index: asset path and colour.</summary>
        public readonly Dictionary<int, (string Path, Color Color)> BodyLayers = new();

        public Vector3 CenterPoint => transform.position + Vector3.up;

        public void SetVisible(bool vis) => Visible = vis;
        public void EnableRagdoll(Vector3 force, Vector3 forcePoint) => Ragdolled = true;

        /// <summary>Equips the item at the asset path in the hand (a gun for weapon paths), replacing the current one.</summary>
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null) CurrentEquippable.Unequip();
            var go = new GameObject(assetPath.Substring(assetPath.LastIndexOf('/') + 1));
            go.transform.SetParent(transform, false);
            CurrentEquippable = go.AddComponent<AvatarRangedWeapon>();
            CurrentEquippable.AssetPath = assetPath;
            return CurrentEquippable;
        }

        public void SetBodyLayer(int index, string assetPath, Color color)
        {
            if (string.IsNullOrEmpty(assetPath)) BodyLayers.Remove(index);
            else BodyLayers[index] = (assetPath, color);
        }

        public void ApplyBodyLayerSettings(AvatarSettings settings, int blockedIndex)
        {
            BodyLayers.Clear();
            for (int i = 0; i < settings.BodyLayerSettings.Count; i++)
                BodyLayers[i] = (settings.BodyLayerSettings[i].layerPath, settings.BodyLayerSettings[i].layerTint);
        }
    }

    public partial class AvatarSettings : ScriptableObject
    {
        public partial class LayerSetting { public string layerPath; public Color layerTint; }
        public List<LayerSetting> BodyLayerSettings = new();
    }

    public partial class PoliceBelt : MonoBehaviour { }

    public partial class Accessory : MonoBehaviour
    {
        public Color Color;
        public void ApplyColor(Color col) => Color = col;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public partial class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath;
        public virtual void Unequip() => Destroy(gameObject);
    }

    public partial class AvatarWeapon : AvatarEquippable
    {
        public UnityEvent onSuccessfulHit = new();
        public float MinUseRange;
        public float MaxUseRange = 10f;
        public float CooldownDuration = 0.25f;
        public float LastUseTime = -999f;
        public int Attacks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsReadyToAttack() => Time.time - LastUseTime >= CooldownDuration;

        public void Attack()
        {
            LastUseTime = Time.time;
            Attacks++;
        }
    }

    public partial class AvatarRangedWeapon : AvatarWeapon
    {
        public float MaxFireRate = 5f;
        public float AimTime_Min = 0.1f;
        public float AimTime_Max = 0.2f;
    }
}
