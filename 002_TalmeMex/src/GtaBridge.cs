using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.Vehicles;

namespace TalmeMex;

/// Talks to ZaldenoGTA without having been compiled against it (it's not in the
/// project references), the same way the mod reads the game with
/// Il2CppInterop + reflection. If ZaldenoGTA isn't installed, everything here
/// stays empty or prints nothing.
internal static class GtaBridge
{
    private static bool _resolved;
    private static FieldInfo _stolen;

    public static bool Installed { get; private set; }

    public static void Resolve()
    {
        // The flag is set before the lookup, so the assembly scan runs at most once, even when it
        // throws.
        if (_resolved) return;
        _resolved = true;

        try
        {
            Type carjack = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Matches by assembly simple name; only ZaldenoGTA's own assembly is searched for
                // the type.
                if (asm.GetName().Name != "ZaldenoGTA") continue;
                carjack = asm.GetType("ZaldenoGTA.Carjack", throwOnError: false);
                if (carjack != null) break;
            }
            if (carjack == null) return; // not installed

            _stolen = carjack.GetField("_stolen", BindingFlags.NonPublic | BindingFlags.Static);
            // Installed is true only when the field was found, which lets AddStolen and IsStolen
            // read _stolen without a null check.
            Installed = _stolen != null;
            DriftMod.Log.Msg(Installed
                ? "ZaldenoGTA found: stolen police cars get markers, can be recalled, and ZaldenoGTA handles their rams."
                : "ZaldenoGTA found, but its stolen-car list isn't where expected; stolen police cars are treated like any other car.");
        }
        catch (Exception e)
        {
            DriftMod.Log.Warning("Looking for ZaldenoGTA failed, acting as if it isn't installed: " + e.Message);
            Installed = false;
        }
    }

    /// Live vehicles ZaldenoGTA currently has stolen. Dead references are
    /// skipped and not modified.
    public static void AddStolen(List<LandVehicle> into)
    {
        if (!Installed) return;
        try
        {
            if (_stolen.GetValue(null) is not IEnumerable list) return;
            foreach (var o in list)
            {
                var v = o as LandVehicle;
                if (v == null || v == null || !v.gameObject.activeInHierarchy) continue;
                // Compared by native Pointer so two wrappers of the same vehicle count as one
                // entry.
                if (!into.Exists(x => x.Pointer == v.Pointer)) into.Add(v);
            }
        }
        catch { /* a change in ZaldenoGTA can't break this mod */ }
    }

    public static bool IsStolen(LandVehicle v)
    {
        if (!Installed || v == null) return false;
        try
        {
            // The list is read again on every call, so the answer follows ZaldenoGTA's current
            // state, at the cost of a linear scan per hit.
            if (_stolen.GetValue(null) is not IEnumerable list) return false;
            foreach (var o in list)
            {
                var x = o as LandVehicle;
                if (x != null && x != null && x.Pointer == v.Pointer) return true;
            }
        }
        catch { /* a change in ZaldenoGTA can't break this mod */ }
        return false;
    }
}
