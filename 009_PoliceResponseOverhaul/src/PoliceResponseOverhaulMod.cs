/*
 * Runs the mod's lifecycle as a MelonLoader entry point: it loads config once, and on every load
 * of the "Main" scene it closes the patch gate and resets each session system before it starts a
 * single boot coroutine. Boot waits for FishNet to run as server or client and for Player_Local to
 * appear, then lets the save settle. It then applies the Harmony patches in batches, once per mod
 * load, or on later loads only reopens the gate, and finally starts the systems. OnUpdate ticks
 * lobby sync on every peer, and ticks heat, dispatch and recovery only on the authoritative side.
 */
using PoliceResponseOverhaul.Ambient;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Authority;
using PoliceResponseOverhaul.Cartel;
using PoliceResponseOverhaul.Compat;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Heat;
using HarmonyLib;
using MelonLoader;
using PoliceResponseOverhaul.Loadout;
using PoliceResponseOverhaul.Patches;
using PoliceResponseOverhaul.Pooling;
using PoliceResponseOverhaul.Recovery;
using PoliceResponseOverhaul.Response;
using PoliceResponseOverhaul.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PoliceResponseOverhaul
{
    public class PoliceResponseOverhaulMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; the boot and start coroutines log through it.
        /// </summary>
        private static MelonLogger.Instance Logger;
        private HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Kept across scene changes, so patches are applied only once per mod load; later Main
        /// loads only reopen PatchGate.
        /// </summary>
        private bool _harmonyApplied;
        /// <summary>
        /// Gates OnUpdate; set at the end of StartSystems, cleared whenever Main unloads or any
        /// other scene loads.
        /// </summary>
        private bool _systemsStarted;
        /// <summary>
        /// Stops a second boot coroutine from starting while one is still running for the current
        /// Main session.
        /// </summary>
        private bool _bootStarted;

        public override void OnInitializeMelon()
        {
            Logger = LoggerInstance;
            ModConfig.Initialize();
            RoutesConfig.EnsureLoaded();
            Logger.Msg("Police Response Overhaul loaded. Uninstall EvenMoreFootPatrols DLLs.");
        }

        public override void OnDeinitializeMelon()
        {
            SteamLobbySync.Shutdown();
            PatchGate.Close();
            // Clearing the flag after unpatching means a later boot would apply the patches again
            // through the same Harmony instance.
            _harmony?.UnpatchSelf();
            _harmonyApplied = false;
            _bootStarted = false;
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Any other scene stops the update loop and allows a fresh boot on the next Main load.
            if (sceneName != "Main")
            {
                _systemsStarted = false;
                _bootStarted = false;
                return;
            }

            // Load (/save) can move the player far away BEFORE our systems start.
            // Close patches + drop stale pooled waypoints first so heat/dispatch
            // can't target the old location during hydrate.
            PatchGate.Close();
            // Every session system is reset on each Main load, even when a boot is already
            // running, so state from the previous save does not carry over.
            HeatTracker.ResetSession();
            OfficerPool.Clear();
            ResponseDispatcher.Reset();
            FinalResponse.Reset();
            AmbientLaw.Reset();
            BodyArmor.Reset();
            LoadoutService.Reset();
            K9Compat.Reset();
            SteamLobbySync.Reset();

            // A boot already in flight uses the state that was just reset; starting a second one
            // would patch or start the systems twice.
            if (_bootStarted) return;
            _bootStarted = true;
            MelonCoroutines.Start(BootAfterSaveSettles());
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            if (sceneName == "Main")
            {
                PatchGate.Close();
                _systemsStarted = false;
                _bootStarted = false;
            }
        }

        // ---------------------------------------------------------------
        // Boot: wait for FishNet + Player_Local, give the save time
        // to finish loading, THEN patch + start logic loops.
        // Harmony must never be applied while the save is still loading.
        // ---------------------------------------------------------------
        private System.Collections.IEnumerator BootAfterSaveSettles()
        {
            // Waits one frame at a time, with no timeout, until networking has started on either
            // side.
            while (!Il2CppFishNet.InstanceFinder.IsServer && !Il2CppFishNet.InstanceFinder.IsClient)
                yield return null;

            float waited = 0f;
            // Polls every 0.25 s; after 90 s (360 polls) it stops waiting for Player_Local and
            // continues anyway.
            while (GameObject.Find("Player_Local") == null && waited < 90f)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }

            // Give the save a few seconds to finish loading after Player_Local exists.
            yield return new WaitForSecondsRealtime(8f);

            // The flag is set only after the whole batched routine has finished yielding.
            if (!_harmonyApplied)
            {
                _harmony ??= new Harmony("com.ixlano.policeresponseoverhaul");
                Logger.Msg("Applying Harmony patches after save settle (batched + gated)...");
                yield return CorePatches.ApplyBatched(_harmony, Logger);
                _harmonyApplied = true;
            }
            else if (!PatchGate.IsLive)
            {
                // Patches applied but gate closed (save-load): reopen after a micro-settle.
                yield return new WaitForSecondsRealtime(1f);
                PatchGate.Open();
            }

            // Reached from both branches, and also when the patches are applied and the gate is
            // already live.
            yield return StartSystems();
        }

        public override void OnUpdate()
        {
            // Nothing ticks until StartSystems has finished, or while the mod is disabled in
            // config.
            if (!_systemsStarted || !ModConfig.Enabled.Value) return;

            // F6 / config toggle: log player position.
            if (ModConfig.F6WaypointHelper.Value && Input.GetKeyDown(KeyCode.F6))
                LogPlayerCoordinates();

            SteamLobbySync.Tick();

            // On a non-authoritative peer only the hotkey and lobby sync run; below this, the
            // systems tick in this order every frame.
            if (!NetworkAuthority.IsAuthoritative) return;

            HeatTracker.Tick();
            AmbientLaw.Tick();
            ResponseDispatcher.Tick();
            FinalResponse.Tick();
            StuckRecovery.Tick();
            K9Compat.Tick();
        }

        /// <summary>
        /// Runs even before the systems start; HeatHud checks config and scene on its own.
        /// </summary>
        public override void OnGUI() => HeatHud.OnGUI();

        private System.Collections.IEnumerator StartSystems()
        {
            // Both paths wait one second and notify BodyArmor before they set _systemsStarted;
            // only the log line differs.
            if (NetworkAuthority.IsClientOnly)
            {
                Logger.Msg("Client-only: host is authoritative. Responses will be replicated by the game.");
                yield return new WaitForSeconds(1f);
                BodyArmor.OnRegistryReady();
                _systemsStarted = true;
                yield break;
            }

            Logger.Msg("Starting host police-response systems.");
            yield return new WaitForSeconds(1f);
            BodyArmor.OnRegistryReady();
            _systemsStarted = true;
        }

        private static void LogPlayerCoordinates()
        {
            var local = GameObject.Find("Player_Local");
            if (local == null)
            {
                MelonLogger.Msg("Player_Local is missing, cannot fetch coordinates.");
                return;
            }

            var pos = local.transform.position;
            // Doubled braces are escapes in the interpolated string, so the output reads like {
            // "x": 12.5, "y": 0, "z": -3 }.
            MelonLogger.Msg($"{{ \"x\": {pos.x}, \"y\": {pos.y}, \"z\": {pos.z} }}");
        }
    }
}
