/*
 * Sorts each police weapon into a WeaponClass and turns that class into ranges, shot pacing, cuff
 * distance and movement speed. The class comes from the officer's assigned loadout path first,
 * then the asset path of the weapon currently held, then the pursuit gun. Pistol is the default
 * when none of these yields a path. Most tuning values read MelonPreferences entries through
 * Entry, which falls back to built-in defaults. Il2Cpp accessors sit inside try/catch blocks, so a
 * failing property gives a default result instead of an exception.
 */
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Loadout;
using PoliceResponseOverhaul.Pooling;

namespace PoliceResponseOverhaul.Response;

/// <summary>Weapon preferences per officer.</summary>
internal static class WeaponTactics
{
    /// <summary>
    /// Uses the configured cuff range, raised to at least 1 (a setting of 0.5 gives 1), or 2.75
    /// when the entry does not exist.
    /// </summary>
    public static float CuffRange =>
        ModConfig.CuffRange != null ? Mathf.Max(1f, ModConfig.CuffRange.Value) : 2.75f;

    /// <summary>
    /// Resolution order is: loadout assignment, then the held weapon's asset path, then the pursuit
    /// gun's asset path, then Pistol. A null officer also yields Pistol.
    /// </summary>
    public static WeaponClass Kind(PoliceOfficer officer)
    {
        if (officer == null) return WeaponClass.Pistol;
        if (LoadoutService.TryGetAssigned(officer, out var path))
            return LoadoutService.Classify(path);
        var combat = officer.GetComponent<CombatBehaviour>() ?? officer.GetComponentInChildren<CombatBehaviour>();
        var weapon = combat != null ? GameAccessCurrent(combat) : null;
        if (weapon != null && !string.IsNullOrEmpty(weapon.AssetPath))
            return LoadoutService.Classify(weapon.AssetPath);
        var pursuit = officer.PursuitBehaviour ?? officer.GetComponent<PursuitBehaviour>() ?? officer.GetComponentInChildren<PursuitBehaviour>();
        if (pursuit?.Weapon_Gun != null && !string.IsNullOrEmpty(pursuit.Weapon_Gun.AssetPath))
            return LoadoutService.Classify(pursuit.Weapon_Gun.AssetPath);
        return WeaponClass.Pistol;
    }

    /// <summary>
    /// When the behaviour belongs to an officer, the officer's resolution wins, so a loadout
    /// assignment outranks the weapon actually held. Only non-officers are classified by their held
    /// weapon.
    /// </summary>
    public static WeaponClass Kind(CombatBehaviour combat)
    {
        var o = OfficerOf(combat);
        if (o != null) return Kind(o);
        var weapon = GameAccessCurrent(combat);
        if (weapon != null && !string.IsNullOrEmpty(weapon.AssetPath))
            return LoadoutService.Classify(weapon.AssetPath);
        return WeaponClass.Pistol;
    }

    /// <summary>
    /// Pistol, and any class not named here, counts as short-range.
    /// </summary>
    public static bool IsLongGun(WeaponClass kind) =>
        kind is WeaponClass.Rifle or WeaponClass.Shotgun or WeaponClass.Smg or WeaponClass.Sniper
            or WeaponClass.Explosive or WeaponClass.Heavy;

    /// <summary>
    /// Preferred stand-off distance for each class, taken from config. Entry ignores values at or
    /// below 0.01.
    /// </summary>
    public static float IdealRange(WeaponClass kind) => kind switch
    {
        WeaponClass.Sniper => Entry(ModConfig.IdealRangeSniper, 7.5f),
        WeaponClass.Rifle => Entry(ModConfig.IdealRangeRifle, 5.5f),
        WeaponClass.Explosive => Entry(ModConfig.IdealRangeExplosive, 6.5f),
        WeaponClass.Heavy => Entry(ModConfig.IdealRangeHeavy, 5.5f),
        WeaponClass.Shotgun => Entry(ModConfig.IdealRangeShotgun, 3.5f),
        WeaponClass.Smg => Entry(ModConfig.IdealRangeSmg, 4f),
        _ => Entry(ModConfig.IdealRangePistol, 3.5f)
    };

    /// <summary>Trim stand-off to the officer's weapon (no-op if target unavailable).</summary>
    public static bool TryIdealRange(CombatBehaviour combat, out float range)
    {
        // Returns false only when no live officer owns the behaviour. Otherwise range starts at
        // the class's ideal distance.
        range = 0f;
        var officer = OfficerOf(combat);
        if (officer == null) return false;
        var kind = Kind(combat);
        float ideal = IdealRange(kind);
        range = ideal;

        Player target = null;
        try
        {
            // The pursuit's TargetPlayer is tried first. If that yields nothing, the generic
            // combat target is used, but only when it is a player.
            if (combat is PursuitBehaviour p) target = p.TargetPlayer;
        }
        catch
        {
            target = null;
        }
        if (target == null)
        {
            try
            {
                var t = combat.Target;
                if (t != null && t.IsPlayer) target = t.AsPlayer;
            }
            catch
            {
                target = null;
            }
        }
        if (target == null) return true;
        Vector3 tp = target.transform.position;
        try
        {
            // The avatar's center point is preferred over the player's root transform when the
            // avatar exists.
            if (target.Avatar != null) tp = target.Avatar.CenterPoint;
        }
        catch { }
        float keep = Vector3.Distance(combat.transform.position, tp);
        // If the target is already closer than ideal, the officer holds at the current distance,
        // but never less than HoldGroundMin (default 2.2). Rifle, ideal 5.5: target at 4 gives 4,
        // at 1.5 gives 2.2, at 8 gives 5.5.
        if (keep < ideal)
            range = Mathf.Max(Entry(ModConfig.HoldGroundMin, 2.2f), keep);
        return true;
    }

    public static void ApplyUseRanges(AvatarWeapon weapon, WeaponClass kind)
    {
        if (weapon == null) return;
        try
        {
            GetUseRange(kind, out float min, out float max);
            // MaxUseRange is replaced only when it is below 60% of the class maximum. Rifle max is
            // 22, so the threshold is 13.2: a weapon at 15 keeps 15, one at 10 becomes 22.
            if (weapon.MaxUseRange < max * 0.6f) weapon.MaxUseRange = max;
            // MinUseRange is lowered to the class minimum, or set when it is unset (0.01 or less).
            // It is never raised.
            if (weapon.MinUseRange > min || weapon.MinUseRange <= 0.01f) weapon.MinUseRange = min;
        }
        catch { }
    }

    /// <summary>
    /// The weapon class is ignored, so every weapon shares the cuff range.
    /// </summary>
    public static float ArrestRange(WeaponClass kind) => CuffRange;

    /// <summary>
    /// Seconds between shots for each class. TuneWeapon uses it as a cooldown floor and SlowFire as
    /// a firing gate.
    /// </summary>
    public static float MinShotInterval(WeaponClass kind) => kind switch
    {
        WeaponClass.Sniper => Entry(ModConfig.ShotIntervalSniper, 0.95f),
        WeaponClass.Rifle => Entry(ModConfig.ShotIntervalRifle, 0.62f),
        WeaponClass.Explosive => Entry(ModConfig.ShotIntervalExplosive, 1.35f),
        WeaponClass.Heavy => Entry(ModConfig.ShotIntervalHeavy, 0.38f),
        WeaponClass.Shotgun => Entry(ModConfig.ShotIntervalShotgun, 0.55f),
        WeaponClass.Smg => Entry(ModConfig.ShotIntervalSmg, 0.22f),
        _ => Entry(ModConfig.ShotIntervalPistol, 0.32f)
    };

    /// <summary>
    /// Same rule as IsLongGun.
    /// </summary>
    public static bool WantsGunCombat(WeaponClass kind) => IsLongGun(kind);

    /// <summary>All officer weapons can attempt a cuff pass (core requirement).</summary>
    public static bool WantsArrest(WeaponClass kind) => true;

    /// <summary>
    /// Returns false inside cuff range so that nearby targets get an arrest attempt. Beyond that
    /// range, only long guns shoot.
    /// </summary>
    public static bool ShouldShootInsteadOfBaton(PursuitBehaviour pursuit)
    {
        if (!IsOfficer(pursuit)) return false;
        if (CanArrestNow(pursuit)) return false;
        return IsLongGun(Kind(pursuit));
    }

    /// <summary>
    /// Whether an officer may act is decided entirely by the pool's live check.
    /// </summary>
    public static bool CanPolice(PoliceOfficer officer) => OfficerPool.IsLive(officer);
    public static bool CanPolice(PursuitBehaviour pursuit) => CanPolice(OfficerOf(pursuit));

    /// <summary>
    /// True when the officer is live and its target player is nearer than the cuff range. A missing
    /// or unreadable target gives false.
    /// </summary>
    public static bool CanArrestNow(PursuitBehaviour pursuit)
    {
        if (pursuit == null || !CanPolice(pursuit)) return false;
        var officer = OfficerOf(pursuit);
        if (officer == null) return false;
        Player player = null;
        try
        {
            player = pursuit.TargetPlayer;
        }
        catch
        {
            player = null;
        }
        if (player == null) return false;
        Vector3 tp = player.Avatar != null ? player.Avatar.CenterPoint : player.transform.position;
        float d = Vector3.Distance(pursuit.transform.position, tp);
        return d < ArrestRange(Kind(officer));
    }

    public static void ApplyCombatStance(PursuitBehaviour pursuit)
    {
        if (pursuit == null || OfficerOf(pursuit) == null) return;
        var kind = Kind(pursuit);
        // Speed multiplier for each class while in combat; heavier weapons move slower.
        float speed = kind switch
        {
            WeaponClass.Sniper => 0.62f,
            WeaponClass.Rifle => 0.72f,
            WeaponClass.Explosive => 0.68f,
            WeaponClass.Heavy => 0.70f,
            WeaponClass.Shotgun => 0.82f,
            WeaponClass.Smg => 0.86f,
            _ => 0.74f
        };
        // The speed is registered under the "combat" key, and any failure is swallowed.
        try { pursuit.SetMovementSpeed(speed, "combat", 8); } catch { }
    }

    /// <summary>Apply equipped weapon distance + fire-rate tuning.</summary>
    public static void TuneWeapon(PoliceOfficer officer, CombatBehaviour combat)
    {
        if (combat == null) return;
        var weapon = GameAccessCurrent(combat);
        if (weapon == null) return;
        // Classification uses the officer, not the combat behaviour. A null officer therefore
        // tunes the weapon as a Pistol.
        var kind = Kind(officer);
        ApplyUseRanges(weapon, kind);
        try
        {
            // The native cooldown is raised to at least 90% of the class interval. For a pistol,
            // 0.32 gives 0.288, so a 0.1 cooldown becomes 0.288 and a 0.5 cooldown is kept.
            float gate = MinShotInterval(kind) * 0.9f;
            if (weapon.CooldownDuration < gate)
                weapon.CooldownDuration = gate;
        }
        catch { }
        var ranged = weapon as AvatarRangedWeapon;
        // A direct cast is tried first, then the Is helper. Non-ranged weapons stop here with only
        // range and cooldown tuned.
        if (ranged == null && !weapon.Is<AvatarRangedWeapon>(out ranged)) return;
        try
        {
            // Sniper, rifle and explosive get both a fire-rate cap and minimum aim times. SMG,
            // shotgun and pistol get only a fire-rate cap. Heavy is left unchanged.
            if (kind == WeaponClass.Sniper)
            {
                if (ranged.MaxFireRate > 1.1f) ranged.MaxFireRate = 1.1f;
                ranged.AimTime_Min = Mathf.Max(ranged.AimTime_Min, 0.35f);
                ranged.AimTime_Max = Mathf.Max(ranged.AimTime_Max, 0.7f);
            }
            else if (kind == WeaponClass.Rifle)
            {
                if (ranged.MaxFireRate > 2.2f) ranged.MaxFireRate = 2.2f;
                ranged.AimTime_Min = Mathf.Max(ranged.AimTime_Min, 0.2f);
                ranged.AimTime_Max = Mathf.Max(ranged.AimTime_Max, 0.45f);
            }
            else if (kind == WeaponClass.Explosive)
            {
                if (ranged.MaxFireRate > 0.8f) ranged.MaxFireRate = 0.8f;
                ranged.AimTime_Min = Mathf.Max(ranged.AimTime_Min, 0.3f);
                ranged.AimTime_Max = Mathf.Max(ranged.AimTime_Max, 0.55f);
            }
            else if (kind == WeaponClass.Smg && ranged.MaxFireRate > 8f) ranged.MaxFireRate = 8f;
            else if (kind == WeaponClass.Shotgun && ranged.MaxFireRate > 1.8f) ranged.MaxFireRate = 1.8f;
            else if (kind == WeaponClass.Pistol && ranged.MaxFireRate > 3.2f) ranged.MaxFireRate = 3.2f;
        }
        catch { }
    }

    /// <summary>Block bursts even when native cooldown is tiny.</summary>
    public static void SlowFire(AvatarWeapon weapon, ref bool ready)
    {
        // Only clears ready, and never sets it. Weapons that are not police weapons pass through
        // untouched.
        if (!ready || !weapon.Alive()) return;
        if (!LoadoutService.IsPoliceWeapon(weapon)) return;
        var kind = WeaponClass.Pistol;
        try
        {
            // Classification here uses the weapon's own asset path, not the officer's loadout.
            if (!string.IsNullOrEmpty(weapon.AssetPath))
                kind = LoadoutService.Classify(weapon.AssetPath);
        }
        catch
        {
            kind = WeaponClass.Pistol;
        }
        float interval = MinShotInterval(kind);
        float cd = 0f;
        try { cd = weapon.CooldownDuration * 1.15f; } catch { }
        // The gate is the larger of the class interval and 115% of the native cooldown. Rifle with
        // a 0.5 cooldown: 0.575 versus 0.62 gives 0.62, so a shot 0.4 s after the last one is
        // blocked.
        float gate = Mathf.Max(interval, cd);
        if (gate <= 0f) return;
        try
        {
            if (Time.time - weapon.LastUseTime < gate) ready = false;
        }
        catch { }
    }

    public static PoliceOfficer OfficerOf(CombatBehaviour combat)
    {
        // Looks for the officer on the pursuit's officer field, then on the same GameObject, then
        // on its parents.
        if (!combat.Alive()) return null;
        if (combat is PursuitBehaviour p)
        {
            try
            {
                var o = p.officer;
                if (o.Alive()) return o;
            }
            catch { }
        }
        try
        {
            var o = combat.GetComponent<PoliceOfficer>();
            if (o.Alive()) return o;
        }
        catch { return null; }
        try
        {
            var o = combat.GetComponentInParent<PoliceOfficer>();
            return o.Alive() ? o : null;
        }
        catch { return null; }
    }

    public static bool IsOfficer(CombatBehaviour combat) => OfficerOf(combat) != null;

    /// <summary>
    /// Minimum and maximum use distances for each class. The default branch covers Pistol and any
    /// unlisted class.
    /// </summary>
    private static void GetUseRange(WeaponClass kind, out float min, out float max)
    {
        switch (kind)
        {
            case WeaponClass.Sniper:
                min = Entry(ModConfig.MinUseSniper, 3f);
                max = Entry(ModConfig.MaxUseSniper, 28f);
                break;
            case WeaponClass.Rifle:
                min = Entry(ModConfig.MinUseRifle, 1.5f);
                max = Entry(ModConfig.MaxUseRifle, 22f);
                break;
            case WeaponClass.Heavy:
                min = Entry(ModConfig.MinUseHeavy, 2f);
                max = Entry(ModConfig.MaxUseHeavy, 20f);
                break;
            case WeaponClass.Explosive:
                min = Entry(ModConfig.MinUseExplosive, 4f);
                max = Entry(ModConfig.MaxUseExplosive, 26f);
                break;
            case WeaponClass.Smg:
                min = Entry(ModConfig.MinUseSmg, 1.2f);
                max = Entry(ModConfig.MaxUseSmg, 15f);
                break;
            case WeaponClass.Shotgun:
                min = Entry(ModConfig.MinUseShotgun, 1f);
                max = Entry(ModConfig.MaxUseShotgun, 12f);
                break;
            default:
                min = Entry(ModConfig.MinUsePistol, 0.8f);
                max = Entry(ModConfig.MaxUsePistol, 14f);
                break;
        }
    }

    private static float Entry(MelonPreferences_Entry<float> entry, float fallback)
    {
        // A missing entry or a value of 0.01 or less gives the fallback, so setting 0 in config
        // means "use the default".
        if (entry == null) return fallback;
        float v = entry.Value;
        return v > 0.01f ? v : fallback;
    }

    /// <summary>Il2Cpp CombatBehaviour.currentWeapon property can throw on some game builds; fall back to reflection field.</summary>
    private static AvatarWeapon GameAccessCurrent(CombatBehaviour combat)
    {
        if (combat == null) return null;
        // If the property throws, the field is read by name through GameAccess instead.
        try { return combat.currentWeapon; } catch { }
        return Helpers.GameAccess.Get<AvatarWeapon>(combat, "currentWeapon");
    }
}
