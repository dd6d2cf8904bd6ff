/*
 * Keeps per-world mod data on disk and handles taking cameras back off the map. ModSaveDir and
 * ModDataRoot turn a save folder into a folder under the loader's UserData directory.
 * ClaimDataFolder stamps that folder with the seed-and-organisation identity from
 * CurrentSaveIdentity, and moves aside a folder stamped for a different world before it is used.
 * WriteModData is the write path, reached from the throttled client autosave and the
 * pre-scene-change listener, and those callers act only while cameras are loaded and _camerasDirty
 * is set. Removal goes through CanRemoveCamera then RemoveCamera, or a hold-secondary-click
 * gesture on mod-local cameras, and both end in ForgetCamera, which clears every per-camera cache
 * and keeps _activeCameraIdx inside _cameras.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using MelonLoader.Utils;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        /// <summary>
        /// Counts lines that begin with "N|". For example "N|Gate" counts, while "N" and "n|x" do
        /// not. Any read failure returns 0, so a missing file and a file without such lines give
        /// the same result.
        /// </summary>
        private static int CountNameLines(string path)
        {
            try
            {
                int n = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    if (!string.IsNullOrEmpty(line) && line.Length >= 2 && line[0] == 'N' && line[1] == '|') n++;
                }
                return n;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Counts distinct position keys across the name, location and pan/tilt maps. When two of
        /// the maps are empty it returns the third map's count without building a set. Example:
        /// names {A,B}, locations {B,C} and no pan/tilt give the union {A,B,C}, which is 3.
        /// </summary>
        private int VanillaMetaCount()
        {
            if (_vanillaCamLocations.Count == 0 && _vanillaCamPanTilt.Count == 0) return _vanillaCamNames.Count;
            if (_vanillaCamNames.Count == 0 && _vanillaCamPanTilt.Count == 0) return _vanillaCamLocations.Count;
            if (_vanillaCamNames.Count == 0 && _vanillaCamLocations.Count == 0) return _vanillaCamPanTilt.Count;
            var keys = new HashSet<string>(_vanillaCamNames.Keys);
            foreach (var k in _vanillaCamLocations.Keys) keys.Add(k);
            foreach (var k in _vanillaCamPanTilt.Keys)   keys.Add(k);
            return keys.Count;
        }
        /// <summary>
        /// Builds the key from the last two path segments, so slots that share a leaf name under
        /// different parents stay apart. Example: ".../Saves/Steam1/SaveGame_2/" is trimmed to
        /// ".../Saves/Steam1/SaveGame_2", which gives leaf "SaveGame_2", parent "Steam1" and key
        /// "Steam1_SaveGame_2". With no parent, the key is just the leaf.
        /// </summary>
        private static string ModSaveDir(string saveFolder)
        {
            string trimmed = saveFolder.TrimEnd('\\', '/');
            string leaf = Path.GetFileName(trimmed);
            string parent = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "");
            string key = string.IsNullOrEmpty(parent) ? leaf : (parent + "_" + leaf);
            return ModDataRoot(key);
        }
        private static string ModDataRoot(string key)
        {
            // Each invalid file-name character becomes '_', so the whole key ends up as a single
            // folder name.
            foreach (char ch in Path.GetInvalidFileNameChars()) key = key.Replace(ch, '_');
            string userData;
            try   { userData = MelonEnvironment.UserDataDirectory; }
            catch { userData = ""; }
            // If the loader's UserData path throws or is empty, this falls back to a UserData
            // folder beside the game's data folder, meaning the parent of Application.dataPath.
            if (string.IsNullOrEmpty(userData))
            {
                var gameDir = Directory.GetParent(Application.dataPath)?.FullName ?? Application.dataPath;
                userData = Path.Combine(gameDir, "UserData");
            }
            return Path.Combine(userData, "NetEye", "Saves", key);
        }
        /// <summary>
        /// Returns true only when the LoadManager reports a loaded game. An empty folder path is
        /// still accepted with folder set to "" unless this instance is the server, and a failing
        /// server check counts as not hosting. Any exception returns false.
        /// </summary>
        private static bool TryGetLoadedSave(out string folder)
        {
            folder = "";
            try
            {
                var lm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
                if (lm == null || !lm.IsGameLoaded) return false;
                string f = lm.LoadedGameFolderPath;
                folder = string.IsNullOrEmpty(f) ? "" : f;
                if (folder.Length == 0)
                {
                    bool hosting = false;
                    try { hosting = Il2CppFishNet.InstanceFinder.IsServer; } catch { }
                    if (hosting) return false;
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Builds "seed|organisation". For example, seed 42 and organisation "Blue Crew" give
        /// "42|Blue Crew". It returns "" when the seed is 0 and there is no organisation, or when
        /// reading fails, and ClaimDataFolder treats "" as nothing to check.
        /// </summary>
        private static string CurrentSaveIdentity()
        {
            try
            {
                int seed = Il2CppScheduleOne.DevUtilities.GameManager.Seed;
                string org = "";
                try
                {
                    var gm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.DevUtilities.GameManager>.Instance;
                    if (gm != null) org = gm.OrganisationName ?? "";
                }
                catch { }
                if (seed == 0 && string.IsNullOrEmpty(org)) return "";
                // Line breaks become spaces so the identity stays on the one line written to the
                // ID file.
                org = org.Replace('\r', ' ').Replace('\n', ' ').Trim();
                return seed.ToString(INV) + "|" + org;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns false only when a folder stamped for another world holds data and cannot be
        /// moved aside. An empty identity claims any folder unchanged. Any other I/O failure is
        /// logged and still returns true.
        /// </summary>
        private bool ClaimDataFolder(string dir, string identity)
        {
            if (string.IsNullOrEmpty(identity)) return true;
            string idFile = Path.Combine(dir, SAVE_ID_FILE);
            try
            {
                if (Directory.Exists(dir))
                {
                    string existing = "";
                    try { if (File.Exists(idFile)) existing = (File.ReadAllText(idFile) ?? "").Trim(); }
                    catch { existing = ""; }
                    bool hasData = File.Exists(Path.Combine(dir, "cameras.txt")) ||
                                   File.Exists(Path.Combine(dir, FEAT_FILE));
                    // All three conditions must hold before the folder is archived. An unstamped
                    // folder is adopted, and a foreign-stamped folder without cameras.txt or the
                    // feature file is just restamped in place.
                    if (existing.Length > 0 && existing != identity && hasData)
                    {
                        string dest = "";
                        for (int i = 1; i < 1000; i++)
                        {
                            // Archive names are tried in order, for example
                            // "Steam1_SaveGame_2.old_1", then ".old_2", up to ".old_999". If every
                            // name is taken, dest stays empty and the throw below refuses the
                            // folder.
                            string cand = dir.TrimEnd('\\', '/') + ".old_" + i.ToString(INV);
                            if (!Directory.Exists(cand) && !File.Exists(cand)) { dest = cand; break; }
                        }
                        try
                        {
                            if (dest.Length == 0) throw new IOException("no free archive name");
                            Directory.Move(dir, dest);
                            if (_dbg) MelonLogger.Msg(LP + "Data folder belonged to another world ('" + existing + "' != '" + identity + "') -> moved to " + dest + ".");
                        }
                        catch (Exception ex)
                        {
                            if (_dbg) MelonLogger.Warning("[NetEye] Data folder of another world could not be moved aside (" + ex.Message + "); it is NOT loaded.");
                            return false;
                        }
                    }
                }
                Directory.CreateDirectory(dir);
                string stamped = "";
                try { if (File.Exists(idFile)) stamped = (File.ReadAllText(idFile) ?? "").Trim(); } catch { }
                // The stamp is written only when it differs. The trailing newline is removed by
                // Trim on the next read, so an unchanged identity compares equal and no write
                // happens.
                if (stamped != identity) File.WriteAllText(idFile, identity + "\n");
            }
            catch (Exception ex) { if (_dbg) MelonLogger.Warning("[NetEye] ClaimDataFolder: " + ex.Message); }
            return true;
        }
        /// <summary>
        /// Writes nothing until cameras are loaded and their file path is known. The feature data
        /// goes into the same directory as the camera file. Exceptions from SaveCameras are not
        /// caught here and reach the caller.
        /// </summary>
        private void WriteModData()
        {
            if (!_camerasLoaded || string.IsNullOrEmpty(_camerasPath)) return;
            SaveCameras();
            string dir = Path.GetDirectoryName(_camerasPath);
            // While the load is not clean (a folder that could not be claimed) the feature file is
            // left as it is, like the camera file.
            if (!string.IsNullOrEmpty(dir) && _camerasLoadOk)
            {
                try { Feat_OnSave(dir); }
                catch (Exception ex) { if (_dbg) MelonLogger.Error("[NetEye] Feat_OnSave: " + ex.Message); }
            }
        }
        /// <summary>
        /// Writes client data at most once per CLIENT_AUTOSAVE_SEC of unscaled time, so it keeps
        /// running while game time is paused. The next slot is booked before the write, so a
        /// failing write is retried after the interval rather than every frame.
        /// </summary>
        private void ClientAutosaveTick()
        {
            if (!_clientMode || !_camerasLoaded || !_camerasDirty) return;
            float t = Time.unscaledTime;
            if (t < _clientNextAutosave) return;
            _clientNextAutosave = t + CLIENT_AUTOSAVE_SEC;
            try { WriteModData(); if (_dbg) MelonLogger.Msg("[NetEye] Client data written (change)."); }
            catch (Exception ex) { if (_dbg) MelonLogger.Warning("[NetEye] ClientAutosave: " + ex.Message); }
        }
        /// <summary>
        /// Registers the listener once per LoadManager instance, compared by native pointer. A new
        /// LoadManager gets a fresh listener, and repeated calls on the same one add no duplicates.
        /// </summary>
        private void HookPreSceneChange()
        {
            try
            {
                var lm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
                if (lm == null) return;
                if (_preSceneHooked && _preSceneHookedOn != null &&
                    _preSceneHookedOn.Pointer == lm.Pointer) return;
                var ev = lm.onPreSceneChange;
                if (ev == null) return;
                ev.AddListener(new Action(OnPreSceneChange));
                _preSceneHooked = true;
                _preSceneHookedOn = lm;
            }
            catch (Exception ex)
            {
                _preSceneHooked = true;
                if (_dbg) MelonLogger.Warning("[NetEye] onPreSceneChange hook: " + ex.Message);
            }
        }
        /// <summary>
        /// Flushes dirty client data before the scene changes, under the same conditions as the
        /// autosave but with no throttle. Errors are swallowed inside the game's event.
        /// </summary>
        private void OnPreSceneChange()
        {
            try
            {
                if (_clientMode && _camerasLoaded && _camerasDirty)
                {
                    WriteModData();
                    if (_dbg) MelonLogger.Msg("[NetEye] Client data written (scene change).");
                }
            }
            catch { }
        }
        /// <summary>
        /// Resolves the map type and its methods by reflection. It returns the region data's Name,
        /// otherwise the region's own ToString, otherwise "". Any missing piece or exception also
        /// gives "".
        /// </summary>
        private string ResolveLocationName(Vector3 pos)
        {
            try
            {
                Type mt = ResolveType("Il2CppScheduleOne.Map.Map");
                if (mt == null) return "";
                PropertyInfo ip = mt.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                object map = ip == null ? null : ip.GetValue(null);
                if (map == null) return "";
                MethodInfo gr = mt.GetMethod("GetRegionFromPosition");
                MethodInfo grd = mt.GetMethod("GetRegionData");
                if (gr == null || grd == null) return "";
                object region = gr.Invoke(map, new object[] { pos });
                object data = grd.Invoke(map, new object[] { region });
                PropertyInfo np = data == null ? null : data.GetType().GetProperty("Name");
                string nm = (np == null ? null : np.GetValue(data)) as string;
                return nm ?? (region == null ? "" : region.ToString() ?? "");
            }
            catch { return ""; }
        }
        /// <summary>
        /// Picks loaded assemblies whose name starts with "Il2Cpp" or "Assembly-CSharp", skipping
        /// any whose name cannot be read. The list is rebuilt on every call.
        /// </summary>
        private static List<Assembly> GameAsms()
        {
            var res = new List<Assembly>();
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n;
                try { n = a.GetName().Name ?? ""; } catch { continue; }
                if (n.StartsWith("Il2Cpp", StringComparison.Ordinal) ||
                    n.StartsWith("Assembly-CSharp", StringComparison.Ordinal)) res.Add(a);
            }
            return res;
        }
        /// <summary>
        /// Only successful lookups are cached, so a type that is not found is searched for again on
        /// every call.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            if (_typeCache.TryGetValue(fullName, out Type cached)) return cached;
            foreach (var a in GameAsms())
            {
                try { var t = a.GetType(fullName, false); if (t != null) { _typeCache[fullName] = t; return t; } }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Swaps the pipe for "&amp;#124;" so a value can sit inside pipe-separated records such as
        /// the "N|" lines. Unesc reverses the swap.
        /// </summary>
        private static string Esc(string s)   { return (s ?? "").Replace("|", "&#124;"); }
        private static string Unesc(string s) { return (s ?? "").Replace("&#124;", "|"); }
        /// <summary>
        /// Rounds each axis to a quarter-unit grid. Example: (1.1, 0, -2.3) becomes 4.4, 0, -9.2,
        /// which rounds to "4_0_-9". Positions that round to the same cell share a key.
        /// </summary>
        private static string PosKey(Vector3 p)
        {
            return Mathf.RoundToInt(p.x * 4f) + "_" + Mathf.RoundToInt(p.y * 4f) + "_" + Mathf.RoundToInt(p.z * 4f);
        }
        /// <summary>
        /// Every false return leaves a reason for display. The checks run in order: the camera is
        /// still listed and alive, the player is within 30 units (squared distance against 900),
        /// then the pickup rules. A null player position fails with "Not available".
        /// </summary>
        internal bool CanRemoveCamera(NetEyeCamera c, out string reason)
        {
            reason = "Not available";
            try
            {
                if (c == null || !_cameras.Contains(c) || c.Root == null) { reason = "Camera not found"; return false; }
                Vector3? pl = LocalPlayerPos();
                if (pl == null) return false;
                if ((pl.Value - c.Root.transform.position).sqrMagnitude > 30f * 30f) { reason = "Get closer"; return false; }
                if (c.IsVanilla)
                {
                    Il2CppScheduleOne.EntityFramework.BuildableItem host = HostOf(c);
                    if (host == null) return false;
                    string why = "";
                    bool can = false;
                    // Vanilla cameras defer to the game's own pickup rule. A reason that mentions
                    // "fit", or an empty reason, is shown as "Inventory full", and any other
                    // reason is passed through.
                    try { can = host.CanBePickedUp(ref why); } catch { can = false; why = ""; }
                    if (!can)
                    {
                        reason = (why != null && why.IndexOf("fit", StringComparison.OrdinalIgnoreCase) >= 0) || string.IsNullOrEmpty(why)
                            ? "Inventory full" : why;
                        return false;
                    }
                    reason = "";
                    return true;
                }
                // Mod-local cameras are removable when a one-item stack of their product fits into
                // the player's inventory.
                var item = MakeCamItem(c);
                if (item == null) return false;
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                if (inv == null) return false;
                if (!inv.CanItemFitInInventory(item, 1)) { reason = "Inventory full"; return false; }
                reason = "";
                return true;
            }
            catch (Exception ex)
            {
                if (_dbg) MelonLogger.Warning("[NetEye] CanRemoveCamera: " + ex.Message);
                reason = "Not available";
                return false;
            }
        }
        internal bool RemoveCamera(NetEyeCamera c, out string reason)
        {
            // Re-runs every check, so callers can call this directly without calling
            // CanRemoveCamera first.
            if (!CanRemoveCamera(c, out reason)) return false;
            try
            {
                if (c.IsVanilla)
                {
                    Il2CppScheduleOne.EntityFramework.BuildableItem host = HostOf(c);
                    if (host == null) { reason = "Not available"; return false; }
                    // The game performs the vanilla pickup. Forgetting with dropVanillaMeta true
                    // then discards the stored name, location and pan/tilt for that position. The
                    // Contains guard makes the forget run only while the camera is still listed.
                    host.PickupItem();
                    if (_cameras.Contains(c)) ForgetCamera(c, true);
                    _camerasDirty = true;
                    if (_dbg) MelonLogger.Msg("[NetEye] RemoveCamera: vanilla cam '" + c.Name + "' picked up via the game.");
                    reason = "";
                    return true;
                }
                // The item is handed back before the camera is forgotten, so an inventory that
                // cannot take it leaves the camera in place.
                if (!GiveCamItemBack(c)) { reason = "Inventory full"; return false; }
                ForgetCamera(c, false);
                _camerasDirty = true;
                if (_dbg) MelonLogger.Msg("[NetEye] RemoveCamera: mod-local cam '" + c.Name + "' removed, item returned.");
                reason = "";
                return true;
            }
            catch (Exception ex)
            {
                if (_dbg) MelonLogger.Error("[NetEye] RemoveCamera: " + ex.Message);
                reason = "Not available";
                return false;
            }
        }
        /// <summary>
        /// Feature edits set the same dirty flag as camera edits, so they are written by the same
        /// autosave and scene-change paths.
        /// </summary>
        internal void MarkFeaturesDirty() { _camerasDirty = true; }
        /// <summary>
        /// Tries the local player's position first and then the main camera. It returns null when
        /// neither can be read.
        /// </summary>
        private static Vector3? LocalPlayerPos()
        {
            try
            {
                var lp = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (lp != null) return lp.transform.position;
            }
            catch { }
            try
            {
                var cam = Camera.main;
                if (cam != null) return cam.transform.position;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Looks up the BuildableItem on the Root's parent or its ancestors, not on the Root
        /// itself. Only non-null results are cached, and ForgetCamera removes the cache entry.
        /// </summary>
        private Il2CppScheduleOne.EntityFramework.BuildableItem HostOf(NetEyeCamera c)
        {
            try
            {
                if (_camHosts.TryGetValue(c, out var cached) && cached != null) return cached;
                if (c.Root == null) return null;
                Transform p = c.Root.transform.parent;
                var host = (p != null) ? p.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null;
                if (host != null) _camHosts[c] = host;
                return host;
            }
            catch { return null; }
        }
        /// <summary>
        /// The camera's kind, defaulting to "Classic", selects the product, and the first entry of
        /// CAM_PRODUCTS is the fallback. The definition comes from _camDefs, or failing that from
        /// the game Registry. The result is a fresh one-item instance, or null on any failure.
        /// </summary>
        private Il2CppScheduleOne.ItemFramework.ItemInstance MakeCamItem(NetEyeCamera c)
        {
            try
            {
                var prod = ProductForKind(c.Kind ?? "Classic") ?? CAM_PRODUCTS[0];
                Il2CppScheduleOne.ItemFramework.ItemDefinition def = null;
                if (_camDefs.TryGetValue(prod.Id, out var sdef) && sdef != null) def = sdef;
                if (def == null)
                {
                    try { if (Il2CppScheduleOne.Registry.ItemExists(prod.Id)) def = Il2CppScheduleOne.Registry.GetItem(prod.Id); }
                    catch { }
                }
                return def != null ? def.GetDefaultInstance(1) : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Checks the fit before adding, so a false result leaves the inventory unchanged.
        /// </summary>
        private bool GiveCamItemBack(NetEyeCamera c)
        {
            var item = MakeCamItem(c);
            if (item == null) return false;
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            if (inv == null) return false;
            if (!inv.CanItemFitInInventory(item, 1)) return false;
            inv.AddItemToInventory(item);
            return true;
        }
        /// <summary>
        /// The index is captured before Destroy. Keys are cached first so MetaPosKey is available
        /// for removing metadata. A camera that is not listed still has its caches cleared, but the
        /// list and the active index stay as they are.
        /// </summary>
        private void ForgetCamera(NetEyeCamera c, bool dropVanillaMeta)
        {
            int idx = _cameras.IndexOf(c);
            if (string.IsNullOrEmpty(c.MetaPosKey)) CacheCamKeys(c);
            if (c.IsVanilla)
            {
                _vanillaCamGoIds.Remove(c.HostGoId);
                if (dropVanillaMeta)
                {
                    try
                    {
                        string pk = c.MetaPosKey;
                        if (!string.IsNullOrEmpty(pk))
                        {
                            _vanillaCamNames.Remove(pk);
                            _vanillaCamLocations.Remove(pk);
                            _vanillaCamPanTilt.Remove(pk);
                        }
                    }
                    catch { }
                }
            }
            try { Feat_Forget(c); } catch { }
            _snapDue.Remove(c);
            _camHosts.Remove(c);
            if (ReferenceEquals(_rmbTarget, c)) { _rmbTarget = null; _rmbHeld = 0f; }
            if (_snapWarmIdx >= 0) EndSnapWarm();
            try { c.Destroy(); } catch { }
            // Keeps the active index pointing at the same camera or at a neighbour. With [A,B,C]
            // active at 2, removing B (index 1) moves the index to 1, still C. Removing the active
            // C (index 2) gives Min(2,1)=1. An empty list gives -1.
            if (idx >= 0)
            {
                _cameras.RemoveAt(idx);
                if (_activeCameraIdx > idx) _activeCameraIdx--;
                else if (_activeCameraIdx == idx) _activeCameraIdx = Mathf.Min(idx, _cameras.Count - 1);
                if (_activeCameraIdx >= _cameras.Count) _activeCameraIdx = _cameras.Count - 1;
                if (_cameras.Count == 0) _activeCameraIdx = -1;
            }
        }
        /// <summary>
        /// Runs at most once per second of unscaled time. It walks backwards so RemoveAt does not
        /// skip entries. Root == null is also true for a destroyed Unity object.
        /// </summary>
        private void TickStaleCameras()
        {
            if (_cameras.Count == 0) return;
            float now = Time.unscaledTime;
            if (now - _lastStaleCheck < 1.0f) return;
            _lastStaleCheck = now;
            bool changed = false;
            bool actInvalid = false;
            for (int i = _cameras.Count - 1; i >= 0; i--)
            {
                NetEyeCamera c = _cameras[i];
                bool stale;
                try { stale = (c == null) || (c.Root == null); }
                catch { stale = true; }
                if (!stale) continue;
                if (i == _activeCameraIdx) actInvalid = true;
                // A null entry has nothing to forget, so it is removed directly and the active
                // index is clamped to the shorter list.
                if (c == null) { _cameras.RemoveAt(i); if (_activeCameraIdx >= _cameras.Count) _activeCameraIdx = _cameras.Count - 1; }
                else
                {
                    if (_dbg) MelonLogger.Msg("[NetEye] Stale cam '" + c.Name + "' (root destroyed elsewhere) -- removed from the list.");
                    ForgetCamera(c, true);
                }
                changed = true;
            }
            if (!changed) return;
            _camerasDirty = true;
            try
            {
                // With the panel open, an empty list goes to the dashboard. If the active camera
                // was removed while on the live or edit screen, it moves to the camera list.
                // Otherwise the current screen is redrawn.
                if (_panelOpen)
                    SwitchScreen(_cameras.Count == 0 ? "dashboard"
                        : (actInvalid && (_currentScreen == "live" || _currentScreen == "edit")) ? "cameras"
                        : _currentScreen);
            }
            catch { }
        }
        /// <summary>
        /// Runs every frame. A mod-local camera is picked up when the secondary button is held on
        /// it for the game's destroy time. With no mod-local cameras, all gesture state is reset.
        /// </summary>
        private void TickLocalPickupGesture()
        {
            bool anyLocal = false;
            for (int i = 0; i < _cameras.Count; i++)
            {
                NetEyeCamera c = _cameras[i];
                if (c != null && !c.IsVanilla) { anyLocal = true; break; }
            }
            if (!anyLocal) { _rmbTarget = null; _rmbHeld = 0f; _rmbLatch = false; return; }
            bool btnNow = IsSecondaryHeld();
            // After a pickup the latch blocks a new hold until the button is released, so one long
            // press removes at most one camera.
            if (_rmbLatch) { if (!btnNow) _rmbLatch = false; return; }
            if (!btnNow || _panelOpen || S_OurPlacementActive) { _rmbTarget = null; _rmbHeld = 0f; return; }
            try
            {
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                // The gesture is refused and the hold timer reset while an item is equipped, a UI
                // element is active, or the game disallows destroying.
                if (inv == null || inv.isAnythingEquipped) { _rmbTarget = null; _rmbHeld = 0f; return; }
                var pcam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (pcam == null || pcam.ActiveUIElementCount > 0) { _rmbTarget = null; _rmbHeld = 0f; return; }
                try
                {
                    var im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Interaction.InteractionManager>.Instance;
                    if (im != null && !im.CanDestroy) { _rmbTarget = null; _rmbHeld = 0f; return; }
                }
                catch { }
                Camera cm = null;
                try { cm = pcam.Camera; } catch { }
                if (cm == null) cm = Camera.main;
                if (cm == null) return;
                NetEyeCamera target = FindLookedAtLocalCam(cm.transform);
                if (target == null) { _rmbTarget = null; _rmbHeld = 0f; return; }
                // Looking at a different camera restarts the hold from zero.
                if (!ReferenceEquals(target, _rmbTarget)) { _rmbTarget = target; _rmbHeld = 0f; }
                var item = MakeCamItem(target);
                if (item == null) return;
                // When the item won't fit, a red crosshair message is shown and the timer stays at
                // zero, so holding never completes.
                if (!inv.CanItemFitInInventory(item, 1))
                {
                    try
                    {
                        var hudN = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.Instance;
                        if (hudN != null && hudN.CrosshairText != null)
                            hudN.CrosshairText.Show("Won't fit in inventory", new Color(1f, 0.4f, 0.4f, 1f));
                    }
                    catch { }
                    _rmbHeld = 0f;
                    return;
                }
                // Uses the game's destroy time when it lies between 0.05 and 5 seconds, otherwise
                // the fallback. Example: with 0.5 s at 60 fps, about 30 frames fill the radial
                // indicator from 0 to 1.
                float holdThr = LOCAL_PICKUP_HOLD_FALLBACK;
                try
                {
                    float gt = Il2CppScheduleOne.Interaction.InteractionManager.timeToDestroy;
                    if (gt > 0.05f && gt < 5f) holdThr = gt;
                }
                catch { }
                _rmbHeld += Time.deltaTime;
                try
                {
                    var hud = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.Instance;
                    if (hud != null) hud.ShowRadialIndicator(Mathf.Clamp01(_rmbHeld / holdThr));
                }
                catch { }
                if (_rmbHeld < holdThr) return;
                // The latch and reset happen before the give-back. If the inventory refuses the
                // item, the camera stays and the button must still be released before another try.
                _rmbLatch = true;
                NetEyeCamera pick = target;
                _rmbTarget = null;
                _rmbHeld = 0f;
                if (!GiveCamItemBack(pick)) return;
                // Checked before ForgetCamera, because removing the camera shifts
                // _activeCameraIdx.
                bool actWasThis = (_activeCameraIdx >= 0 && _activeCameraIdx < _cameras.Count && ReferenceEquals(_cameras[_activeCameraIdx], pick));
                ForgetCamera(pick, false);
                _camerasDirty = true;
                if (_dbg) MelonLogger.Msg("[NetEye] Mod-local cam '" + pick.Name + "' picked up by hold-RMB (item returned).");
                try
                {
                    if (_panelOpen)
                        SwitchScreen(_cameras.Count == 0 ? "dashboard"
                            : (actWasThis && (_currentScreen == "live" || _currentScreen == "edit")) ? "cameras"
                            : _currentScreen);
                }
                catch { }
            }
            catch (Exception ex)
            {
                _rmbTarget = null; _rmbHeld = 0f;
                if (_dbg) MelonLogger.Warning("[NetEye] TickLocalPickupGesture: " + ex.Message);
            }
        }
        /// <summary>
        /// Reads the game's secondary-click binding. If that throws, it falls back to the raw right
        /// mouse button.
        /// </summary>
        private static bool IsSecondaryHeld()
        {
            try { return Il2CppScheduleOne.GameInput.GetButton(Il2CppScheduleOne.GameInput.ButtonCode.SecondaryClick); }
            catch { }
            try { return Input.GetMouseButton(1); }
            catch { return false; }
        }
        /// <summary>
        /// RaycastAll across every layer, ignoring triggers, and keeps the nearest hit that is not
        /// part of the local player. It then walks up to 8 levels, the hit transform plus 7
        /// ancestors, looking for the Root of a mod-local camera.
        /// </summary>
        private NetEyeCamera FindLookedAtLocalCam(Transform eye)
        {
            var hits = Physics.RaycastAll(new Ray(eye.position, eye.forward), LOCAL_PICKUP_RANGE, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return null;
            Transform first = null;
            float firstDist = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.distance >= firstDist) continue;
                if (IsUnderLocalPlayer(h.collider.transform)) continue;
                first = h.collider.transform;
                firstDist = h.distance;
            }
            if (first == null) return null;
            Transform t = first;
            for (int depth = 0; t != null && depth < 8; depth++, t = t.parent)
            {
                for (int ci = 0; ci < _cameras.Count; ci++)
                {
                    NetEyeCamera c = _cameras[ci];
                    if (c == null || c.IsVanilla || c.Root == null) continue;
                    if (c.Root.transform == t) return c;
                }
            }
            return null;
        }
        /// <summary>
        /// Recognises the local player only by a transform named "Player_Local" anywhere up the
        /// parent chain.
        /// </summary>
        private static bool IsUnderLocalPlayer(Transform t)
        {
            try
            {
                for (Transform x = t; x != null; x = x.parent)
                {
                    if (x.name == "Player_Local") return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Matches game-object instance IDs of vanilla camera hosts on the hit transform and up to
        /// 7 ancestors.
        /// </summary>
        private bool IsHitOnPlacedCamHost(Transform t)
        {
            if (_vanillaCamGoIds.Count == 0) return false;
            try
            {
                Transform x = t;
                for (int depth = 0; x != null && depth < 8; depth++, x = x.parent)
                {
                    if (_vanillaCamGoIds.Contains(x.gameObject.GetInstanceID())) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Computes the feature key on first use and returns "" when it cannot be built.
        /// </summary>
        internal static string CamKey(NetEyeCamera c)
        {
            if (c == null) return "";
            if (!string.IsNullOrEmpty(c.FeatKey)) return c.FeatKey;
            CacheCamKeys(c);
            return c.FeatKey ?? "";
        }
        /// <summary>
        /// Keys are set only when empty, so moving a camera later does not change them. The feature
        /// key adds the facing, rounded to half-units: forward (0,0,1) gives "0_0_2", and
        /// (0.7,0,0.7) gives 1.4→1, so "1_0_1". Two cameras in the same cell facing different ways
        /// therefore get different feature keys.
        /// </summary>
        internal static void CacheCamKeys(NetEyeCamera c)
        {
            try
            {
                if (c == null || c.Root == null) return;
                Transform t = c.Root.transform;
                if (string.IsNullOrEmpty(c.MetaPosKey)) c.MetaPosKey = PosKey(t.position);
                if (string.IsNullOrEmpty(c.FeatKey))
                {
                    Vector3 f = t.forward;
                    c.FeatKey = c.MetaPosKey + "~" + Mathf.RoundToInt(f.x * 2f) + "_" + Mathf.RoundToInt(f.y * 2f) + "_" + Mathf.RoundToInt(f.z * 2f);
                }
            }
            catch { }
        }
        /// <summary>
        /// The position-only key, matching MetaPosKey without the facing suffix.
        /// </summary>
        private static string LegacyFeatKey(NetEyeCamera c)
        {
            return (c == null) ? "" : (c.MetaPosKey ?? "");
        }
        /// <summary>
        /// Removes the camera's feature entry under both the current key and the position-only key,
        /// and records each non-empty key in _featSeenKeys.
        /// </summary>
        internal void Feat_Forget(NetEyeCamera c)
        {
            if (c == null) return;
            try
            {
                string key = c.FeatKey ?? "";
                if (key.Length > 0) { _featMap.Remove(key); _featSeenKeys.Add(key); }
                string lk = LegacyFeatKey(c);
                if (lk.Length > 0) { _featMap.Remove(lk); _featSeenKeys.Add(lk); }
            }
            catch { }
        }
    }
}
