using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace NetEye;

// Shop listings, reflection helpers, free/exterior placement and the sweep release the other files call.
public sealed partial class NetEyeMod
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
    private readonly Dictionary<string, Sprite> _shopIcons = new Dictionary<string, Sprite>();

    // ---- shop ----

    // Adds a listing for every camera product whose definition is registered and that the shop
    // does not list yet.
    private void InjectListings(ShopInterface shop)
    {
        if (shop == null || shop.Listings == null) return;
        foreach (var prod in CAM_PRODUCTS)
        {
            if (!_camDefs.TryGetValue(prod.Id, out var def) || def == null) continue;
            bool listed = false;
            foreach (var l in shop.Listings)
                if (l != null && l.Item != null && GetItemId(l.Item) == prod.Id) { listed = true; break; }
            if (listed) continue;
            shop.Listings.Add(new ShopListing { name = prod.Display, Item = def });
            if (_dbg) MelonLogger.Msg($"{LP}Shop: listed '{prod.Display}' @ ${prod.Price} in [{ShopLabel(shop)}].");
        }
    }

    // The shop icon: a rendered model when one is available, else the procedural icon; made once per kind.
    private Sprite MakeShopIcon(string kind)
    {
        if (_shopIcons.TryGetValue(kind ?? "", out var s) && s != null) return s;
        s = TryRenderModelIcon(kind) ?? MakeShopIconProcedural(kind);
        if (s != null) _shopIcons[kind ?? ""] = s;
        return s;
    }

    private static T GetSingleton<T>() where T : UnityEngine.Object
    {
        try
        {
            var p = typeof(T).GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            if (p?.GetValue(null) is T inst && inst != null) return inst;
        }
        catch { }
        return UnityEngine.Object.FindObjectOfType<T>();
    }

    private static string GetItemId(ItemDefinition def)
    {
        if (def == null) return null;
        try { if (!string.IsNullOrEmpty(def.ID)) return def.ID; } catch { }
        return GetMemberValue(def, "id") as string;
    }

    // ---- reflection helpers ----

    // The value of a field or property of that name (any visibility), or null.
    internal static object GetMemberValue(object obj, string name)
    {
        if (obj == null || string.IsNullOrEmpty(name)) return null;
        try
        {
            var t = obj.GetType();
            var p = t.GetProperty(name, AnyInstance);
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p.GetValue(obj);
            var f = t.GetField(name, AnyInstance);
            return f?.GetValue(obj);
        }
        catch { return null; }
    }

    // Writes value to the first named member that exists and accepts it; false when none did.
    private static bool TrySetFirst(object obj, string[] names, object value)
    {
        if (obj == null || names == null) return false;
        foreach (var n in names)
            if (TrySetMember(obj, n, value)) return true;
        return false;
    }

    private static bool TrySetMember(object obj, string name, object value)
    {
        try
        {
            var t = obj.GetType();
            var p = t.GetProperty(name, AnyInstance);
            if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0 && TryConvert(value, p.PropertyType, out var pv)) { p.SetValue(obj, pv); return true; }
            var f = t.GetField(name, AnyInstance);
            if (f != null && !f.IsInitOnly && TryConvert(value, f.FieldType, out var fv)) { f.SetValue(obj, fv); return true; }
        }
        catch { }
        return false;
    }

    private static bool TryConvert(object value, Type target, out object result)
    {
        result = value;
        if (value == null) return !target.IsValueType;
        if (target.IsInstanceOfType(value)) return true;
        try
        {
            if (value is IConvertible && (target.IsPrimitive || target == typeof(string) || target == typeof(decimal)))
            { result = Convert.ChangeType(value, target, INV); return true; }
        }
        catch { }
        return false;
    }

    // Copies one member from a template onto another object when both have it.
    private static void CopyMember(object from, object to, string member)
    {
        if (from == null || to == null) return;
        try
        {
            var t = from.GetType();
            bool has = t.GetProperty(member, AnyInstance) != null || t.GetField(member, AnyInstance) != null;
            if (has) TrySetMember(to, member, GetMemberValue(from, member));
        }
        catch { }
    }

    // Logs the fields and properties of a definition (debug aid for template copying).
    private static void DumpDefinitionMembers(object def)
    {
        if (def == null) return;
        try
        {
            var t = def.GetType();
            MelonLogger.Msg($"{LP}--- members of {t.FullName} ---");
            foreach (var p in t.GetProperties(AnyInstance))
                if (p.GetIndexParameters().Length == 0) MelonLogger.Msg($"{LP}  P {p.PropertyType.Name} {p.Name} = {GetMemberValue(def, p.Name)}");
            foreach (var f in t.GetFields(AnyInstance))
                MelonLogger.Msg($"{LP}  F {f.FieldType.Name} {f.Name} = {GetMemberValue(def, f.Name)}");
        }
        catch { }
    }

    // ---- free / exterior placement ----

    // When the game finds no valid spot for our camera (exterior walls carry no buildable Surface),
    // the wall under the crosshair is used instead: near a property, not a movable prop, not the
    // player, a ghost or a camera already placed.
    private void TryExteriorPlacement(BuildUpdate_Surface bu)
    {
        if (bu == null) return;
        float now = Time.unscaledTime;
        if (!_extCacheValid || now - _extLastSearch > 1f)
        {
            _extLastSearch = now;
            _extCandidates.Clear();
            _extLastNearest = float.MaxValue;
            Vector3 me = Player.Local != null ? Player.Local.transform.position : Vector3.zero;
            foreach (var s in UnityEngine.Object.FindObjectsOfType<Surface>())
            {
                if (s == null) continue;
                float d = (s.transform.position - me).magnitude;
                if (d > PROPERTY_CAM_RADIUS) continue;
                _extCandidates.Add(s);
                if (d < _extLastNearest) _extLastNearest = d;
            }
            _extLastCandCount = _extCandidates.Count;
            _extCacheValid = true;
        }
        // Away from every property there is nothing to mount on.
        if (_extCandidates.Count == 0) return;

        Camera cam = null;
        try { cam = PlayerSingleton<PlayerCamera>.Instance?.Camera; } catch { }
        if (cam == null) cam = Camera.main;
        if (cam == null) return;
        var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), 5f, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit best = default;
        float bestDist = float.MaxValue;
        foreach (var h in hits)
        {
            if (h.collider == null || h.distance >= bestDist) continue;
            if (IsHitOnPlayerOrGhost(h.collider.transform)) continue;
            best = h; bestDist = h.distance;
        }
        if (best.collider == null) return;
        int cid = best.collider.GetInstanceID();
        if (!_extHitOk.TryGetValue(cid, out bool ok))
        {
            ok = !IsHitOnPlacedCamHost(best.collider.transform);
            for (Transform t = best.collider.transform; ok && t != null; t = t.parent)
            {
                string n = (t.name ?? "").ToLowerInvariant();
                foreach (var prop in EXT_PROP_NAMES) if (n.Contains(prop)) { ok = false; break; }
            }
            _extHitOk[cid] = ok;
        }
        if (!ok) return;
        // Only walls: a face whose normal is mostly horizontal.
        Vector3 normal = best.normal;
        if (Mathf.Abs(normal.y) > 0.3f || normal.sqrMagnitude < 0.5f) return;

        string kind = "Classic";
        try
        {
            var item = GetMemberValue(bu, "ItemInstance") as ItemInstance;
            var prod = item != null ? Array.Find(CAM_PRODUCTS, p => p.Id == GetItemId(item.Definition)) : null;
            if (prod != null) kind = prod.Kind;
        }
        catch { }
        _freePlacePos = best.point;
        _freePlaceRot = Quaternion.LookRotation(normal, Vector3.up);
        _freePlaceKind = kind;
        _freePlaceReady = true;
        try
        {
            var ghost = GetMemberValue(bu, "GhostModel") as GameObject;
            if (ghost != null) { ghost.transform.position = _freePlacePos; ghost.transform.rotation = _freePlaceRot; }
        }
        catch { }
    }

    // Debug line about the placement state, at most once a second.
    private void RunPlaceDiag(BuildUpdate_Surface bu)
    {
        float now = Time.unscaledTime;
        if (now - _extDiagLast < 1f) return;
        _extDiagLast = now;
        object valid = GetMemberValue(bu, "validPosition");
        MelonLogger.Msg($"{LP}[PlaceDiag] vanillaValid={valid} free={_freePlaceReady} pos={_freePlacePos.ToString("F2")} surfaces={_extLastCandCount} nearest={(_extLastNearest < float.MaxValue ? _extLastNearest.ToString("F1", INV) : "-")}m.");
    }

    // Left click on a free spot: a mod-local camera is built there, the held item is used up and the
    // build stops.
    private void CommitFreePlacement()
    {
        _freePlaceReady = false;
        var prod = Array.Find(CAM_PRODUCTS, p => p.Kind == _freePlaceKind) ?? (CAM_PRODUCTS.Length > 0 ? CAM_PRODUCTS[0] : null);
        if (prod == null) return;
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        if (inv == null || inv.GetAmountOfItem(prod.Id) < 1) return;
        inv.RemoveAmountOfItem(prod.Id, 1);
        int w = Mathf.Clamp(_prefFeedWidth?.Value ?? 640, 64, 1024);
        int h = Mathf.Clamp(_prefFeedHeight?.Value ?? 480, 64, 1024);
        var cam = NetEyeCamera.Create($"Cam {_cameras.Count + 1:00}", _freePlacePos, _freePlaceRot, w, h, FindUrpMaterial(), prod.Kind);
        CacheCamKeys(cam);
        cam.Location = ResolveLocationName(_freePlacePos);
        _cameras.Add(cam);
        _camerasDirty = true;
        RequestSnapshot(cam);
        try { GetSingleton<BuildManager>()?.StopBuilding(); } catch { }
        if (_panelOpen && (_currentScreen == "dashboard" || _currentScreen == "cameras")) SwitchScreen(_currentScreen);
        if (_dbg) MelonLogger.Msg($"{LP}Free-placed '{cam.Name}' ({prod.Kind}) at {_freePlacePos.ToString("F2")}.");
    }

    // ---- visibility sweep ----

    // Gives avatars revealed by the sweep back to the game's culling: those no longer near a
    // camera, or all of them.
    private void ReleaseSweepReveal(bool all)
    {
        _sweepRelTmp.Clear();
        foreach (var kv in _sweepRevealed)
            if (all || !_sweepNearTick.Contains(kv.Key)) _sweepRelTmp.Add(kv.Key);
        foreach (var p in _sweepRelTmp)
        {
            try { if (_sweepRevealed.TryGetValue(p, out Avatar av) && av != null) RestoreAvatarCull(av); } catch { }
            _sweepRevealed.Remove(p);
        }
        _sweepRelTmp.Clear();
    }
}
