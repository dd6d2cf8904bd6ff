/*
 * Finds the current players and answers pursuit questions about them. All builds a deduplicated
 * list from Player.PlayerList, falls back to the local player, and caches the result briefly;
 * every other query works on that list. Game reads are wrapped so that a throwing read counts as
 * not arrested or pursuit level 0.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PoliceResponseOverhaul.Helpers;

internal static class PlayerQuery
{
    private static List<Player> _cached;
    private static float _cachedAt = -1f;

    public static List<Player> All()
    {
        // Unscaled time keeps pause and time scale from stretching the 0.35 s window; a call at
        // 10.2 after a build at 10.0 gets the same list instance back.
        if (_cached != null && Time.unscaledTime - _cachedAt < 0.35f)
            return _cached;

        var result = new List<Player>();
        var seen = new HashSet<int>();

        try
        {
            var list = Player.PlayerList;
            if (list != null)
                for (int i = 0, n = list.Count; i < n; i++)
                    Add(result, seen, list[i]);
        }
        catch
        {
            /* ignored */
        }

        // The local player is only added when the list read failed or gave no players.
        if (result.Count == 0)
            try
            {
                if (Player.Local != null) Add(result, seen, Player.Local);
            }
            catch
            {
                /* ignored */
            }

        _cached = result;
        _cachedAt = Time.unscaledTime;
        return result;
    }

    public static Player LocalOrFirst()
    {
        try
        {
            if (Player.Local != null) return Player.Local;
        }
        catch
        {
            /* ignored */
        }

        var players = All();
        return players.Count > 0 ? players[0] : null;
    }

    public static string Code(Player player)
    {
        if (player == null) return null;
        try
        {
            var code = player.PlayerCode;
            if (!string.IsNullOrEmpty(code)) return code;
        }
        catch
        {
            /* ignored */
        }

        // When the code is empty or its read throws, the Unity instance ID as text still gives
        // each live player a distinct string.
        return player.GetInstanceID().ToString();
    }

    public static Player MostWanted(Vector3 near = default)
    {
        var players = All();
        Player mostWanted = null;
        var bestLevel = 0;
        var bestDist = float.MaxValue;

        Player nearest = null;
        var nearestDist = float.MaxValue;

        foreach (var p in players)
        {
            if (p == null) continue;
            // Squared distance is enough for comparison, and with near left at default it is
            // measured from the world origin.
            var d = (p.transform.position - near).sqrMagnitude;
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = p;
            }

            var level = PursuitLevel(p);
            // Only players who are not arrested and are at level 2 or more qualify; the higher
            // level wins and a tie goes to the closer player.
            if (IsArrested(p) || level < 2) continue;
            if (level > bestLevel || (level == bestLevel && d < bestDist))
            {
                bestLevel = level;
                bestDist = d;
                mostWanted = p;
            }
        }

        // With nobody wanted, the nearest player is returned, so LocalOrFirst runs only when the
        // list has no non-null player.
        return mostWanted
               ?? nearest
               ?? LocalOrFirst();
    }

    public static bool AnyoneWanted()
    {
        foreach (var p in All())
        {
            if (IsArrested(p)) continue;
            // This uses the same threshold of 2 as MostWanted, so it is true exactly when
            // MostWanted would pick a wanted player.
            if (PursuitLevel(p) >= 2) return true;
        }

        return false;
    }

    public static int PursuitLevel(Player player)
    {
        try
        {
            if (player?.CrimeData == null) return 0;
            return (int)player.CrimeData.CurrentPursuitLevel;
        }
        catch
        {
            return 0;
        }
    }

    public static int HighestPursuitLevel()
    {
        var level = 0;
        foreach (var p in All())
        {
            // Arrested players are left out, so the result is 0 when every found player is
            // arrested.
            if (IsArrested(p)) continue;
            var l = PursuitLevel(p);
            if (l > level) level = l;
        }

        return level;
    }

    public static int Count()
    {
        var n = All().Count;
        // The result is never below 1, so scaling by player count still works when no player is
        // found.
        return n > 0 ? n : 1;
    }

    public static bool IsArrested(Player player)
    {
        try
        {
            return player != null && player.IsArrested;
        }
        catch
        {
            return false;
        }
    }

    private static void Add(List<Player> result, HashSet<int> seen, Player player)
    {
        if (player == null) return;
        var id = player.GetInstanceID();
        // HashSet.Add returns false for an instance ID already seen, which drops duplicates within
        // PlayerList.
        if (!seen.Add(id)) return;
        result.Add(player);
    }
}
