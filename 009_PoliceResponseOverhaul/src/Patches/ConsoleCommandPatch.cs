/*
 * Routes console input and guards weapon swaps on combat behaviours. ConsoleCommandPatch hands any
 * submitted line starting with "overhaul" to OverhaulCommands.TryHandle and skips the game's own
 * handling when that reports success. ClearWeaponSafePatch lets the original clear run only for a
 * live current weapon. SetWeaponSafePatch always replaces the original with its own equip
 * sequence. Both weapon patches call CombatWeaponGuards.EnsureHitEvent so the weapons they touch
 * carry a non-null onSuccessfulHit event.
 */
using HarmonyLib;
using PoliceResponseOverhaul.World;
using System.Reflection;

namespace PoliceResponseOverhaul.Patches;

[HarmonyPatch(typeof(Il2CppScheduleOne.Console))]
internal static class ConsoleCommandPatch
{
    /// <summary>
    /// The patch is applied only when Console declares a public static SubmitCommand; otherwise
    /// Harmony skips it.
    /// </summary>
    private static bool Prepare()
    {
        return typeof(Il2CppScheduleOne.Console)
            .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Any(method => method.Name == "SubmitCommand");
    }

    /// <summary>
    /// Only single-string overloads are patched, so the prefix's argument __0 is always the command
    /// text.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var method in typeof(Il2CppScheduleOne.Console).GetMethods(
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (method.Name != "SubmitCommand") continue;
            var parameters = method.GetParameters();
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                yield return method;
        }
    }

    private static bool Prefix(string __0)
    {
        try
        {
            // Blank input, and anything not starting with "overhaul" (leading spaces and case
            // ignored, so " OVERHAUL x" qualifies), goes straight to the game.
            if (string.IsNullOrWhiteSpace(__0) ||
                !__0.TrimStart().StartsWith("overhaul", StringComparison.OrdinalIgnoreCase))
                return true;
            // Returning false skips the game's handler, so a line TryHandle accepts is consumed
            // here and one it rejects still reaches the game.
            return !OverhaulCommands.TryHandle(__0);
        }
        catch
        {
            // Any exception during handling falls back to letting the game process the line.
            return true;
        }
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "RpcLogic___ClearWeapon_2166136261")]
internal static class ClearWeaponSafePatch
{
    private static bool Prepare() =>
        AccessTools.DeclaredMethod(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "RpcLogic___ClearWeapon_2166136261") != null;

    private static bool Prefix(Il2CppScheduleOne.Combat.CombatBehaviour __instance)
    {
        // With no instance, the original is skipped.
        if (__instance == null) return false;
        CombatWeaponGuards.EnsureHitEvent(__instance.VirtualPunchWeapon);
        Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon? current = null;
        // If the property read throws, the field is read by name; if both reads fail, current
        // stays null and counts as gone.
        try { current = __instance.currentWeapon; }
        catch
        {
            try { current = Helpers.GameAccess.Get<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon>(__instance, "currentWeapon"); } catch { }
        }
        // A weapon that is not alive has its field reset to null and the original is skipped, so
        // the original only runs with a live weapon.
        if (!Helpers.Utils.Alive(current))
        {
            try { Helpers.GameAccess.Set(__instance, "currentWeapon", null); } catch { }
            return false;
        }
        CombatWeaponGuards.EnsureHitEvent(current);
        return true;
    }

    /// <summary>
    /// Returning null from a Harmony finalizer suppresses any exception from the prefix or the
    /// original.
    /// </summary>
    private static Exception? Finalizer(Exception __exception) => null;
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "RpcLogic___SetWeapon_3615296227")]
internal static class SetWeaponSafePatch
{
    private static bool Prepare() =>
        AccessTools.DeclaredMethod(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "RpcLogic___SetWeapon_3615296227") != null;

    /// <summary>
    /// Every path returns false, so this body fully replaces the original set-weapon logic.
    /// </summary>
    private static bool Prefix(Il2CppScheduleOne.Combat.CombatBehaviour __instance, string weaponPath)
    {
        if (__instance == null) return false;
        try
        {
            CombatWeaponGuards.EnsureHitEvent(__instance.VirtualPunchWeapon);
            Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon? current = null;
            try { current = __instance.currentWeapon; }
            catch
            {
                try { current = Helpers.GameAccess.Get<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon>(__instance, "currentWeapon"); }
                catch { }
            }
            if (Helpers.Utils.Alive(current))
            {
                string? currentPath = null;
                try { currentPath = current.AssetPath; } catch { }
                // Asking for the weapon already held, matched by exact asset path, is a no-op. An
                // empty weaponPath never matches, so the current weapon is cleared.
                if (!string.IsNullOrEmpty(weaponPath) &&
                    string.Equals(currentPath, weaponPath, StringComparison.Ordinal))
                    return false;
                // Clearing tries ClearWeapon, then the RPC logic method directly, then just nulls
                // the field, stopping at the first that does not throw.
                try { __instance.ClearWeapon(); }
                catch
                {
                    try { AccessTools.Method(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "RpcLogic___ClearWeapon_2166136261")?.Invoke(__instance, null); }
                    catch { Helpers.GameAccess.Set(__instance, "currentWeapon", null); }
                }
            }
            // An empty path means unequip only, which is done once the old weapon is cleared.
            if (string.IsNullOrEmpty(weaponPath)) return false;
            Il2CppScheduleOne.AvatarFramework.Equipping.AvatarEquippable? equippable = null;
            try
            {
                var npc = __instance.Npc;
                // A failure here is logged only with debug logging on, and it leaves equippable
                // null.
                if (npc != null) equippable = npc.SetEquippable_Return(weaponPath);
            }
            catch (Exception ex)
            {
                if (Config.ModConfig.DebugLogging.Value)
                    MelonLoader.MelonLogger.Warning("SetWeapon SetEquippable_Return(" + weaponPath + "): " + ex.Message);
            }
            var weapon = equippable as Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon;
            // If the equipped object is not itself an AvatarWeapon, the component is searched for
            // on it and then on its children, inactive ones included.
            if (!Helpers.Utils.Alive(weapon) && Helpers.Utils.Alive(equippable))
            {
                try { weapon = equippable.GetComponent<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon>()
                    ?? equippable.GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon>(true); }
                catch { }
            }
            if (!Helpers.Utils.Alive(weapon))
            {
                Helpers.GameAccess.Set(__instance, "currentWeapon", null);
                return false;
            }
            CombatWeaponGuards.EnsureHitEvent(weapon);
            // An empty AssetPath is filled with the requested path so the same-weapon check
            // matches when this path is requested again.
            if (string.IsNullOrEmpty(weapon.AssetPath))
            {
                try { weapon.AssetPath = weaponPath; }
                catch { Helpers.GameAccess.Set(weapon, "AssetPath", weaponPath); }
            }
            Helpers.GameAccess.Set(__instance, "currentWeapon", weapon);
            try
            {
                // SucessfulHit is bound as a UnityAction listener on the weapon's hit event. Any
                // failure, including a method that does not fit UnityAction, leaves the weapon
                // without the listener.
                var sucessfulHit = AccessTools.Method(typeof(Il2CppScheduleOne.Combat.CombatBehaviour), "SucessfulHit");
                if (sucessfulHit != null && weapon.onSuccessfulHit != null)
                {
                    var listener = (UnityEngine.Events.UnityAction)Delegate.CreateDelegate(
                        typeof(UnityEngine.Events.UnityAction), __instance, sucessfulHit);
                    weapon.onSuccessfulHit.AddListener(listener);
                }
            }
            catch { }
            try { __instance.OnCurrentWeaponChanged(weapon); }
            catch
            {
                try { Helpers.GameAccess.Call(__instance, "OnCurrentWeaponChanged", weapon); } catch { }
            }
            return false;
        }
        catch (Exception ex)
        {
            // Failures outside the inner guards are logged, and the original still stays skipped.
            MelonLoader.MelonLogger.Warning("SetWeapon safe path failed: " + ex.Message);
            return false;
        }
    }

    private static Exception? Finalizer(Exception __exception) => null;
}

internal static class CombatWeaponGuards
{
    /// <summary>
    /// If reading the event throws, it is treated as missing and a new UnityEvent is assigned, by
    /// property first and by name as a fallback.
    /// </summary>
    internal static void EnsureHitEvent(Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon? weapon)
    {
        if (!Helpers.Utils.Alive(weapon)) return;
        try
        {
            if (weapon.onSuccessfulHit != null) return;
        }
        catch { }
        try { weapon.onSuccessfulHit = new UnityEngine.Events.UnityEvent(); }
        catch
        {
            try { Helpers.GameAccess.Set(weapon, "onSuccessfulHit", new UnityEngine.Events.UnityEvent()); }
            catch { }
        }
    }
}
