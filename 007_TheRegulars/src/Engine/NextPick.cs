using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine;

/// <summary>
/// Works out which crew the game will send next, from the saved group data and the game's
/// seeded shuffle. It only looks: it never chooses a crew or changes the world.
/// </summary>
internal static class NextPick
{
    internal static void ResetForScene()
    {
        _cacheKey = null;
        _cachePerm = null;
    }

    // Cached per seed and group list: the shuffle may be asked for on every frame.
    private static string? _cacheKey;
    private static int[]? _cachePerm;
    /// <summary>
    /// Not reset per scene, so the comparison is logged at most once per run.
    /// </summary>
    private static bool _crossChecked;

    /// <summary>
    /// Who could come next, with a weight each. Up to day 10 the first visit is fixed (or the
    /// best allowed crew when steering away from it); after that the first two crews of the game's
    /// order that steering allows are named, weighted 0.7 and 0.3.
    /// </summary>
    internal static IReadOnlyList<(string Id, float Weight)> Likely(
        SpecialCustomerSaveData data, int gameDay, int sleepsUntilRolls)
    {
        var allowed = Steering.Enabled ? Steering.AllowedIds() : null;
        // An empty allowed list counts as no steering, not as "no crew may come".
        if (allowed is { Count: 0 }) allowed = null; // nothing left to steer to - the game stays as it is

        // Day of the next roll. Example: day 8 with 3 sleeps to go gives 8 + 3 - 1 = 10, so the
        // first visit is still fixed. A sleep count of 0 or less counts as 1, and an unknown day
        // gives -1.
        var startDay = gameDay >= 0 ? gameDay + Math.Max(1, sleepsUntilRolls) - 1 : -1;
        if (startDay is >= 0 and <= 10)
        {
            // Fixed first visit; when the mod steers away from it, name the crew it steers to instead.
            var forced = CrewCatalog.Canonical("Hippies");
            var show = forced;
            if (Settings.FixFirstVisit && Steering.ShouldSteerAway(forced))
                show = Steering.BestAllowed(data, forced) ?? forced;
            return new[] { (show, 1f) };
        }

        // The first two crews of the game's order that steering allows.
        var order = GameOrder(data);
        var candidates = new List<string>();
        foreach (var id in order)
        {
            if (allowed == null || allowed.Contains(id)) candidates.Add(id);
            if (candidates.Count == 2) break;
        }
        // An empty result means steering allows none of the crews in the order.
        if (candidates.Count == 0) return Array.Empty<(string, float)>();    // nobody can come
        if (candidates.Count == 1) return new[] { (candidates[0], 1f) };
        return new[] { (candidates[0], 0.7f), (candidates[1], 0.3f) };
    }

    /// <summary>
    /// The crew order: the saved group list in the seeded shuffle's order, then sorted by days
    /// since the last visit, longest first (the sort is stable, so the shuffle breaks ties).
    /// </summary>
    internal static List<string> GameOrder(SpecialCustomerSaveData? data)
    {
        var entries = GameRefs.GroupData(data);
        var perm = ShuffledPositions(entries, GameRefs.Seed);
        var ranked = new List<(string Id, int Days)>(entries.Count);
        foreach (var idx in perm)
            ranked.Add((CrewCatalog.Canonical(entries[idx].GroupId), entries[idx].DaySinceLastVisit));
        // OrderByDescending is stable: equal day counts keep the shuffled order.
        return ranked.OrderByDescending(x => x.Days).Select(x => x.Id).ToList();
    }

    /// <summary>How the last shuffle was computed.</summary>
    internal static string LastMethod { get; private set; } = "not run";

    private static int[] ShuffledPositions(List<SpecialCustomerGroupSaveData> entries, int seed)
    {
        int count = entries.Count;
        // An unreadable seed gives list order, and that result is not cached.
        if (seed == -1) { LastMethod = "unseeded (list order)"; return Enumerable.Range(0, count).ToArray(); }
        // The key holds the seed and the ids in order. Day counts are not in it, because the
        // shuffle does not depend on them.
        string key = seed + "|" + string.Join(",", entries.Select(e => e.GroupId));
        // The cached array itself is returned, so callers must not change it.
        if (_cachePerm != null && key == _cacheKey) return _cachePerm;

        // Always built, even when the game's shuffle works, so the one-time comparison has
        // something to compare against.
        int[] fallback = ReplicaShuffle(count, seed);                       // built-in copy (game-agreement logged once)
        int[]? fromGame = null;
        try { fromGame = GameShuffle(entries, seed); }
        catch (Exception ex) { Log.WarnOnce("shuffle-game", $"Could not run the game's own shuffle ({ex.GetType().Name}); using the built-in copy."); }
        if (!_crossChecked && fromGame != null) { _crossChecked = true; bool same = fromGame.SequenceEqual(fallback); Log.Info($"Next-crew order check: the game's shuffle and the built-in copy {(same ? "agree" : "DIFFER (the game's is used)")}."); }
        // The game's result wins whenever it ran.
        _cacheKey = key; _cachePerm = fromGame ?? fallback;
        LastMethod = fromGame != null ? "game shuffle" : "built-in shuffle";
        return _cachePerm;
    }

    /// <summary>The game's own shuffle: shuffle the saved group list with the seed and read back
    /// where each entry ended up.</summary>
    private static int[] GameShuffle(List<SpecialCustomerGroupSaveData> entries, int seed)
    {
        // The game shuffles in place, so it works on a fresh Il2Cpp list and our list keeps its
        // order for the lookups below.
        var lst = new Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData>();
        foreach (var item in entries) lst.Add(item);
        Il2CppScheduleOne.DevUtilities.ListExtensions.Shuffle(
            lst.Cast<Il2CppSystem.Collections.Generic.IList<SpecialCustomerGroupSaveData>>(), seed);
        int[] perm = new int[entries.Count];
        for (int k = 0; k < lst.Count; k++)
        {
            // Items are matched by native pointer, not by wrapper. perm[k] is the entries index of
            // the item at shuffled slot k. Example: perm = {2,0,1} means entry 2 comes first.
            nint ptr = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)lst[k]).Pointer;
            int i = entries.FindIndex(e => ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)e).Pointer == ptr);
            // The caller catches this and uses the built-in copy.
            if (i < 0) throw new InvalidOperationException("shuffled item not found");
            perm[k] = i;
        }
        return perm;
    }

    /// <summary>A seeded shuffle in plain C#, used when the game's own cannot run.</summary>
    private static int[] ReplicaShuffle(int count, int seed)
    {
        var a = Enumerable.Range(0, count).ToArray();
        var random = new Random(seed);
        // Walks down from the end, swapping each slot with a random one at or below it. For count
        // 3: first a pick from 0..2 swaps with a[2], then a pick from 0..1 swaps with a[1].
        for (int k = count; k > 1;) { int n = random.Next(0, k); k--; int tmp = a[n]; a[n] = a[k]; a[k] = tmp; }
        return a;
    }
}
