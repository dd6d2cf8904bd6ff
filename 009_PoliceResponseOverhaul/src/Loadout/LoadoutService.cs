/*
 * Gives police officers a weapon loadout, scaled health, a movement-speed change and a give-up
 * range, and can later undo all of it. Assign rolls a weapon asset path weighted by archetype,
 * personality, heat and budget, and caches each officer's spawn health, speed, give-up range and
 * pursuit gun by instance ID. ApplyWeapon then equips that path through the combat behaviour or
 * the avatar, binds a per-officer cloned gun into pursuit and syncs the officer's item slots to
 * the equipped gun and its magazine. A coroutine re-applies the weapon a few times after Assign;
 * Restore puts the cached values back and forgets the officer, and Reset drops every record.
 * Add-on weapons are looked up by reflection and used only while MoreGunsAvailable reports the
 * add-on catalog.
 */
using System.Collections.Generic;
using MelonLoader;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.Response;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Registry = Il2CppScheduleOne.Registry;

namespace PoliceResponseOverhaul.Loadout
{
    /// <summary>Assigns random shotguns or full assault loadouts to police officers.</summary>
    public static class LoadoutService
    {
        /// <summary>
        /// Pre-loadout asset path per officer instance ID, taken from the pursuit gun at the first
        /// ApplyWeapon, or the vanilla pistol path when none is readable; Restore re-equips it.
        /// </summary>
        private static readonly Dictionary<int, string> OriginalWeapons = new Dictionary<int, string>();
        /// <summary>
        /// First pursuit Weapon_Gun seen per officer. It is the source for that officer's cloned
        /// gun and is put back on pursuit by Restore.
        /// </summary>
        private static readonly Dictionary<int, AvatarWeapon> OriginalGuns = new Dictionary<int, AvatarWeapon>();
        /// <summary>
        /// Spawn health per officer, read once, so every Assign multiplies this baseline rather
        /// than an already raised value.
        /// </summary>
        private static readonly Dictionary<int, float> OriginalHealth = new Dictionary<int, float>();
        /// <summary>
        /// Give-up range and movement speed as first seen by Assign; Restore writes them back, and
        /// speed changes are always computed from the cached speed.
        /// </summary>
        private static readonly Dictionary<int, float> OriginalGiveUp = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> OriginalSpeed = new Dictionary<int, float>();
        /// <summary>
        /// Weapon path rolled by Assign. Having a key here is what makes HasLoadout true;
        /// ReapplyAssigned and TryGetAssigned read the path.
        /// </summary>
        private static readonly Dictionary<int, string> AssignedWeapons = new Dictionary<int, string>();

        /// <summary>Per-officer gun clones handed to pursuit.</summary>
        private static readonly Dictionary<int, AvatarWeapon> OfficerGunTemplates =
            new Dictionary<int, AvatarWeapon>();

        /// <summary>Instance IDs of weapons we put on officers — never suppress their unequip (death cleanup).</summary>
        private static readonly HashSet<int> PoliceWeaponIds = new HashSet<int>();

        /// <summary>
        /// Drops all per-officer records and the add-on detection state; nothing on the officers
        /// themselves is put back, so Restore must run first if their stats should return.
        /// </summary>
        public static void Reset()
        {
            OriginalWeapons.Clear();
            OriginalGuns.Clear();
            OriginalHealth.Clear();
            OriginalGiveUp.Clear();
            OriginalSpeed.Clear();
            AssignedWeapons.Clear();
            // Clones are created with HideAndDontSave, so they are destroyed here instead of being
            // left behind; a throwing Destroy is swallowed so the loop still clears the rest.
            foreach (var t in OfficerGunTemplates.Values)
            {
                if (t == null)
                    continue;
                try { UnityEngine.Object.Destroy(t.gameObject); } catch { }
            }
            OfficerGunTemplates.Clear();
            PoliceWeaponIds.Clear();
            // Clearing detection makes the next MoreGunsAvailable call probe and log again.
            _moreGunsPresent = null;
            _moreGunsLogged = false;
            _moreGunsWeaponBase = null;
        }

        /// <summary>
        /// Only ever set to true; null means the add-on has not been confirmed yet, so a negative
        /// result is never cached.
        /// </summary>
        private static bool? _moreGunsPresent;
        private static bool _moreGunsLogged;
        /// <summary>
        /// Reflected add-on weapon base type; stays null until found, so the type search repeats
        /// while the add-on is absent.
        /// </summary>
        private static Type _moreGunsWeaponBase;

        /// <summary>True when the MoreGuns mod is installed and its catalog exists (not IL2CPP registry — TryGetItem does not support MoreGuns).</summary>
        public static bool MoreGunsAvailable
        {
            get
            {
                // A confirmed result short-circuits; a miss re-runs the whole probe on every call,
                // which the street coroutine relies on while it polls.
                if (_moreGunsPresent == true)
                    return true;
                var weaponBase = MoreGunsWeaponBase();
                if (weaponBase == null)
                {
                    // The absence message is logged once until Reset clears the flag.
                    if (!_moreGunsLogged)
                    {
                        _moreGunsLogged = true;
                        MelonLogger.Msg("More Guns not detected. Officers will use vanilla pistols and pump shotguns.");
                    }
                    return false;
                }
                // Detection passes if any of these five ids is in the catalog, or if the catalog
                // reports loaded with a non-empty weapon list.
                var ak = FindWeapon("ak47");
                var mini = FindWeapon("minigun");
                var smg = FindWeapon("smg");
                var snipe = FindWeapon("sniper");
                var rpg = FindWeapon("rpg");
                if (ak != null || mini != null || smg != null || snipe != null || rpg != null || WeaponsFinishedLoading(weaponBase))
                {
                    if (_moreGunsPresent != true)
                    {
                        _moreGunsPresent = true;
                        MelonLogger.Msg("More Guns detected. Response and street patrols can equip custom weapons.");
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>Gives street patrols a loadout once More Guns has loaded.</summary>
        public static void EnsureStreetLoadout(PoliceOfficer officer)
        {
            // Street officers get a loadout only once: skipped when one is recorded, when the gate
            // is not live, or when the ambient option is off. The actual assignment waits in a
            // coroutine for the catalog.
            if (officer == null || HasLoadout(officer))
                return;
            if (!PatchGate.IsLive)
                return;
            if (!ModConfig.AmbientMoreGuns.Value)
                return;
            MelonCoroutines.Start(AssignStreetWhenReady(officer));
        }

        private static IEnumerator AssignStreetWhenReady(PoliceOfficer officer)
        {
            // Polls every 0.5 s for up to 45 s (90 polls) and stops early if the officer dies. If
            // the catalog is still missing after the wait, the officer keeps the vanilla gun.
            float waited = 0f;
            while (!MoreGunsAvailable && waited < 45f)
            {
                if (!Utils.Alive(officer))
                    yield break;
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            // HasLoadout is checked again because the combat path may have assigned a loadout
            // during the wait.
            if (!Utils.Alive(officer) || HasLoadout(officer) || !MoreGunsAvailable)
                yield break;
            try
            {
                // Fixed street profile: Veteran gives the default 1.1 health multiplier and a 5%
                // speed gain, and Standard is not in the give-up list, so the range becomes 9999
                // only at four or more stars and otherwise at least 40.
                Assign(officer,
                    OfficerArchetype.Veteran,
                    ResponsePersonality.Standard,
                    HeatTier.Calm,
                    LoadoutTheme.Mixed,
                    new WeaponBudget(1, 1),
                    false);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Street loadout failed: " + ex.Message);
            }
        }

        public static bool HasLoadout(PoliceOfficer officer)
        {
            // True whenever an entry exists, even with an empty path; TryGetAssigned below also
            // requires a non-empty path.
            return officer != null &&
                   AssignedWeapons.TryGetValue(officer.GetInstanceID(), out _);
        }

        public static bool TryGetAssigned(PoliceOfficer officer, out string path)
        {
            path = null;
            return officer != null &&
                   AssignedWeapons.TryGetValue(officer.GetInstanceID(), out path) &&
                   !string.IsNullOrEmpty(path);
        }

        /// <summary>Called the moment the vanilla pursuit begins. Equips a loadout if one was not rolled earlier.</summary>
        public static void EnsureCombatLoadout(PoliceOfficer officer)
        {
            // No budget is passed, so Assign builds its default one; the archetype is rolled with
            // the current heat tier. Failures are logged, never rethrown into the pursuit.
            if (officer == null || HasLoadout(officer) || !PatchGate.IsLive)
                return;

            try
            {
                Assign(officer,
                    RollArchetype(HeatTracker.CurrentTier, ResponsePersonality.Standard),
                    ResponsePersonality.Standard,
                    HeatTracker.CurrentTier,
                    LoadoutTheme.Mixed,
                    null,
                    false);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Combat loadout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Membership in the IDs recorded by BindAssignedGun; a dead weapon or a throwing ID read
        /// gives false.
        /// </summary>
        public static bool IsPoliceWeapon(AvatarWeapon weapon)
        {
            if (!Utils.Alive(weapon))
                return false;
            try
            {
                return PoliceWeaponIds.Contains(weapon.GetInstanceID());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Pursuit/combat can reset the gun — put back the loadout before retarget or aim.</summary>
        public static void ReapplyAssigned(CombatBehaviour combat)
        {
            // The officer is resolved from the combat behaviour; nothing happens without a
            // recorded non-empty path or when combat already holds that path.
            if (!Utils.Alive(combat))
                return;
            var officer = WeaponTactics.OfficerOf(combat);
            if (!TryGetAssigned(officer, out var path))
                return;
            if (AlreadyHolding(combat, path))
                return;
            ApplyWeapon(officer, combat, path);
        }

        /// <summary>
        /// Safe to call more than once per officer: baselines are cached only on the first call, so
        /// health and speed never compound. Steps run in order: cache baselines, scale health, set
        /// give-up range and speed, roll the weapon, record it in the budget and AssignedWeapons,
        /// set armor, equip, then start the re-apply coroutine.
        /// </summary>
        public static void Assign(
            PoliceOfficer officer,
            OfficerArchetype archetype,
            ResponsePersonality personality,
            HeatTier tier,
            LoadoutTheme theme = LoadoutTheme.Mixed,
            WeaponBudget budget = null,
            bool juggernaut = false)
        {
            if (officer == null)
                return;

            // Every per-officer dictionary is keyed by this Unity instance ID.
            var id = officer.GetInstanceID();
            var combat = officer.GetComponent<CombatBehaviour>() ??
                         officer.GetComponentInChildren<CombatBehaviour>();
            var health = officer.GetComponent<NPCHealth>() ??
                         officer.GetComponentInChildren<NPCHealth>();

            // Cached only when absent, so a later Assign sees the spawn values, not values it
            // wrote itself.
            if (combat != null && !OriginalGiveUp.ContainsKey(id))
                OriginalGiveUp[id] = combat.GiveUpRange;
            if (combat != null && !OriginalSpeed.ContainsKey(id))
                OriginalSpeed[id] = combat.DefaultMovementSpeed;
            // Cache spawn baseline before inflating MaxHealth so rebroadcast/reapply never compounds HP.
            if (health != null && !OriginalHealth.ContainsKey(id) && TryReadBaselineHealth(health, out var healthBaseline))
                OriginalHealth[id] = healthBaseline;

            // Example: Elite with a 100 HP baseline gets 220. A juggernaut always gets 2
            // regardless of archetype; Swarm adds 0.2, so a Swarm Rookie gets 0.85 + 0.2 = 1.05.
            float multiplier = archetype switch
            {
                OfficerArchetype.Rookie => 0.85f,
                OfficerArchetype.Enforcer => 1.35f,
                OfficerArchetype.Elite => 2.2f,
                OfficerArchetype.Marksman => 1.05f,
                _ => 1.1f
            };
            if (juggernaut)
                multiplier = 2f;
            else if (personality == ResponsePersonality.Swarm)
                multiplier += 0.2f;

            // Both maximum and current health are set, so every Assign also refills the officer to
            // the new maximum.
            if (health != null && OriginalHealth.TryGetValue(id, out var baseline))
            {
                GameAccess.Set(health, "MaxHealth", baseline * multiplier);
                GameAccess.Set(health, "Health", baseline * multiplier);
            }

            if (combat != null)
            {
                // The listed personalities, juggernauts and four or more stars get a range of
                // 9999. Otherwise the range is at least 40, keeping the current value if it is
                // larger, which after an earlier Assign may already be raised.
                combat.GiveUpRange = juggernaut ||
                                     personality == ResponsePersonality.ShotgunTeam ||
                                     personality == ResponsePersonality.RifleTeam ||
                                     personality == ResponsePersonality.SpecialResponse ||
                                     personality == ResponsePersonality.Swarm ||
                                     personality == ResponsePersonality.Relentless ||
                                     personality == ResponsePersonality.Juggernaut ||
                                     personality == ResponsePersonality.AllHands ||
                                     personality == ResponsePersonality.Panic ||
                                     HeatTracker.Stars >= 4
                    ? 9999f
                    : Mathf.Max(combat.GiveUpRange, 40f);
                // Enforcers move 10% slower and all others 5% faster, relative to the speed
                // cached at the first Assign, so a reassign never compounds it.
                combat.DefaultMovementSpeed = archetype == OfficerArchetype.Enforcer
                    ? OriginalSpeed[id] * 0.9f
                    : OriginalSpeed[id] * 1.05f;
            }

            // Default budget of (99, 99) when the caller supplies none.
            budget ??= new WeaponBudget(99, 99);

            // Juggernauts skip the roll and take JuggernautWeapon's pick.
            var path = juggernaut
                ? JuggernautWeapon()
                : RollWeapon(archetype, personality, tier, theme, budget);
            // The class is parsed back from the path, so a budget shared across calls sees each
            // earlier pick.
            budget.Record(Classify(path));
            // Recorded before equipping, so HasLoadout is true even if the equip steps that follow
            // fail.
            AssignedWeapons[id] = path;

            // Juggernauts always wear armor; other officers wear it when BodyArmor.ShouldWearArmor
            // says so for the rolled path.
            BodyArmor.EquipOfficer(officer, juggernaut || BodyArmor.ShouldWearArmor(officer, archetype, personality, path));
            if (juggernaut)
            {
                JuggernautSquad.Mark(officer);
                BodyArmor.ApplyJuggernautLook(officer);
            }

            // Equips immediately, then the coroutine checks again over the next couple of seconds.
            ApplyWeapon(officer, combat, path);
            MelonCoroutines.Start(ReapplyWeapon(officer, path));
            if (ModConfig.DebugLogging.Value)
                MelonLogger.Msg($"Assigned {path} ({archetype}/{personality}/{tier})");
        }

        /// <summary>
        /// Undoes Assign from the cached values; for an officer never assigned only the armor
        /// removal and the no-op clone cleanup run.
        /// </summary>
        public static void Restore(PoliceOfficer officer)
        {
            if (officer == null)
                return;

            var id = officer.GetInstanceID();
            var combat = officer.GetComponent<CombatBehaviour>() ??
                         officer.GetComponentInChildren<CombatBehaviour>();
            var health = officer.GetComponent<NPCHealth>() ??
                         officer.GetComponentInChildren<NPCHealth>();
            var pursuit = GetPursuit(officer);

            if (combat != null && OriginalGiveUp.TryGetValue(id, out var range))
                combat.GiveUpRange = range;
            if (combat != null && OriginalSpeed.TryGetValue(id, out var speed))
                combat.DefaultMovementSpeed = speed;
            if (health != null && OriginalHealth.TryGetValue(id, out var originalHealth))
            {
                GameAccess.Set(health, "MaxHealth", originalHealth);
                GameAccess.Set(health, "Health", originalHealth);
            }

            // The original gun goes back on pursuit before the clone is destroyed, so pursuit is
            // not left pointing at a destroyed object.
            if (pursuit != null && OriginalGuns.TryGetValue(id, out var gun) && gun != null)
                pursuit.Weapon_Gun = gun;
            DestroyOfficerGunTemplate(id);

            BodyArmor.EquipOfficer(officer, false);

            // Runs while the caches still exist, since ApplyWeapon reads OriginalGuns and
            // OriginalWeapons through its capture and bind steps.
            if (OriginalWeapons.TryGetValue(id, out var path))
                ApplyWeapon(officer, combat, path);

            // Reads OriginalGuns, so it must run before that entry is removed.
            ForgetPoliceWeapons(id);
            OriginalWeapons.Remove(id);
            OriginalGuns.Remove(id);
            OriginalHealth.Remove(id);
            OriginalGiveUp.Remove(id);
            OriginalSpeed.Remove(id);
            AssignedWeapons.Remove(id);
        }

        /// <summary>
        /// Team personalities draw from fixed pairs. Otherwise the elite chance comes from config
        /// with floors of 0.20 for AllHands and 0.22 at five stars; a second roll splits the rest
        /// as Rookie 20%, Marksman 25%, Enforcer 20% and Veteran 35%. Example: elite chance 0.1
        /// gives Rookie 0.9 × 0.2 = 18% overall.
        /// </summary>
        public static OfficerArchetype RollArchetype(HeatTier tier, ResponsePersonality personality)
        {
            if (personality == ResponsePersonality.Juggernaut)
                return UnityEngine.Random.value < 0.5f ? OfficerArchetype.Elite : OfficerArchetype.Enforcer;
            if (personality == ResponsePersonality.RifleTeam)
                return UnityEngine.Random.value < 0.4f ? OfficerArchetype.Elite : OfficerArchetype.Enforcer;
            if (personality == ResponsePersonality.ShotgunTeam)
                return UnityEngine.Random.value < 0.4f ? OfficerArchetype.Elite : OfficerArchetype.Veteran;
            if (personality == ResponsePersonality.SpecialResponse)
                return UnityEngine.Random.value < 0.55f ? OfficerArchetype.Elite : OfficerArchetype.Veteran;

            float eliteChance = ModConfig.EliteOfficerChance.Value;
            if (personality == ResponsePersonality.AllHands)
                eliteChance = Mathf.Max(eliteChance, 0.20f);
            if (HeatTracker.Stars >= 5)
                eliteChance = Mathf.Max(eliteChance, 0.22f);

            if (UnityEngine.Random.value < eliteChance)
                return OfficerArchetype.Elite;

            float roll = UnityEngine.Random.value;
            if (roll < 0.20f)
                return OfficerArchetype.Rookie;
            if (roll < 0.45f)
                return OfficerArchetype.Marksman;
            if (roll < 0.65f)
                return OfficerArchetype.Enforcer;
            return OfficerArchetype.Veteran;
        }

        /// <summary>
        /// RifleTeam and Juggernaut use rifles, ShotgunTeam shotguns, SpecialResponse a coin flip
        /// between the two, and every other personality Mixed.
        /// </summary>
        public static LoadoutTheme ThemeFor(ResponsePersonality personality)
        {
            if (personality == ResponsePersonality.Juggernaut ||
                personality == ResponsePersonality.RifleTeam)
                return LoadoutTheme.Rifles;
            if (personality == ResponsePersonality.ShotgunTeam)
                return LoadoutTheme.Shotguns;
            if (personality == ResponsePersonality.SpecialResponse)
                return UnityEngine.Random.value < 0.5f ? LoadoutTheme.Rifles : LoadoutTheme.Shotguns;
            return LoadoutTheme.Mixed;
        }

        /// <summary>
        /// ClaimRpgSlot is evaluated last in the &amp;&amp; chain, so a slot is claimed only after
        /// the wave size and catalog checks pass.
        /// </summary>
        private static string JuggernautWeapon()
        {
            // An RPG requires a wave of at least four, a catalog entry and a claimed slot.
            // Otherwise the juggernaut gets the heavy weapon, or the vanilla shotgun when the add-on
            // is absent.
            if (MoreGunsAvailable &&
                JuggernautSquad.WaveSize >= JuggernautSquad.MaxJuggernauts &&
                FindWeapon("rpg") != null &&
                JuggernautSquad.ClaimRpgSlot())
                return AvatarPath(FirstId(ModConfig.RpgIds.Value, "rpg"));
            return MoreGunsAvailable
                ? AvatarPath(FirstId(ModConfig.HeavyIds.Value, "minigun"))
                : VanillaShotgunPath();
        }

        /// <summary>
        /// Rifles theme: 15% pistol unless Juggernaut, else PickRifle or a fallback. Shotguns
        /// theme: 85% long gun when the budget allows (possibly an SMG), else pistol. Mixed: heavy,
        /// rifle and sniper rolls need rifle room and the add-on; then shotgun and SMG rolls need
        /// shotgun room; a pistol is the final result.
        /// </summary>
        private static string RollWeapon(
            OfficerArchetype archetype,
            ResponsePersonality personality,
            HeatTier tier,
            LoadoutTheme theme,
            WeaponBudget budget)
        {
            if (theme == LoadoutTheme.Rifles)
            {
                if (personality != ResponsePersonality.Juggernaut &&
                    UnityEngine.Random.value >= 0.85f)
                    return VanillaPistolPath();
                return PickRifle(archetype, tier, budget) ?? FallbackLongGun(budget);
            }

            if (theme == LoadoutTheme.Shotguns)
            {
                if (UnityEngine.Random.value < 0.85f && budget.CanShotgun)
                {
                    if (MoreGunsAvailable && UnityEngine.Random.value < ModConfig.SmgChanceNormal.Value &&
                        FindWeapon("smg") != null)
                        return AvatarPath(FirstId(ModConfig.SmgIds.Value, "smg"));
                    return VanillaShotgunPath();
                }
                return VanillaPistolPath();
            }

            // Tactical personalities switch the rifle and sniper chances to their tactical config
            // values.
            bool tactical = personality == ResponsePersonality.ShotgunTeam ||
                            personality == ResponsePersonality.RifleTeam ||
                            personality == ResponsePersonality.SpecialResponse ||
                            personality == ResponsePersonality.Aggressive;
            // Example: five stars with revenge pending gives 0.05 + 0.05 + 0.10 = 0.20, so a
            // normal rifle chance of 0.3 becomes 0.5; results are clamped to 1.
            float rifleBonus = 0f;
            if (HeatTracker.Stars >= 4)
                rifleBonus += 0.05f;
            if (HeatTracker.Stars >= 5)
                rifleBonus += 0.05f;
            if (HeatTrackerMaybeRevenge())
                rifleBonus += 0.10f;

            float rifleChance = Mathf.Clamp01((tactical ? ModConfig.RifleChanceTactical.Value : ModConfig.RifleChanceNormal.Value) + rifleBonus);
            float sniperChance = Mathf.Clamp01((tactical ? ModConfig.SniperChanceTactical.Value : ModConfig.SniperChanceNormal.Value) + rifleBonus);

            // Each roll is independent, in the order heavy, rifle, sniper; the sniper roll also
            // needs the catalog entry, while the rifle roll does not check the catalog.
            if (budget.CanRifle && MoreGunsAvailable)
            {
                bool heavy = archetype == OfficerArchetype.Elite &&
                             UnityEngine.Random.value < ModConfig.MinigunChanceElite.Value;
                // A second heavy roll for Panic personalities or Dangerous and higher tiers, made
                // only when the Elite roll did not already pick heavy.
                if (!heavy && (personality == ResponsePersonality.Panic || tier >= HeatTier.Dangerous) &&
                    UnityEngine.Random.value < ModConfig.MinigunChancePanic.Value)
                    heavy = true;
                if (heavy)
                    return AvatarPath(FirstId(ModConfig.HeavyIds.Value, "minigun"));

                // The comparison is <=, so a chance of 1 always passes.
                if (UnityEngine.Random.value <= rifleChance)
                    return AvatarPath(FirstId(ModConfig.RifleIds.Value, "ak47"));

                if (UnityEngine.Random.value <= sniperChance && FindWeapon("sniper") != null)
                    return AvatarPath(FirstId(ModConfig.SniperIds.Value, "sniper"));
            }

            // SMG rolls also need shotgun room: both chances are zeroed when the budget has no
            // shotgun space, leaving the pistol.
            float shotgun = ShotgunChance(archetype, personality, tier);
            if (!budget.CanShotgun)
                shotgun = 0f;
            if (UnityEngine.Random.value <= shotgun)
                return VanillaShotgunPath();

            float smg = SmgChance(archetype, personality, tier);
            if (!budget.CanShotgun)
                smg = 0f;
            if (MoreGunsAvailable && UnityEngine.Random.value <= smg && FindWeapon("smg") != null)
                return AvatarPath(FirstId(ModConfig.SmgIds.Value, "smg"));

            return VanillaPistolPath();
        }

        /// <summary>
        /// Returns null when there is no rifle room or no add-on, letting the caller fall back.
        /// Heavy works as in RollWeapon, but its second roll looks only at tier; snipers go only to
        /// Marksman or Elite with a catalog entry, and everyone else gets the first configured
        /// rifle.
        /// </summary>
        private static string PickRifle(OfficerArchetype archetype, HeatTier tier, WeaponBudget budget)
        {
            if (!budget.CanRifle || !MoreGunsAvailable)
                return null;

            bool heavy = archetype == OfficerArchetype.Elite &&
                         UnityEngine.Random.value < ModConfig.MinigunChanceElite.Value;
            if (!heavy && tier >= HeatTier.Dangerous &&
                UnityEngine.Random.value < ModConfig.MinigunChancePanic.Value)
                heavy = true;
            if (heavy)
                return AvatarPath(FirstId(ModConfig.HeavyIds.Value, "minigun"));

            if ((archetype == OfficerArchetype.Marksman || archetype == OfficerArchetype.Elite) &&
                FindWeapon("sniper") != null &&
                UnityEngine.Random.value < ModConfig.SniperChanceNormal.Value)
            {
                return AvatarPath(FirstId(ModConfig.SniperIds.Value, "sniper"));
            }

            return AvatarPath(FirstId(ModConfig.RifleIds.Value, "ak47"));
        }

        /// <summary>
        /// Shotgun when the budget still has shotgun room, otherwise the vanilla pistol.
        /// </summary>
        private static string FallbackLongGun(WeaponBudget budget)
        {
            if (budget.CanShotgun)
                return VanillaShotgunPath();
            return VanillaPistolPath();
        }

        /// <summary>
        /// Substring checks run in priority order, so a path containing both sniper and rifle is
        /// Sniper. Empty or unrecognised paths, such as the vanilla M1911 path, count as Pistol;
        /// "Avatar/Equippables/SMG" gives Smg.
        /// </summary>
        public static WeaponClass Classify(string path)
        {
            if (string.IsNullOrEmpty(path))
                return WeaponClass.Pistol;
            if (path.IndexOf("rpg", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Explosive;
            if (path.IndexOf("minigun", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Heavy;
            if (path.IndexOf("sniper", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Sniper;
            if (path.IndexOf("smg", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Smg;
            if (path.IndexOf("ak47", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("rifle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("m4", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Rifle;
            if (path.IndexOf("shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
                return WeaponClass.Shotgun;
            return WeaponClass.Pistol;
        }

        /// <summary>
        /// Example: a normal chance of 0.3 becomes 0.165 for a Rookie, then 0.245 with the +0.08
        /// for an Aggressive personality or four or more stars.
        /// </summary>
        private static float ShotgunChance(
            OfficerArchetype archetype,
            ResponsePersonality personality,
            HeatTier tier)
        {
            float chance;
            if (archetype == OfficerArchetype.Enforcer)
                chance = ModConfig.ShotgunChanceEnforcer.Value;
            else
                chance = ModConfig.ShotgunChanceNormal.Value;
            if (archetype == OfficerArchetype.Rookie)
                chance *= 0.55f;
            if (personality == ResponsePersonality.ShotgunTeam ||
                personality == ResponsePersonality.RifleTeam ||
                personality == ResponsePersonality.Aggressive ||
                HeatTracker.Stars >= 4)
                chance += 0.08f;
            return Mathf.Clamp01(chance);
        }

        /// <summary>
        /// Same shape as ShotgunChance, using the SMG config values.
        /// </summary>
        private static float SmgChance(OfficerArchetype archetype, ResponsePersonality personality, HeatTier tier)
        {
            float chance = archetype == OfficerArchetype.Enforcer
                ? ModConfig.SmgChanceEnforcer.Value
                : ModConfig.SmgChanceNormal.Value;
            if (archetype == OfficerArchetype.Rookie)
                chance *= 0.55f;
            if (personality == ResponsePersonality.ShotgunTeam ||
                personality == ResponsePersonality.RifleTeam ||
                personality == ResponsePersonality.Aggressive ||
                HeatTracker.Stars >= 4)
                chance += 0.08f;
            return Mathf.Clamp01(chance);
        }

        private static bool HeatTrackerMaybeRevenge()
        {
            return HeatTracker.RevengePending;
        }

        /// <summary>Rookie-style spawns sometimes keep a pistol for a beat — put the loadout back.</summary>
        private static IEnumerator ReapplyWeapon(PoliceOfficer officer, string path)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                yield return new WaitForSeconds(attempt == 0 ? 0.4f : 0.75f);
                if (!Utils.Alive(officer) || OfficerPool.IsKnownDead(officer))
                    yield break;
                var combat = officer.GetComponent<CombatBehaviour>() ??
                             officer.GetComponentInChildren<CombatBehaviour>();
                if (AlreadyHolding(combat, path) || AvatarHolding(officer, path))
                {
                    BindAssignedGun(officer, combat, path);
                    yield break;
                }
                ApplyWeapon(officer, combat, path);
                if (AlreadyHolding(combat, path) || AvatarHolding(officer, path))
                    yield break;
            }
        }

        /// <summary>Low-heat vanilla fallback only.</summary>
        public static void GiveVanillaShotgun(PoliceOfficer officer)
        {
            if (officer == null)
                return;
            if (HasLoadout(officer))
                return;
            var combat = officer.GetComponent<CombatBehaviour>() ??
                         officer.GetComponentInChildren<CombatBehaviour>();
            ApplyWeapon(officer, combat, VanillaShotgunPath());
        }

        /// <summary>
        /// Equips the path through combat first, then through the avatar if combat reports no
        /// current weapon. It then binds pursuit and the default weapon, removes extra hand
        /// weapons, tunes the weapon and syncs the inventory. Dead, known-dead or empty-path calls
        /// do nothing.
        /// </summary>
        private static void ApplyWeapon(PoliceOfficer officer, CombatBehaviour combat, string path)
        {
            if (!Utils.Alive(officer) || string.IsNullOrEmpty(path))
                return;
            if (OfficerPool.IsKnownDead(officer))
                return;
            // A dead combat component is treated as absent, so only the avatar route is tried.
            if (!Utils.Alive(combat))
                combat = null;

            // When the path is already held, only rebinding and inventory sync run; equip,
            // stripping and tuning are skipped.
            if (AlreadyHolding(combat, path) || AvatarHolding(officer, path))
            {
                BindAssignedGun(officer, combat, path);
                SyncPickpocketWeapon(officer, path);
                return;
            }

            // Guns are cached from vanilla pursuit — do not replace with throwaway gun bases.
            CaptureOriginalGun(officer);
            // Capture must come first: afterwards pursuit.Weapon_Gun is the clone carrying the
            // loadout path, and OriginalWeapons would record that path instead of the pre-loadout
            // one.
            BindPursuitGunPath(officer, path);

            AvatarWeapon equipped = null;
            if (combat != null)
            {
                try
                {
                    // A SetWeapon failure is only logged; the currentWeapon read below decides
                    // whether the avatar fallback runs.
                    combat.SetWeapon(path);
                }
                catch (Exception ex)
                {
                    if (ModConfig.DebugLogging.Value)
                        MelonLogger.Warning($"SetWeapon({path}) failed: {ex.Message}");
                }
                equipped = GameAccess.Get<AvatarWeapon>(combat, "currentWeapon");
            }

            // Pursuit equip path sometimes returns before assigning currentWeapon — equip avatar gun now.
            if (equipped == null && Utils.Alive(officer.Avatar))
            {
                try
                {
                    officer.Avatar.SetEquippable(path);
                }
                catch
                {
                    // field setters sometimes throw on last frame
                }
                // Adopts whatever the avatar now holds and writes it into combat's currentWeapon.
                equipped = AdoptAvatarWeapon(officer, combat, path);
            }

            // Bind runs before the strip so pursuit and the default weapon point at the new gun,
            // and the strip keeps only the avatar's current equippable.
            BindAssignedGun(officer, combat, path);
            StripExtraHandWeapons(officer);
            WeaponTactics.TuneWeapon(officer, combat);
            SyncPickpocketWeapon(officer, path);
        }

        /// <summary>
        /// Case-insensitive asset-path comparison; a weapon with an empty asset path never matches,
        /// and any read error counts as not holding.
        /// </summary>
        private static bool AlreadyHolding(CombatBehaviour combat, string path)
        {
            if (!Utils.Alive(combat) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                var cur = combat.currentWeapon;
                return cur != null && !string.IsNullOrEmpty(cur.AssetPath) &&
                       string.Equals(cur.AssetPath, path, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same comparison against the avatar's current equippable instead of combat's current
        /// weapon.
        /// </summary>
        private static bool AvatarHolding(PoliceOfficer officer, string path)
        {
            if (!Utils.Alive(officer?.Avatar) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                var cur = officer.Avatar.CurrentEquippable;
                return cur != null && !string.IsNullOrEmpty(cur.AssetPath) &&
                       string.Equals(cur.AssetPath, path, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills each cache only once per officer. OriginalGuns needs a pursuit behaviour;
        /// OriginalWeapons falls back to the vanilla pistol path when the pursuit gun or its asset
        /// path is missing.
        /// </summary>
        private static void CaptureOriginalGun(PoliceOfficer officer)
        {
            int id = officer.GetInstanceID();
            var pursuit = GetPursuit(officer);
            if (!OriginalGuns.ContainsKey(id) && pursuit != null)
                OriginalGuns[id] = pursuit.Weapon_Gun;
            if (OriginalWeapons.TryGetValue(id, out _))
                return;
            string basePath = VanillaPistolPath();
            var gun = pursuit != null ? pursuit.Weapon_Gun : null;
            if (gun != null && !string.IsNullOrEmpty(gun.AssetPath))
                basePath = gun.AssetPath;
            OriginalWeapons[id] = basePath;
        }

        /// <summary>Ensure pursuit uses our loadout gun, not a random pool base from Pursuit init/Rebroadcast.</summary>
        private static void BindPursuitGunPath(PoliceOfficer officer, string path)
        {
            // Uses the cached original gun when it is still alive, otherwise the pursuit's current
            // gun, caching it if nothing was cached; with neither there is no clone and pursuit is
            // left as is.
            if (officer == null || string.IsNullOrEmpty(path))
                return;
            var pursuit = GetPursuit(officer);
            if (pursuit == null)
                return;
            int id = officer.GetInstanceID();
            AvatarWeapon original = null;
            if (OriginalGuns.TryGetValue(id, out var saved) && Utils.Alive(saved))
                original = saved;
            else if (Utils.Alive(pursuit.Weapon_Gun))
                original = pursuit.Weapon_Gun;
            if (original == null)
                return;
            if (!OriginalGuns.ContainsKey(id) && Utils.Alive(original))
                OriginalGuns[id] = original;
            var template = GetOrCreateOfficerGunTemplate(id, original, path);
            if (template == null)
                return;
            // Written only when different, so repeated binds leave pursuit untouched.
            if (!ReferenceEquals(pursuit.Weapon_Gun, template))
                pursuit.Weapon_Gun = template;
        }

        /// <summary>One mutable gun per officer — pursuit keeps this object alive instead of swapping to a base pool entry.</summary>
        private static AvatarWeapon GetOrCreateOfficerGunTemplate(int officerId, AvatarWeapon source, string path)
        {
            // An existing live clone is reused and just retargeted to the new path, so each
            // officer keeps a single clone across reassignments; a throwing property setter falls
            // back to GameAccess.
            if (OfficerGunTemplates.TryGetValue(officerId, out var existing) && Utils.Alive(existing))
            {
                try
                {
                    if (!string.Equals(existing.AssetPath, path, StringComparison.OrdinalIgnoreCase))
                        existing.AssetPath = path;
                }
                catch
                {
                    GameAccess.Set(existing, "AssetPath", path);
                }
                return existing;
            }

            // Clones from the cached original when it is alive rather than from the passed gun,
            // which may itself be an earlier clone.
            var template = source;
            if (OriginalGuns.TryGetValue(officerId, out var orig) && Utils.Alive(orig))
                template = orig;

            AvatarWeapon clone = null;
            try
            {
                clone = UnityEngine.Object.Instantiate(template);
                clone.name = $"{template.name}_PRO_{officerId}";
                // HideAndDontSave keeps the clone out of the hierarchy and out of scene unloading,
                // which is why DestroyOfficerGunTemplate and Reset destroy it explicitly.
                clone.gameObject.hideFlags = HideFlags.HideAndDontSave;
                // The clone carries the loadout path, so path comparisons and pursuit's equip see
                // the loadout gun.
                clone.AssetPath = path;
            }
            catch (Exception ex)
            {
                if (ModConfig.DebugLogging.Value)
                    MelonLogger.Warning("Officer gun template clone failed: " + ex.Message);
                // Returning null makes BindPursuitGunPath leave pursuit's gun unchanged.
                return null;
            }

            OfficerGunTemplates[officerId] = clone;
            return clone;
        }

        private static void DestroyOfficerGunTemplate(int officerId)
        {
            if (!OfficerGunTemplates.TryGetValue(officerId, out var clone))
                return;
            // The entry is removed before Destroy, so a throwing Destroy still leaves the
            // dictionary consistent.
            OfficerGunTemplates.Remove(officerId);
            if (clone == null)
                return;
            try
            {
                UnityEngine.Object.Destroy(clone.gameObject);
            }
            catch
            {
                // best-effort prefab clone cleanup
            }
        }

        /// <summary>
        /// Rebinds pursuit, fills an empty asset path on combat's current weapon, makes the pursuit
        /// gun (or the current weapon when pursuit has none) combat's default weapon, and records
        /// the current weapon's ID.
        /// </summary>
        private static void BindAssignedGun(PoliceOfficer officer, CombatBehaviour combat, string path)
        {
            BindPursuitGunPath(officer, path);

            var current = combat != null ? GameAccess.Get<AvatarWeapon>(combat, "currentWeapon") : null;
            if (current != null && string.IsNullOrEmpty(current.AssetPath))
            {
                try { current.AssetPath = path; }
                catch { GameAccess.Set(current, "AssetPath", path); }
            }

            // Pursuit expects current == Weapon_Gun base; mismatch aborts combat and triggers unequip/respawn loops.
            AvatarWeapon baseGun = null;
            var pursuit = GetPursuit(officer);
            if (pursuit != null && Utils.Alive(pursuit.Weapon_Gun))
                baseGun = pursuit.Weapon_Gun;
            else
                baseGun = current;

            if (combat != null && baseGun != null)
            {
                try
                {
                    combat.SetDefaultWeapon(baseGun);
                }
                catch
                {
                    // _defaultWeapon is IL2CPP-private.
                    GameAccess.Set(combat, "_defaultWeapon", baseGun);
                }
            }

            if (current != null)
            {
                // The ID recorded is the current equipped weapon's, which is what IsPoliceWeapon
                // is later asked about.
                try { PoliceWeaponIds.Add(current.GetInstanceID()); } catch { }
            }
        }

        /// <summary>Avatar equips before asset paths always existed — bind whatever is actually in rig slot.</summary>
        private static AvatarWeapon AdoptAvatarWeapon(PoliceOfficer officer, CombatBehaviour combat, string path)
        {
            if (!Utils.Alive(officer?.Avatar))
                return null;
            AvatarEquippable equippable = null;
            try
            {
                equippable = officer.Avatar.CurrentEquippable;
            }
            catch
            {
                return null;
            }
            if (!Utils.Alive(equippable))
                return null;

            var gun = equippable as AvatarWeapon;
            if (gun == null)
            {
                try
                {
                    gun = equippable.GetComponent<AvatarWeapon>();
                }
                catch
                {
                    // not a weapon
                }
            }
            if (!Utils.Alive(gun))
                return null;

            // Only an empty asset path is filled, so a weapon already carrying a path keeps it.
            if (string.IsNullOrEmpty(gun.AssetPath))
            {
                try { gun.AssetPath = path; }
                catch { GameAccess.Set(gun, "AssetPath", path); }
            }

            try
            {
                // Guarantees the hit event field is non-null before the gun is handed to combat;
                // the reflective set is the fallback when the property throws.
                if (gun.onSuccessfulHit == null)
                    gun.onSuccessfulHit = new UnityEngine.Events.UnityEvent();
            }
            catch
            {
                // AvatarWeapon field issues on last frame
                try { GameAccess.Set(gun, "onSuccessfulHit", new UnityEngine.Events.UnityEvent()); }
                catch { }
            }

            // Written through GameAccess, so combat reports this gun as its current weapon.
            if (combat != null)
                GameAccess.Set(combat, "currentWeapon", gun);

            return gun;
        }

        /// <summary>
        /// Keeps the current equippable and anything parented under it and destroys every other
        /// AvatarWeapon under the avatar, inactive ones included; Unequip is the fallback when
        /// Destroy throws. Nothing happens with one weapon or none.
        /// </summary>
        private static void StripExtraHandWeapons(PoliceOfficer officer)
        {
            if (!Utils.Alive(officer?.Avatar))
                return;
            AvatarEquippable keep = null;
            try
            {
                keep = officer.Avatar.CurrentEquippable;
            }
            catch
            {
                return;
            }

            AvatarWeapon[] all = null;
            try
            {
                all = officer.Avatar.gameObject
                    .GetComponentsInChildren<AvatarWeapon>(true);
            }
            catch
            {
                return;
            }
            if (all == null || all.Length <= 1)
                return;

            for (int i = 0; i < all.Length; i++)
            {
                var w = all[i];
                if (!Utils.Alive(w))
                    continue;
                if (keep != null && (ReferenceEquals(w, keep) || w.transform.IsChildOf(keep.transform)))
                    continue;
                try
                {
                    UnityEngine.Object.Destroy(w.gameObject);
                }
                catch
                {
                    try { w.Unequip(); } catch { }
                }
            }
        }

        /// <summary>Vanilla NPC death drops gun + one mag from item slots (NPC.CreateDeathLootDrop).</summary>
        private static void SyncPickpocketWeapon(PoliceOfficer officer, string avatarPath)
        {
            if (!Utils.Alive(officer) || string.IsNullOrEmpty(avatarPath))
                return;

            var itemId = ItemIdFromAvatarPath(avatarPath);
            if (string.IsNullOrEmpty(itemId))
                return;

            NPCInventory inventory = null;
            try { inventory = officer.Inventory; } catch { inventory = null; }
            inventory ??= officer.GetComponent<NPCInventory>() ??
                         officer.GetComponentInChildren<NPCInventory>(true);

            if (inventory?.ItemSlots == null)
                return;

            // Example: "Avatar/Equippables/PumpShotgun" becomes the configured shotgun ID, and its
            // magazine resolves to "shotgunshell" when that item is registered.
            ReplaceInventoryItem(inventory, itemId, IsGunItemId, "gun");

            var magId = ResolveMagIdForGun(itemId);
            if (!string.IsNullOrEmpty(magId))
                ReplaceInventoryItem(inventory, magId, IsMagazineItemId, "mag");
            else
                ClearInventoryItems(inventory, IsMagazineItemId);
        }

        /// <summary>
        /// Changes at most one slot: the first slot matching the category is left alone if it
        /// already holds this ID, otherwise it is overwritten. If no slot matches or every
        /// overwrite fails, the item is inserted instead. Unregistered IDs do nothing.
        /// </summary>
        private static void ReplaceInventoryItem(
            NPCInventory inventory,
            string itemId,
            Func<string, bool> slotMatcher,
            string label)
        {
            if (inventory?.ItemSlots == null || string.IsNullOrEmpty(itemId) || slotMatcher == null)
                return;

            var definition = ResolveItemDefinition(itemId);
            if (definition == null)
            {
                if (ModConfig.DebugLogging.Value)
                    MelonLogger.Warning($"Pickpocket sync: no registry item '{itemId}' ({label}).");
                return;
            }

            // The instance is built before scanning, so it is ready for either the overwrite or
            // the insert.
            var targetInstance = CreateDefaultInstance(definition, AmmoStackSize(itemId));
            if (targetInstance == null)
                return;

            bool replaced = false;
            try
            {
                for (int i = 0; i < inventory.ItemSlots.Count; i++)
                {
                    var slot = inventory.ItemSlots[i];
                    if (slot == null || slot.Quantity <= 0 || slot.ItemInstance?.Definition == null)
                        continue;

                    var slotId = ReadItemId(slot.ItemInstance.Definition);
                    if (!slotMatcher(slotId))
                        continue;

                    // Already holding the same ID counts as done; its quantity is left as it is.
                    if (string.Equals(slotId, itemId, StringComparison.OrdinalIgnoreCase))
                    {
                        replaced = true;
                        break;
                    }

                    // If the overwrite fails, the loop moves on to the next matching slot.
                    if (TrySetSlotItem(inventory, slot, targetInstance))
                    {
                        replaced = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ModConfig.DebugLogging.Value)
                    MelonLogger.Warning($"Pickpocket {label} replace failed: {ex.Message}");
            }

            if (!replaced)
            {
                // Do not use SetItemDataForIndex(0) — loadout gun swaps are routing-only (see OfficerItemSlotFix).
                try
                {
                    inventory.InsertItem(targetInstance, true);
                }
                catch
                {
                    try { GameAccess.Call(inventory, "InsertItem", targetInstance, true); }
                    catch (Exception ex)
                    {
                        if (ModConfig.DebugLogging.Value)
                            MelonLogger.Warning($"Pickpocket {label} insert failed: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Clears every slot whose item matches, not just the first; the outer catch ends the pass
        /// if the slot list throws.
        /// </summary>
        private static void ClearInventoryItems(NPCInventory inventory, Func<string, bool> slotMatcher)
        {
            if (inventory?.ItemSlots == null || slotMatcher == null)
                return;

            try
            {
                for (int i = 0; i < inventory.ItemSlots.Count; i++)
                {
                    var slot = inventory.ItemSlots[i];
                    if (slot == null || slot.Quantity <= 0 || slot.ItemInstance?.Definition == null)
                        continue;
                    if (!slotMatcher(ReadItemId(slot.ItemInstance.Definition)))
                        continue;
                    try { slot.ClearStoredInstance(false); }
                    catch { GameAccess.Call(slot, "ClearStoredInstance", false); }
                }
            }
            catch
            {
                // inventory layout changed mid-frame
            }
        }

        private static ItemInstance CreateDefaultInstance(ItemDefinition definition, int quantity = 1)
        {
            if (definition == null)
                return null;
            // Quantity is at least 1, even for zero or negative requests.
            int q = Mathf.Max(1, quantity);
            try
            {
                return definition.GetDefaultInstance(q);
            }
            catch
            {
                try { return GameAccess.Call<ItemInstance>(definition, "GetDefaultInstance", q); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Shotgun shells come as a stack of 12; every other item is created singly.
        /// </summary>
        private static int AmmoStackSize(string itemId)
        {
            if (string.Equals(itemId, "shotgunshell", StringComparison.OrdinalIgnoreCase))
                return 12;
            return 1;
        }

        /// <summary>
        /// Fallback chain: direct set, reflective set, then clear the slot and insert into the
        /// inventory, directly or by reflection. The inserted item may land in another slot; false
        /// only when every step throws.
        /// </summary>
        private static bool TrySetSlotItem(NPCInventory inventory, ItemSlot slot, ItemInstance instance)
        {
            try
            {
                slot.SetStoredItem(instance, false);
                return true;
            }
            catch
            {
                try { GameAccess.Call(slot, "SetStoredItem", instance, false); return true; }
                catch
                {
                    try { slot.ClearStoredInstance(false); }
                    catch { GameAccess.Call(slot, "ClearStoredInstance", false); }
                    try { inventory.InsertItem(instance, true); return true; }
                    catch
                    {
                        try { GameAccess.Call(inventory, "InsertItem", instance, true); return true; }
                        catch { return false; }
                    }
                }
            }
        }

        /// <summary>
        /// Order: the gun definition's Equippable.Magazine if it is registered, shotgun shells for
        /// pump shotgun IDs, then gunId + "mag", then "pumpshotgunmag" for PumpShotgun, else null.
        /// Example: "ak47" with no readable magazine gives "ak47mag" if that item is registered.
        /// </summary>
        private static string ResolveMagIdForGun(string gunId)
        {
            if (string.IsNullOrEmpty(gunId))
                return null;

            var gunDef = ResolveItemDefinition(gunId);
            if (gunDef != null)
            {
                try
                {
                    var equip = GameAccess.Get<object>(gunDef, "Equippable");
                    if (equip != null)
                    {
                        var mag = GameAccess.Get<ItemDefinition>(equip, "Magazine");
                        var magId = ReadItemId(mag);
                        if (!string.IsNullOrEmpty(magId) && ResolveItemDefinition(magId) != null)
                            return magId;
                    }
                }
                catch { }
            }

            if (IsVanillaPumpShotgunId(gunId))
            {
                if (ResolveItemDefinition("shotgunshell") != null)
                    return "shotgunshell";
            }

            var fallback = gunId + "mag";
            if (ResolveItemDefinition(fallback) != null)
                return fallback;

            if (string.Equals(gunId, "PumpShotgun", StringComparison.OrdinalIgnoreCase))
            {
                var pump = "pumpshotgunmag";
                if (ResolveItemDefinition(pump) != null)
                    return pump;
            }

            return null;
        }

        /// <summary>
        /// Three hard-coded IDs, compared case-insensitively, plus the configured vanilla shotgun
        /// ID.
        /// </summary>
        private static bool IsVanillaPumpShotgunId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            if (string.Equals(id, "PumpShotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "pumpshotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "shotgun", StringComparison.OrdinalIgnoreCase))
                return true;
            return MatchesConfiguredId(id, ModConfig.VanillaShotgunId.Value);
        }

        /// <summary>
        /// Tries the registry instance's _GetItem, then the static GetItem, then _GetItem by
        /// reflection; returns null if none succeeds.
        /// </summary>
        private static ItemDefinition ResolveItemDefinition(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            try
            {
                if (Registry.Instance != null)
                {
                    var fromInstance = Registry.Instance._GetItem(id, false);
                    if (fromInstance != null)
                        return fromInstance;
                }
            }
            catch { }
            try
            {
                return Registry.GetItem(id);
            }
            catch
            {
                // fall through
            }
            try
            {
                return GameAccess.Call<ItemDefinition>(Registry.Instance, "_GetItem", id, false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the text after the last slash; a trailing slash keeps the whole path. Known add-on
        /// leaves map to the first configured ID; for the shotgun, the first registered of the
        /// configured ID, "pumpshotgun" and "PumpShotgun" wins. Unknown leaves are returned as they
        /// are, e.g. "Avatar/Equippables/SMG" gives the first SMG ID or "smg".
        /// </summary>
        private static string ItemIdFromAvatarPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            var leaf = path;
            int slash = path.LastIndexOf('/');
            if (slash >= 0 && slash < path.Length - 1)
                leaf = path.Substring(slash + 1);

            if (string.Equals(leaf, "AK47", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "ak47", StringComparison.OrdinalIgnoreCase))
                return FirstId(ModConfig.RifleIds.Value, "ak47");
            if (string.Equals(leaf, "MiniGun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "minigun", StringComparison.OrdinalIgnoreCase))
                return FirstId(ModConfig.HeavyIds.Value, "minigun");
            if (string.Equals(leaf, "SMG", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "smg", StringComparison.OrdinalIgnoreCase))
                return FirstId(ModConfig.SmgIds.Value, "smg");
            if (string.Equals(leaf, "Sniper", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "sniper", StringComparison.OrdinalIgnoreCase))
                return FirstId(ModConfig.SniperIds.Value, "sniper");
            if (string.Equals(leaf, "RPG", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "rpg", StringComparison.OrdinalIgnoreCase))
                return FirstId(ModConfig.RpgIds.Value, "rpg");
            if (string.Equals(leaf, "M1911", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "m1911", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(ModConfig.VanillaPistolId.Value)
                    ? "m1911"
                    : ModConfig.VanillaPistolId.Value;
            if (string.Equals(leaf, "PumpShotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "shotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(leaf, "pumpshotgun", StringComparison.OrdinalIgnoreCase))
            {
                var shot = ModConfig.VanillaShotgunId.Value;
                if (string.IsNullOrWhiteSpace(shot))
                    shot = "PumpShotgun";
                if (ResolveItemDefinition(shot) != null)
                    return shot;
                if (ResolveItemDefinition("pumpshotgun") != null)
                    return "pumpshotgun";
                if (ResolveItemDefinition("PumpShotgun") != null)
                    return "PumpShotgun";
                return shot;
            }
            return leaf;
        }

        /// <summary>
        /// A gun is any hard-coded vanilla or add-on ID or any ID in the configured lists, all
        /// case-insensitive.
        /// </summary>
        private static bool IsGunItemId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            if (string.Equals(id, "m1911", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "PumpShotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "shotgun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "ak47", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "minigun", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "smg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "sniper", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "rpg", StringComparison.OrdinalIgnoreCase))
                return true;
            return MatchesConfiguredId(id, ModConfig.RifleIds.Value) ||
                   MatchesConfiguredId(id, ModConfig.HeavyIds.Value) ||
                   MatchesConfiguredId(id, ModConfig.SmgIds.Value) ||
                   MatchesConfiguredId(id, ModConfig.SniperIds.Value) ||
                   MatchesConfiguredId(id, ModConfig.RpgIds.Value) ||
                   MatchesConfiguredId(id, ModConfig.VanillaPistolId.Value) ||
                   MatchesConfiguredId(id, ModConfig.VanillaShotgunId.Value);
        }

        /// <summary>
        /// Matches a "mag" suffix, "magazine" anywhere, shotgun shells, or the vanilla pistol's
        /// resolved magazine. That last check runs registry lookups on every call.
        /// </summary>
        private static bool IsMagazineItemId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            if (id.EndsWith("mag", StringComparison.OrdinalIgnoreCase))
                return true;
            if (id.IndexOf("magazine", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (string.Equals(id, "shotgunshell", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "shotgunshells", StringComparison.OrdinalIgnoreCase))
                return true;

            var pistol = string.IsNullOrWhiteSpace(ModConfig.VanillaPistolId.Value)
                ? "m1911"
                : ModConfig.VanillaPistolId.Value;
            var pistolMag = ResolveMagIdForGun(pistol);
            return !string.IsNullOrEmpty(pistolMag) &&
                   string.Equals(id, pistolMag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The list is split on commas and semicolons; entries are trimmed and compared
        /// case-insensitively, and a blank list matches nothing.
        /// </summary>
        private static bool MatchesConfiguredId(string id, string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return false;
            var parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (string.Equals(part.Trim(), id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the ID property, then falls back to reflective reads of "ID" and "id"; may return
        /// null or empty.
        /// </summary>
        private static string ReadItemId(ItemDefinition definition)
        {
            if (definition == null)
                return null;

            try
            {
                if (!string.IsNullOrEmpty(definition.ID))
                    return definition.ID;
            }
            catch { }

            var id = GameAccess.Get<string>(definition, "ID");
            if (string.IsNullOrEmpty(id))
                id = GameAccess.Get<string>(definition, "id");
            return id;
        }

        /// <summary>
        /// Only the cached original pursuit gun's ID is removed; nothing happens when no original
        /// was cached.
        /// </summary>
        private static void ForgetPoliceWeapons(int officerId)
        {
            if (OriginalGuns.TryGetValue(officerId, out var gun) && gun != null)
            {
                try { PoliceWeaponIds.Remove(gun.GetInstanceID()); } catch { }
            }
        }

        /// <summary>
        /// Pursuit property first, then a component on the officer or its children.
        /// </summary>
        private static PursuitBehaviour GetPursuit(PoliceOfficer officer)
        {
            if (officer == null)
                return null;
            return officer.PursuitBehaviour ??
                   officer.GetComponent<PursuitBehaviour>() ??
                   officer.GetComponentInChildren<PursuitBehaviour>();
        }

        /// <summary>
        /// Always true for a non-null component. Uses MaxHealth when positive, else current Health,
        /// else 100; for example MaxHealth 0 and Health 0 give 100.
        /// </summary>
        private static bool TryReadBaselineHealth(NPCHealth health, out float baseline)
        {
            baseline = 0f;
            if (health == null)
                return false;
            try
            {
                baseline = health.MaxHealth;
                if (baseline > 0f)
                    return true;
            }
            catch
            {
            }
            try
            {
                baseline = health.Health;
            }
            catch
            {
                baseline = 100f;
            }
            if (baseline <= 0f)
                baseline = 100f;
            return true;
        }

        /// <summary>
        /// A configured "m1911" in any case maps to the "M1911" asset name; other IDs are appended
        /// as written.
        /// </summary>
        private static string VanillaPistolPath()
        {
            var id = ModConfig.VanillaPistolId.Value;
            if (string.Equals(id, "m1911", StringComparison.OrdinalIgnoreCase))
                return "Avatar/Equippables/M1911";
            return "Avatar/Equippables/" + id;
        }

        /// <summary>
        /// A blank ID falls back to PumpShotgun, and a value already starting with "Avatar/" is
        /// used as a full path.
        /// </summary>
        private static string VanillaShotgunPath()
        {
            var id = ModConfig.VanillaShotgunId.Value;
            if (string.IsNullOrWhiteSpace(id))
                id = "PumpShotgun";
            if (id.StartsWith("Avatar/", StringComparison.OrdinalIgnoreCase))
                return id;
            return "Avatar/Equippables/" + id;
        }

        /// <summary>
        /// The five add-on IDs map case-insensitively to their capitalised asset names; any other
        /// ID is appended as given.
        /// </summary>
        private static string AvatarPath(string moreGunsId)
        {
            switch (moreGunsId?.ToLowerInvariant())
            {
                case "ak47":
                    return "Avatar/Equippables/AK47";
                case "minigun":
                    return "Avatar/Equippables/MiniGun";
                case "smg":
                    return "Avatar/Equippables/SMG";
                case "sniper":
                    return "Avatar/Equippables/Sniper";
                case "rpg":
                    return "Avatar/Equippables/RPG";
                default:
                    return "Avatar/Equippables/" + moreGunsId;
            }
        }

        /// <summary>
        /// First non-empty entry, trimmed; for example " m4 ; ak47" gives "m4", and a blank list
        /// gives the fallback.
        /// </summary>
        private static string FirstId(string csv, string fallback)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return fallback;
            var parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? fallback : parts[0].Trim();
        }

        // More Guns members are not on the game IL2CPP assembly — use reflection only (IL2CPP types cannot be referenced).
        private static Type MoreGunsWeaponBase()
        {
            // Only a found type is cached; while it is null the loaded-type search runs again on
            // each call.
            if (_moreGunsWeaponBase != null)
                return _moreGunsWeaponBase;
            _moreGunsWeaponBase = GameAccess.FindLoadedType("MoreGuns.Guns.WeaponBase", "MoreGuns", "MoreGunsMono");
            return _moreGunsWeaponBase;
        }

        /// <summary>
        /// Needs a non-empty weapon list, counted via ICollection or a reflected Count, and the
        /// loaded flag set; any exception counts as not loaded.
        /// </summary>
        private static bool WeaponsFinishedLoading(Type weaponBase)
        {
            try
            {
                var all = GameAccess.GetStatic<object>(weaponBase, "allWeapons");
                int count = 0;
                if (all is System.Collections.ICollection ic)
                    count = ic.Count;
                else if (all != null)
                    count = GameAccess.Get<int>(all, "Count");
                return count > 0 && GameAccess.GetStatic<bool>(weaponBase, "AllWeaponsLoaded");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Three lookups in turn: TryGetValue with the exact ID on every two-parameter overload,
        /// then a case-insensitive key match followed by TryGetValue with the stored key, then a
        /// scan of the weapon list by ID. Any failure returns null.
        /// </summary>
        private static object FindWeapon(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            try
            {
                var weaponBase = MoreGunsWeaponBase();
                if (weaponBase == null)
                    return null;

                var byName = GameAccess.GetStatic<object>(weaponBase, "weaponsByName");
                if (byName != null)
                {
                    // IL2CPP exposes TryGetValue with Il2CppSystem.String, not System.String.
                    foreach (var method in byName.GetType().GetMethods())
                    {
                        if (method.Name != "TryGetValue" || method.GetParameters().Length != 2)
                            continue;
                        // Invoke writes the out value back into args[1], which is read after a
                        // true result.
                        object[] args = { id, null };
                        try
                        {
                            if ((bool)method.Invoke(byName, args) && args[1] != null)
                                return args[1];
                        }
                        catch
                        {
                            // wrong TryGetValue signature — try next overload
                        }
                    }

                    try
                    {
                        var keysObj = GameAccess.Get<object>(byName, "Keys");
                        if (keysObj is System.Collections.IEnumerable keys)
                        {
                            foreach (var key in keys)
                            {
                                // Case-insensitive key matching lets a stored key like "AK47" be
                                // found for "ak47".
                                var keyStr = key as string ?? key?.ToString();
                                if (!string.Equals(keyStr, id, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                foreach (var method in byName.GetType().GetMethods())
                                {
                                    if (method.Name != "TryGetValue" || method.GetParameters().Length != 2)
                                        continue;
                                    object[] args = { keyStr, null };
                                    try
                                    {
                                        if ((bool)method.Invoke(byName, args) && args[1] != null)
                                            return args[1];
                                    }
                                    catch
                                    {
                                        // next overload
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // IL2CPP dictionary key enumeration can throw on last frame — fall through to list scan
                    }
                }

                // Last resort: the first weapon whose reflected ID matches ignoring case.
                var all = GameAccess.GetStatic<object>(weaponBase, "allWeapons");
                if (all is System.Collections.IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        if (item == null)
                            continue;
                        var itemId = GameAccess.Get<string>(item, "ID");
                        if (string.Equals(itemId, id, StringComparison.OrdinalIgnoreCase))
                            return item;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
