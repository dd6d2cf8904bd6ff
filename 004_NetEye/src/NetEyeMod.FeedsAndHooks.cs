using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        // Stop forcing avatars we un-culled. Every tracked node not in `keep` gets its animator's
        // original culling mode back, then its avatar culling restored (or the animator refreshed
        // when it has no avatar).
        private void ReleaseAnimUncull(HashSet<AvatarAnimation> keep)
        {
            if (_animUnculled.Count == 0 && _animatorCullMode.Count == 0) return;
            // Nothing is tracked, so there is nothing to release.
            _animRelTmp.Clear();
            // A null keep releases every tracked node. Keys are gathered into _animRelTmp first,
            // because removing from _animUnculled while enumerating it would throw.
            foreach (var kv in _animUnculled)
                if (keep == null || !keep.Contains(kv.Key)) _animRelTmp.Add(kv.Key);
            for (int i = 0; i < _animRelTmp.Count; i++)
            {
                var aa = _animRelTmp[i];
                // The culling-mode restore and the avatar restore each have their own try, so a
                // failure in the first still lets the second run.
                try
                {
                    if (aa != null)
                    {
                        var an = aa._animator;
                        // Only animators whose original mode was recorded are touched. The mode is
                        // stored as an int and cast back.
                        if (an != null && _animatorCullMode.TryGetValue(an, out int origMode))
                        {
                            an.cullingMode = (AnimatorCullingMode)origMode;
                            _animatorCullMode.Remove(an);
                        }
                    }
                }
                catch { }
                try
                {
                    if (aa != null)
                    {
                        var av = aa.avatar;
                        if (av != null) RestoreAvatarCull(av);
                        else aa.RefreshAnimatorActive();
                    }
                }
                catch { }
                // The entry is dropped even when the node is null or both restores threw, so a
                // broken entry is not retried on every call.
                _animUnculled.Remove(aa);
            }
        }

        // Real-time camera enable. Nothing renders while the panel is closed. On the live screen only
        // the active cam renders, once per feed interval. On the dashboard with Live mode on, one Online
        // cam per feed interval is rendered, rotating round-robin.
        private void UpdateCamerasForFrame()
        {
            if (!_panelOpen) { foreach (var c in _cameras) c.SetEnabled(false); return; }
            // The feed rate is clamped to 1..60 renders per second. At 15 fps the interval is
            // 1/15, about 0.067 s.
            int fps = Mathf.Clamp(_prefFeedFps?.Value ?? 15, 1, 60);
            float interval = 1f / fps;
            // Unscaled time keeps the feed cadence independent of the game's time scale.
            bool tick = Time.unscaledTime - _lastFeedRender >= interval;
            // The timer is set to now rather than advanced by one interval, so a long frame never
            // causes a burst of catch-up renders.
            if (tick) _lastFeedRender = Time.unscaledTime;

            switch (_currentScreen)
            {
                case "dashboard":
                    if (_liveModeAll && _cameras.Count > 0)
                    {
                        // Live: only Online cams join the rotation; disable the rest.
                        if (tick) // one cam per feed interval
                        {
                            int n = _cameras.Count;
                            // The cursor can be past the end after cameras were removed.
                            if (_liveCursor >= n) _liveCursor = 0;
                            // Find first Online cam starting at cursor.
                            int pick = -1;
                            for (int k = 0; k < n; k++)
                            {
                                // Wraps around the list. With n = 4 and cursor 3 the order checked
                                // is 3, 0, 1, 2.
                                var j = (_liveCursor + k) % n;
                                var cc = _cameras[j];
                                if (cc != null && cc.Online) { pick = j; break; }
                            }
                            // Every other camera is switched off. When no camera is Online, pick
                            // stays -1 and all of them are off.
                            for (int i = 0; i < n; i++) _cameras[i].SetEnabled(i == pick);
                            // The next search starts after the picked camera. With pick 3 of n = 4
                            // the cursor goes back to 0.
                            _liveCursor = pick >= 0 ? (pick + 1) % n : 0;
                        }
                        else
                        {
                            // Between ticks nothing renders, so each camera is enabled only on the
                            // single frame of its tick.
                            for (int i = 0; i < _cameras.Count; i++) _cameras[i].SetEnabled(false);
                        }
                    }
                    else
                    {
                        foreach (var c in _cameras) c.SetEnabled(false);
                    }
                    break;
                case "live":
                    for (int i = 0; i < _cameras.Count; i++)
                        _cameras[i].SetEnabled(tick && i == _activeCameraIdx && _cameras[i].Online);
                    break;
                // Any other screen renders no camera.
                default:
                    foreach (var c in _cameras) c.SetEnabled(false);
                    break;
            }
        }

        // Periodic snapshots while the panel is open: one stale Online cam at a time is warmed for
        // half a second, then captured.
        private void MaybeCaptureSnapshots()
        {
            // Closing the panel aborts a warm in progress.
            if (!_panelOpen) { if (_snapWarmIdx >= 0) EndSnapWarm(); return; }
            // Before _snapshotsReadyAt no snapshot is taken, and a pending warm is dropped as
            // well.
            if (Time.unscaledTime < _snapshotsReadyAt) { if (_snapWarmIdx >= 0) EndSnapWarm(); return; }
            float now = Time.unscaledTime;

            // ---- SnapWarm in flight ------------------------------------------------------------
            if (_snapWarmIdx >= 0)
            {
                // The warmed index can fall out of range if cameras were removed during the warm.
                if (_snapWarmIdx >= _cameras.Count) { EndSnapWarm(); return; }
                var c = _cameras[_snapWarmIdx];
                if (!c.Online) { EndSnapWarm(); return; }                    // cam went offline -- drop
                // While a warm is waiting, no other camera is considered, so at most one warm runs
                // at a time.
                if (now - _snapWarmStart < SNAP_WARM_SEC) return;            // wait for player settle
                try { c.CaptureSnapshot(); } catch { }
                // Every CaptureSnapshot in this file is followed by RestoreSnapshotReveal.
                RestoreSnapshotReveal();
                EndSnapWarm();
                return;
            }

            // ---- Normal cadence: one stale cam at a time per the configured interval -----------
            int interval = Mathf.Max(10, _prefSnapshotIntervalSec?.Value ?? 300);
            for (int i = 0; i < _cameras.Count; i++)
            {
                var c = _cameras[i];
                if (c == null || !c.Online) continue;
                // A LastSnapshotTime of 0 or less means the camera was never captured, so it is
                // stale at once. With interval 300, last 100 and now 400, the camera is due.
                if (c.LastSnapshotTime <= 0f || (now - c.LastSnapshotTime) >= interval)
                {
                    // The lowest-index stale camera wins. The others wait for later calls.
                    BeginSnapWarm(i);                                       // one stale cam at a time
                    return;
                }
            }
        }

        // Kick the snapshot warm path for one cam. Records the camera's position as the warm origin
        // and forces the next NPC sweep.
        private void BeginSnapWarm(int idx)
        {
            _snapWarmIdx   = idx;
            _snapWarmStart = Time.unscaledTime;
            // Only this camera's position is a warm origin.
            SnapshotWarmOrigins.Clear();
            try
            {
                var root = _cameras[idx].Root;
                // If Root is missing or throws, the origins stay empty but the warm still runs its
                // half second.
                if (root != null) SnapshotWarmOrigins.Add(root.transform.position);
            }
            catch { }
            // Force the very next NPC sweep pass inside the per-frame poll
            _lastNpcSweep = Time.unscaledTime - 1f;
        }

        private void EndSnapWarm()
        {
            // -1 means no warm is in flight.
            _snapWarmIdx = -1;
            SnapshotWarmOrigins.Clear();
        }

        // A URP Lit material with emission off, cached. Falls back to cloning an already loaded,
        // non-emissive URP Lit material when the shader can't be found by name.
        private Material FindUrpMaterial()
        {
            try
            {
                // A destroyed or shaderless cached material falls through and is rebuilt.
                if (_urpMatCache != null && _urpMatCache.shader != null) return _urpMatCache;
            }
            catch { _urpMatCache = null; }

            try
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader != null)
                {
                    var mat = new Material(shader);
                    mat.name = "NetEye_URP_Lit";
                    // DontUnloadUnusedAsset keeps an unused-asset unload from freeing a material
                    // that only this cache references.
                    mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    try
                    {
                        // Emission is zeroed and its keyword turned off so the material never
                        // glows.
                        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                        mat.DisableKeyword("_EMISSION");
                    }
                    catch { }
                    _urpMatCache = mat;
                    return _urpMatCache;
                }
            }
            catch { }

            try
            {
                Material source = null;
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The
                // first match wins.
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null) continue;
                    string shaderName = m.shader.name ?? "";
                    // The shader name must mention URP and Lit but not Unlit.
                    if (!shaderName.Contains("Universal Render Pipeline") && !shaderName.Contains("URP")) continue;
                    if (!shaderName.Contains("Lit") || shaderName.Contains("Unlit")) continue;
                    string matName = (m.name ?? "").ToLowerInvariant();
                    // Besides the keyword check, materials whose names hint at emissive or
                    // lighting use are skipped.
                    if (matName.Contains("illum") || matName.Contains("emis") || matName.Contains("glow")
                        || matName.Contains("light") || matName.Contains("window") || matName.Contains("neon")) continue;
                    bool emissive = false;
                    try { emissive = m.IsKeywordEnabled("_EMISSION"); } catch { }
                    if (!emissive) { source = m; break; }
                }
                if (source != null)
                {
                    // A copy is made, so the source material's emission stays as it was.
                    var mat = new Material(source);
                    mat.name = "NetEye_URP_Lit";
                    mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    try
                    {
                        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                        mat.DisableKeyword("_EMISSION");
                    }
                    catch { }
                    _urpMatCache = mat;
                }
                // Returns null when nothing matched. The cache stays null, so the next call
                // searches again.
                return _urpMatCache;
            }
            catch { return null; }
        }

        private void SwitchToCamLive(int idx)
        {
            // An out-of-range index is ignored and the screen is not switched.
            if (idx < 0 || idx >= _cameras.Count) return;
            _activeCameraIdx = idx;
            SwitchScreen("live");
        }

        private void PanActive(float deg)
        {
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) return;
            var c = _cameras[_activeCameraIdx];
            // After the aim changes: it is remembered by position for vanilla cams, a snapshot is
            // queued, the cameras are marked dirty, and CamSync is told.
            c.Pan(deg);
            RememberVanillaAim(c);
            RequestSnapshot(c);
            _camerasDirty = true;
            CamSync.OnLocalAimChanged(c);
        }

        private void TiltActive(float deg)
        {
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) return;
            var c = _cameras[_activeCameraIdx];
            c.Tilt(deg);
            RememberVanillaAim(c);
            RequestSnapshot(c);
            _camerasDirty = true;
            CamSync.OnLocalAimChanged(c);
        }

        private void ResetActiveRotation()
        {
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) return;
            var c = _cameras[_activeCameraIdx];
            c.ResetRotation();
            RememberVanillaAim(c);
            RequestSnapshot(c);
            _camerasDirty = true;
            CamSync.OnLocalAimChanged(c);
        }

        private void ZoomActive(float delta)
        {
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) return;
            var c = _cameras[_activeCameraIdx];
            c.ZoomBy(delta);
            RequestSnapshot(c);
        }

        // Queue a deferred snapshot of a specific camera.
        internal void RequestSnapshot(NetEyeCamera c)
        {
            if (c == null) return;
            // Another request overwrites the time, so a camera being panned continuously is
            // captured only once requests stop for SNAP_DEFER_SEC.
            _snapDue[c] = Time.unscaledTime;
        }

        // Captures at most one queued snapshot per call, once its deferral has elapsed; only while the
        // panel is open.
        private void ProcessDeferredSnapshots()
        {
            if (_snapDue.Count == 0) return;
            if (!_panelOpen) return;
            if (Time.unscaledTime < _snapshotsReadyAt) return;
            float now = Time.unscaledTime;

            _snapDueTmp.Clear();
            // Due keys are copied to _snapDueTmp because the dictionary is modified below.
            foreach (var kv in _snapDue)
                if (now - kv.Value >= SNAP_DEFER_SEC) _snapDueTmp.Add(kv.Key);
            if (_snapDueTmp.Count == 0) return;

            // At most one capture per call. The other due entries stay queued.
            var cam = _snapDueTmp[0];
            _snapDue.Remove(cam);
            // The entry is removed before the checks, so a camera that is offline, rootless or no
            // longer listed is dropped, not retried.
            if (cam == null || !cam.Online || cam.Root == null || !_cameras.Contains(cam)) return;
            try { cam.CaptureSnapshot(); } catch { }
            RestoreSnapshotReveal();
        }

        // Saves a purely client-side PNG of the active camera's current render to a local photos folder.
        // Returns true on success.
        internal bool SavePhotoActive(out string path)
        {
            // path stays empty on every failure.
            path = "";
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) return false;
            var c = _cameras[_activeCameraIdx];
            if (c == null || !c.Online || c.Root == null) return false;
            bool ok = false;
            // RestoreSnapshotReveal runs in finally, even when saving throws.
            try
            {
                string dir = PhotoDir();
                Directory.CreateDirectory(dir);
                // The timestamp goes down to milliseconds. Invalid filename characters in the
                // camera name become '_'.
                string baseName = $"{SanitizeFileName(c.Name)}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}";
                string candidate = Path.Combine(dir, baseName + ".png");
                // On a clash, _2, _3 and so on are appended, trying up to _999.
                for (int n = 2; File.Exists(candidate) && n < 1000; n++)
                    candidate = Path.Combine(dir, baseName + "_" + n.ToString(INV) + ".png");
                ok = c.SavePhotoPng(candidate, 2);
                // Drops any cached thumbnail for this path.
                if (ok) { path = candidate; try { InvalidatePhotoThumb(candidate); } catch { } }   // new photo
                if (_dbg) MelonLoader.MelonLogger.Msg($"{LP}Photo {(ok ? "saved" : "FAILED")}: {candidate}");
            }
            catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Error("[NetEye] SavePhoto: " + e.Message); }
            finally { RestoreSnapshotReveal(); }
            return ok;
        }

        private static string SanitizeFileName(string s)
        {
            // A null or empty name becomes "Camera".
            if (string.IsNullOrEmpty(s)) return "Camera";
            foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            // The name is cut to 40 characters.
            return s.Length > 40 ? s.Substring(0, 40) : s;
        }

        private void RememberVanillaAim(NetEyeCamera c)
        {
            if (c == null || !c.IsVanilla || c.Root == null) return;
            // Keyed by position so the aim is reapplied when an item at the same spot is
            // initialized again (see OnSurfaceItemInitialized).
            _vanillaCamPanTilt[PosKey(c.Root.transform.position)] = (c.PanDeg, c.TiltDeg);
        }

        // True if a raycast hit is the local player, one of our own objects or their
        // hitbox -- checks the hit transform and every parent up to the root.
        private static bool IsHitOnPlayerOrGhost(Transform t)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                string n = cur.name;
                // Exact names plus the NetEye_ prefix, matched on the hit transform or any
                // ancestor.
                if (n == "Player_Local" || n.StartsWith("NetEye_") || n == "NetEyeHitbox")
                    return true;
            }
            return false;
        }

        // ---- shop integration ----
        // ShopInterface.Awake postfix hands every new shop to OnShopAwake; shops that already
        // exist when the patch is applied are handed over right away.
        private void TryPatchShop()
        {
            // The flag is set first, so it stays set even when patching fails.
            _shopPatched = true;
            try
            {
                var awakeM = typeof(ShopInterface).GetMethod("Awake",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (awakeM == null) { if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] Shop: ShopInterface.Awake not found -- shop integration off."); return; }
                // The postfix is found by name. Renaming ShopAwakePostfix breaks this patch.
                base.HarmonyInstance.Patch(awakeM, postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("ShopAwakePostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Shop: patched ShopInterface.Awake.");
                // The postfix only fires on a fresh Awake, so shops that already
                // exist are handed over here.
                try
                {
                    var existing = UnityEngine.Object.FindObjectsOfType<ShopInterface>();
                    if (existing != null)
                        foreach (var si in existing) OnShopAwake(si);
                }
                catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] Shop: initial scan failed: " + e.Message); }
            }
            catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Error("[NetEye] TryPatchShop: " + e.Message); }
        }
        private static void ShopAwakePostfix(ShopInterface __instance)
        { try { Instance?.OnShopAwake(__instance); } catch { } }

        // ---- buildable/persistence hooks -------------------------------------------------------
        private void TryPatchBuildables()
        {
            // Set first, as in TryPatchShop. A method that is not found skips only its own hook,
            // but an exception from any Patch call skips every hook after it.
            _buildablesPatched = true;
            try
            {
                var init = typeof(SurfaceItem).GetMethod("InitializeSurfaceItem",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (init != null)
                {
                    base.HarmonyInstance.Patch(init, postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("InitializeSurfaceItemPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched SurfaceItem.InitializeSurfaceItem.");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] SurfaceItem.InitializeSurfaceItem not found -- vanilla cams off.");

                var pk = typeof(BuildableItem).GetMethod("PickupItem",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (pk != null)
                {
                    base.HarmonyInstance.Patch(pk, postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("PickupItemPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched BuildableItem.PickupItem.");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] BuildableItem.PickupItem not found -- vanilla pickup tracking off.");

                // Placement-mode hooks: StartBuilding drives the held/ghost re-skin,
                // StopBuilding cancels the pending ghost watch.
                var bst = typeof(BuildManager).GetMethod("StartBuilding",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (bst != null)
                {
                    base.HarmonyInstance.Patch(bst, postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("BuildStartedPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched BuildManager.StartBuilding (held/ghost re-skin).");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] BuildManager.StartBuilding not found -- held item stays a sign.");
                var bsp = typeof(BuildManager).GetMethod("StopBuilding",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (bsp != null)
                {
                    base.HarmonyInstance.Patch(bsp, postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("BuildStoppedPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched BuildManager.StopBuilding (cancel ghost watch).");
                }

                // Exterior ("Wall") placement support.
                // We bypass Surface.IsPointValid ONLY while our own placement is
                // active -- other placements run the original validation.
                var isPv = typeof(Surface).GetMethod("IsPointValid",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (isPv != null)
                {
                    base.HarmonyInstance.Patch(isPv,
                        prefix: new HarmonyMethod(typeof(NetEyeMod).GetMethod(
                            "SurfaceIsPointValidPrefix",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched Surface.IsPointValid (exterior-wall placement for our camera).");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] Surface.IsPointValid not found -- exterior placement off.");

                // BuildUpdate_Surface.LateUpdate postfix: exterior placement
                // fallback plus the placement diagnostic.
                var bsUlt = typeof(BuildUpdate_Surface).GetMethod("LateUpdate",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (bsUlt != null)
                {
                    base.HarmonyInstance.Patch(bsUlt,
                        postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod(
                            "BuildUpdateSurfaceLateUpdatePostfix",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Patched BuildUpdate_Surface.LateUpdate (placement diagnostic).");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] BuildUpdate_Surface.LateUpdate not found -- placement diag off.");

                // SaveManager.Save postfix: cameras are written when the game saves.
                // Patch via reflection because SaveManager.Save has
                // multiple overloads and we want to fire after any of them.
                var saveMgrType = ResolveType("Il2CppScheduleOne.Persistence.SaveManager");
                // The type is resolved by name at runtime.
                if (saveMgrType != null)
                {
                    int patched = 0;
                    // Only public instance methods named Save. Each overload is patched on its
                    // own, and one that fails is skipped.
                    foreach (var saveM in saveMgrType.GetMethods(
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    {
                        if (saveM.Name != "Save") continue;
                        try
                        {
                            base.HarmonyInstance.Patch(saveM,
                                postfix: new HarmonyMethod(typeof(NetEyeMod).GetMethod(
                                    "SaveManagerSavePostfix",
                                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                            patched++;
                        }
                        catch { /* overload couldn't be patched -- skip */ }
                    }
                    if (_dbg) MelonLoader.MelonLogger.Msg($"{LP}Patched SaveManager.Save x{patched} (cameras persist only on a real game save).");
                }
                else if (_dbg) MelonLoader.MelonLogger.Warning("[NetEye] SaveManager not found -- camera save hook off.");
            }
            catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Error("[NetEye] TryPatchBuildables: " + e.Message); }
        }

        // Only a real, initialized SurfaceItem is handed on -- ghost/preview spawns are not initialized.
        private static void InitializeSurfaceItemPostfix(SurfaceItem __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!__instance.Initialized) return;
                Instance?.OnSurfaceItemInitialized(__instance);
            }
            catch { }
        }
        private static void SaveManagerSavePostfix()
        {
            try
            {
                Instance?.OnGameSaved();
            }
            catch { }
        }
        // Persist the mod's data whenever the game saves, once cameras have been loaded.
        private void OnGameSaved()
        {
            try
            {
                // Nothing is written before cameras are loaded, so an early save does not write an
                // empty camera set.
                if (_camerasLoaded && !string.IsNullOrEmpty(_camerasPath))
                {
                    WriteModData();
                    if (_dbg) MelonLoader.MelonLogger.Msg("[NetEye] Game saved -> cameras.txt + features.txt written.");
                }
            }
            catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Error("[NetEye] OnGameSaved: " + e.Message); }
        }

        private static void PickupItemPostfix(BuildableItem __instance)
        {
            try
            {
                Instance?.OnBuildablePickedUp(__instance);
            }
            catch { }
        }

        // Hands the started build (and the held item) to OnBuildStarted.
        private static void BuildStartedPostfix(BuildManager __instance, ItemInstance item)
        {
            try { Instance?.OnBuildStarted(__instance, item); }
            catch (Exception e) { if (S_Dbg) MelonLoader.MelonLogger.Error("[NetEye] BuildStartedPostfix: " + e.Message); }
        }

        // IsPointValid prefix. If OUR placement flag is set, skip vanilla
        // and return true directly.
        private static bool SurfaceIsPointValidPrefix(ref bool __result)
        {
            if (S_OurPlacementActive)
            {
                __result = true;
                // Returning false skips the original, so __result = true is what callers see.
                return false;
            }
            return true;
        }

        // BuildUpdate_Surface.LateUpdate postfix, only while our placement is active: resets the
        // free-place flag, tries exterior placement when the manager reports no valid position,
        // and runs the placement diagnostic in debug mode.
        private static void BuildUpdateSurfaceLateUpdatePostfix(BuildUpdate_Surface __instance)
        {
            if (!S_OurPlacementActive) return;
            try
            {
                // The free-place flag is cleared every frame our placement runs.
                if (Instance != null) Instance._freePlaceReady = false;
                // Track the manager's own cached validity.
                bool bridgeValid = false;
                try
                {
                    // validPosition is read by name. If it is missing or not a bool, the position
                    // counts as invalid and exterior placement is tried.
                    var v = GetMemberValue(__instance, "validPosition");
                    if (v is bool b) bridgeValid = b;
                }
                catch { }
                if (!bridgeValid) Instance?.TryExteriorPlacement(__instance);
                if (S_Dbg) Instance?.RunPlaceDiag(__instance);
            }
            catch (Exception e)
            {
                if (S_Dbg) MelonLoader.MelonLogger.Warning("[NetEye] PlaceDiag postfix: " + e.Message);
            }
        }

        // Vanilla StopBuilding postfix. Every cancel / finished build resets the
        // pending ghost watch and restores the surface-type override, so nothing
        // leaks into the next placement.
        private static void BuildStoppedPostfix()
        {
            try
            {
                // All pending-ghost state is reset together with the surface-type override.
                if (Instance != null) { Instance._pendingGhostMgr = null; Instance._pendingGhostKind = null; Instance._pendingGhostFrames = 0; Instance.RestoreSurfaceTypeOverride(); }
            }
            catch { }
        }

        // A placed SurfaceItem whose item ID matches one of our camera products becomes a camera:
        // its own renderers are hidden, its interactions disabled, and a camera is attached with any
        // remembered name, location and aim for that position.
        private void OnSurfaceItemInitialized(SurfaceItem si)
        {
            // With no camera definitions, no item can become a camera.
            if (si == null || _camDefs.Count == 0) return;
            GameObject g; try { g = ((Component)si).gameObject; } catch { return; }
            if (g == null) return;
            string id = null;
            try { var ii = si.ItemInstance; if (ii != null) id = GetItemId(ii.Definition); }
            catch { }
            if (id == null) return;
            CamProduct prod = null;
            foreach (var cp in CAM_PRODUCTS) if (cp.Id == id) { prod = cp; break; }
            if (prod == null) return;
            int iid = g.GetInstanceID();
            // The instance ID guards against a second initialize of the same object attaching a
            // second camera.
            if (_vanillaCamGoIds.Contains(iid)) return;   // already handled
            _vanillaCamGoIds.Add(iid);
            // Hide every mesh and skinned-mesh renderer on the host and all its descendants.
            try
            {
                var all = g.GetComponentsInChildren<MeshRenderer>(true);
                // forceRenderingOff is set as well as enabled = false, so the hidden renderers
                // stay hidden even if enabled is turned back on.
                if (all != null) for (int i = 0; i < all.Length; i++) { if (all[i] != null) { ((Renderer)all[i]).enabled = false; ((Renderer)all[i]).forceRenderingOff = true; } }
                var alls = g.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (alls != null) for (int i = 0; i < alls.Length; i++) { if (alls[i] != null) { ((Renderer)alls[i]).enabled = false; ((Renderer)alls[i]).forceRenderingOff = true; } }
            }
            catch { }
            DisableInteractions(g);
            try
            {
                // Feed size is clamped to 64..1024 per side, defaulting to 640x480.
                int w = Mathf.Clamp(_prefFeedWidth?.Value ?? 640, 64, 1024);
                int h = Mathf.Clamp(_prefFeedHeight?.Value ?? 480, 64, 1024);
                // The default name comes from the count. With 3 cameras it is "Cam 04".
                string defaultName = $"Cam {_cameras.Count + 1:00}";
                string realName;
                // Name, location and aim are all looked up by the position key, so values
                // remembered for that spot win over the defaults.
                if (_vanillaCamNames.TryGetValue(PosKey(g.transform.position), out realName) && !string.IsNullOrEmpty(realName))
                    defaultName = realName;
                var cam = NetEyeCamera.Attach(g, defaultName, w, h, FindUrpMaterial(), prod.Kind);
                CacheCamKeys(cam);
                string loc;
                if (_vanillaCamLocations.TryGetValue(PosKey(g.transform.position), out loc) && !string.IsNullOrEmpty(loc))
                    cam.Location = loc;
                else cam.Location = ResolveLocationName(g.transform.position);   // auto from the area's room name
                (float pan, float tilt) pt;
                if (_vanillaCamPanTilt.TryGetValue(PosKey(g.transform.position), out pt)) cam.SetPanTilt(pt.pan, pt.tilt);
                _cameras.Add(cam);
                _camHosts[cam] = si;
                // A new Online camera gets its first snapshot right away once snapshots are
                // allowed.
                if (Time.unscaledTime >= _snapshotsReadyAt && cam.Online) { cam.CaptureSnapshot(); RestoreSnapshotReveal(); }
                // Refresh the dashboard / camera list if it is showing.
                if (_panelOpen) { if (_currentScreen == "dashboard" || _currentScreen == "cameras") SwitchScreen(_currentScreen); }
                if (_dbg) MelonLoader.MelonLogger.Msg($"{LP}Vanilla cam placed: '{cam.Name}' ({prod.Kind}) id={id} at {g.transform.position.ToString("F2")} loc='{cam.Location}'.");
            }
            catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Error("[NetEye] OnSurfaceItemInitialized attach: " + e.Message); }
        }
    }
}
