/*
 * Changes how the game's police officers fight, arrest, die and patrol, and feeds player damage,
 * death, arrest, shop and patrol events into the mod's armor, heat, pool and response services,
 * all through Harmony patches. Apply patches each type that SafeHarmony discovers in this assembly
 * in one call, while ApplyBatched hands the same assembly to SafeHarmony's batched routine for use
 * as a coroutine. Many prefixes return false to skip the game method when an instance, avatar,
 * door or behaviour link is missing, and many postfixes pass the event on to static services such
 * as OfficerPool, WeaponTactics, BodyArmor and HeatTracker. Several patches share OfficerPool
 * state: officers are marked dead on death or knockout, and dead or knocked-out officers are kept
 * visible and, when leased, active.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Police;
using MelonLoader;
using PoliceResponseOverhaul.Ambient;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Cartel;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.Response;
using PoliceResponseOverhaul.World;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace PoliceResponseOverhaul.Patches
{
    // ApplyBatched spreads patching across frames. Enumeration is discovery-based —
    // adding a new patch class is all it takes.
    public static class CorePatches
    {
        /// <summary>
        /// Does all the patching inside this one call, unlike ApplyBatched, which leaves the pacing
        /// to SafeHarmony's enumerator.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            foreach (var type in SafeHarmony.DiscoverPatchTypes(typeof(CorePatches).Assembly))
                SafeHarmony.TryPatchClass(harmony, type);
        }

        /// <summary>
        /// Yields SafeHarmony's batched enumerator so the caller's coroutine runner steps through
        /// it; log is passed on as given and may be null.
        /// </summary>
        public static System.Collections.IEnumerator ApplyBatched(Harmony harmony, MelonLogger.Instance log = null)
        {
            yield return SafeHarmony.ApplyBatched(harmony, typeof(CorePatches).Assembly, log);
        }

        /// <summary>
        /// Returns true only when the behaviour is non-null and both its beh and Npc references are
        /// set; any exception thrown while reading them counts as unsafe. The three guard prefixes
        /// below return this value, so false skips the game method.
        /// </summary>
        internal static bool BehaviourNetworkSafe(Behaviour behaviour)
        {
            if (behaviour == null)
                return false;
            try
            {
                return behaviour.beh != null && behaviour.Npc != null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// When the behaviour is not network-safe, the prefix returns false and Disable_Networked does
    /// not run at all, so the behaviour stays as it was.
    /// </summary>
    [HarmonyPatch(typeof(Behaviour), nameof(Behaviour.Disable_Networked))]
    internal static class BehaviourDisableNetworkedGuardPatch
    {
        private static bool Prefix(Behaviour __instance)
        {
            return CorePatches.BehaviourNetworkSafe(__instance);
        }
    }

    [HarmonyPatch(typeof(Behaviour), nameof(Behaviour.Deactivate_Networked))]
    internal static class BehaviourDeactivateNetworkedGuardPatch
    {
        private static bool Prefix(Behaviour __instance)
        {
            return CorePatches.BehaviourNetworkSafe(__instance);
        }
    }

    /// <summary>
    /// The empty Type array selects the parameterless overload of Disable.
    /// </summary>
    [HarmonyPatch(typeof(Behaviour), nameof(Behaviour.Disable), new Type[] { })]
    internal static class BehaviourDisableGuardPatch
    {
        private static bool Prefix(Behaviour __instance)
        {
            return CorePatches.BehaviourNetworkSafe(__instance);
        }
    }

    // Dead officers must stay on their beat. A thrown exception skips Postfix,
    // so HandleOfficerDeath runs from the Finalizer too.
    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.Die))]
    internal static class OfficerDeathPatch
    {
        private static void Prefix(NPCHealth __instance)
        {
            // Stop the game's PoliceOfficer.Deactivate (AutoDeactivate runs it) from re-hiding the corpse.
            var officer = OfficerFromHealth(__instance);
            // NPCs that are not officers pass through untouched, and the game's Die runs normally
            // for them.
            if (officer == null)
                return;

            // A failing setter is ignored so that Die still runs.
            try
            {
                officer.AutoDeactivate = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Postfix runs only when Die returns normally; when Die throws, the Finalizer handles the
        /// death instead, so it is handled once on either path.
        /// </summary>
        private static void Postfix(NPCHealth __instance) => HandleOfficerDeath(__instance);

        // An exception that actually leaves Die() surfaces here. The death is still handled, and
        // the exception is swallowed only when the dying NPC is an officer.
        private static Exception Finalizer(NPCHealth __instance, Exception __exception)
        {
            // The Finalizer also runs on a normal return; returning null here keeps it from
            // handling a death the Postfix already handled.
            if (__exception == null)
                return null;

            HandleOfficerDeath(__instance);

            var officer = OfficerFromHealth(__instance);
            // Harmony rethrows whatever the Finalizer returns, so null swallows the exception for
            // officers, while other NPCs get their original exception back.
            return officer != null ? null : __exception;
        }

        /// <summary>
        /// Local cleanup through StopDeadOfficer runs on every copy of the game; the four service
        /// notifications run only on the authoritative copy with the mod enabled.
        /// </summary>
        private static void HandleOfficerDeath(NPCHealth health)
        {
            var officer = OfficerFromHealth(health);
            if (officer == null)
                return;

            try
            {
                officer.AutoDeactivate = false;
            }
            catch
            {
            }

            StopDeadOfficer(officer);

            // Cartel events only from the authoritative copy.
            if (!NetworkAuthority.IsAuthoritative || !ModConfig.Enabled.Value)
                return;

            HeatTracker.OnOfficerKilled(officer);
            JuggernautSquad.OnOfficerKilled(officer);
            ResponseDispatcher.OnOfficerKilled(officer);
            FinalResponse.OnOfficerKilled();
        }

        /// <summary>
        /// Marks the officer dead in the pool, turns off pursuit and arrest, switches on the
        /// ragdoll and forces the body visible. Each step has its own try, so a failure in one step
        /// does not skip the steps after it.
        /// </summary>
        internal static void StopDeadOfficer(PoliceOfficer officer)
        {
            if (officer == null)
                return;

            OfficerPool.MarkDead(officer);
            try
            {
                officer.AutoDeactivate = false;
            }
            catch
            {
            }
            try
            {
                // Falls back from the PursuitBehaviour field to a component on the officer, then
                // to any child including inactive ones.
                var pursuit = officer.PursuitBehaviour
                              ?? officer.GetComponent<PursuitBehaviour>()
                              ?? officer.GetComponentInChildren<PursuitBehaviour>(true);
                if (pursuit != null)
                {
                    // Turning off arrests and resetting progress keeps a dead officer's pursuit
                    // from finishing an arrest.
                    try { pursuit.arrestingEnabled = false; } catch { }
                    try { pursuit.ResetArrestProgress(); } catch { }
                    // When the direct call throws, GameAccess.Call invokes Disable by name as a
                    // second attempt.
                    try { pursuit.Disable(); }
                    catch { GameAccess.Call(pursuit, "Disable"); }
                }
            }
            catch
            {
            }
            try
            {
                // Zero vectors are passed for both ragdoll arguments.
                officer.Avatar?.EnableRagdoll(Vector3.zero, Vector3.zero);
            }
            catch
            {
            }
            try
            {
                // This call also goes through the SetVisible prefixes in this file: visible=true
                // passes DeadOfficerStayVisiblePatch, but a null Avatar still makes
                // SetVisibleNullAvatarPatch skip it.
                officer.SetVisible(true, false);
            }
            catch
            {
                GameAccess.Call(officer, "SetVisible", true);
            }
            try
            {
                officer.Avatar?.SetVisible(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the health component's own GameObject first, then its parents; returns null for
        /// NPCs that are not officers.
        /// </summary>
        private static PoliceOfficer OfficerFromHealth(NPCHealth health)
        {
            if (health == null)
                return null;

            return health.GetComponent<PoliceOfficer>()
                   ?? health.GetComponentInParent<PoliceOfficer>();
        }
    }

    // The ragdoll is the death animation: a dead or knocked-out officer must not be hidden
    // by NPC.SetVisible(false).
    [HarmonyPatch(typeof(NPC), nameof(NPC.SetVisible), new Type[] { typeof(bool), typeof(bool) })]
    internal static class DeadOfficerStayVisiblePatch
    {
        private static bool Prefix(NPC __instance, bool visible)
        {
            // Showing an NPC is never blocked; only hide requests are checked.
            if (visible)
                return true;

            // Tries a direct cast first, then looks for a PoliceOfficer component on the same
            // GameObject.
            var officer = __instance as PoliceOfficer ?? __instance.GetComponent<PoliceOfficer>();
            if (officer == null)
                return true; // not an officer

            var health = officer.GetComponent<NPCHealth>();
            // An officer with no NPCHealth can still be hidden.
            if (health != null && (health.IsDead || health.IsKnockedOut))
                return false; // a dead or knocked-out officer stays on his beat

            return true;
        }
    }

    // Leased officers that are dead or knocked out are not deactivated.
    [HarmonyPatch(typeof(PoliceOfficer), nameof(PoliceOfficer.Deactivate))]
    internal static class DeadOfficerNoDeactivatePatch
    {
        private static bool Prefix(PoliceOfficer __instance)
        {
            // Officers not leased from OfficerPool always go through the game's Deactivate.
            if (__instance == null || !OfficerPool.IsLeased(__instance))
                return true;

            var health = __instance.GetComponent<NPCHealth>();
            // A leased officer is deactivated only while alive and conscious; a missing health
            // component lets deactivation run.
            return health == null || (!health.IsDead && !health.IsKnockedOut);
        }
    }

    // A weapon change needs the officer's belt; look it up on the avatar when missing, otherwise skip.
    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.OnCurrentWeaponChanged))]
    internal static class PursuitWeaponChangedGuardPatch
    {
        private static bool Prefix(PursuitBehaviour __instance)
        {
            try
            {
                // Failing the Utils.Alive check on the behaviour or its officer skips the game's
                // weapon-change handler.
                if (!Utils.Alive(__instance))
                    return false;
                var officer = __instance.officer;
                if (!Utils.Alive(officer))
                    return false;
                // Stores the belt found among the avatar's children, inactive ones included, on
                // the officer, so later calls find it without searching again.
                if (officer.belt == null && Utils.Alive(officer.Avatar))
                    officer.belt = officer.Avatar.GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.PoliceBelt>(true);
                return officer.belt != null;
            }
            catch
            {
                return false; // vanilla throws on this race — suppressing it is lossless
            }
        }
    }

    // Keep armed cops back instead of tunneling onto the player before firing starts.
    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.GetIdealRangedWeaponDistance))]
    internal static class PursuitIdealRangePatch
    {
        /// <summary>
        /// The game's distance is replaced only when WeaponTactics.TryIdealRange succeeds;
        /// otherwise it is kept.
        /// </summary>
        private static void Postfix(PursuitBehaviour __instance, ref float __result)
        {
            if (WeaponTactics.TryIdealRange(__instance, out var ideal))
                __result = ideal;
        }
    }

    // Other CombatBehaviour users get the same ideal range.
    [HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.GetIdealRangedWeaponDistance))]
    internal static class CombatIdealRangePatch
    {
        private static void Postfix(CombatBehaviour __instance, ref float __result)
        {
            // Pursuit instances return here, so if the base method also runs for them, only
            // PursuitIdealRangePatch sets their range.
            if (__instance is PursuitBehaviour)
                return;
            if (WeaponTactics.TryIdealRange(__instance, out var ideal))
                __result = ideal;
        }
    }

    // Officers that should shoot run the lethal behaviour instead of the arrest behaviour.
    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.UpdateArrestBehaviour))]
    internal static class PursuitArrestBehaviourPatch
    {
        /// <summary>
        /// Three outcomes: an officer that cannot police skips the arrest update, one that should
        /// not shoot runs the game's arrest logic, and one that should shoot runs
        /// UpdateLethalBehaviour instead. If that call throws, the arrest logic runs as a fallback.
        /// </summary>
        private static bool Prefix(PursuitBehaviour __instance)
        {
            if (!WeaponTactics.CanPolice(__instance))
                return false;
            if (!WeaponTactics.ShouldShootInsteadOfBaton(__instance))
                return true;

            try
            {
                // This call also triggers PursuitLethalBehaviourPatch, so the combat stance is
                // applied here too.
                __instance.UpdateLethalBehaviour();
            }
            catch
            {
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.UpdateNonLethalBehaviour))]
    internal static class PursuitNonLethalBehaviourPatch
    {
        /// <summary>
        /// Only officers are redirected; when WeaponTactics wants gun combat for the weapon kind,
        /// UpdateLethalBehaviour runs in place of the non-lethal update.
        /// </summary>
        private static bool Prefix(PursuitBehaviour __instance)
        {
            if (!WeaponTactics.IsOfficer(__instance))
                return true;
            if (!WeaponTactics.CanPolice(__instance))
                return false;

            var kind = WeaponTactics.Kind(__instance);
            if (!WeaponTactics.WantsGunCombat(kind))
                return true;

            try
            {
                __instance.UpdateLethalBehaviour();
            }
            catch
            {
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.UpdateLethalBehaviour))]
    internal static class PursuitLethalBehaviourPatch
    {
        /// <summary>
        /// Runs after every lethal update, including the ones started from the two prefixes above.
        /// </summary>
        private static void Postfix(PursuitBehaviour __instance)
        {
            WeaponTactics.ApplyCombatStance(__instance);
        }
    }

    [HarmonyPatch(typeof(PursuitBehaviour), nameof(PursuitBehaviour.UpdateArrest))]
    internal static class PursuitArrestGatePatch
    {
        /// <summary>
        /// Replaces UpdateArrest for officers: this prefix returns false on every officer path, so
        /// the game method never runs for them. __0 is used as the elapsed time added to or taken
        /// from timeWithinArrestRange.
        /// </summary>
        private static bool Prefix(PursuitBehaviour __instance, float __0)
        {
            if (!WeaponTactics.IsOfficer(__instance))
                return true;

            if (!WeaponTactics.CanPolice(__instance))
            {
                try
                {
                    // When the officer cannot police, the timer decays and is clamped at zero; for
                    // example 0.3 minus 0.5 gives 0.
                    __instance.timeWithinArrestRange =
                        Mathf.Max(0f, __instance.timeWithinArrestRange - __0);
                }
                catch
                {
                }
                return false;
            }

            Player target = null;
            try
            {
                target = __instance.TargetPlayer;
            }
            catch
            {
            }

            // With no target, the method returns without changing the timer.
            if (target == null)
                return false;

            try
            {
                // arrestingEnabled is set to true on every call; the read below keeps true as its
                // default if reading fails.
                GameAccess.Set(__instance, "arrestingEnabled", true);
            }
            catch
            {
            }

            // Distance is measured to the avatar's center point when there is one, and to the
            // player's transform otherwise.
            var pos = target.transform.position;
            try
            {
                if (target.Avatar != null)
                    pos = target.Avatar.CenterPoint;
            }
            catch
            {
            }

            var dist = Vector3.Distance(__instance.transform.position, pos);
            var recent = true;
            try
            {
                recent = __instance.IsTargetRecentlyVisible;
            }
            catch
            {
            }

            var arrestingEnabled = true;
            try
            {
                arrestingEnabled = GameAccess.Get<bool>(__instance, "arrestingEnabled");
            }
            catch
            {
            }

            var cuffRange = WeaponTactics.CuffRange;

            // Within cuff range, with the target recently seen, the timer grows by __0; once it
            // passes 0.5 seconds the in-circle flag is set.
            if (dist < cuffRange && arrestingEnabled && recent)
            {
                __instance.timeWithinArrestRange += __0;
                if (__instance.timeWithinArrestRange > 0.5f)
                {
                    try
                    {
                        GameAccess.Set(__instance, "wasInArrestCircleLastFrame", true);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                try
                {
                    // Leaving the circle after the flag was set counts one exit and clears the
                    // flag, so each exit is counted once.
                    if (GameAccess.Get<bool>(__instance, "wasInArrestCircleLastFrame"))
                    {
                        int count = GameAccess.Get<int>(__instance, "leaveArrestCircleCount");
                        GameAccess.Set(__instance, "leaveArrestCircleCount", count + 1);
                        GameAccess.Set(__instance, "wasInArrestCircleLastFrame", false);
                    }
                }
                catch
                {
                }

                __instance.timeWithinArrestRange =
                    Mathf.Max(0f, __instance.timeWithinArrestRange - __0);
            }

            try
            {
                // CrimeData is owner-only on the target
                if (target.IsOwner)
                {
                    // Progress is the timer divided by 1.75, so 0.875 seconds gives 0.5. It is
                    // only ever raised here, and only the target's owner writes it.
                    var requiredProgress = __instance.timeWithinArrestRange / 1.75f;
                    if (requiredProgress > target.CrimeData.CurrentArrestProgress)
                        target.CrimeData.SetArrestProgress(requiredProgress);
                }
            }
            catch
            {
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(AvatarWeapon), nameof(AvatarWeapon.IsReadyToAttack))]
    internal static class OfficerSlowFirePatch
    {
        private static void Postfix(AvatarWeapon __instance, ref bool __result)
        {
            // WeaponTactics.SlowFire may overwrite the readiness result through the ref.
            WeaponTactics.SlowFire(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.KnockOut))]
    internal static class KnockoutBlockPatch
    {
        private static bool Prefix(NPCHealth __instance)
        {
            // The knockout is skipped whenever FinalResponse asks to block it for this NPC.
            return !FinalResponse.ShouldBlockKnockout(__instance);
        }

        // Knocked-out officers count as down immediately.
        private static void Postfix(NPCHealth __instance)
        {
            var officer = __instance.GetComponent<PoliceOfficer>()
                          ?? __instance.GetComponentInParent<PoliceOfficer>();
            if (officer != null)
            {
                // The officer is marked dead in the pool before the dispatcher is told it is down.
                OfficerPool.MarkDead(officer);
                ResponseDispatcher.OnOfficerDown(officer);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.TakeDamage))]
    internal static class ArmorDamagePatch
    {
        /// <summary>
        /// damage is passed by ref, so the game takes BodyArmor's reduced value; the player is
        /// looked up on the health object or a parent and may be null.
        /// </summary>
        private static void Prefix(PlayerHealth __instance, ref float damage)
        {
            if (!ModConfig.ArmorEnabled.Value)
                return;
            var player = __instance.GetComponent<Player>()
                         ?? __instance.GetComponentInParent<Player>();
            damage = BodyArmor.ModifyDamage(player, damage);
        }
    }

    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.TakeDamage))]
    internal static class OfficerArmorDamagePatch
    {
        private static void Prefix(NPCHealth __instance, ref float damage)
        {
            if (!ModConfig.ArmorEnabled.Value)
                return;
            // Only NPCs whose npc reference is a PoliceOfficer get officer armor; the damage of
            // other NPCs is left unchanged.
            var officer = __instance.npc as PoliceOfficer;
            if (officer == null)
                return;
            damage = BodyArmor.ModifyOfficerDamage(officer, damage);
        }
    }

    [HarmonyPatch(typeof(PoliceOfficer), nameof(PoliceOfficer.Start))]
    internal static class OfficerStartArmorPatch
    {
        private static void Postfix(PoliceOfficer __instance)
        {
            // Street armor is ensured both at Start and when a foot patrol starts.
            BodyArmor.EnsureStreetArmor(__instance);
        }
    }

    [HarmonyPatch(typeof(PoliceOfficer), nameof(PoliceOfficer.StartFootPatrol))]
    internal static class OfficerPatrolArmorPatch
    {
        private static void Postfix(PoliceOfficer __instance)
        {
            BodyArmor.EnsureStreetArmor(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Registry), "Start")]
    internal static class ArmorRegistryReadyPatch
    {
        private static void Postfix()
        {
            // Tells BodyArmor the item registry has started.
            BodyArmor.OnRegistryReady();
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Die))]
    internal static class PlayerDeathPatch
    {
        private static void Postfix(PlayerHealth __instance)
        {
            // Armor handling runs before the heat reset; the player may be null if no Player
            // component is found.
            var player = __instance.GetComponent<Player>()
                         ?? __instance.GetComponentInParent<Player>();
            BodyArmor.OnPlayerDied(player);
            HeatTracker.OnPlayerDiedOrArrested(player);
        }
    }

    // Arrest clears the slate, same as dying.
    [HarmonyPatch(typeof(Player), nameof(Player.Arrest_Client))]
    internal static class PlayerArrestPatch
    {
        private static void Postfix(Player __instance)
        {
            HeatTracker.OnPlayerDiedOrArrested(__instance);
        }
    }

    // Release clears the slate as well.
    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData), nameof(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.OnPlayerFreed))]
    internal static class PlayerFreedPatch
    {
        private static void Postfix(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData __instance)
        {
            Player player = null;
            // Reading Player is guarded, so a null or failing lookup passes null on to
            // HeatTracker.
            try { player = __instance != null ? __instance.Player : null; } catch { }
            HeatTracker.OnPlayerDiedOrArrested(player); // "freed" == cleared, by any path
        }
    }

    [HarmonyPatch(typeof(LawActivitySettings), nameof(LawActivitySettings.Evaluate))]
    internal static class LawEvaluatePatch
    {
        private static void Postfix(LawActivitySettings __instance)
        {
            // Ambient law changes run only while PatchGate reports live and on the authoritative
            // copy.
            if (!PatchGate.IsLive || !NetworkAuthority.IsAuthoritative)
                return;
            AmbientLaw.OnSettingsEvaluate(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ShopInterface), nameof(Il2CppScheduleOne.UI.Shop.ShopInterface.Awake))]
    internal static class ShopAwakePatch
    {
        private static void Postfix(Il2CppScheduleOne.UI.Shop.ShopInterface __instance)
        {
            // TryInjectShop is called from Awake, Open and SetIsOpen(true), so it can run several
            // times for the same shop.
            BodyArmor.TryInjectShop(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ShopInterface), nameof(Il2CppScheduleOne.UI.Shop.ShopInterface.Open))]
    internal static class ShopOpenPatch
    {
        private static void Postfix(Il2CppScheduleOne.UI.Shop.ShopInterface __instance)
        {
            BodyArmor.TryInjectShop(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ShopInterface), nameof(Il2CppScheduleOne.UI.Shop.ShopInterface.SetIsOpen))]
    internal static class ShopSetIsOpenPatch
    {
        private static void Postfix(Il2CppScheduleOne.UI.Shop.ShopInterface __instance, bool open)
        {
            if (open)
                BodyArmor.TryInjectShop(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ListingUI), nameof(Il2CppScheduleOne.UI.Shop.ListingUI.Initialize))]
    internal static class ArmorListingNamePatch
    {
        private static void Postfix(Il2CppScheduleOne.UI.Shop.ListingUI __instance,
            Il2CppScheduleOne.UI.Shop.ShopListing listing)
        {
            // Gives BodyArmor each listing's UI after setup so it can change the shown name.
            BodyArmor.ApplyListingDisplayName(__instance, listing);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.Cart), nameof(Il2CppScheduleOne.UI.Shop.Cart.Buy))]
    internal static class ArmorCartBuyPatch
    {
        private static void Prefix(Il2CppScheduleOne.UI.Shop.Cart __instance, out bool __state)
        {
            // Harmony passes this out value to the Postfix of the same class; the cart is checked
            // before Buy runs, and the Postfix acts only on the flag.
            __state = CartContainsArmor(__instance);
        }

        private static void Postfix(bool __state)
        {
            if (!__state)
                return;
            var local = Player.Local;
            if (local == null)
                return;
            // Ownership is recorded for the local player only; nothing is recorded when there is
            // none.
            BodyArmor.MarkOwner(local);
            MelonLogger.Msg("Body Armor purchase recorded. Keep a vest equipped in Outerwear for damage reduction.");
        }

        /// <summary>
        /// Tries two ways to detect armor: the cart count of BodyArmor's known listing, then a
        /// by-name walk of cartEntries, comparing each entry's Listing with IsOurListing. Entries
        /// whose Listing cannot be read are skipped, and both paths are off when armor is disabled.
        /// </summary>
        private static bool CartContainsArmor(Il2CppScheduleOne.UI.Shop.Cart cart)
        {
            if (cart == null || !ModConfig.ArmorEnabled.Value)
                return false;
            try
            {
                var listing = BodyArmor.ArmorListing;
                if (listing != null && cart.GetCartCount(listing) > 0)
                    return true;
            }
            catch
            {
            }

            try
            {
                var entriesObj = GameAccess.Get<object>(cart, "cartEntries");
                if (!(entriesObj is System.Collections.IEnumerable entries))
                    return false;
                foreach (var entry in entries)
                {
                    Il2CppScheduleOne.UI.Shop.ShopListing listing = null;
                    try { listing = GameAccess.Get<Il2CppScheduleOne.UI.Shop.ShopListing>(entry, "Listing"); }
                    catch { continue; }
                    if (BodyArmor.IsOurListing(listing))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }

    // A civilian's completed police call reaches the world hooks.
    [HarmonyPatch(typeof(CallPoliceBehaviour), nameof(CallPoliceBehaviour.FinalizeCall))]
    internal static class CivilianRadioPatch
    {
        private static void Postfix()
        {
            // Only the authoritative copy forwards civilian calls.
            if (!NetworkAuthority.IsAuthoritative)
                return;
            WorldHooks.OnPoliceCalled();
        }
    }

    [HarmonyPatch(typeof(PatrolInstance), nameof(PatrolInstance.StartPatrol))]
    internal static class PatrolStartCapPatch
    {
        private static bool Prefix(PatrolInstance __instance)
        {
            if (!ModConfig.Enabled.Value || __instance == null)
                return true;
            try
            {
                // Caps patrol size to 1 to 2: MaxMembers 5 becomes 2 and 0 becomes 1, and
                // MinMembers 3 is then clamped to 2. A route that already has an active group
                // skips the start, while an exception lets the patrol start.
                __instance.MaxMembers = Mathf.Min(Mathf.Max(1, __instance.MaxMembers), 2);
                __instance.MinMembers = Mathf.Clamp(__instance.MinMembers, 1, __instance.MaxMembers);
                if (AmbientLaw.RouteHasActiveGroup(__instance.Route, __instance))
                    return false;
            }
            catch
            {
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(LawManager), nameof(LawManager.StartFootpatrol))]
    internal static class FootPatrolMemberCapPatch
    {
        private static bool Prefix(FootPatrolRoute route, ref int requestedMembers)
        {
            if (!ModConfig.Enabled.Value)
                return true;
            // Caps the request to the route's free slots out of 2: a request of 4 with one officer
            // on the route is clamped to 2, then reduced to 1. With two or more officers on the
            // route, the patrol is skipped.
            requestedMembers = Mathf.Clamp(requestedMembers, 1, 2);
            var onRoute = AmbientLaw.CountOfficersOnRoute(route);
            if (onRoute >= 2)
                return false;
            requestedMembers = Mathf.Min(requestedMembers, 2 - onRoute);
            return requestedMembers > 0;
        }
    }

    [HarmonyPatch(typeof(NPC), nameof(NPC.ExitBuilding), new Type[] { typeof(NPCEnterableBuilding) })]
    internal static class ExitBuildingNullGuardPatch
    {
        private static bool Prefix(NPC __instance, NPCEnterableBuilding building)
        {
            // Skips ExitBuilding when the building, avatar, doors or the chosen door's access
            // point is missing, and falls back to the first door when no last-entered door is
            // known.
            if (__instance == null || building == null)
                return false;
            try
            {
                if (__instance.Avatar == null)
                    return false;
                var doors = building.Doors;
                if (doors == null || doors.Length == 0 || doors[0] == null)
                    return false;
                var primary = __instance.LastEnteredDoor;
                if (primary == null)
                    primary = doors[0];
                if (primary == null || primary.AccessPoint == null)
                    return false;
                var ownOfficer = __instance as PoliceOfficer ?? __instance.GetComponent<PoliceOfficer>();
                // Leased officers and pooled clones never run the game's ExitBuilding.
                if (ownOfficer != null && (OfficerPool.IsLeased(ownOfficer) || OfficerPool.IsPooledClone(ownOfficer)))
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }
    }

    // Culling SetVisible runs on a null Avatar — catch it here so MelonLoader stays silent.
    [HarmonyPatch(typeof(NPC), nameof(NPC.SetVisible), new Type[] { typeof(bool), typeof(bool) })]
    internal static class SetVisibleNullAvatarPatch
    {
        private static bool Prefix(NPC __instance)
        {
            // This also blocks SetVisible(true), so an NPC without an Avatar is never shown
            // through this method.
            return __instance != null && __instance.Avatar != null;
        }
    }
}
