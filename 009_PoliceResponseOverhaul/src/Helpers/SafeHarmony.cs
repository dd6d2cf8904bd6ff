using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace PoliceResponseOverhaul.Helpers;

/// <summary>
/// Applies each Harmony patch class on its own, spread across several frames, so one failing class is logged
/// and skipped instead of aborting the rest. Hook bodies stay gated until a short settle window has passed.
/// </summary>
internal static class SafeHarmony
{
    public static List<Type> DiscoverPatchTypes(Assembly assembly)
    {
        var result = new List<Type>();
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (type == null || !type.IsClass || type.IsGenericTypeDefinition) continue;
            // Inherited HarmonyPatch attributes also qualify a class.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
            result.Add(type);
        }

        // Lightest hooks first; the heaviest ones are installed last.
        result.Sort((a, b) => SideEffectWeight(a).CompareTo(SideEffectWeight(b)));
        return result;
    }

    /// <summary>
    /// The first substring match decides the weight, and unmatched classes get 0. For example
    /// "ShopLawEvaluatePatch" weighs 100. List.Sort is not stable, so equal weights may come out in
    /// any order.
    /// </summary>
    private static int SideEffectWeight(Type type)
    {
        var name = type.Name;
        if (name.IndexOf("LawEvaluate", StringComparison.Ordinal) >= 0) return 100;
        if (name.IndexOf("Shop", StringComparison.Ordinal) >= 0) return 90;
        if (name.IndexOf("Registry", StringComparison.Ordinal) >= 0) return 80;
        if (name.IndexOf("OfficerStart", StringComparison.Ordinal) >= 0) return 70;
        if (name.IndexOf("StartPatrol", StringComparison.Ordinal) >= 0) return 70;
        if (name.IndexOf("StartFoot", StringComparison.Ordinal) >= 0) return 70;
        if (name.IndexOf("ClearWeapon", StringComparison.Ordinal) >= 0) return 60;
        if (name.IndexOf("SetWeapon", StringComparison.Ordinal) >= 0) return 60;
        return 0;
    }

    /// <summary>Safely patch a single class; one bad hook on a new build no longer takes the whole mod down.</summary>
    public static bool TryPatchClass(Harmony harmony, Type patchClass, MelonLogger.Instance log = null)
    {
        try
        {
            new PatchClassProcessor(harmony, patchClass).Patch();
            return true;
        }
        catch (Exception e)
        {
            var msg = $"Harmony class {patchClass.Name} failed: {e.Message}";
            if (log != null)
                log.Error(msg);
            else
                MelonLogger.Error(msg);
            return false;
        }
    }

    /// <summary>
    /// Installs every patch class across several frames, then holds the gate closed for a few more seconds. Prefixes that
    /// check <see cref="PatchGate.IsLive"/> return immediately until the gate opens, so partially-prepared hooks never run.
    /// </summary>
    public static IEnumerator ApplyBatched(Harmony harmony, Assembly assembly, MelonLogger.Instance log = null)
    {
        // Closed before the first install, so hooks patched in earlier frames stay idle until the
        // end.
        PatchGate.Close();
        var types = DiscoverPatchTypes(assembly);
        var ok = 0;
        for (var i = 0; i < types.Count; i++)
        {
            if (TryPatchClass(harmony, types[i], log)) ok++;
            // Waits three frames between classes, so installs are spread out and no single frame
            // carries them all.
            yield return null;
            yield return null;
            yield return null;
        }

        log?.Msg($"Harmony applied {ok}/{types.Count} patch classes (batched).");
        // Realtime, so the wait still elapses while the time scale is zero.
        yield return new WaitForSecondsRealtime(3f);
        PatchGate.Open();
        log?.Msg("Harmony patch gate open — gameplay hooks live.");
    }
}

/// <summary>Keeps heavy hook bodies dormant until the game has settled after patch install.</summary>
internal static class PatchGate
{
    /// <summary>
    /// Starts false, so gated hooks are idle until Open is called.
    /// </summary>
    public static bool IsLive { get; private set; }

    public static void Close() => IsLive = false;

    public static void Open() => IsLive = true;
}
