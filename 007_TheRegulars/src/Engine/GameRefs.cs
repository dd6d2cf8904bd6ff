using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.UI;

namespace TheRegulars.Engine;

/// <summary>
/// Every place the mod reads the game's state - parked in one file on purpose. When a new game
/// version moves a field around, this is the only file that needs to change.
/// </summary>
internal static class GameRefs
{
    /// <summary>
    /// Treat a game-held reference as gone when it is null or the game has already destroyed it
    /// (a destroyed object can still be a non-null reference in C#).
    /// </summary>
    public static bool Alive(UnityEngine.Object? o) => o != null && o;

    /// <summary>The special-customer manager, or null when there is none.</summary>
    public static SpecialCustomerManager? Manager
    { get { try { var m = NetworkSingleton<SpecialCustomerManager>.Instance; return Alive(m) ? m : null; } catch { return null; } } }

    /// <summary>
    /// Null when there is no sleep controller, it was destroyed, or reading it throws.
    /// </summary>
    public static SleepController? Sleep
    { get { try { var s = NetworkSingleton<SleepController>.Instance; return Alive(s) ? s : null; } catch { return null; } } }

    /// <summary>
    /// False when networking cannot be read, so server-only work is skipped rather than run on a
    /// client.
    /// </summary>
    public static bool IsServer { get { try { return InstanceFinder.IsServer; } catch { return false; } } }
    /// <summary>
    /// False while the load manager is missing or destroyed.
    /// </summary>
    public static bool IsGameLoaded { get { try { var lm = Singleton<LoadManager>.Instance; return Alive(lm) && lm.IsGameLoaded; } catch { return false; } } }
    public static string? LoadedSaveFolder { get { try { var lm = Singleton<LoadManager>.Instance; return Alive(lm) ? lm.LoadedGameFolderPath : null; } catch { return null; } } }
    /// <summary>
    /// -1 means unknown. NextPick skips the fixed-first-visit rule on a negative day.
    /// </summary>
    public static int GameDay { get { try { var tm = NetworkSingleton<TimeManager>.Instance; return Alive(tm) ? tm.ElapsedDays : -1; } catch { return -1; } } }
    /// <summary>
    /// -1 when the level manager is missing or cannot be read.
    /// </summary>
    public static int Rank { get { try { var lm = NetworkSingleton<LevelManager>.Instance; return Alive(lm) ? (int)lm.Rank : -1; } catch { return -1; } } }
    /// <summary>The game's seed, used for the crew order shuffle (-1 when it cannot be read).</summary>
    public static int Seed { get { try { return Il2CppScheduleOne.DevUtilities.GameManager.Seed; } catch { return -1; } } }

    /// <summary>Is a sleep in progress right now?</summary>
    public static bool IsSleeping { get { try { var sc = Sleep; return sc != null && sc.IsSleepInProgress; } catch { return false; } } }
    /// <summary>True only when the sleep controller is readable and no sleep is in progress.</summary>
    public static bool DefinitelyAwake { get { try { var sc = Sleep; return sc != null && !sc.IsSleepInProgress; } catch { return false; } } }
    /// <summary>Is a text box open anywhere in the game?</summary>
    public static bool IsTyping { get { try { return Il2CppScheduleOne.GameInput.IsTyping; } catch { return false; } } }
    /// <summary>
    /// Null when the notifications manager is missing or destroyed.
    /// </summary>
    public static NotificationsManager? Notifications { get { try { var nm = Singleton<NotificationsManager>.Instance; return Alive(nm) ? nm : null; } catch { return null; } } }

    /// <summary>The manager's current special-customer save data.</summary>
    public static SpecialCustomerSaveData? Data(SpecialCustomerManager mgr) =>
        mgr == null ? null : mgr._currentData;

    /// <summary>The manager's special-customer groups, skipping destroyed entries.</summary>
    public static List<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData> Groups(SpecialCustomerManager mgr)
    {
        // Always a new list, never null. It is empty when the manager or its group list is
        // missing.
        var list = new List<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData>();
        if (mgr == null) return list;
        var src = mgr._specialCustomerGroups;
        if (src == null) return list;
        for (int i = 0; i < src.Count; i++)
        {
            // An entry could be an object the game already destroyed - skip it instead of touching it.
            var g = src[i];
            if (Alive(g)) list.Add(g);
        }
        return list;
    }

    /// <summary>Find a crew by its official id, word for word.</summary>
    public static Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData? GroupExact(SpecialCustomerManager mgr, string id)
    {
        // A null or empty id returns null without scanning.
        if (string.IsNullOrEmpty(id)) return null;
        // Case must match exactly. If two groups share an id, the first one in list order wins.
        foreach (var g in Groups(mgr)) if (string.Equals(g.GroupId, id, System.StringComparison.Ordinal)) return g;
        return null;
    }

    /// <summary>
    /// Like GroupExact but ignores case. When ids differ only in case, list order decides which one
    /// is found.
    /// </summary>
    public static Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData? GroupIgnoreCase(SpecialCustomerManager mgr, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var g in Groups(mgr))
            if (string.Equals(g.GroupId, id, System.StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    /// <summary>The full saved group list (non-null entries). This is what the crew order shuffles.</summary>
    public static List<SpecialCustomerGroupSaveData> GroupData(SpecialCustomerSaveData? data)
    {
        var list = new List<SpecialCustomerGroupSaveData>();
        var src = data?.GroupData;
        if (src == null) return list;
        // Null entries are dropped, so indexes into this list can differ from the saved list.
        // NextPick's shuffle indexes only into this filtered list.
        for (int i = 0; i < src.Count; i++) { var e = src[i]; if (e != null) list.Add(e); }
        return list;
    }

    /// <summary>The current camp (null if none, or the object is gone).</summary>
    public static SpecialCustomerCamp? Camp(SpecialCustomerManager mgr)
    {
        if (mgr == null) return null;
        var c = mgr._currentCamp;
        return Alive(c) ? c : null;
    }

    /// <summary>The leader instance held by this computer's manager (null if none, or the object is gone).</summary>
    public static SpecialCustomerLeader? HostLeader(SpecialCustomerManager mgr)
    {
        if (mgr == null) return null;
        var l = mgr._leaderInstance;
        return Alive(l) ? l : null;
    }

    /// <summary>
    /// Any special-customer leader currently in the world, even if no manager still points at it.
    /// Returns null once there is none left, or when the search fails.
    /// </summary>
    public static SpecialCustomerLeader? FindActiveLeader()
    {
        try
        {
            // Unity's FindObjectOfType finds only active objects. With several leaders it returns
            // one of them, with no promise which.
            var o = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<SpecialCustomerLeader>());
            // TryCast gives null when the found object is not a leader.
            var l = o != null ? o.TryCast<SpecialCustomerLeader>() : null;
            return Alive(l) ? l : null;
        }
        catch { return null; }
    }

    /// <summary>The crew in town right now (only meaningful when a visit is active).</summary>
    public static Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData? CurrentGroup(SpecialCustomerManager mgr)
    {
        if (mgr == null) return null;
        var g = mgr.CurrentGroupData;
        return Alive(g) ? g : null;
    }

    /// <summary>The currently rolled wanted-effect ids (may be empty).</summary>
    public static List<string> CurrentDesiredEffectIds(SpecialCustomerManager mgr)
    {
        var list = new List<string>();
        if (mgr == null) return list;
        var src = mgr._currentDesiredEffects;
        if (src == null) return list;
        for (int i = 0; i < src.Count; i++)
        {
            var e = src[i];
            // Destroyed effects and effects with an empty ID are left out.
            if (Alive(e) && !string.IsNullOrEmpty(e.ID)) list.Add(e.ID);
        }
        return list;
    }

    public static List<string> SavedDesiredEffectIds(SpecialCustomerSaveData? data)
    {
        var list = new List<string>();
        var src = data?.DesiredEffects;
        if (src == null) return list;
        // Null and empty ids are dropped.
        for (int i = 0; i < src.Count; i++) { var s = src[i]; if (!string.IsNullOrEmpty(s)) list.Add(s); }
        return list;
    }
}

/// <summary>
/// Hooks that other mods can plug into. Nothing here is filled by the mod itself; the defaults
/// do nothing or answer "unknown".
/// </summary>
public static class Hooks
{
    /// <summary>Empty by default; another mod may replace it.</summary>
    public static System.Action NoteRepair = () => { };

    /// <summary>Icon for a crew (null = none).</summary>
    public static System.Func<string, UnityEngine.Sprite?> CrewIcon = (_) => null;

    /// <summary>What one visit is worth in cash; -1 when no other mod supplies it.</summary>
    public static System.Func<string, long> VisitCash = (_) => -1L;
}
