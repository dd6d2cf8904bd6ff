/*
 * Loads the arcade AssetBundle from ModPaths.BundlePath and serves the room prefab from it. Load
 * makes only one attempt, so after a failure later calls return false without touching disk until
 * Dispose resets the flags. LoadRoomPrefab calls Load on demand. If the prefab path is absent, it
 * logs every asset name in the bundle and returns null.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;
using ScheduleIArcade.Core;

namespace ScheduleIArcade.Services
{
    internal sealed class AssetBundleService : IDisposable
    {
        private AssetBundle _bundle;
        private bool _loadAttempted;
        private bool _missingLogged;

        public bool IsLoaded => _bundle != null;

        public bool Load()
        {
            if (_bundle != null) return true;
            // A failed attempt is final until Dispose clears _loadAttempted.
            if (_loadAttempted) return false;
            _loadAttempted = true;

            if (!File.Exists(ModPaths.BundlePath))
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    MelonLogger.Warning("Arcade AssetBundle not found: " + ModPaths.BundlePath + ". Trying the packaged raw FBX scene next.");
                }
                return false;
            }

            _bundle = AssetBundle.LoadFromFile(ModPaths.BundlePath);
            if (_bundle == null)
            {
                MelonLogger.Error("Unity failed to load the Schedule I Arcade AssetBundle.");
                return false;
            }

            MelonLogger.Msg($"Loaded arcade AssetBundle with {_bundle.GetAllAssetNames().Length} assets.");
            return true;
        }

        public GameObject LoadRoomPrefab()
        {
            if (_bundle == null && !Load()) return null;

            // The prefab is looked up by its full lower-case asset path inside the bundle.
            var prefab = _bundle.LoadAsset<GameObject>("assets/scheduleiarcade/generated/arcaderoom.prefab");
            if (prefab != null) return prefab;

            MelonLogger.Error("Room prefab 'assets/scheduleiarcade/generated/arcaderoom.prefab' was not found in the bundle.");
            foreach (var name in _bundle.GetAllAssetNames()) MelonLogger.Warning("Bundle asset: " + name);
            return null;
        }

        public void Dispose()
        {
            if (_bundle != null)
            {
                // Unload(false) releases the bundle but keeps objects already loaded from it, such
                // as the room prefab.
                _bundle.Unload(false);
                _bundle = null;
            }
            // Clearing both flags lets the next Load try the file again and log a missing file
            // again.
            _loadAttempted = false;
            _missingLogged = false;
        }
    }
}
