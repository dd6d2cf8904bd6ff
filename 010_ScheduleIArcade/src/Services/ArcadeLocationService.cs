/*
 * Places the arcade interior in the world and exposes the markers other services use to teleport
 * in and walk out. Spawn tries three sources in order: a prefab from the asset bundle, the raw
 * imported scene, then a room built from primitive cubes. The first source that yields both a
 * spawn and an exit marker wins. PrepareForEntry then settles where the room sits before the
 * player is moved in, doing real work only once per spawn and only for the raw and procedural
 * rooms. Dispose clears every marker and flag and destroys the room so Spawn can run again.
 */
using System;
using MelonLoader;
using UnityEngine;
using ScheduleIArcade.Utils;

namespace ScheduleIArcade.Services;

/// <summary>
/// Owns the lifetime of the prefab loaded from the custom AssetBundle.
/// </summary>
internal sealed class ArcadeLocationService : IDisposable
{
    /// <summary>
    /// World pose shared by the bundle and raw-scene rooms; the procedural room starts at the
    /// configured position instead and is moved in PrepareForEntry.
    /// </summary>
    private static readonly Vector3 NativeArcadeInteriorPosition = new(
        -48.4f,
        -3.8f,
        141.4f
    );
    private const float NativeArcadeInteriorYaw = 180f;

    private readonly AssetBundleService _assets;
    private readonly Configuration.ArcadePreferences _preferences;
    /// <summary>
    /// Set once PrepareForEntry has placed a raw or procedural room; reset by every spawn path and
    /// by Dispose so the next entry re-anchors.
    /// </summary>
    private bool _entryAnchorPrepared;
    private readonly RawArcadeSceneService _rawScene = new();

    public ArcadeLocationService(
        AssetBundleService assets,
        Configuration.ArcadePreferences preferences)
    {
        _assets = assets;
        _preferences = preferences;
    }

    public GameObject? RoomInstance { get; private set; }
    public Transform? SpawnMarker { get; private set; }
    public Transform? ExitMarker { get; private set; }
    public Transform? BackExitMarker { get; private set; }
    public bool UsingProceduralFallback { get; private set; }
    public bool UsingRawScene { get; private set; }

    public bool Spawn()
    {
        // Repeated calls keep the existing room and its markers.
        if (RoomInstance != null)
            return true;

        var prefab = _assets.LoadRoomPrefab();
        if (prefab != null)
        {
            RoomInstance = UnityEngine.Object.Instantiate(
                prefab,
                NativeArcadeInteriorPosition,
                Quaternion.Euler(0f, NativeArcadeInteriorYaw, 0f)
            );
            RoomInstance.name = "ScheduleIArcade_Runtime";

            UsingProceduralFallback = false;
            UsingRawScene = false;
            _entryAnchorPrepared = false;
            // Markers are looked up by name anywhere in the prefab hierarchy, ignoring case.
            SpawnMarker = FindDeepChild(
                RoomInstance.transform,
                Constants.SpawnMarkerName
            );
            ExitMarker = FindDeepChild(
                RoomInstance.transform,
                Constants.ExitMarkerName
            );
            BackExitMarker = FindDeepChild(
                RoomInstance.transform,
                Constants.BackExitMarkerName
            );

            // Spawn and exit markers are required; the back exit may be absent, in which case the
            // exit service never offers the rear door.
            if (SpawnMarker == null || ExitMarker == null)
            {
                MelonLogger.Warning(
                    "Custom arcade bundle loaded, but ARCADE_SPAWN/ARCADE_EXIT is missing. Falling back to generated test room."
                );
                UnityEngine.Object.Destroy(RoomInstance);
                RoomInstance = null;
            }
            else
            {
                MelonLogger.Msg(
                    $"Arcade room spawned inside the native Arcade building at {NativeArcadeInteriorPosition}."
                );
                return true;
            }
        }

        // Reached when no prefab was loaded or it lacked markers; the raw scene is built under a
        // fresh root posed like the bundle room.
        if (_rawScene.IsAvailable)
        {
            try
            {
                var root = new GameObject("ScheduleIArcade_RawImportedRoom");
                root.transform.position = NativeArcadeInteriorPosition;
                root.transform.rotation = Quaternion.Euler(0f, NativeArcadeInteriorYaw, 0f);

                if (_rawScene.TryPopulate(
                        root,
                        out var spawn,
                        out var exit) &&
                    spawn != null &&
                    exit != null)
                {
                    RoomInstance = root;
                    SpawnMarker = spawn;
                    ExitMarker = exit;
                    BackExitMarker = FindDeepChild(
                        root.transform,
                        Constants.BackExitMarkerName
                    );
                    UsingRawScene = true;
                    UsingProceduralFallback = false;
                    _entryAnchorPrepared = false;

                    MelonLogger.Msg(
                        "Arcade room spawned from the supplied FBX runtime geometry/textures."
                    );
                    return true;
                }

                // Population without both markers discards the empty root and falls through to the
                // procedural room.
                UnityEngine.Object.Destroy(root);
            }
            catch (Exception exception)
            {
                MelonLogger.Error(
                    $"Raw arcade scene bootstrap failed: {exception}"
                );
            }
        }

        // Last resort; its result decides whether Spawn succeeds.
        return SpawnProceduralTestRoom();
    }

    private bool SpawnProceduralTestRoom()
    {
        try
        {
            var root = _preferences.RoomPosition;
            var holder = new GameObject("ScheduleIArcade_ProceduralTestRoom");
            holder.transform.position = root;
            // The room is assigned before any geometry is built, so a failure part way through
            // lets Dispose destroy the partial room.
            RoomInstance = holder;
            UsingProceduralFallback = true;
            UsingRawScene = false;
            _entryAnchorPrepared = false;

            // Solid floor. The local player's feet should sit near Y=0.1
            // when entering this room, so its top surface is just below that.
            CreateSolid(
                "Floor",
                holder.transform,
                new Vector3(0f, -1.0f, 0f),
                new Vector3(16f, 2f, 12f)
            );

            // Large safety floor below the teleport pad in the unlikely
            // event the map has a hole at this location.
            CreateSolid(
                "SafetyFloor",
                holder.transform,
                new Vector3(0f, -4f, 0f),
                new Vector3(22f, 4f, 18f)
            );

            // Perimeter. Entrance is deliberately open on the south side.
            CreateSolid(
                "Ceiling",
                holder.transform,
                new Vector3(0f, 4.25f, 0f),
                new Vector3(16f, .5f, 12f)
            );
            CreateSolid(
                "Wall_North",
                holder.transform,
                new Vector3(0f, 2f, 6f),
                new Vector3(16f, 4.5f, .5f)
            );
            CreateSolid(
                "Wall_West",
                holder.transform,
                new Vector3(-8f, 2f, 0f),
                new Vector3(.5f, 4.5f, 12f)
            );
            CreateSolid(
                "Wall_East",
                holder.transform,
                new Vector3(8f, 2f, 0f),
                new Vector3(.5f, 4.5f, 12f)
            );
            // The two south segments, 6.5 wide and centred at x = ±4.75, span -8 to -1.5 and 1.5
            // to 8, leaving a 3 m gap at the centre that the 3 m wide header closes above y =
            // 2.95.
            CreateSolid(
                "Wall_South_Left",
                holder.transform,
                new Vector3(-4.75f, 2f, -6f),
                new Vector3(6.5f, 4.5f, .5f)
            );
            CreateSolid(
                "Wall_South_Right",
                holder.transform,
                new Vector3(4.75f, 2f, -6f),
                new Vector3(6.5f, 4.5f, .5f)
            );
            CreateSolid(
                "Door_Header",
                holder.transform,
                new Vector3(0f, 3.6f, -6f),
                new Vector3(3f, 1.3f, .5f)
            );

            // Rough arcade decoration/cabinet footprints.
            CreateSolid(
                "CenterDivider",
                holder.transform,
                new Vector3(0f, 1.5f, 1.5f),
                new Vector3(.4f, 3f, 3.5f)
            );
            CreateSolid(
                "Counter",
                holder.transform,
                new Vector3(-5.5f, .75f, 3.8f),
                new Vector3(3f, 1.5f, 1.2f)
            );

            // The spawn point at z = -4.8 is inside the south wall, whose inner face is at z =
            // -5.75; the exit marker sits between them at z = -5.25, by the doorway.
            SpawnMarker = CreateMarker(
                Constants.SpawnMarkerName,
                holder.transform,
                new Vector3(0f, 1.25f, -4.8f)
            );
            ExitMarker = CreateMarker(
                Constants.ExitMarkerName,
                holder.transform,
                new Vector3(0f, 1.25f, -5.25f)
            );

            // Both test cabinets stand near the north wall at z = 4.6, mirrored across x, and
            // share the interior yaw.
            CreateTestCabinet(
                holder.transform,
                "01",
                new Vector3(-4.3f, 1.15f, 4.6f),
                Quaternion.Euler(0f, NativeArcadeInteriorYaw, 0f)
            );
            CreateTestCabinet(
                holder.transform,
                "02",
                new Vector3(4.3f, 1.15f, 4.6f),
                Quaternion.Euler(0f, NativeArcadeInteriorYaw, 0f)
            );

            MelonLogger.Warning(
                "Arcade AssetBundle is not available. Spawned procedural TEST arcade so door/teleport/collision/cabinet gameplay can be tested now."
            );
            return true;
        }
        catch (Exception exception)
        {
            MelonLogger.Error(
                $"Failed to spawn procedural arcade test room: {exception}"
            );
            // Dispose also clears markers and flags, so a failed build leaves no half-set state
            // and Spawn reports false.
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// A Unity cube primitive is one unit per side and carries a box collider, so the scale is the
    /// block's size in metres and every block is solid; the floor, 2 high and centred at y = -1,
    /// has its top at y = 0.
    /// </summary>
    private static GameObject CreateSolid(
        string name,
        Transform parent,
        Vector3 localPosition,
        Vector3 scale)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = localPosition;
        block.transform.localScale = scale;
        return block;
    }

    /// <summary>
    /// Markers are empty objects used only for their position.
    /// </summary>
    private static Transform CreateMarker(
        string name,
        Transform parent,
        Vector3 localPosition)
    {
        var marker = new GameObject(name);
        marker.transform.SetParent(parent, false);
        marker.transform.localPosition = localPosition;
        return marker.transform;
    }

    private static void CreateTestCabinet(
        Transform parent,
        string suffix,
        Vector3 localPosition,
        Quaternion localRotation)
    {
        var cabinet = new GameObject("ARCADE_CABINET_" + suffix);
        cabinet.transform.SetParent(parent, false);
        cabinet.transform.localPosition = localPosition;
        cabinet.transform.localRotation = localRotation;

        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "CabinetBody";
        body.transform.SetParent(cabinet.transform, false);
        body.transform.localPosition = Vector3.zero;
        body.transform.localScale = new Vector3(1.4f, 2.3f, 1.2f);

        // The body is 1.2 deep, so its front face is at z = -0.6; the head at z = -0.30 with depth
        // 0.8 reaches -0.70, and the screen quad at -0.72 lies 0.02 in front of it.
        var head = GameObject.CreatePrimitive(PrimitiveType.Cube);
        head.name = "CabinetHead";
        head.transform.SetParent(cabinet.transform, false);
        head.transform.localPosition = new Vector3(0f, .65f, -.30f);
        head.transform.localScale = new Vector3(1.5f, 1.0f, .8f);

        var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Screen and cabinet names share the suffix, as in ARCADE_CABINET_01 with
        // ARCADE_SCREEN_01.
        screen.name = "ARCADE_SCREEN_" + suffix;
        screen.transform.SetParent(cabinet.transform, false);
        screen.transform.localPosition = new Vector3(0f, .72f, -.72f);
        screen.transform.localRotation = Quaternion.Euler(
            0f,
            NativeArcadeInteriorYaw,
            0f
        );
        screen.transform.localScale = new Vector3(.95f, .7f, 1f);
    }

    public bool PrepareForEntry(Vector3 exteriorAnchor)
    {
        // Without a room or spawn marker the caller gets false.
        if (RoomInstance == null || SpawnMarker == null)
            return false;

        // A bundle room was already posed at spawn, so it, and any room already anchored, returns
        // true without moving.
        if ((!UsingProceduralFallback && !UsingRawScene) ||
            _entryAnchorPrepared)
            return true;

        // The raw room is set back to the fixed interior pose; the procedural room is offset from
        // the exterior anchor instead, so an anchor at (10, 2, -5) puts it at (1010, 2, 995).
        if (UsingRawScene)
        {
            RoomInstance.transform.rotation = Quaternion.Euler(
                0f,
                NativeArcadeInteriorYaw,
                0f
            );
            RoomInstance.transform.position = NativeArcadeInteriorPosition;
        }
        else
        {
            // Keep the procedural fallback away from the native map/roof graph.
            RoomInstance.transform.position = new Vector3(
                exteriorAnchor.x + 1000f,
                exteriorAnchor.y,
                exteriorAnchor.z + 1000f
            );
        }

        // Pushes the new transform to the physics scene at once, so colliders are in place for
        // physics queries and movement later in the frame.
        Physics.SyncTransforms();
        _entryAnchorPrepared = true;
        string roomType = UsingRawScene
            ? "real textured arcade embedded in native building"
            : "procedural arcade";
        if (UsingRawScene)
        {
            MelonLogger.Msg(
                $"{roomType} anchored at {RoomInstance.transform.position} and aligned to {NativeArcadeInteriorYaw:0} degrees."
            );
        }
        else
        {
            MelonLogger.Msg(
                $"{roomType} anchored at safe same-elevation pocket position {RoomInstance.transform.position}."
            );
        }
        return true;
    }

    public void Dispose()
    {
        // Markers and flags are cleared before the room is destroyed, and the raw scene helper is
        // disposed on every call.
        SpawnMarker = null;
        ExitMarker = null;
        BackExitMarker = null;
        UsingProceduralFallback = false;
        UsingRawScene = false;
        _entryAnchorPrepared = false;
        _rawScene.Dispose();

        if (RoomInstance != null)
        {
            UnityEngine.Object.Destroy(RoomInstance);
            RoomInstance = null;
        }
    }

    /// <summary>
    /// Depth-first search that checks a node before its children, so a root bearing the name is
    /// returned itself and, among duplicates, the first in child order wins.
    /// </summary>
    private static Transform? FindDeepChild(
        Transform root,
        string name)
    {
        if (root.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return root;

        var childCount = root.childCount;
        for (var i = 0; i < childCount; i++)
        {
            var found = FindDeepChild(root.GetChild(i), name);
            if (found != null)
                return found;
        }

        return null;
    }
}
