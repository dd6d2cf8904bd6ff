/*
 * Harmony patches on the game's customer and input classes that carry a delivery redirect from the
 * moment a deal is accepted to the moment its contract ends. An accept mark is set per NPC GUID in
 * ContractTracking, either by the auto-accept prefix here or elsewhere for manual accepts. The
 * AssignContract postfix reads that mark, adds the NPC to NPCTracker's greeting-skip set and then
 * clears the mark, so the mark must be set before AssignContract runs. CurrentContractEnded
 * removes the NPC from the set again. The GameInput prefixes stop the game's input handlers
 * whenever InputBlockGate reports a blocking condition.
 */
using System;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Messaging;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Employees;

namespace QuadeMex
{
    // ═════════════════════════════════════════════════════════════════════
    // HANDOVER CHOSEN PATCH - Tracking accepted contracts (HighBaller compat)
    // ═════════════════════════════════════════════════════════════════════
    public class HandoverChosenTrackerPatch
    {
        /// <summary>
        /// Cached result of the one-time scan of loaded mods; _highBallerChecked gates the scan and
        /// Reset re-arms it.
        /// </summary>
        private static volatile bool _highBallerPresent = false;
        private static volatile bool _highBallerChecked = false;

        /// <summary>
        /// DeclaredMethod only finds methods declared on Customer itself, not inherited ones;
        /// HandoverSubmitted is tried first and HandoverChosen only if it is absent.
        /// </summary>
        public static bool TryPatch(HarmonyLib.Harmony harmony)
        {
            // We try both method names.
            var originalMethod = AccessTools.DeclaredMethod(typeof(Il2CppScheduleOne.Economy.Customer), "HandoverSubmitted") 
                              ?? AccessTools.DeclaredMethod(typeof(Il2CppScheduleOne.Economy.Customer), "HandoverChosen");
            
            // Returning false lets the caller know neither handover method exists, and nothing is
            // patched.
            if (originalMethod == null)
            {
                return false;
            }

            var postfix = new HarmonyMethod(typeof(HandoverChosenTrackerPatch), nameof(Postfix)) { priority = Priority.Last }; // Run last to see if other mods (HighBaller) already accepted it
            // A null prefix is passed, so only the postfix is attached and the original always
            // runs first.
            harmony.Patch(originalMethod, null, postfix);
            return true;
        }

        public static void Postfix(Il2CppScheduleOne.Economy.Customer __instance)
        {
            try
            {
                // Stops on a null customer or NPC; when it returns true, npcGuid is non-null,
                // which the later null-forgiving uses rely on.
                if (!NPCHelper.TryGetInfo(__instance?.NPC, out string? npcGuid, out string? cleanName)) return;

                // Check for HighBaller mod (cached)
                if (!_highBallerChecked)
                    CheckHighBallerPresence();

                // If HighBaller is present, verify its tracking
                if (_highBallerPresent)
                {
                    // The auto mark is tested before the player mark, so an NPC marked both ways
                    // is logged as auto. This only logs: marks are cleared later by the
                    // AssignContract and CurrentContractEnded patches.
                    if (ContractTracking.IsHighBallerAccepted(npcGuid!))
                        Main.Log("[HANDOVER-AUTO] ✓ HighBaller contract confirmed for " + cleanName);
                    else if (ContractTracking.IsPlayerAccepted(npcGuid!))
                        Main.Log("[HANDOVER-MANUAL] ✓ Manual contract confirmed for " + cleanName);
                }
            }
            catch (Exception ex)
            {
                Main.LogError($"[HandoverChosen] Error: {ex}");
            }
        }

        /// <summary>
        /// Matches either spelling as a substring of each registered mod's name, so any mod whose
        /// name contains either spelling counts.
        /// </summary>
        private static void CheckHighBallerPresence()
        {
            try
            {
                var allMelons = MelonMod.RegisteredMelons;
                _highBallerPresent = allMelons.Any(m => m.Info.Name.Contains("HighBaller") || m.Info.Name.Contains("High Baller"));
                
                if (_highBallerPresent)
                {
                    Main.Log(Main.C_DIM + "--------------------------------------------------" + Main.C_RST);
                    Main.Log(Main.FmtStatus("MOD_DETECT", "HighBaller mod detected", "OK", Main.C_OK, 62));
                    Main.Log(Main.FmtSub("└─", "Full compatibility mode activated"));
                    Main.Log(Main.C_DIM + "--------------------------------------------------" + Main.C_RST);
                }
            }
            catch (Exception ex)
            {
                // A failed scan is treated as no such mod being present.
                Main.LogWarning("HighBaller check failed: " + ex.Message);
                _highBallerPresent = false;
            }
            finally
            {
                // Set in finally, so even a failed scan is not repeated until Reset is called.
                _highBallerChecked = true;
            }
        }

        /// <summary>
        /// Clearing both flags makes the next Postfix scan the loaded mods again.
        /// </summary>
        public static void Reset()
        {
            _highBallerChecked = false;
            _highBallerPresent = false;
        }
    }


    // ═════════════════════════════════════════════════════════════════════
    // HIGH BALLER DELAYED SCHEDULER PATCH
    // Handles HighBaller's auto-accept of player contracts
    // ═════════════════════════════════════════════════════════════════════
    public static class HighBallerDelayedSchedulerPatch
    {
        /// <summary>
        /// The class has no HarmonyPatch attribute, so this prefix only takes effect when it is
        /// patched by an explicit call. It returns void, so the original method always runs after
        /// it.
        /// </summary>
        public static void Prefix(Customer customer, EDealWindow window)
        {
            try
            {
                if (!NPCHelper.TryGetInfo(customer?.NPC, out string? npcGuid, out string? cleanName)) return;
                // In Random mode nothing is marked or redirected. The mark comes before the player
                // lookup, so it is recorded even when no player is found.
                if (Main.CurrentMode == Main.DealMode.Random) return;

                // AssignContract's postfix reads and then clears this mark. It is set even if no
                // player is found below.
                ContractTracking.MarkHighBallerAccepted(npcGuid!);

                GameObject? player = Utils.FindPlayer();
                if (player == null) return;

                // The host rewrites the offered contract's location in place. A client cannot, so
                // it resolves a location name and sends it through DeliveryRedirectAuthority
                // together with the deal window.
                if (customer!.IsServer)
                {
                    if (LocationResolver.TryRedirect(customer.OfferedContractInfo, player.transform.position,
                            out string? originalLoc, out string? targetLocation))
                    {
                        Main.Log("═══════════════════════════════════════");
                        Main.Log("[AUTO-HIGHBALLER-HOST] ✓ " + cleanName);
                        Main.Log("  Original: " + originalLoc);
                        Main.Log("  → Redirected: " + targetLocation);
                        Main.Log("═══════════════════════════════════════");
                    }
                }
                else
                {
                    // Request redirection from server
                    var playerPos = player.transform.position;
                    // Resolve returns null in Random mode or when no location qualifies, and in
                    // that case no request is sent.
                    string? targetLoc = LocationResolver.Resolve(playerPos);
                    if (targetLoc != null)
                    {
                        DeliveryRedirectAuthority.SubmitRedirectRequest(customer, window, true, targetLoc);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.LogError($"[HighBaller] Error: {ex}");
            }
        }
    }


    // ═════════════════════════════════════════════════════════════════════
    // TRACK NPC WHEN CUSTOMER ASSIGNS CONTRACT
    // Called when individual Customer assigns a contract (works for HighBaller contracts)
    // ═════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(Customer), "AssignContract")]
    public class TrackNPCOnCustomerAssignPatch
    {
        /// <summary>
        /// Contracts with neither mark count as NPC-to-NPC assignments and are only debug-logged.
        /// For marked NPCs, the NPC is added to the greeting-skip set under the name of its current
        /// contract's delivery location.
        /// </summary>
        public static void Postfix(Customer __instance)
        {
            try
            {
                if (!NPCHelper.TryGetInfo(__instance?.NPC, out string? npcGuid, out string? cleanName)) return;

                bool playerAccepted = ContractTracking.IsPlayerAccepted(npcGuid!);
                bool highBallerAccepted = ContractTracking.IsHighBallerAccepted(npcGuid!);

                // Returning here leaves the marks untouched, though both are empty in this branch
                // anyway.
                if (!playerAccepted && !highBallerAccepted)
                {
                    Main.DebugLog($"[NPC-NPC] Contract assigned: {NPCHelper.ShortGuid(npcGuid!)} ({cleanName})");
                    return;
                }

                DeliveryLocation? location = __instance!.CurrentContract?.DeliveryLocation;
                if (location != null)
                {
                    string? locationName = location.LocationName;

                    NPCTracker.AddNPCToGreetingSkip(__instance.NPC, locationName);

                    // When both marks are set, the player mark decides the label.
                    string acceptedBy = (playerAccepted ? "MANUAL" : "AUTO");
                    Main.Log($"[PLAYER NPC] ✓ {acceptedBy} - {cleanName} at {locationName}");
                    Main.Log($"[TRACKED] Total: {NPCTracker.GetTrackedCount()}");
                }

                // Clear tracking after it's applied
                ContractTracking.ClearAccepted(npcGuid!);
            }
            catch (Exception ex)
            {
                Main.LogError($"[AssignContract-Track] Error: {ex}");
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // CONTRACT ENDED PATCH - Removes tracking when the contract ends
    // ═════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(Customer), "CurrentContractEnded")]
    public class CustomerContractEndedPatch
    {
        /// <summary>
        /// Runs as a prefix so CurrentContract is still set when it is read; when it is null, the
        /// method returns without clearing any marks.
        /// </summary>
        public static void Prefix(Customer __instance)
        {
            try
            {
                if (__instance.CurrentContract == null) return;
                if (!NPCHelper.TryGetInfo(__instance?.NPC, out string? npcGuid, out string? _)) return;

                Main.DebugLog("[ContractEnded] " + NPCHelper.ShortGuid(npcGuid!));

                // Only tracked NPCs are removed and logged; the accept marks are cleared in either
                // case.
                if (NPCTracker.greetingSkipNPCs.Contains(npcGuid!))
                {
                    NPCTracker.RemoveNPC(npcGuid!);
                    Main.Log("[ContractEnded] ✓ REMOVED " + NPCHelper.ShortGuid(npcGuid!));
                    Main.Log($"[Remaining] {NPCTracker.GetTrackedCount()} tracked NPCs");
                }

                ContractTracking.ClearAccepted(npcGuid!);
            }
            catch (Exception ex)
            {
                Main.LogError($"[ContractEnded] Error: {ex}");
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // IS READY FOR HANDOVER PATCH - Debug logging of the game's readiness
    // check for tracked NPCs (result is not overridden)
    // ═════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(Customer), "IsReadyForHandover")]
    public class LogCustomerIsReadyForHandoverPatch
    {
        /// <summary>
        /// __result is taken by value, so this postfix cannot change the game's answer; it runs
        /// only in debug mode and only for tracked NPCs.
        /// </summary>
        public static void Postfix(Customer __instance, bool __result)
        {
            if (!Main.debugMode) return;
            
            try
            {
                var npc = __instance?.NPC;
                if (npc == null) return;

                var npcGuid = npc.GUID.ToString();
                
                // Only log for tracked NPCs
                if (NPCTracker.greetingSkipNPCs.Contains(npcGuid))
                {
                    Main.DebugLog($"[IsReadyForHandover] {NPCHelper.ShortGuid(npcGuid)} native result={__result} (not overridden — real game time-window respected)");
                }
            }
            catch (Exception ex)
            {
                Main.LogError($"[IsReadyForHandover-Postfix] Error: {ex}");
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    // SET IS AWAITING DELIVERY - swallows any exception thrown by the game
    // ═════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(Customer), "SetIsAwaitingDelivery")]
    public static class Patch_SetIsAwaitingDelivery_SwallowNRE
    {
        /// <summary>
        /// A Harmony finalizer that returns null suppresses any exception the original threw, so
        /// callers continue as if the call had succeeded; the parameters are unused.
        /// </summary>
        public static Exception? Finalizer(Customer __instance, bool awaiting, Exception? __exception)
        {
            return null;
        }
    }



    // ═════════════════════════════════════════════════════════════════════
    // GAMEINPUT: CLICK/JUMP/CROUCH/SPRINT/INTERACT/RELOAD BLOCK
    // ═════════════════════════════════════════════════════════════════════

    // ── Click blocking ────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnPrimaryClick")]
    public static class Patch_GameInput_OnPrimaryClick
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's handler. Clicks pass only when none of the
        /// three gate conditions holds.
        /// </summary>
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnSecondaryClick")]
    public static class Patch_GameInput_OnSecondaryClick
    {
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnTertiaryClick")]
    public static class Patch_GameInput_OnTertiaryClick
    {
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    // ── Movement / action blocking ───────────────────────────────────────

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnJump")]
    public static class Patch_GameInput_OnJump
    {
        /// <summary>
        /// Jump, crouch and sprint ignore ShouldBlockClickOverUI, so they still work with the
        /// pointer over UI unless gameplay blocking or held suppression is active.
        /// </summary>
        public static bool Prefix() => !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnCrouch")]
    public static class Patch_GameInput_OnCrouch
    {
        public static bool Prefix() => !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnSprint")]
    public static class Patch_GameInput_OnSprint
    {
        public static bool Prefix() => !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnInteract")]
    public static class Patch_GameInput_OnInteract
    {
        /// <summary>
        /// Interact and reload use the same three-condition check as clicks, so UI hover alone is
        /// enough to suppress them.
        /// </summary>
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnReload")]
    public static class Patch_GameInput_OnReload
    {
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }



    // ═════════════════════════════════════════════════════════════════════
    // UI INPUT BLOCKING — GameInput.OnSubmit
    // Blocks the game's submit input while the mod's UI is open.
    // ═════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput), "OnSubmit")]
    public static class Patch_GameInput_OnSubmit
    {
        /// <summary>
        /// Submit uses the full three-condition check, the same as the click handlers.
        /// </summary>
        public static bool Prefix() => !InputBlockGate.ShouldBlockClickOverUI && !InputBlockGate.ShouldBlockGameplay && !InputBlockGate.ShouldSuppressHeld;
    }
}
