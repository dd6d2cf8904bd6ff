/*
 * Keeps a name-keyed cache of the scene's DeliveryLocation components and chooses deal locations
 * from it according to Main's mode settings. RefreshDealLocations rebuilds the four lookup maps
 * only when the set of names, GUIDs, positions or component instances has changed. Every selector
 * skips locations that are banned or already hold Main.MaxContractsPerLocation current contracts.
 * Contract counts come from a customer scan that runs at most once per frame. Three selectors
 * share the private _candidatesCache scratch list, so they must not run nested or concurrently.
 * The *Cached wrappers return the previous answer when called again in the same frame with an
 * equal player position.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace QuadeMex
{
    public static class LocationManager
    {
        /// <summary>
        /// The three public maps are keyed by DeliveryLocation.LocationName and are filled and
        /// cleared together, so one key present in one map is present in all three.
        /// </summary>
        public static readonly Dictionary<string, string> locationGuids = new Dictionary<string, string>();
        public static readonly Dictionary<string, Vector3> locationPositions = new Dictionary<string, Vector3>();
        public static readonly Dictionary<string, DeliveryLocation> locationObjects = new Dictionary<string, DeliveryLocation>();
        /// <summary>
        /// Reverse map from the GUID string to the location name, used only by
        /// GetLocationNameByGuid.
        /// </summary>
        private static readonly Dictionary<string, string> _guidToName = new Dictionary<string, string>();
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Single-entry memo for GetPredictedNextLocationCached. A frame value of -1 forces the
        /// next call to recompute.
        /// </summary>
        private static int _predictedLocationCacheFrame = -1;
        private static string _predictedLocationCacheResult = null;
        private static float _predictedLocationCacheDistance = 0f;
        private static Vector3 _predictedLocationCachePlayerPos = default;

        /// <summary>
        /// Memo for GetClosestRandomCandidatesCached. It is keyed on frame, pool size and player
        /// position, and it holds its own copy of the result.
        /// </summary>
        private static readonly List<(string name, float dist)> _candidatesCacheResult = new List<(string, float)>();
        private static int _candidatesCacheFrame = -1;
        private static int _candidatesCachePoolSize = -1;
        private static Vector3 _candidatesCachePlayerPos = default;
        private static readonly Dictionary<string, int> _npcCountCache = new Dictionary<string, int>();
        private static int _npcCountCacheFrame = -1;

        private struct LocationCandidate
        {
            public string Name;
            public float Distance;
        }
        /// <summary>
        /// Scratch list refilled from scratch at the start of each selector that uses it, to avoid
        /// allocating a new list per call.
        /// </summary>
        private static readonly List<LocationCandidate> _candidatesCache = new List<LocationCandidate>();
        /// <summary>
        /// The list instance returned by GetClosestRandomCandidates. It is overwritten by that
        /// method's next call.
        /// </summary>
        private static readonly List<(string name, float dist)> _pooledCandidatesResult = new List<(string, float)>();

        public static string GetPredictedNextLocationCached(Vector3 playerPos, out float distance)
        {
            int currentFrame = Time.frameCount;
            // Unity's Vector3 == is an approximate comparison, so tiny position jitter within one
            // frame still hits the cache.
            if (currentFrame == _predictedLocationCacheFrame && playerPos == _predictedLocationCachePlayerPos)
            {
                distance = _predictedLocationCacheDistance;
                return _predictedLocationCacheResult;
            }
            _predictedLocationCacheResult = GetPredictedNextLocation(playerPos, out _predictedLocationCacheDistance);
            _predictedLocationCacheFrame = currentFrame;
            _predictedLocationCachePlayerPos = playerPos;
            distance = _predictedLocationCacheDistance;
            return _predictedLocationCacheResult;
        }

        /// <summary>
        /// Copies the fresh result into _candidatesCacheResult, because the underlying list is
        /// reused by every uncached call. Callers get the same list instance each time and should
        /// treat it as read-only.
        /// </summary>
        public static List<(string name, float dist)> GetClosestRandomCandidatesCached(Vector3 playerPos, int poolSize)
        {
            int currentFrame = Time.frameCount;
            if (currentFrame == _candidatesCacheFrame && poolSize == _candidatesCachePoolSize && playerPos == _candidatesCachePlayerPos)
                return _candidatesCacheResult;
            var result = GetClosestRandomCandidates(playerPos, poolSize);
            _candidatesCacheResult.Clear();
            _candidatesCacheResult.AddRange(result);
            _candidatesCacheFrame = currentFrame;
            _candidatesCachePoolSize = poolSize;
            _candidatesCachePlayerPos = playerPos;
            return _candidatesCacheResult;
        }

        public static void LoadDealLocations()
        {
            RefreshDealLocations();
        }

        /// <summary>
        /// Returns true when the cache was rebuilt or emptied. It returns false when nothing
        /// changed, when no named locations were found, or when an exception was logged.
        /// </summary>
        public static bool RefreshDealLocations()
        {
            try
            {
                var allLocations = UnityEngine.Object.FindObjectsOfType<DeliveryLocation>();
                if (allLocations == null || allLocations.Length == 0)
                {
                    // With no components found and an already empty cache, there is nothing to
                    // clear, so no change is reported.
                    if (locationGuids.Count == 0)
                        return false;

                    ClearAll();
                    Main.LogWarning("DeliveryLocation cache cleared: no active DeliveryLocation components remain");
                    return true;
                }

                var currentLocations = new Dictionary<string, DeliveryLocation>();
                foreach (var loc in allLocations)
                {
                    if (loc == null || string.IsNullOrEmpty(loc.LocationName))
                        continue;

                    // If two components share a LocationName, the last one enumerated wins.
                    currentLocations[loc.LocationName] = loc;
                }

                if (currentLocations.Count == 0)
                    return false;

                // A differing count forces a rebuild. With equal counts, every entry is checked
                // for a changed GUID, position or component instance.
                bool needsRebuild = currentLocations.Count != locationGuids.Count;
                if (!needsRebuild)
                {
                    foreach (var entry in currentLocations)
                    {
                        var cachedGuid = entry.Value.GUID.ToString();
                        if (!locationGuids.TryGetValue(entry.Key, out var guid) ||
                            guid != cachedGuid ||
                            !locationPositions.TryGetValue(entry.Key, out var pos) ||
                            pos != entry.Value.transform.position ||
                            !locationObjects.TryGetValue(entry.Key, out var obj) ||
                            obj != entry.Value)
                        {
                            needsRebuild = true;
                            break;
                        }
                    }
                }

                if (!needsRebuild)
                    return false;

                // The rebuild clears first, so the maps hold only names seen in this scan, and the
                // per-frame caches are invalidated along with them.
                ClearAll();

                foreach (var entry in currentLocations)
                {
                    var loc = entry.Value;
                    string name = loc.LocationName;
                    string guid = loc.GUID.ToString();
                    
                    locationGuids[name] = guid;
                    _guidToName[guid] = name;
                    locationPositions[name] = loc.transform.position;
                    locationObjects[name] = loc;
                    
                    // Usage statistics are seeded with 0 only for names not seen before, so
                    // existing counts survive rebuilds and ClearAll.
                    if (!Statistics.locationUsageStats.ContainsKey(name))
                    {
                        Statistics.locationUsageStats[name] = 0;
                    }
                }
                
                Main.Log($"OK Loaded {locationGuids.Count} delivery locations");
                return true;
            }
            catch (Exception ex)
            {
                Main.LogError($"Failed to load locations: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Resets every frame marker to -1 so all per-frame memos recompute on their next use.
        /// Statistics.locationUsageStats is left untouched.
        /// </summary>
        public static void ClearAll()
        {
            locationGuids.Clear();
            _guidToName.Clear();
            locationPositions.Clear();
            locationObjects.Clear();
            _npcCountCache.Clear();
            _npcCountCacheFrame = -1;
            _predictedLocationCacheFrame = -1;
            _predictedLocationCacheResult = null;
            _candidatesCacheFrame = -1;
            _candidatesCacheResult.Clear();
        }
        
        /// <summary>
        /// Returns "Unknown" for a null or empty GUID and for any GUID not loaded by the last
        /// rebuild.
        /// </summary>
        public static string GetLocationNameByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return "Unknown";
            return _guidToName.TryGetValue(guid, out var name) ? name : "Unknown";
        }

        /// <summary>
        /// Counts, per delivery location name, the unlocked customers whose current contract
        /// targets it. Contract changes made later in the same frame are not seen until the next
        /// frame.
        /// </summary>
        private static void RefreshNPCCountCache()
        {
            int frame = Time.frameCount;
            if (frame == _npcCountCacheFrame)
                return;
            _npcCountCacheFrame = frame;
            _npcCountCache.Clear();

            var customers = Customer.UnlockedCustomers;
            if (customers == null)
                return;

            foreach (var customer in customers)
            {
                if (customer == null)
                    continue;

                var contract = customer.CurrentContract;
                if (contract == null || contract.DeliveryLocation == null)
                    continue;

                string locName = contract.DeliveryLocation.LocationName;
                if (string.IsNullOrEmpty(locName))
                    continue;

                _npcCountCache.TryGetValue(locName, out int count);
                _npcCountCache[locName] = count + 1;
            }
        }

        public static int CountNPCsAtLocation(string locationName)
        {
            if (string.IsNullOrEmpty(locationName))
                return 0;
            RefreshNPCCountCache();
            return _npcCountCache.TryGetValue(locationName, out int count) ? count : 0;
        }
        
        /// <summary>
        /// A location is usable only if it is not banned and its current contract count is strictly
        /// below the cap. For example, with a cap of 2, a location holding 2 contracts is rejected.
        /// </summary>
        public static bool CanAddNPCToLocation(string locationName)
        {
            if (Main.BannedLocations.Contains(locationName))
                return false;
            return CountNPCsAtLocation(locationName) < Main.MaxContractsPerLocation;
        }

        /// <summary>
        /// Linear scan for the nearest usable location. If locations exist but none are usable, it
        /// returns null with distance left at float.MaxValue rather than 0.
        /// </summary>
        public static string GetClosestAvailableLocation(Vector3 playerPos, out float distance)
        {
            distance = 0f;
            if (locationPositions.Count == 0)
                return null;

            float closestDist = float.MaxValue;
            string closestName = null;

            foreach (var loc in locationPositions)
            {
                string locName = loc.Key;
                if (!CanAddNPCToLocation(locName))
                    continue;

                float dist = Vector3.Distance(playerPos, loc.Value);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestName = locName;
                }
            }

            distance = closestDist;
            return closestName;
        }

        /// <summary>
        /// Only favorites that are currently loaded and not full are considered. As with the
        /// closest search, no qualifying favorite yields null with distance float.MaxValue.
        /// </summary>
        public static string GetClosestFavoriteLocation(Vector3 playerPos, out float distance)
        {
            distance = 0f;
            if (Main.FavoriteLocations.Count == 0)
                return null;

            float closestDist = float.MaxValue;
            string closestName = null;

            foreach (var fav in Main.FavoriteLocations)
            {
                if (!locationPositions.ContainsKey(fav))
                    continue;

                if (!CanAddNPCToLocation(fav))
                    continue;

                float dist = Vector3.Distance(playerPos, locationPositions[fav]);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestName = fav;
                }
            }

            distance = closestDist;
            return closestName;
        }

        /// <summary>
        /// Picks randomly among the poolSize nearest usable locations, weighting each by
        /// 1/distance. With distances 10, 20 and 40, the weights are 0.1, 0.05 and 0.025 (total
        /// 0.175). A roll of 0.12 passes the first cumulative value of 0.1 and stops at 0.15, so
        /// the second location is chosen.
        /// </summary>
        public static string GetClosestRandomLocation(Vector3 playerPos, int poolSize, out float distance)
        {
            distance = 0f;
            _candidatesCache.Clear();

            foreach (var loc in locationPositions)
            {
                string locName = loc.Key;
                if (!CanAddNPCToLocation(locName))
                    continue;

                float dist = Vector3.Distance(playerPos, loc.Value);
                _candidatesCache.Add(new LocationCandidate { Name = locName, Distance = dist });
            }

            if (_candidatesCache.Count == 0)
                return null;

            _candidatesCache.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            int actualPool = Mathf.Min(poolSize, _candidatesCache.Count);

            // With one candidate in the pool the nearest is returned directly and no random number
            // is drawn.
            if (actualPool == 1)
            {
                distance = _candidatesCache[0].Distance;
                return _candidatesCache[0].Name;
            }

            float totalWeight = 0f;
            for (int i = 0; i < actualPool; i++)
            {
                // Distances are floored at 0.1 so a location at the player's exact position gets
                // weight 10 instead of dividing by zero.
                totalWeight += 1f / Mathf.Max(_candidatesCache[i].Distance, 0.1f);
            }

            float roll = (float)rng.NextDouble() * totalWeight;
            float cumulative = 0f;

            for (int i = 0; i < actualPool; i++)
            {
                var c = _candidatesCache[i];
                cumulative += 1f / Mathf.Max(c.Distance, 0.1f);

                if (roll <= cumulative)
                {
                    distance = c.Distance;
                    Main.DebugLog($"[ClosestRandom] Picked '{c.Name}' ({c.Distance:F0}m)");
                    return c.Name;
                }
            }

            // Reached only if float rounding leaves the roll just above the final cumulative sum;
            // the farthest pooled candidate is returned then.
            var fallback = _candidatesCache[actualPool - 1];
            distance = fallback.Distance;
            return fallback.Name;
        }

        /// <summary>
        /// Returns the poolSize nearest usable locations in ascending distance order, or fewer if
        /// fewer qualify, and an empty list when none do.
        /// </summary>
        public static List<(string name, float dist)> GetClosestRandomCandidates(Vector3 playerPos, int poolSize)
        {
            _candidatesCache.Clear();

            foreach (var loc in locationPositions)
            {
                string locName = loc.Key;
                if (!CanAddNPCToLocation(locName))
                    continue;

                float dist = Vector3.Distance(playerPos, loc.Value);
                _candidatesCache.Add(new LocationCandidate { Name = locName, Distance = dist });
            }

            _candidatesCache.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            int actualPool = Mathf.Min(poolSize, _candidatesCache.Count);
            var candidates = _pooledCandidatesResult;
            candidates.Clear();

            for (int i = 0; i < actualPool; i++)
            {
                candidates.Add((_candidatesCache[i].Name, _candidatesCache[i].Distance));
            }

            return candidates;
        }

        /// <summary>
        /// Returns the first usable location under Main.SortMode. For a sort mode not handled by
        /// the switch, it returns the first location in dictionary enumeration order.
        /// </summary>
        public static string GetNextAvailableLocationBySortMode(Vector3 playerPos, out float distance)
        {
            distance = 0f;
            _candidatesCache.Clear();

            foreach (var loc in locationPositions)
            {
                string locName = loc.Key;
                if (!CanAddNPCToLocation(locName))
                    continue;

                float dist = Vector3.Distance(playerPos, loc.Value);
                _candidatesCache.Add(new LocationCandidate { Name = locName, Distance = dist });
            }

            if (_candidatesCache.Count == 0)
                return null;

            switch (Main.SortMode)
            {
                case Main.LocationSortMode.Distance:
                    _candidatesCache.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                    break;

                case Main.LocationSortMode.Alphabetical:
                    _candidatesCache.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                    break;

                // Favorites sort ahead of non-favorites, and each group is ordered by distance.
                case Main.LocationSortMode.Favorites:
                    _candidatesCache.Sort((a, b) =>
                    {
                        bool aFav = Main.FavoriteLocations.Contains(a.Name);
                        bool bFav = Main.FavoriteLocations.Contains(b.Name);
                        if (aFav != bFav)
                            return aFav ? -1 : 1;
                        return a.Distance.CompareTo(b.Distance);
                    });
                    break;
            }

            var best = _candidatesCache[0];
            distance = best.Distance;
            return best.Name;
        }

        /// <summary>
        /// Predicts the location the current deal mode would choose. Distance stays 0 whenever null
        /// is returned from the switch itself.
        /// </summary>
        public static string GetPredictedNextLocation(Vector3 playerPos, out float distance)
        {
            distance = 0f;
            switch (Main.CurrentMode)
            {
                // These modes choose randomly, so there is no single location to predict.
                case Main.DealMode.Random:
                case Main.DealMode.ClosestRandom:
                    return null;

                case Main.DealMode.Closest:
                    if (Main.DistributeDeals)
                        return GetNextAvailableLocationBySortMode(playerPos, out distance);
                    return GetClosestAvailableLocation(playerPos, out distance);

                // The selected location is used only if it is loaded and not full; otherwise the
                // choice falls back to the sort-mode pick.
                case Main.DealMode.Choose:
                    if (!string.IsNullOrEmpty(Main.SelectedLocation) &&
                        locationPositions.ContainsKey(Main.SelectedLocation) &&
                        CanAddNPCToLocation(Main.SelectedLocation))
                    {
                        distance = Vector3.Distance(playerPos, locationPositions[Main.SelectedLocation]);
                        return Main.SelectedLocation;
                    }
                    return GetNextAvailableLocationBySortMode(playerPos, out distance);

                case Main.DealMode.Favorites:
                    string result = GetClosestFavoriteLocation(playerPos, out distance);
                    // When no favorite qualifies, the sort-mode pick overwrites the float.MaxValue
                    // distance left by the favorite search.
                    return result ?? GetNextAvailableLocationBySortMode(playerPos, out distance);

                default:
                    return null;
            }
        }
    }
}
