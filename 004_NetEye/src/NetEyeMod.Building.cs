/*
 * Keeps the mod's cameras tied to the game's building and shop systems. When a vanilla object
 * hosting cameras is picked up, its feeds are dropped and the open panel moves off screens that
 * relied on them. Starting to build one of the mod's camera products arms a 90-call watch in
 * TickPendingGhost. That watch limits placement to walls, then re-skins the ghost preview once it
 * exists, and RestoreSurfaceTypeOverride must later undo the wall limit. On shop awake, hardware
 * shops get camera definitions registered once, cloned from a vanilla surface buildable when one
 * is found, before listings are injected. Most steps swallow exceptions and only log in debug
 * mode.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.DevUtilities;

namespace NetEye;

public sealed partial class NetEyeMod : MelonMod
{
    /// <summary>
    /// Reacts only to objects whose instance id is in _vanillaCamGoIds; any other buildable is
    /// ignored.
    /// </summary>
    private void OnBuildablePickedUp(BuildableItem bi)
    {
        // With no known cameras there is nothing to remove, so the host lookup is skipped.
        if (bi == null || _cameras.Count == 0) return;
        int goId;
        // Reading gameObject on a destroyed wrapper can throw, so any failure here is treated as
        // an object that is not ours.
        try
        {
            var go = bi.gameObject;
            if (go == null) return;
            goId = go.GetInstanceID();
        }
        catch { return; }
        if (!_vanillaCamGoIds.Contains(goId)) return;
        // The host id is removed before the loop, so a repeated pickup event for the same object
        // returns at the Contains check above.
        _vanillaCamGoIds.Remove(goId);

        // One vanilla object can host more than one camera, so a pickup removes every
        // camera hosted on it.
        bool wasActive = false;
        bool removed = false;
        // Walking from the end keeps the unvisited indices valid if ForgetCamera shrinks _cameras
        // during the loop.
        for (int i = _cameras.Count - 1; i >= 0; i--)
        {
            var cam = _cameras[i];
            if (cam == null || !cam.IsVanilla || cam.HostGoId != goId) continue;
            if (_dbg) MelonLogger.Msg("[NetEye] Vanilla cam picked up: '" + cam.Name + "' -- removed from feed list.");
            // The index is compared before ForgetCamera runs, so this records whether the feed on
            // screen belonged to the removed host.
            if (i == _activeCameraIdx) wasActive = true;
            ForgetCamera(cam, true);
            removed = true;
        }
        // The dirty flag is raised only when at least one camera was actually forgotten.
        if (removed) _camerasDirty = true;

        if (_panelOpen)
        {
            // No cameras left goes to "dashboard". Losing the active camera while on "live" or
            // "edit" goes to "cameras". Otherwise the current screen is re-entered, so an active
            // feed picked up while "live" is showing sends the panel to "cameras".
            SwitchScreen(_cameras.Count == 0 ? "dashboard"
                : (wasActive && (_currentScreen == "live" || _currentScreen == "edit")) ? "cameras"
                : _currentScreen);
        }
    }

    // A build of one of our cameras started: watch the build handler for a few frames until
    // its ghost exists, then re-skin it.
    private void OnBuildStarted(BuildManager mgr, ItemInstance item)
    {
        if (mgr == null || item == null) return;
        string id = null;
        // If GetItemId throws, id stays null and the build is treated as not a camera.
        try { id = GetItemId(item.Definition); }
        catch { }

        CamProduct prod = null;
        if (id != null)
        {
            // The first product whose Id equals the built item's id decides the kind used for the
            // re-skin.
            foreach (var p in CAM_PRODUCTS)
            {
                if (p.Id == id) { prod = p; break; }
            }
        }
        if (prod == null)
        {
            if (_dbg) MelonLogger.Msg("[NetEye] Build started (id=" + (id ?? "?") + ") -- not a NetEye camera, ghost left alone.");
            return;
        }

        // Manager and kind are kept for TickPendingGhost, and 90 is how many calls it may make
        // before giving up.
        _pendingGhostMgr = mgr;
        _pendingGhostKind = prod.Kind;
        _pendingGhostFrames = 90;
        if (_dbg) MelonLogger.Msg($"{LP}Build started for {prod.Kind} camera (id={id}) -- watching for ghost to re-skin.");
        // A first attempt is made at once in case the handler and ghost already exist.
        TickPendingGhost();
    }

    /// <summary>
    /// Each call spends one unit of the budget. The watch ends when the ghost is wired, when the
    /// manager is gone, on any exception, or when the budget reaches zero.
    /// </summary>
    private void TickPendingGhost()
    {
        if (_pendingGhostFrames <= 0 || _pendingGhostKind == null) return;
        _pendingGhostFrames--;
        // True only on the call that takes the budget to zero, so each timeout warning is logged
        // at most once.
        bool timedOut = _pendingGhostFrames <= 0;
        try
        {
            var mgr = _pendingGhostMgr;
            // Without a manager there is nothing left to watch, so the watch is cancelled instead
            // of waiting out the budget.
            if (mgr == null)
            {
                _pendingGhostKind = null;
                _pendingGhostFrames = 0;
                return;
            }
            var handler = mgr.currentBuildHandler;
            if (handler == null)
            {
                if (timedOut && _dbg) MelonLogger.Warning("[NetEye] Ghost watch timed out: no currentBuildHandler.");
                return;
            }
            // Passing true also searches inactive children of the handler.
            var surfaceUpdate = handler.GetComponentInChildren<BuildUpdate_Surface>(true);
            if (surfaceUpdate == null)
            {
                if (timedOut && _dbg) MelonLogger.Warning("[NetEye] Ghost watch timed out: handler has no BuildUpdate_Surface.");
                return;
            }
            // The wall limit is applied before the ghost check, so it takes effect on the first
            // tick a BuildUpdate_Surface exists. Later ticks leave the first backup intact because
            // ApplySurfaceTypeOverride ignores calls while an override is held.
            ApplySurfaceTypeOverride(surfaceUpdate.BuildableItemClass, _pendingGhostKind);
            var ghost = surfaceUpdate.GhostModel;
            if (ghost == null)
            {
                if (timedOut && _dbg) MelonLogger.Warning("[NetEye] Ghost watch timed out: BuildUpdate_Surface.GhostModel still null.");
                return;
            }
            int ghostId = ghost.GetInstanceID();
            // A ghost already wired stops the watch, so the visual is never attached twice to one
            // preview.
            if (_ghostWired.Contains(ghostId))
            {
                _pendingGhostKind = null;
                _pendingGhostFrames = 0;
                return;
            }
            // _ghostDumpDone limits the hierarchy dump to the first ghost seen in debug mode.
            if (_dbg && !_ghostDumpDone)
            {
                _ghostDumpDone = true;
                DumpGhostHierarchy(ghost);
            }
            _ghostWired.Add(ghostId);
            // Vanilla renderers are hidden before the mod's visual is attached, so only the
            // renderers that were already there are switched off.
            HideVanillaRenderers(ghost, true);
            NetEyeCamera.AttachVisualOnly(ghost, _pendingGhostKind, FindUrpMaterial(), true, true);
            // The preview's interactables are switched off and destroyed, so the held ghost does
            // not act as an interactable object.
            DisableInteractions(ghost);
            if (_dbg) MelonLogger.Msg($"{LP}Held/ghost preview re-skinned to {_pendingGhostKind} camera (ghostGo='{ghost.name}', id={ghostId}).");
            _pendingGhostKind = null;
            _pendingGhostFrames = 0;
        }
        catch (Exception ex)
        {
            // Any failure cancels the watch rather than retrying on later ticks.
            if (_dbg) MelonLogger.Error("[NetEye] TickPendingGhost: " + ex.Message);
            _pendingGhostKind = null;
            _pendingGhostFrames = 0;
        }
    }

    /// <summary>
    /// Logs every MeshRenderer and SkinnedMeshRenderer under the ghost, including inactive ones,
    /// with their enabled state.
    /// </summary>
    private void DumpGhostHierarchy(GameObject ghost)
    {
        if (!_dbg) return;
        try
        {
            MelonLogger.Msg("[NetEye] --- Ghost hierarchy dump: root='" + ghost.name + "' ---");
            var meshRenderers = ghost.GetComponentsInChildren<MeshRenderer>(true);
            if (meshRenderers != null)
            {
                for (int i = 0; i < meshRenderers.Length; i++)
                {
                    var r = meshRenderers[i];
                    if (r != null) MelonLogger.Msg($"{LP}  MeshRenderer[{i}] '{r.transform.name}' enabled={r.enabled}");
                }
            }
            var skinnedRenderers = ghost.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinnedRenderers != null)
            {
                for (int i = 0; i < skinnedRenderers.Length; i++)
                {
                    var r = skinnedRenderers[i];
                    if (r != null) MelonLogger.Msg($"{LP}  SkinnedMeshRenderer[{i}] '{r.transform.name}' enabled={r.enabled}");
                }
            }
            MelonLogger.Msg("[NetEye] --- end dump ---");
        }
        catch { }
    }

    /// <summary>
    /// Sets enabled to !hide on every mesh and skinned renderer under go, skipping those inside a
    /// "NetEye_Preview" subtree. Calling it with false turns the vanilla renderers back on.
    /// </summary>
    private static void HideVanillaRenderers(GameObject go, bool hide)
    {
        try
        {
            var meshRenderers = go.GetComponentsInChildren<MeshRenderer>(true);
            if (meshRenderers != null)
            {
                for (int i = 0; i < meshRenderers.Length; i++)
                {
                    var r = meshRenderers[i];
                    if (r == null || IsUnderPreview(r.transform)) continue;
                    r.enabled = !hide;
                }
            }
            var skinnedRenderers = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinnedRenderers != null)
            {
                for (int i = 0; i < skinnedRenderers.Length; i++)
                {
                    var r = skinnedRenderers[i];
                    if (r == null || IsUnderPreview(r.transform)) continue;
                    r.enabled = !hide;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Checks t itself and then each ancestor up to the root for the name "NetEye_Preview".
    /// </summary>
    private static bool IsUnderPreview(Transform t)
    {
        try
        {
            for (; t != null; t = t.parent)
            {
                if (t.name == "NetEye_Preview") return true;
            }
        }
        catch { }
        return false;
    }

    private static void DisableInteractions(GameObject go)
    {
        try
        {
            var interactables = go.GetComponentsInChildren<InteractableObject>(true);
            if (interactables == null) return;
            for (int i = 0; i < interactables.Length; i++)
            {
                var io = interactables[i];
                if (io == null) continue;
                // Disable and Destroy are guarded separately, so a failure to disable still lets
                // the component be destroyed.
                try { io.enabled = false; } catch { }
                try { UnityEngine.Object.Destroy(io); } catch { }
            }
        }
        catch { }
    }

    // Restricts the held camera to wall surfaces; the original list is kept so it can be restored.
    private void ApplySurfaceTypeOverride(SurfaceItem si, string kind)
    {
        // Only one override can be held at a time. While _surfTypeItem is set, further calls
        // return, which keeps the first backup for RestoreSurfaceTypeOverride.
        if (si == null || _surfTypeItem != null) return;
        try
        {
            var types = si.ValidSurfaceTypes;
            if (types == null) return;
            _surfTypeBackup = new List<int>(types.Count);
            // The original surface types are stored as ints in their original order so they can be
            // cast back on restore.
            for (int i = 0; i < types.Count; i++) _surfTypeBackup.Add((int)types[i]);
            _surfTypeItem = si;
            S_OurPlacementActive = true;
            // The live list on the SurfaceItem is edited in place, so from here on that item
            // accepts only Wall surfaces.
            types.Clear();
            types.Add(Surface.ESurfaceType.Wall);
            if (_dbg) MelonLogger.Msg("[NetEye] Placement restricted to wall (Wall) for the camera.");
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Warning("[NetEye] ApplySurfaceTypeOverride: " + ex.Message);
            // State is cleared on failure so a later tick can attempt the override again.
            _surfTypeItem = null;
            _surfTypeBackup = null;
            S_OurPlacementActive = false;
        }
    }

    /// <summary>
    /// Writes the backed-up surface types back into the same list in their original order.
    /// </summary>
    private void RestoreSurfaceTypeOverride()
    {
        try
        {
            if (_surfTypeItem != null && _surfTypeBackup != null)
            {
                var types = _surfTypeItem.ValidSurfaceTypes;
                if (types != null)
                {
                    types.Clear();
                    for (int i = 0; i < _surfTypeBackup.Count; i++) types.Add((Surface.ESurfaceType)_surfTypeBackup[i]);
                }
            }
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Warning("[NetEye] RestoreSurfaceTypeOverride: " + ex.Message);
        }
        finally
        {
            // The finally block clears the override state even when the restore throws, so
            // ApplySurfaceTypeOverride can run for the next build. It also resets _extCacheValid
            // and empties _extHitOk.
            _surfTypeItem = null;
            _surfTypeBackup = null;
            S_OurPlacementActive = false;
            _extCacheValid = false;
            _extHitOk.Clear();
        }
    }

    private void OnShopAwake(ShopInterface shop)
    {
        if (shop == null) return;
        bool hardware = IsHardwareShop(shop);
        if (_dbg) MelonLogger.Msg($"{LP}Shop: awake [{ShopLabel(shop)}] hardware={hardware}.");
        if (!hardware) return;
        // Definitions are made sure of before listings are injected, so InjectListings runs after
        // registration has been attempted.
        EnsureCamDefs(shop);
        InjectListings(shop);
    }

    /// <summary>
    /// A shop counts as hardware if any of its name sources contains "hardware" in any letter case,
    /// for example a game object named "HardwareStore".
    /// </summary>
    private bool IsHardwareShop(ShopInterface shop)
    {
        foreach (var name in ShopNameSources(shop))
        {
            if (name.IndexOf("hardware", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Gathers candidate names from several member names read through GetMemberValue, then from the
    /// save file name, the save folder name and the game object name. Empty values are skipped, and
    /// the same text may appear more than once.
    /// </summary>
    private List<string> ShopNameSources(ShopInterface shop)
    {
        var names = new List<string>();
        foreach (var member in new[] { "ShopName", "shopName", "StoreName", "storeName", "Name", "name", "DisplayName", "Title" })
        {
            var value = GetMemberValue(shop, member) as string;
            if (value != null && !string.IsNullOrEmpty(value)) names.Add(value);
        }
        try
        {
            var saveFile = shop.SaveFileName;
            if (!string.IsNullOrEmpty(saveFile)) names.Add(saveFile);
        }
        catch { }
        try
        {
            var saveFolder = shop.SaveFolderName;
            if (!string.IsNullOrEmpty(saveFolder)) names.Add(saveFolder);
        }
        catch { }
        try
        {
            if (shop.gameObject != null && !string.IsNullOrEmpty(shop.gameObject.name)) names.Add(shop.gameObject.name);
        }
        catch { }
        return names;
    }

    private string ShopLabel(ShopInterface shop)
    {
        // Used only for log lines; all name sources are joined with " | ", or "?" is returned if
        // gathering fails.
        try { return string.Join(" | ", ShopNameSources(shop)); }
        catch { return "?"; }
    }

    /// <summary>
    /// Returns the first listing item that casts to StorableItemDefinition, or null when there are
    /// no listings, none match, or reading them throws.
    /// </summary>
    private StorableItemDefinition FindTemplate(ShopInterface shop)
    {
        try
        {
            var listings = shop.Listings;
            if (listings == null) return null;
            for (int i = 0; i < listings.Count; i++)
            {
                var listing = listings[i];
                if (listing == null) continue;
                var item = listing.Item;
                var def = item != null ? item.TryCast<StorableItemDefinition>() : null;
                if (def != null) return def;
            }
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Warning("[NetEye] FindTemplate: " + ex.Message);
        }
        return null;
    }

    private void EnsureCamDefs(ShopInterface shop)
    {
        // Once every product has a definition this returns at once, so later shop awakes cost
        // nothing.
        if (_camDefsBuilt) return;
        var registry = GetSingleton<Registry>();
        if (registry == null)
        {
            if (_dbg) MelonLogger.Warning("[NetEye] Shop: Registry unavailable; will retry.");
            // _camDefsBuilt stays false here, so the next hardware shop awake tries again.
            return;
        }
        var template = FindTemplate(shop);
        if (template == null && _dbg)
            MelonLogger.Warning("[NetEye] Shop: no StorableItemDefinition template found; building cameras with default display config.");

        bool buildable = true;
        if (_surfaceTemplateDef == null && !_surfaceScanned)
        {
            // The flag is set before the scan, so the registry is scanned at most once even when
            // no surface template is found.
            _surfaceScanned = true;
            _surfaceTemplateDef = FindSurfaceTemplateDef(registry);
            if (_surfaceTemplateDef == null && _dbg)
                MelonLogger.Warning("[NetEye] Shop: no vanilla SurfaceItem buildable found; using blank (non-placeable) defs.");
        }
        // Without a surface template the cameras fall back to plain storable definitions from
        // BuildCamDef.
        if (buildable && _surfaceTemplateDef == null) buildable = false;

        int ready = 0;
        foreach (var prod in CAM_PRODUCTS)
        {
            // Products already held in _camDefs count as ready and are not rebuilt.
            if (_camDefs.ContainsKey(prod.Id)) { ready++; continue; }

            StorableItemDefinition def = null;
            try
            {
                // An item already in the registry under the product id is reused instead of being
                // registered a second time.
                if (Registry.ItemExists(prod.Id))
                {
                    var existing = Registry.GetItem(prod.Id);
                    def = existing != null ? existing.TryCast<StorableItemDefinition>() : null;
                }
            }
            catch { }

            if (def == null)
            {
                def = buildable ? BuildCamBuildableDef(prod, template, _surfaceTemplateDef) : BuildCamDef(prod, template);
                // A product whose definition could not be built or registered is skipped without
                // counting as ready, so a later shop awake retries it.
                if (def == null) continue;
                try
                {
                    registry.AddToRegistry(def);
                }
                catch (Exception ex)
                {
                    if (_dbg) MelonLogger.Error($"{LP}Shop: AddToRegistry({prod.Id}) failed: {ex.Message}");
                    continue;
                }
            }
            _camDefs[prod.Id] = def;
            ready++;
            if (_dbg) MelonLogger.Msg($"{LP}Shop: registered '{prod.Id}' ({prod.Display}) @ ${prod.Price} [{(buildable ? "buildable" : "storable")}].");
        }
        // If CAM_PRODUCTS had three entries and one failed, ready would be 2 and the whole pass
        // would run again next time.
        if (ready >= CAM_PRODUCTS.Length) _camDefsBuilt = true;
    }

    private StorableItemDefinition BuildCamDef(CamProduct prod, StorableItemDefinition template)
    {
        try
        {
            var def = CreateBlankStorableDef();
            if (def == null)
            {
                if (_dbg) MelonLogger.Error("[NetEye] BuildCamDef(" + prod.Id + "): CreateInstance returned null.");
                return null;
            }
            // HideAndDontSave keeps the runtime-made definition out of the hierarchy and out of
            // scene saves.
            try { def.hideFlags = HideFlags.HideAndDontSave; } catch { }
            try { def.name = prod.Id; } catch { }

            if (_dbg && !_shopMembersDumped && template != null)
            {
                _shopMembersDumped = true;
                DumpDefinitionMembers(template);
            }

            // The listed member names are tried in order. A false result means none could be set,
            // which is logged in debug mode.
            if (!TrySetFirst(def, new[] { "ID", "id" }, prod.Id) && _dbg)
                MelonLogger.Warning("[NetEye] Shop: could NOT set ID on " + prod.Id + " -- purchase detection will fail.");
            TrySetFirst(def, new[] { "Name", "ItemName", "itemName" }, prod.Display);
            TrySetFirst(def, new[] { "Description", "description" }, prod.Desc);
            if (!TrySetFirst(def, new[] { "BasePurchasePrice", "basePurchasePrice", "Price", "price" }, prod.Price) && _dbg)
                MelonLogger.Warning("[NetEye] Shop: could not set price on " + prod.Id + ".");
            TrySetFirst(def, new[] { "StackLimit", "stackLimit" }, 10);

            if (template != null)
            {
                // These members are copied from the shop's own item, so the camera takes on that
                // item's category and purchase rules.
                foreach (var member in new[] { "ShopCategories", "Category", "RequiredRank", "RequiresLevelToPurchase", "legalStatus", "UsableInFilters", "AvailableInDemo" })
                    CopyMember(template, def, member);
            }

            var icon = MakeShopIcon(prod.Kind);
            if (icon != null) TrySetFirst(def, new[] { "Icon", "icon", "Sprite", "sprite", "ItemIcon" }, icon);
            return def;
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Error($"{LP}BuildCamDef({prod.Id}): {ex.Message}");
            return null;
        }
    }

    private static StorableItemDefinition CreateBlankStorableDef()
    {
        try
        {
            // Il2CppType.Of supplies the Il2Cpp type, and the result is cast back to
            // StorableItemDefinition.
            var so = ScriptableObject.CreateInstance(Il2CppType.Of<StorableItemDefinition>());
            return so != null ? so.TryCast<StorableItemDefinition>() : null;
        }
        catch { return null; }
    }

    // Picks a vanilla buildable whose built item is a SurfaceItem, preferring wall-mountable
    // and equippable ones.
    private BuildableItemDefinition FindSurfaceTemplateDef(Registry reg)
    {
        try
        {
            var items = reg.GetAllItems();
            if (items == null) return null;
            BuildableItemDefinition best = null;
            int bestScore = -1;
            int candidates = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var def = item != null ? item.TryCast<BuildableItemDefinition>() : null;
                if (def == null) continue;

                BuildableItem built = null;
                try { built = def.BuiltItem; } catch { }
                var surfaceItem = built != null ? built.TryCast<SurfaceItem>() : null;
                if (surfaceItem == null) continue;

                bool equippable = false;
                try { equippable = def.Equippable != null; } catch { }

                // Each surface type whose name holds "Wall" adds 2, and each holding "Roof" or
                // "Ceil" adds 1.
                int wallScore = 0;
                try
                {
                    var types = surfaceItem.ValidSurfaceTypes;
                    if (types != null)
                    {
                        for (int t = 0; t < types.Count; t++)
                        {
                            string typeName = types[t].ToString();
                            if (typeName.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0) wallScore += 2;
                            if (typeName.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Ceil", StringComparison.OrdinalIgnoreCase) >= 0) wallScore++;
                        }
                    }
                }
                catch { }

                candidates++;
                if (_dbg) MelonLogger.Msg($"{LP}  surface candidate: id='{GetItemId(def)}' name='{GetMemberValue(def, "Name")}' equip={equippable} wallScore={wallScore}.");
                // Equippable adds 4. For example, an equippable item accepting [Wall] scores 6,
                // while a non-equippable one accepting [Wall, Roof] scores 3. The strict
                // greater-than means ties keep the earliest item in the registry.
                int score = wallScore + (equippable ? 4 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = def;
                }
            }
            if (_dbg) MelonLogger.Msg($"{LP}Surface template scan: {candidates} candidate(s); chose '{(best != null ? GetItemId(best) : "<none>")}'.");
            return best;
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Warning("[NetEye] FindSurfaceTemplateDef: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts from a copy of the vanilla surface buildable, so placement and the built item come
    /// from that template. Name, price, icon and shop rules are then overwritten from the product
    /// and the optional display template.
    /// </summary>
    private StorableItemDefinition BuildCamBuildableDef(CamProduct prod, StorableItemDefinition display, BuildableItemDefinition surfaceTemplate)
    {
        try
        {
            // Instantiate makes a new definition, so the vanilla template itself is not changed by
            // the setters below.
            var clone = UnityEngine.Object.Instantiate<BuildableItemDefinition>(surfaceTemplate);
            var def = clone != null ? clone.TryCast<BuildableItemDefinition>() : null;
            if (def == null)
            {
                if (_dbg) MelonLogger.Error("[NetEye] BuildCamBuildableDef(" + prod.Id + "): clone cast failed.");
                return null;
            }
            try { def.hideFlags = HideFlags.HideAndDontSave; } catch { }
            try { def.name = prod.Id; } catch { }

            if (!TrySetFirst(def, new[] { "ID", "id" }, prod.Id) && _dbg)
                MelonLogger.Warning("[NetEye] Shop: could NOT set ID on " + prod.Id + " -- purchase detection will fail.");
            TrySetFirst(def, new[] { "Name", "ItemName", "itemName" }, prod.Display);
            TrySetFirst(def, new[] { "Description", "description" }, prod.Desc);
            if (!TrySetFirst(def, new[] { "BasePurchasePrice", "basePurchasePrice", "Price", "price" }, prod.Price) && _dbg)
                MelonLogger.Warning("[NetEye] Shop: could not set price on " + prod.Id + ".");
            TrySetFirst(def, new[] { "StackLimit", "stackLimit" }, 10);

            if (display != null)
            {
                foreach (var member in new[] { "ShopCategories", "Category", "RequiredRank", "RequiresLevelToPurchase", "legalStatus", "UsableInFilters", "AvailableInDemo" })
                    CopyMember(display, def, member);
            }

            var icon = MakeShopIcon(prod.Kind);
            if (icon != null) TrySetFirst(def, new[] { "Icon", "icon", "Sprite", "sprite", "ItemIcon" }, icon);

            // The log names the vanilla template that was cloned, read through GetItemId.
            if (_dbg) MelonLogger.Msg($"{LP}BuildCamBuildableDef({prod.Id}): cloned vanilla buildable '{GetItemId(surfaceTemplate)}'.");
            return def;
        }
        catch (Exception ex)
        {
            if (_dbg) MelonLogger.Error($"{LP}BuildCamBuildableDef({prod.Id}): {ex.Message}");
            return null;
        }
    }

    private void RunSurfaceDiagnostic()
    {
        if (_surfaceDiagDone) return;
        // The flag is set before the debug check, so the diagnostic is used up after its first
        // call even when debug logging is off.
        _surfaceDiagDone = true;
        if (!_dbg) return;
        try
        {
            var surfaces = UnityEngine.Object.FindObjectsOfType<Surface>();
            int count = surfaces != null ? surfaces.Length : 0;
            MelonLogger.Msg($"{LP}Surface diagnostic: {count} vanilla Surface component(s) live in the scene.");
            // At most six surfaces are listed, while the total count is still reported.
            int shown = Mathf.Min(count, 6);
            for (int i = 0; i < shown; i++)
            {
                var s = surfaces[i];
                if (s == null) continue;
                try
                {
                    MelonLogger.Msg($"{LP}  Surface[{i}] '{s.gameObject.name}' @ {s.transform.position.ToString("F1")}.");
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[NetEye] RunSurfaceDiagnostic: " + ex.Message);
        }
    }
}
