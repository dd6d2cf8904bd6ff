/*
 * Keeps a list of the player's vehicles, mirrors it into map and compass markers, and feeds a
 * phone app built on the first Update that finds the phone ready. Update drives all of it: it
 * waits for a local player, rescans at most once per ScanInterval, syncs markers on every call,
 * and retries BuildApp until the panel exists. Markers are keyed by instance id, and the app's
 * rows are tied to the same list through a key string. Reset empties every field, UiTick included,
 * so the next Update scans again and rebuilds the app.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TalmeMex;

/// <summary>
/// The player's vehicles: the ones they own plus the ones ZaldenoGTA has stolen for them. Each gets
/// a map marker and a compass marker (per the MapMarkers/CompassMarkers settings), and the
/// "Vehicles" phone app lists them with Recall and Place buttons.
/// </summary>
internal static class VehicleTracker
{
    /// <summary>
    /// Only the rescan waits this long; markers follow settings on every Update.
    /// </summary>
    private const float ScanInterval = 1f;

    /// <summary>
    /// Pairs a vehicle with its map POI and compass element; either is null while that marker is
    /// off.
    /// </summary>
    private sealed class Marker
    {
        public LandVehicle Vehicle;
        public POI Poi;
        public CompassManager.Element Compass;
    }

    /// <summary>
    /// Filled anew by each Scan; between scans it may hold vehicles Unity has destroyed, hence the
    /// null checks wherever it is read.
    /// </summary>
    private static readonly List<LandVehicle> Vehicles = new();
    /// <summary>
    /// Keyed by GetInstanceID, so a vehicle keeps one marker across rescans.
    /// </summary>
    private static readonly Dictionary<int, Marker> Markers = new();
    /// <summary>
    /// Starts at 0 so the first Update scans at once.
    /// </summary>
    private static float _nextScan;

    /// <summary>
    /// Null until BuildApp succeeds, which is what Update checks before retrying it.
    /// </summary>
    private static GameObject _panel;
    private static Transform _list;
    private static Text _status;
    private static Text _empty;
    /// <summary>
    /// Key of the vehicle list the rows were last built for; null forces the next Tick to rebuild
    /// them.
    /// </summary>
    private static string _rowsFor;
    /// <summary>
    /// Each row's name label with its vehicle, so Tick can rewrite the distance without rebuilding.
    /// </summary>
    private static readonly List<(Text Name, LandVehicle Vehicle)> Rows = new();

    /// <summary>Ticks the Vehicles app; set once the app is built on the phone.</summary>
    public static Action UiTick;

    /// <summary>
    /// The live list rather than a copy: its contents change on the next scan.
    /// </summary>
    public static IReadOnlyList<LandVehicle> Tracked => Vehicles;

    public static void Reset()
    {
        Vehicles.Clear();
        Markers.Clear();
        _nextScan = 0f;
        _panel = null;
        _list = null;
        _status = null;
        _empty = null;
        _rowsFor = null;
        Rows.Clear();
        UiTick = null;
    }

    public static void Update()
    {
        if (Player.Local == null)
            return;
        if (Time.time >= _nextScan)
        {
            // The next scan time is set before Scan runs.
            _nextScan = Time.time + ScanInterval;
            Scan();
        }
        // Runs every call, not only after a scan, so a changed MapMarkers or CompassMarkers
        // setting shows on the next frame.
        SyncMarkers();
        // BuildApp returns early while the phone is missing, leaving _panel null, so this retries
        // each frame.
        if (_panel == null)
            BuildApp();
    }

    /// <summary>The name the player knows the vehicle by.</summary>
    public static string DisplayName(LandVehicle v)
    {
        // Tried in order: VehicleName, then vehicleCode, then the GameObject name; a null vehicle
        // gives "Vehicle".
        if (v == null)
            return "Vehicle";
        if (!string.IsNullOrEmpty(v.VehicleName))
            return v.VehicleName;
        return string.IsNullOrEmpty(v.vehicleCode) ? v.name : v.vehicleCode;
    }

    private static void Scan()
    {
        // Owned vehicles come first, then the list goes to GtaBridge.AddStolen.
        Vehicles.Clear();
        foreach (var v in Object.FindObjectsOfType<LandVehicle>())
            if (v.IsPlayerOwned)
                Vehicles.Add(v);
        GtaBridge.AddStolen(Vehicles);
    }

    private static void SyncMarkers()
    {
        // Ids are gathered first because a Dictionary cannot be changed while it is enumerated.
        var gone = new List<int>();
        // A destroyed vehicle compares equal to null in Unity, so its marker is dropped here.
        foreach (var pair in Markers)
            if (pair.Value.Vehicle == null || !Vehicles.Contains(pair.Value.Vehicle))
                gone.Add(pair.Key);
        foreach (int id in gone)
        {
            SetMap(Markers[id], false);
            SetCompass(Markers[id], false);
            Markers.Remove(id);
        }

        foreach (var v in Vehicles)
        {
            if (v == null)
                continue;
            // The marker starts empty; SetMap and SetCompass create the pieces the settings ask
            // for.
            if (!Markers.TryGetValue(v.GetInstanceID(), out var m))
                Markers[v.GetInstanceID()] = m = new Marker { Vehicle = v };
            SetMap(m, DriftMod.Cfg.MapMarkers.Value);
            SetCompass(m, DriftMod.Cfg.CompassMarkers.Value);
        }
    }

    private static void SetMap(Marker m, bool on)
    {
        if (on && m.Poi == null && m.Vehicle != null)
        {
            var go = new GameObject($"{nameof(TalmeMex)} Vehicle POI");
            // Parented to the vehicle, so the POI follows it; its label is set only when it is
            // created.
            go.transform.SetParent(m.Vehicle.transform, false);
            m.Poi = go.AddComponent<POI>();
            m.Poi.SetMainText(DisplayName(m.Vehicle));
        }
        else if (!on && m.Poi != null)
        {
            Object.Destroy(m.Poi.gameObject);
            m.Poi = null;
        }
    }

    private static void SetCompass(Marker m, bool on)
    {
        // Without a compass manager the element is forgotten without RemoveElement, and a new one
        // is made once the manager exists.
        if (!CompassManager.InstanceExists)
        {
            m.Compass = null;
            return;
        }
        if (on && m.Compass == null && m.Vehicle != null)
        {
            var icon = new GameObject($"{nameof(TalmeMex)} Vehicle Marker").AddComponent<RectTransform>();
            icon.SetParent(CompassManager.Instance.transform, false);
            m.Compass = CompassManager.Instance.AddElement(m.Vehicle.transform, icon, true);
        }
        else if (!on && m.Compass != null)
        {
            CompassManager.Instance.RemoveElement(m.Compass);
            // RemoveElement alone leaves the icon object, so it is destroyed here too.
            if (m.Compass.Rect != null)
                Object.Destroy(m.Compass.Rect.gameObject);
            m.Compass = null;
        }
    }

    // ---- the phone app ----

    private static void BuildApp()
    {
        // Returns before anything is created, so a later call can try again from scratch.
        if (!PlayerSingleton<Phone>.InstanceExists)
            return;
        var phone = PlayerSingleton<Phone>.Instance;
        var icons = phone.transform.Find("phone/HomeScreen/AppIcons");
        var apps = phone.transform.Find("phone/AppsCanvas");
        if (icons == null || apps == null)
            return;

        _panel = new GameObject("Vehicles App");
        _panel.AddComponent<RectTransform>().SetParent(apps, false);
        // Hidden until Open shows it.
        _panel.SetActive(false);
        Label(_panel.transform, "Title", "Vehicles");
        _status = Label(_panel.transform, "Status", "");
        _empty = Label(_panel.transform, "Empty", "You have no vehicles.");
        _list = new GameObject("List").AddComponent<RectTransform>();
        _list.SetParent(_panel.transform, false);

        var icon = new GameObject("Vehicles");
        icon.AddComponent<RectTransform>().SetParent(icons, false);
        icon.AddComponent<Image>();
        Label(icon.transform, "Label", "Vehicles");
        icon.AddComponent<Button>().onClick.AddListener((UnityAction)new Action(Open));

        // Set only after every piece above exists, so UiTick never runs against a half-built app.
        UiTick = Tick;
        DriftMod.Log.Msg("Vehicles app added to the phone.");
    }

    private static void Open()
    {
        if (_panel == null || !PlayerSingleton<Phone>.InstanceExists)
            return;
        var phone = PlayerSingleton<Phone>.Instance;
        // Closes whatever app is open before this panel becomes Phone.ActiveApp.
        phone.RequestCloseApp();
        _panel.SetActive(true);
        Phone.ActiveApp = _panel;
        _status.text = "";
        // Forces Tick to rebuild the rows, then Tick draws them at once.
        _rowsFor = null;
        Tick();
    }

    /// <summary>While the app is open: one row per vehicle, rebuilt when the list changes.</summary>
    private static void Tick()
    {
        if (_panel == null || !_panel.activeInHierarchy)
            return;

        // The key is each id followed by a comma, with 0 for a destroyed vehicle: ids 120 and -340
        // give "120,-340,". Rows rebuild only when it changes; labels refresh on every tick.
        var key = new StringBuilder();
        foreach (var v in Vehicles)
            key.Append(v != null ? v.GetInstanceID() : 0).Append(',');
        if (key.ToString() != _rowsFor)
        {
            _rowsFor = key.ToString();
            // Children are destroyed from the last index down so the indexes still to visit stay
            // valid.
            for (int i = _list.childCount - 1; i >= 0; i--)
                Object.Destroy(_list.GetChild(i).gameObject);
            Rows.Clear();
            foreach (var v in Vehicles)
                if (v != null)
                    Row(v);
        }

        _empty.gameObject.SetActive(Rows.Count == 0);
        var player = Player.Local;
        foreach (var (name, v) in Rows)
        {
            if (v == null)
                continue;
            // Shows 0 m when there is no local player.
            float metres = player != null ? Vector3.Distance(player.transform.position, v.transform.position) : 0f;
            name.text =
                $"{DisplayName(v)}{(GtaBridge.IsStolen(v) ? " (stolen)" : "")} - {metres:0} m";
        }
    }

    private static void Row(LandVehicle v)
    {
        var row = new GameObject("Row");
        row.AddComponent<RectTransform>().SetParent(_list, false);
        Rows.Add((Label(row.transform, "Name", DisplayName(v)), v));
        // Both lambdas capture this row's vehicle; the string returned by Recall or Begin becomes
        // the status line.
        RowButton(row.transform, "Recall", () => _status.text = VehicleRecall.Recall(v));
        RowButton(row.transform, "Place", () => _status.text = VehiclePlacer.Begin(v));
    }

    private static void RowButton(Transform parent, string text, Action onClick)
    {
        var go = new GameObject(text);
        go.AddComponent<RectTransform>().SetParent(parent, false);
        go.AddComponent<Image>();
        Label(go.transform, "Label", text);
        go.AddComponent<Button>().onClick.AddListener((UnityAction)onClick);
    }

    private static Text Label(Transform parent, string name, string text)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent, false);
        var label = go.AddComponent<Text>();
        label.text = text;
        return label;
    }
}

