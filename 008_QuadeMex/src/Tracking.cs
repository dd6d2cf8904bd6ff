/*
 * Shared static state and helpers for redirecting customer deliveries and skipping the deal
 * greeting. NPCTracker holds the GUIDs of NPCs whose awaitingDealGreeting is to be nulled, and
 * clears it on a timer from Update and once when an NPC is added. ContractTracking holds per-NPC
 * accept marks that are written at accept time and consumed when the contract is assigned.
 * LocationResolver chooses a target location name by Main.CurrentMode through LocationManager, and
 * TryRedirect writes that location's GUID into an offered contract and counts it in Statistics.
 * Utils caches the local player, NPCHelper normalises GUIDs and names, and ConversationSender
 * finds a conversation's NPC by reflection. All collections are static, keyed by
 * NPC.GUID.ToString() strings, and have no locking.
 */
using System;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppScheduleOne.Dialogue;
using Il2CppFishNet.Object;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuadeMex
{
    public static class NPCTracker
    {
        /// <summary>
        /// Public so patches can call Contains directly; keys are NPC.GUID.ToString() values, and
        /// the set is emptied only by RemoveNPC or ClearAll.
        /// </summary>
        public static readonly HashSet<string> greetingSkipNPCs = new HashSet<string>();
        
        private const float GREETING_CLEAR_INTERVAL = 0.1f; // 100ms
        private const int GREETING_CLEAR_RETRIES = 3;
        /// <summary>
        /// Starts at 0, so the first Update with a tracked NPC clears immediately once Time.time
        /// has reached 0.1 seconds.
        /// </summary>
        private static float _lastGreetingClearTime = 0f;

        /// <summary>
        /// Meant to be called once per frame. At 60 fps a frame takes about 0.0167 s, so the
        /// greeting clear runs roughly every sixth frame. With an empty set it returns before
        /// reading the clock.
        /// </summary>
        public static void Update()
        {
            // Greeting skip: cleared every 0.1s for all tracked NPCs
            if (greetingSkipNPCs.Count == 0) return;
            
            float currentTime = Time.time;
            // With SkipGreeting off, nothing is cleared and the timestamp does not advance, so
            // re-enabling the option clears on the next call.
            if (Main.SkipGreeting && currentTime - _lastGreetingClearTime >= GREETING_CLEAR_INTERVAL)
            {
                _lastGreetingClearTime = currentTime;
                ClearGreetingsForTrackedNPCs();
            }
            
        }

        public static void ClearAll()
        {
            greetingSkipNPCs.Clear();
        }

        public static int GetTrackedCount()
        {
            return greetingSkipNPCs.Count;
        }

        /// <summary>
        /// HashSet.Add returns false for a GUID that is already tracked, so repeated assignments
        /// neither log nor clear again. New NPCs are cleared at once instead of waiting for the
        /// next timer tick.
        /// </summary>
        public static void AddNPCToGreetingSkip(NPC npc, string locationName)
        {
            if (npc == null) return;
            
            string npcGuid = npc.GUID.ToString();
            
            bool isNew = greetingSkipNPCs.Add(npcGuid);
            if (!isNew) return;
            // This is the raw object name, which, unlike NPCHelper.TryGetInfo, still carries any
            // "(Clone)" suffix.
            string npcName = npc.name;
            Main.Log($"[GreetingSkip] ✓ {NPCHelper.ShortGuid(npcGuid)} ({npcName}) at {locationName}");
            if (Main.SkipGreeting)
                ClearNPCGreeting(npcGuid);
        }

        public static void RemoveNPC(string npcGuid)
        {
            greetingSkipNPCs.Remove(npcGuid);
        }

        /// <summary>
        /// Visits every unlocked customer on each tick, so the cost grows with the customer count,
        /// not the tracked count. An exception for one customer is dropped silently, and the loop
        /// moves on.
        /// </summary>
        private static void ClearGreetingsForTrackedNPCs()
        {
            Il2CppSystem.Collections.Generic.List<Customer> customers = Customer.UnlockedCustomers;
            if (customers == null) return;

            Il2CppSystem.Collections.Generic.List<Customer>.Enumerator enumerator = customers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Customer? customer = enumerator.Current;
                if (customer?.NPC == null) continue;

                string npcGuid = customer.NPC.GUID.ToString();
                if (greetingSkipNPCs.Contains(npcGuid))
                {
                    try
                    {
                        // Write multiple times per interval
                        for (int i = 0; i < GREETING_CLEAR_RETRIES; i++)
                        {
                            customer.awaitingDealGreeting = null;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stops at the first customer whose NPC GUID matches. A failure only reaches the debug
        /// log, and an NPC with no unlocked customer is skipped without any message.
        /// </summary>
        private static void ClearNPCGreeting(string npcGuid)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Customer> customers = Customer.UnlockedCustomers;
                if (customers == null) return;
                
                Il2CppSystem.Collections.Generic.List<Customer>.Enumerator enumerator = customers.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Customer? customer = enumerator.Current;
                    if (customer?.NPC == null) continue;

                    if (customer.NPC.GUID.ToString() == npcGuid)
                    {
                        for (int i = 0; i < GREETING_CLEAR_RETRIES; i++)
                        {
                            customer.awaitingDealGreeting = null;
                        }
                        Main.DebugLog("[Greeting] Cleared for " + NPCHelper.ShortGuid(npcGuid));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Main.DebugLog("[Greeting] Failed: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Manual variant with per-NPC logging. The count is of unlocked customers actually
        /// cleared, so tracked GUIDs without an unlocked customer are not counted. Any exception
        /// outside the per-customer try, including one from reading UnlockedCustomers, is logged as
        /// an error.
        /// </summary>
        public static void ClearAllGreetings()
        {
            try
            {
                Main.Log("=== CLEAR ALL GREETINGS ===");
                int clearedCount = 0;
                Il2CppSystem.Collections.Generic.List<Customer>.Enumerator enumerator = Customer.UnlockedCustomers.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Customer? customer = enumerator.Current;
                    if (customer?.NPC == null) continue;

                    string npcGuid = customer.NPC.GUID.ToString();
                    if (greetingSkipNPCs.Contains(npcGuid))
                    {
                        try
                        {
                            for (int i = 0; i < GREETING_CLEAR_RETRIES; i++)
                            {
                                customer.awaitingDealGreeting = null;
                            }
                            clearedCount++;
                            Main.Log($"[Clear] ✓ {NPCHelper.ShortGuid(npcGuid)} ({customer.NPC.name})");
                        }
                        catch (Exception ex) 
                        { 
                            Main.LogWarning("[Clear] Failed for " + NPCHelper.ShortGuid(npcGuid) + ": " + ex.Message);
                        }
                    }
                }
                Main.Log($"=== CLEARED {clearedCount} GREETINGS ===");
            }
            catch (Exception ex)
            {
                Main.LogError($"[ClearAll] Error: {ex}");
            }
        }

        public static void TeleportAllTrackedNPCs()
        {
        }

        public static int GetStuckCount()
        {
            return 0;
        }

        public static void ShowStuckNPCsList()
        {
            Main.Log("Stuck tracking disabled — offset management removed.");
        }

        /// <summary>
        /// Builds a GUID-to-customer map in one pass over the unlocked customers, then lists the
        /// tracked set in HashSet order, which is unspecified. Tracked GUIDs with no matching
        /// customer are shown as "Unknown".
        /// </summary>
        public static void ShowTrackedNPCsList()
        {
            Main.Log("╔════════════════════════════════╗");
            Main.Log("║ TRACKED NPCs LIST ║");
            Main.Log("╠════════════════════════════════╣");

            // Single-pass lookup of tracked customers by GUID
            var customerByGuid = new Dictionary<string, Customer>(greetingSkipNPCs.Count);
            Il2CppSystem.Collections.Generic.List<Customer>.Enumerator enumerator = Customer.UnlockedCustomers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Customer? customer = enumerator.Current;
                if (customer?.NPC == null) continue;
                string guid = customer.NPC.GUID.ToString();
                if (greetingSkipNPCs.Contains(guid))
                    customerByGuid[guid] = customer;
            }

            var idx = 1;
            foreach (string npcGuid in greetingSkipNPCs)
            {
                string npcName = "Unknown";
                string locationName = "Unknown";
                if (customerByGuid.TryGetValue(npcGuid, out Customer? matchedCustomer))
                {
                    // Strips "(Clone)" the same way NPCHelper.TryGetInfo does.
                    npcName = matchedCustomer.NPC.name.Replace("(Clone)", "").Trim();
                    Contract? activeContract = matchedCustomer.CurrentContract;
                    if (activeContract?.DeliveryLocation != null)
                        locationName = activeContract.DeliveryLocation.LocationName;
                }
                // Post-increment numbers the entries from 1.
                Main.Log($"║ {idx++}. {NPCHelper.ShortGuid(npcGuid)} - {npcName}");
                Main.Log($"║ Location: {locationName}");
            }

            Main.Log("╠════════════════════════════════╣");
            Main.Log($"║ TOTAL TRACKED: {greetingSkipNPCs.Count}");
            Main.Log("╚════════════════════════════════╝");
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // STATISTICS - General tracking counters
    // ═════════════════════════════════════════════════════════════════════
    
    public static class Statistics
    {
        /// <summary>
        /// IncrementStatistics raises both counters together, so they differ only if something else
        /// writes these public fields.
        /// </summary>
        public static int totalPlayerContracts = 0;
        public static int totalRedirected = 0;
        /// <summary>
        /// Maps a location name to the number of times it was chosen as a redirect target.
        /// </summary>
        public static readonly Dictionary<string, int> locationUsageStats = new Dictionary<string, int>();

        public static void Reset()
        {
            totalPlayerContracts = 0;
            totalRedirected = 0;
            locationUsageStats.Clear();
        }

        /// <summary>
        /// TryRedirect calls this only after it has actually rewritten a contract. For example,
        /// redirects to A, A and B give {A: 2, B: 1} and both totals equal 3.
        /// </summary>
        public static void IncrementStatistics(string locationName)
        {
            totalPlayerContracts++;
            totalRedirected++;

            // TryGetValue + direct mutate avoids the second hashtable lookup of ContainsKey + indexer.
            if (locationUsageStats.TryGetValue(locationName, out int usage))
                locationUsageStats[locationName] = usage + 1;
            else
                locationUsageStats[locationName] = 1;
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // CONTRACT TRACKING
    // Central place for tracking player and high-baller contract acceptance
    // ═════════════════════════════════════════════════════════════════════
    
    public static class ContractTracking
    {
        // Provides O(1) lookups on every contract event
        private static readonly HashSet<string> _playerAccepted = new HashSet<string>();
        /// <summary>
        /// The two marks are kept in separate sets, so one GUID can appear in both. The readers
        /// give them different priority: the handover postfix checks the auto mark first, while
        /// AssignContract labels the deal by the player mark.
        /// </summary>
        private static readonly HashSet<string> _highBallerAccepted = new HashSet<string>();
        
        /// <summary>
        /// Track a contract accepted by player manually
        /// </summary>
        public static void MarkPlayerAccepted(string npcGuid)
        {
            // Adding a GUID that is already present changes nothing but still logs.
            _playerAccepted.Add(npcGuid);
            Main.DebugLog("[ACCEPT-MANUAL] Marked: " + NPCHelper.ShortGuid(npcGuid));
        }
        
        /// <summary>
        /// Track a contract accepted via HighBaller auto-accept
        /// </summary>
        public static void MarkHighBallerAccepted(string npcGuid)
        {
            _highBallerAccepted.Add(npcGuid);
            Main.DebugLog("[ACCEPT-AUTO] Marked: " + NPCHelper.ShortGuid(npcGuid));
        }
        
        /// <summary>
        /// Check if NPC has player-accepted contract
        /// </summary>
        public static bool IsPlayerAccepted(string npcGuid)
        {
            return _playerAccepted.Contains(npcGuid);
        }
        
        /// <summary>
        /// Check if NPC has HighBaller-accepted contract
        /// </summary>
        public static bool IsHighBallerAccepted(string npcGuid)
        {
            return _highBallerAccepted.Contains(npcGuid);
        }
        
        /// <summary>
        /// Clear tracking after it's no longer needed
        /// </summary>
        public static void ClearAccepted(string npcGuid)
        {
            // Remove on an absent GUID simply returns false, so clearing an unmarked NPC is
            // harmless.
            _playerAccepted.Remove(npcGuid);
            _highBallerAccepted.Remove(npcGuid);
        }

        public static void ClearAll()
        {
            _playerAccepted.Clear();
            _highBallerAccepted.Clear();
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // UTILITY METHODS
    // Player finding with caching
    // ═════════════════════════════════════════════════════════════════════
    
    public static class Utils
    {
        /// <summary>
        /// Because CACHE_LIFETIME is float.MaxValue, the age test effectively always passes. The
        /// cache is dropped only when the player object is gone or not local, or when ResetCache is
        /// called.
        /// </summary>
        private static Player? _cachedPlayer = null;
        private static float _lastLookupTime = 0f;
        private const float CACHE_LIFETIME = float.MaxValue;

        /// <summary>
        /// Find the local player GameObject (with caching)
        /// </summary>
        public static GameObject? FindPlayer()
        {
            try
            {
                float currentTime = Time.time;
                
                // Return cached player if valid
                if (_cachedPlayer != null && _cachedPlayer.gameObject != null && _cachedPlayer.IsLocalPlayer && (currentTime - _lastLookupTime) < CACHE_LIFETIME)
                {
                    return _cachedPlayer.gameObject;
                }

                // Search for player
                Il2CppArrayBase<Player>? players = UnityEngine.Object.FindObjectsOfType<Player>();
                if (players != null && players.Length > 0)
                {
                    Player? localPlayer = null;
                    for (int i = 0; i < players.Length; i++)
                    {
                        if (players[i] != null && players[i].IsLocalPlayer)
                        {
                            localPlayer = players[i];
                            break;
                        }
                    }
                    // With no local player, the first player found is cached instead. That entry
                    // fails the IsLocalPlayer check on the next call, so the search repeats every
                    // time until a local player exists.
                    _cachedPlayer = localPlayer ?? players[0];
                    _lastLookupTime = currentTime;
                    return _cachedPlayer.gameObject;
                }

                // No players at all clears the cache and yields null.
                _cachedPlayer = null;
                return null;
            }
            catch (Exception ex)
            {
                Main.LogError($"[Utils.FindPlayer] Error: {ex}");
                _cachedPlayer = null;
                return null;
            }
        }

        /// <summary>
        /// Reset player cache (for scene changes)
        /// </summary>
        public static void ResetCache()
        {
            // Zeroing the cache forces the next FindPlayer call to search the scene again.
            _cachedPlayer = null;
            _lastLookupTime = 0f;
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // LOCATION RESOLVER
    // Mode dispatch for choosing a delivery location
    // ═════════════════════════════════════════════════════════════════════
    internal static class LocationResolver
    {
        /// <summary>
        /// Refreshes the deal locations on every call, then returns a location name usable as a key
        /// into LocationManager.locationGuids, or null.
        /// </summary>
        public static string? Resolve(Vector3 playerPos)
        {
            LocationManager.RefreshDealLocations();

            switch (Main.CurrentMode)
            {
                case Main.DealMode.Choose:
                {
                    // When a location has been explicitly picked and is still
                    // available, honour that selection directly.
                    string? chosen = Main.SelectedLocation;
                    // The picked location is used only if it is non-empty, known, and
                    // CanAddNPCToLocation accepts it; otherwise selection falls back to the
                    // sort-mode choice.
                    if (!string.IsNullOrEmpty(chosen) &&
                        LocationManager.locationGuids.ContainsKey(chosen) &&
                        LocationManager.CanAddNPCToLocation(chosen))
                    {
                        return chosen;
                    }
                    return LocationManager.GetNextAvailableLocationBySortMode(playerPos, out _);
                }

                case Main.DealMode.Favorites:
                {
                    // Uses the closest favourite location; when no favourite qualifies, it falls
                    // back to the sort-mode choice.
                    string? favorite = LocationManager.GetClosestFavoriteLocation(playerPos, out _);
                    if (favorite != null) return favorite;
                    return LocationManager.GetNextAvailableLocationBySortMode(playerPos, out _);
                }

                case Main.DealMode.Closest:
                {
                    // With DistributeDeals off, the strictly closest available location is used;
                    // with it on, the sort-mode choice spreads deals across locations.
                    if (!Main.DistributeDeals)
                        return LocationManager.GetClosestAvailableLocation(playerPos, out _);
                    return LocationManager.GetNextAvailableLocationBySortMode(playerPos, out _);
                }

                case Main.DealMode.ClosestRandom:
                    // Chooses among the nearest locations using the configured pool size.
                    return LocationManager.GetClosestRandomLocation(playerPos, Main.ClosestRandomPoolSize, out _);

                case Main.DealMode.Random:
                default:
                    // Random mode and any unlisted mode return null, so callers leave the contract
                    // unchanged.
                    return null;
            }
        }

        // ───────────────────────────────────────────────────────────────────
        // TryRedirect — the single entry point for redirections.
        //   • Returns false if there's no offered contract.
        //   • Returns false if no target location could be resolved.
        //   • Returns false if the resolved target is the same as the offer.
        // ───────────────────────────────────────────────────────────────────
        public static bool TryRedirect(
            ContractInfo? offeredContract,
            Vector3 playerPos,
            out string? originalLoc,
            out string? targetLocation)
        {
            // Both out values are set to null first, so every false return leaves them defined.
            // originalLoc is filled in before any later check, so it is set even when the method
            // returns false after that point.
            originalLoc = null;
            targetLocation = null;
            if (offeredContract == null) return false;

            string originalGuid = offeredContract.DeliveryLocationGUID;
            originalLoc = LocationManager.GetLocationNameByGuid(originalGuid);

            targetLocation = Resolve(playerPos);
            if (targetLocation == null) return false;

            // A resolved name with no GUID mapping is treated as a failed redirect.
            if (!LocationManager.locationGuids.TryGetValue(targetLocation, out string? targetGuid))
                return false;

            // Same-GUID assignments don't count as a redirection.
            if (targetGuid == originalGuid) return false;

            // Writes the GUID straight into the offered contract, and only this path updates
            // Statistics.
            offeredContract.DeliveryLocationGUID = targetGuid;
            Statistics.IncrementStatistics(targetLocation);
            return true;
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // NPC HELPER
    // ═════════════════════════════════════════════════════════════════════
    internal static class NPCHelper
    {
        /// <summary>
        /// Extract the NPC's GUID and cleaned (whitespace-trimmed) name.
        /// Returns false if npc is null.
        /// </summary>
        public static bool TryGetInfo(NPC? npc, out string? guid, out string? cleanName)
        {
            guid = null;
            cleanName = null;
            if (npc == null) return false;
            guid = npc.GUID.ToString();
            // For example, "Customer(Clone) " becomes "Customer": the suffix is removed and then
            // the surrounding whitespace is trimmed.
            cleanName = npc.name.Replace("(Clone)", "").Trim();
            return true;
        }

        public static string ShortGuid(string guid)
        {
            // Returns the first eight characters, for example "3f2a9c1e-..." becomes "3f2a9c1e".
            // Strings shorter than eight characters are returned whole.
            return guid.Length >= 8 ? guid.Substring(0, 8) : guid;
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // CONVERSATION SENDER - extracts NPC sender from MSGConversation
    // using reflection
    // ═════════════════════════════════════════════════════════════════════
    internal static class ConversationSender
    {
        /// <summary>
        /// Set after the first Resolve whatever it finds, so the member lookup runs only once per
        /// process.
        /// </summary>
        private static bool _resolved;
        private static PropertyInfo? _senderProp;   // MSGConversation.sender (property)
        private static FieldInfo?    _senderField;  // MSGConversation.sender (field)
        private static PropertyInfo? _contactProp;  // MSGConversation._sender (property)
        private static FieldInfo?    _contactField;
        private static MethodInfo?   _tryGetNpc;    // TryGetNPC(out NPC) on the contact

        /// <summary>
        /// Tries, in order: a sender property typed NPC, a sender field typed NPC, then a _sender
        /// property and finally a _sender field. At most one of the first two is kept; the _sender
        /// members are read later as a contact object.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;

            var t = typeof(MSGConversation);

            var senderProp = AccessTools.Property(t, "sender");
            if (senderProp != null && senderProp.PropertyType == typeof(NPC))
            {
                _senderProp = senderProp;
            }
            else
            {
                var senderField = AccessTools.Field(t, "sender");
                if (senderField != null && senderField.FieldType == typeof(NPC))
                {
                    _senderField = senderField;
                }
                else
                {
                    // Fall back to contact-wrapper sender (_sender property or field)
                    _contactProp = AccessTools.Property(t, "_sender");
                    if (_contactProp == null)
                        _contactField = AccessTools.Field(t, "_sender");
                }
            }

            _resolved = true;
        }

        /// <summary>
        /// Returns the NPC directly when a typed sender member was found. Otherwise it reads the
        /// _sender contact and asks it through TryGetNPC.
        /// </summary>
        public static NPC? Get(MSGConversation? conversation)
        {
            if (conversation == null) return null;
            try
            {
                Resolve();

                if (_senderProp != null)
                    return _senderProp.GetValue(conversation) as NPC;

                if (_senderField != null)
                    return _senderField.GetValue(conversation) as NPC;

                object? contact = null;
                if (_contactProp != null)
                    contact = _contactProp.GetValue(conversation);
                else if (_contactField != null)
                    contact = _contactField.GetValue(conversation);

                if (contact == null) return null;

                // Lazily cache TryGetNPC by the contact's type.
                if (_tryGetNpc == null)
                    _tryGetNpc = AccessTools.Method(contact.GetType(), "TryGetNPC",
                        new[] { typeof(NPC).MakeByRefType() });
                if (_tryGetNpc == null) return null;

                // Reflection writes the out parameter back into slot 0 of this array after Invoke.
                object?[] args = { null };
                bool found = (bool)_tryGetNpc.Invoke(contact, args)!;
                return found ? args[0] as NPC : null;
            }
            catch (Exception ex)
            {
                Main.LogError($"[ConversationSender] Error: {ex}");
            }
            // Reached after any exception is logged, so any failure yields null.
            return null;
        }
    }
}
