using System;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;

namespace QuadeMex
{
    /// <summary>
    /// Manual-Accept: Beim lokalen Annehmen eines Angebots wird über den Orts-Picker umgeleitet.
    /// </summary>
    public static class DealWindowSelectorPatch
    {
        // NPC whose conversation most recently opened a delivery selector. Captured by
        // a postfix on DealWindowSelector.SetIsOpen (which receives the conversation).
        // Used by FindCurrentCustomer before falling back to MessagesApp.currentConversation.
        private static NPC _lastOpenedForNpc;

        /// <summary>Postfix on DealWindowSelector.SetIsOpen(bool, MSGConversation, Action).
        /// Captures which NPC the just-shown selector belongs to.</summary>
        public static void CaptureConversationPostfix(bool open, MSGConversation conversation)
        {
            // Closing clears the captured NPC, so FindCurrentCustomer falls back to
            // MessagesApp.currentConversation rather than reusing an NPC from an earlier selector.
            _lastOpenedForNpc = open ? ConversationSender.Get(conversation) : null;
        }

        /// <summary>
        /// Resolves the SetIsOpen overload whose 2nd parameter is MSGConversation.
        /// Patching the overload by explicit parameter types avoids the AmbiguousMatchException
        /// that AccessTools.Method(type, name) throws when the method has more than one overload.
        /// </summary>
        public static bool TryPatchCaptureConversation(Harmony harmony)
        {
            // With explicit parameter types, a changed game signature yields null and this method
            // returns false instead of throwing.
            var mi = AccessTools.Method(
                typeof(DealWindowSelector),
                "SetIsOpen",
                new Type[] { typeof(bool), typeof(MSGConversation), typeof(Il2CppSystem.Action<EDealWindow>) });
            if (mi == null)
                return false;

            // Harmony binds the postfix's arguments by parameter name, so
            // CaptureConversationPostfix must keep the names open and conversation.
            var prefix = new HarmonyMethod(
                typeof(DealWindowSelectorPatch).GetMethod("CaptureConversationPostfix"));
            harmony.Patch(mi, prefix: null, postfix: prefix);
            return true;
        }

        /// <summary>
        /// Hängt sich vor DealWindowSelector.ButtonClicked ein.
        /// Gibt TRUE zurück, damit das Original normal ausgeführt wird.
        /// Gibt FALSE zurück, um das Original zu überspringen.
        /// </summary>
        public static bool Prefix(DealWindowSelector __instance, EDealWindow window)
        {
            // Any exception falls through to the catch, which returns true so the vanilla accept
            // still runs.
            try
            {
                Main.DebugLog($"[DealWindowSelectorPatch] ButtonClicked fired, window={window}, mode={Main.CurrentMode}");

                // Settings checks come first; returning true in any of these SKIP cases leaves the
                // vanilla ButtonClicked fully in charge.
                if (Main.CurrentMode == Main.DealMode.Random) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: mode is Random");
                    return true;
                }

                if (!Main.UsePopupMode) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: popup mode is disabled");
                    return true;
                }

                // Picker already open: block a second click.
                if (LocationPickerUI.IsActive)
                {
                    // Returning false swallows this click entirely, so neither vanilla accept nor
                    // a second picker runs.
                    Main.DebugLog("[DealWindowSelectorPatch] BLOCK: picker already active");
                    return false;
                }

                // No known locations yet → skip picker, let vanilla proceed with its own delivery location.
                if (LocationManager.locationGuids.Count == 0) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: no known locations loaded");
                    return true;
                }

                // NPC über die aktuelle Konversation auflösen.
                Customer localCustomer = FindCurrentCustomer(__instance);
                if (localCustomer == null) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: FindCurrentCustomer() returned null");
                    return true;
                }

                string npcGuid;
                if (!NPCHelper.TryGetInfo(localCustomer.NPC, out npcGuid, out _)) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: NPCHelper.TryGetInfo failed");
                    return true;
                }

                // Bereits als HighBaller angenommen → Original-Flow laufen lassen.
                if (ContractTracking.IsHighBallerAccepted(npcGuid)) {
                    Main.DebugLog($"[DealWindowSelectorPatch] SKIP: {NPCHelper.ShortGuid(npcGuid)} already HighBaller-accepted");
                    return true;
                }

                // The picker receives the game's own callback so the chosen spot is handed back
                // through the original accept logic; without it there is nothing to pass the
                // choice to.
                Il2CppSystem.Action<EDealWindow> originalCallback = __instance.callback;
                if (originalCallback == null) {
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: __instance.callback is null");
                    return true;
                }

                // Accept-Absicht des Spielers markieren.
                ContractTracking.MarkPlayerAccepted(npcGuid);

                // Manuellen Annahmeweg loggen
                Main.DebugLog("[ACCEPT-MANUAL] Opening location picker for " + NPCHelper.ShortGuid(npcGuid));

                // Öffnet den Picker; der gewählte Ort wird an die Original-Annahme-Logik übergeben.
                if (!LocationPickerUI.TryOpen(localCustomer, window, originalCallback)) {
                    // The accept mark set above stays in place when the picker fails to open;
                    // vanilla then accepts normally.
                    Main.DebugLog("[DealWindowSelectorPatch] SKIP: LocationPickerUI.TryOpen returned false");
                    return true;
                }

                return false; // Original-ButtonClicked-Body überspringen – der Picker übernimmt.
            }
            catch (Exception ex)
            {
                Main.LogError($"[DealWindowSelectorPatch] Error: {ex}");
                return true;
            }
        }

        /// <summary>
        /// Findet den Customer für den aktuell aktiven Dialog.
        /// Erster Weg: _lastOpenedForNpc aus dem SetIsOpen-Postfix. Fallback: MessagesApp.currentConversation.
        /// </summary>
        private static Customer FindCurrentCustomer(DealWindowSelector selector)
        {
            // Weg 0: vom SetIsOpen-Postfix erfasster NPC.
            try
            {
                // The NPC captured by the SetIsOpen postfix takes priority; it stays set until the
                // selector is closed.
                if (_lastOpenedForNpc != null)
                {
                    string capturedGuid = _lastOpenedForNpc.GUID.ToString();
                    var list = Customer.UnlockedCustomers;
                    if (list != null)
                    {
                        // Only unlocked customers can match; a captured NPC that is not among them
                        // falls through to the currentConversation path.
                        foreach (var c in list)
                        {
                            if (c?.NPC == null) continue;
                            if (c.NPC.GUID.ToString() == capturedGuid) return c;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on the captured path is logged and the fallback is still tried.
                Main.LogError($"[DealWindowSelectorPatch] FindCurrentCustomer(captured) error: {ex}");
            }

            // Weg 1: MessagesApp.currentConversation direkt.
            try
            {
                var app = UnityEngine.Object.FindObjectOfType<MessagesApp>();
                // From here on, any miss returns null for the whole lookup; there is no further
                // fallback.
                if (app == null) return null;

                // Die currentConversation gibt an, mit welchem NPC gerade geschrieben wird.
                var currentConv = app.currentConversation;
                if (currentConv == null) return null;

                var npc = ConversationSender.Get(currentConv);
                if (npc == null) return null;

                string npcGuid = npc.GUID.ToString();

                var list = Customer.UnlockedCustomers;
                if (list == null) return null;

                foreach (var c in list) {
                    if (c?.NPC == null) continue;
                    if (c.NPC.GUID.ToString() == npcGuid) return c;
                }
            }
            catch (Exception ex)
            {
                Main.LogError($"[DealWindowSelectorPatch] FindCurrentCustomer(fallback) error: {ex}");
            }

            return null;
        }

    }
}
