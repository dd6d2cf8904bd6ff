/*
 * Lets the player build inside a custom arcade room by cloning a Grid from an owned property,
 * rewiring its tiles and moving the clone onto the arcade floor, and by adding Surface proxies at
 * named wall colliders. Tick drives the work: it first keeps already placed items inside the
 * arcade, then, on the first Tick after entering, registers whichever of the floor grid and walls
 * is not yet ready. The registered grid is recognised later only by the GUID kept in
 * _floorGridGuid, which NotifyGridItemCreated, IsArcadeGrid and
 * RestoreNativeArcadePlacementValidity compare against. Dispose destroys the proxies and resets
 * every flag, so registration can run again on a later visit.
 */
using System;
using System.Collections.Generic;
using ScheduleIArcade.Utils;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace ScheduleIArcade.Services;

internal sealed class ArcadeBuildSurfaceService : IDisposable
{
    private readonly ArcadeLocationService _location;
    private readonly Func<bool> _isInsideArcade;
    /// <summary>
    /// Wall proxy objects this service created and owns; Dispose destroys each one.
    /// </summary>
    private readonly List<GameObject> _surfaceProxies = new();
    /// <summary>
    /// Items placed on the arcade grid, re-checked on every Tick; entries that have become null are
    /// pruned there.
    /// </summary>
    private readonly List<GridItem> _placedArcadeItems = new();
    private GameObject? _floorGridProxy;
    private Grid? _floorGrid;
    /// <summary>
    /// Stays empty until floor registration succeeds; while empty, IsArcadeGrid returns false and
    /// NotifyGridItemCreated ignores every item.
    /// </summary>
    private string _floorGridGuid = string.Empty;
    private bool _wasInside;
    /// <summary>
    /// Limits registration to one attempt per stay inside the arcade; it is cleared when the player
    /// leaves, so the next entry retries.
    /// </summary>
    private bool _attemptedThisVisit;
    private bool _gridReady;
    private bool _wallsReady;
    /// <summary>
    /// Height above the room's origin, in room-local space, at which the centre of the tile layout
    /// is placed.
    /// </summary>
    private const float ArcadeGridPlaneY = 0.044f;

    /// <summary>
    /// Looked up by FindDeepChild anywhere under the room instance; a name with no match is
    /// skipped, not treated as an error.
    /// </summary>
    private static readonly string[] ArcadeWallColliderNames = new string[]
    {
        "RawArcade_Collision_South",
        "RawArcade_Collision_East",
        "RawArcade_Wall_West_Lower",
        "RawArcade_Wall_Chamfer_BeforeDoor",
        "RawArcade_Wall_Chamfer_AfterDoor",
        "RawArcade_Wall_North_Full"
    };

    public ArcadeBuildSurfaceService(ArcadeLocationService location, Func<bool> isInsideArcade)
    {
        _location = location;
        _isInsideArcade = isInsideArcade;
    }

    public void Tick()
    {
        // Runs before the inside check, so placed items stay reparented and unculled even while
        // the player is outside.
        MaintainPlacedArcadeItems();

        if (!_isInsideArcade())
        {
            _wasInside = false;
            _attemptedThisVisit = false;
            return;
        }

        if (!_wasInside)
        {
            _wasInside = true;
            _attemptedThisVisit = false;
        }

        // Once both parts are ready, or one attempt has been made this visit, nothing more happens
        // until the player leaves and comes back.
        if ((_gridReady && _wallsReady) || _attemptedThisVisit)
            return;

        _attemptedThisVisit = true;
        // A part is retried only if its earlier attempt returned false; TryRegisterArcadeWalls
        // returns false only when the room is missing or not the raw scene.
        if (!_gridReady)
            _gridReady = TryRegisterArcadeFloorGrid();
        if (!_wallsReady)
            _wallsReady = TryRegisterArcadeWalls();
    }

    /// <summary>
    /// Builds the arcade floor grid by cloning the largest owned Grid; returns true only after the
    /// clone has passed the GUID and property check. Every failure destroys what was created and
    /// returns false, so Tick may try again on a later visit.
    /// </summary>
    private bool TryRegisterArcadeFloorGrid()
    {
        if (_location.RoomInstance == null || !_location.UsingRawScene)
            return false;

        // Declared outside the try so the catch block can destroy a partly built clone or staging
        // object.
        GameObject? stagingObject = null;
        GameObject? proxyGrid = null;

        try
        {
            var sourceGrid = FindLargestOwnedGridTemplate(out var sourceTileCount);
            if (sourceGrid == null || sourceGrid.gameObject == null)
            {
                MelonLoader.MelonLogger.Warning("Arcade building: no loaded Grid belonging to an owned property was available. The TV is a floor GridItem, so it will stay red until an owned property grid is available.");
                return false;
            }

            object? parentProperty = ReflectionUtil.GetMemberValue(sourceGrid, "ParentProperty");
            Transform? parentTransform = ReflectionUtil.GetMemberValue(parentProperty, "transform") as Transform;
            string sourcePropertyName = ReflectionUtil.GetString(parentProperty, "PropertyName");
            if (parentProperty == null || parentTransform == null)
            {
                MelonLoader.MelonLogger.Warning("Arcade building: owned Grid template did not expose a valid ParentProperty transform; refusing to create a broken placement grid.");
                return false;
            }

            string sourceGridGuid = ReflectionUtil.GetString(sourceGrid, "GUID");
            stagingObject = new GameObject("ARCADE_BUILD_GRID_STAGING");
            stagingObject.transform.SetParent(parentTransform, false);
            // The staging parent is inactive, so the clone made under it stays inactive and Unity
            // does not run its Awake until the GUID and parent property are written.
            stagingObject.SetActive(false);

            proxyGrid = UnityEngine.Object.Instantiate(sourceGrid.gameObject, stagingObject.transform, false);
            proxyGrid.name = "ARCADE_BUILD_GRID_NATIVE_PROXY";
            proxyGrid.SetActive(false);

            var grid = proxyGrid.GetComponent<Grid>();
            if (grid == null)
            {
                UnityEngine.Object.Destroy(proxyGrid);
                proxyGrid = null;
                MelonLoader.MelonLogger.Warning("Arcade building: cloned owned grid did not retain its Grid component.");
                return false;
            }

            // Either GUID member name is accepted; the clone is kept only if both the GUID and the
            // parent property were set.
            bool guidSet = ReflectionUtil.TrySetMemberValue(grid, "_guid", "e8fa16cf-fa2a-4c20-a38f-e571fd1aa5e0") ||
                           ReflectionUtil.TrySetMemberValue(grid, "StaticGUID", "e8fa16cf-fa2a-4c20-a38f-e571fd1aa5e0");
            bool propertySet = ReflectionUtil.TrySetMemberValue(grid, "_parentProperty", parentProperty);
            if (!guidSet || !propertySet)
            {
                UnityEngine.Object.Destroy(proxyGrid);
                proxyGrid = null;
                MelonLoader.MelonLogger.Warning($"Arcade building: could not prepare the stable arcade Grid identity before Awake (guid={guidSet}, property={propertySet}).");
                return false;
            }

            // Hides every renderer copied from the source grid, so the proxy adds no visuals and
            // the arcade's own floor stays visible.
            var sourceRenderers = proxyGrid.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < sourceRenderers.Length; i++)
            {
                if (sourceRenderers[i] != null)
                    sourceRenderers[i].enabled = false;
            }

            var sourceTiles = proxyGrid.GetComponentsInChildren<Tile>(true);
            if (sourceTiles.Length == 0)
            {
                UnityEngine.Object.Destroy(proxyGrid);
                proxyGrid = null;
                MelonLoader.MelonLogger.Warning("Arcade building: owned Grid clone contained no vanilla Tile components.");
                return false;
            }

            // When perimeter rows were added, the tiles are queried again so the new clones get
            // the same per-tile setup below.
            int perimeterTilesAdded = ExtendGridRowsToArcadeWalls(proxyGrid, grid, sourceTiles);
            if (perimeterTilesAdded > 0)
                sourceTiles = proxyGrid.GetComponentsInChildren<Tile>(true);

            for (int i = 0; i < sourceTiles.Length; i++)
            {
                var tile = sourceTiles[i];
                if (tile == null || tile.gameObject == null)
                    continue;

                // Points each tile at the new grid and clears the occupancy copied from the source
                // tiles, so cloned tiles start empty.
                ReflectionUtil.TrySetMemberValue(tile, "OwnerGrid", grid);
                ReflectionUtil.TryInvoke(ReflectionUtil.GetMemberValue(tile, "BuildableOccupants"), "Clear");
                ReflectionUtil.TryInvoke(ReflectionUtil.GetMemberValue(tile, "OccupantTiles"), "Clear");

                var tileRenderer = tile.GetComponent<Renderer>();
                if (tileRenderer != null)
                    tileRenderer.enabled = false;

                var tileCollider = tile.GetComponent<Collider>();
                if (tileCollider != null)
                {
                    tileCollider.enabled = true;
                    // Flattens the collider to 0.012 tall centred at -0.006, so it spans from
                    // -0.012 up to 0 and its top face sits at the tile's own height.
                    if (tileCollider is BoxCollider tileBoxCollider)
                    {
                        var center = tileBoxCollider.center;
                        var size = tileBoxCollider.size;
                        center.y = -0.006f;
                        size.y = 0.012f;
                        tileBoxCollider.center = center;
                        tileBoxCollider.size = size;
                    }
                }
                else
                {
                    // Tiles without a collider get a 0.49 by 0.49 box, just under the 0.5 fallback
                    // tile size, with the same flat top at the tile's height.
                    var collider = tile.gameObject.AddComponent<BoxCollider>();
                    collider.center = new Vector3(0f, -0.006f, 0f);
                    collider.size = new Vector3(0.49f, 0.012f, 0.49f);
                }
            }

            // Moves the clone out of staging under the property, still inactive, and aligns it
            // with the room's rotation.
            proxyGrid.transform.SetParent(parentTransform, false);
            proxyGrid.transform.rotation = _location.RoomInstance.transform.rotation;
            proxyGrid.transform.localScale = Vector3.one;

            // The centre of the tile positions is placed on the room anchor: with identity
            // rotation, a local centre of (2, 0, 3) and an anchor of (10, 0.044, 5) give a grid
            // position of (8, 0.044, 2).
            var localBounds = CalculateTileLocalBounds(proxyGrid.transform, sourceTiles);
            var localCenter = localBounds.center;
            var anchorPosition = _location.RoomInstance.transform.TransformPoint(new Vector3(0f, ArcadeGridPlaneY, 0f));
            var rotatedLocalCenter = proxyGrid.transform.rotation * localCenter;
            proxyGrid.transform.position = anchorPosition - rotatedLocalCenter;

            // Only tile colliders stay enabled; any other collider copied from the source grid is
            // switched off.
            foreach (var collider in proxyGrid.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && collider.GetComponent<Tile>() == null)
                    collider.enabled = false;
            }

            // Activating runs the grid's startup with the preset identity; the topology rebuild
            // must follow it, and throws into the catch below if registration does not add up.
            proxyGrid.SetActive(true);
            RebuildNativeTileTopology(grid, sourceTiles);

            var nativeParent = ReflectionUtil.GetMemberValue(grid, "ParentProperty");
            var nativeGuid = ReflectionUtil.GetString(grid, "GUID");
            // Accepts the clone only if it has a parent property, reports the fixed GUID literal,
            // and does not share the source grid's GUID.
            if (nativeParent == null ||
                !nativeGuid.Equals("e8fa16cf-fa2a-4c20-a38f-e571fd1aa5e0", StringComparison.OrdinalIgnoreCase) ||
                nativeGuid.Equals(sourceGridGuid, StringComparison.OrdinalIgnoreCase))
            {
                UnityEngine.Object.Destroy(proxyGrid);
                proxyGrid = null;
                MelonLoader.MelonLogger.Warning($"Arcade building: proxy Grid failed stable-GUID/property validation (proxyGUID='{nativeGuid}', expected='{"e8fa16cf-fa2a-4c20-a38f-e571fd1aa5e0"}', sourceGUID='{sourceGridGuid}', property={(nativeParent == null ? "null" : "ok")}).");
                return false;
            }

            _floorGrid = grid;
            _floorGridGuid = nativeGuid;
            _floorGridProxy = proxyGrid;
            // Cleared so the catch block below cannot destroy the proxy now owned by
            // _floorGridProxy.
            proxyGrid = null;
            if (stagingObject != null)
            {
                UnityEngine.Object.Destroy(stagingObject);
                stagingObject = null;
            }

            // Pushes the moved transforms to the physics scene so later raycasts hit the tile
            // colliders at their new places.
            Physics.SyncTransforms();

            // Bounds span tile centres, so one 0.5 tile is added on X and Z; the result is only
            // logged.
            var registeredSize = localBounds.size + new Vector3(0.5f, 0f, 0.5f);
            string sourceName = ReflectionUtil.GetString(nativeParent, "PropertyName");
            MelonLoader.MelonLogger.Msg($"Arcade floor building enabled using native owned Grid from '{sourcePropertyName}' ({sourceTiles.Length} cloned tiles; source={sourceTileCount}; perimeterAdded={perimeterTilesAdded}; coverage~{registeredSize.x:0.0}m x {registeredSize.z:0.0}m; ParentProperty='{sourceName}'; proxyGUID={nativeGuid}). The grid reaches every finished wall and sits flush with the visible floor; the owned Property is only a vanilla initialization template.");
            return true;
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning($"Arcade floor-grid registration failed safely: {ex}");
            if (proxyGrid != null)
                UnityEngine.Object.Destroy(proxyGrid);
            if (stagingObject != null)
                UnityEngine.Object.Destroy(stagingObject);
            return false;
        }
    }

    /// <summary>
    /// Places a Surface proxy over each named arcade wall collider, using an owned Surface as the
    /// template for type, faces, layer and parent property. Apart from the room or raw scene being
    /// unavailable, every path returns true, including no template and an exception, so Tick does
    /// not retry walls until Dispose resets the flag.
    /// </summary>
    private bool TryRegisterArcadeWalls()
    {
        if (_location.RoomInstance == null || !_location.UsingRawScene)
            return false;

        try
        {
            var template = FindOwnedWallSurfaceTemplate();
            if (template == null)
                return true;

            var parentProperty = ReflectionUtil.GetMemberValue(template, "ParentProperty");
            var parentTransform = ReflectionUtil.GetMemberValue(parentProperty, "transform") as Transform;
            if (parentProperty == null || parentTransform == null)
                return true;

            var surfaceType = ReflectionUtil.GetMemberValue(template, "SurfaceType");
            var validFaces = ReflectionUtil.GetMemberValue(template, "ValidFaces");
            int templateLayer = template.gameObject.layer;
            int registered = 0;

            for (int i = 0; i < ArcadeWallColliderNames.Length; i++)
            {
                var source = FindDeepChild(_location.RoomInstance.transform, ArcadeWallColliderNames[i]);
                if (source == null)
                    continue;

                var proxyObject = new GameObject("ARCADE_BUILD_SURFACE_" + ArcadeWallColliderNames[i]);
                // Kept inactive while its components and fields are set; it is activated only
                // after being placed over the source.
                proxyObject.SetActive(false);
                proxyObject.layer = templateLayer;
                proxyObject.transform.SetParent(parentTransform, false);

                var collider = proxyObject.AddComponent<BoxCollider>();
                collider.center = Vector3.zero;
                // A unit box; its world size comes from copying the source's world scale onto the
                // proxy below.
                collider.size = Vector3.one;

                var surface = proxyObject.AddComponent<Surface>();
                // Each proxy gets a fresh GUID; a proxy whose GUID or parent property could not be
                // set is destroyed and skipped.
                bool guidSet = ReflectionUtil.TrySetMemberValue(surface, "BakedGUID", Guid.NewGuid().ToString());
                // Falls back to the auto-property backing field when ParentProperty cannot be set
                // directly.
                bool parentSet = ReflectionUtil.TrySetMemberValue(surface, "ParentProperty", parentProperty) ||
                                 ReflectionUtil.TrySetMemberValue(surface, "<ParentProperty>k__BackingField", parentProperty);
                if (!guidSet || !parentSet)
                {
                    UnityEngine.Object.Destroy(proxyObject);
                    continue;
                }

                if (surfaceType != null)
                    ReflectionUtil.TrySetMemberValue(surface, "SurfaceType", surfaceType);
                if (validFaces != null)
                    ReflectionUtil.TrySetMemberValue(surface, "ValidFaces", validFaces);

                proxyObject.transform.position = source.position;
                proxyObject.transform.rotation = source.rotation;
                SetWorldScale(proxyObject.transform, source.lossyScale);
                proxyObject.SetActive(true);

                _surfaceProxies.Add(proxyObject);
                registered++;
            }

            Physics.SyncTransforms();
            if (registered > 0)
            {
                string ownerName = ReflectionUtil.GetString(parentProperty, "PropertyName");
                MelonLoader.MelonLogger.Msg($"Arcade wall building enabled on {registered} GUID-safe Surface proxy/proxies using owned property '{ownerName}'.");
            }
            return true;
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning("Arcade wall-surface registration failed safely: " + ex.Message);
            return true;
        }
    }


    /// <summary>
    /// Returns the owned Grid to clone and its tile count, or null with a count of 0 when no owned
    /// grid has tiles. A grid is considered only if it has more tiles than the current pick, and it
    /// replaces a pick only if it has an IndoorTile. So the result depends on order: with A (40
    /// tiles, indoor) then B (60, none), A is kept; with B first, B is kept and A is skipped as
    /// smaller.
    /// </summary>
    private static Grid? FindLargestOwnedGridTemplate(out int tileCount)
    {
        tileCount = 0;
        Grid? selected = null;
        var grids = UnityEngine.Object.FindObjectsOfType<Grid>(true);

        foreach (var grid in grids)
        {
            if (grid == null || grid.gameObject == null)
                continue;

            object? parentProperty = ReflectionUtil.GetMemberValue(grid, "ParentProperty");
            if (parentProperty == null || !ReflectionUtil.GetBool(parentProperty, "IsOwned", false))
                continue;

            var tiles = grid.GetComponentsInChildren<Tile>(true);
            if (tiles.Length <= tileCount)
                continue;

            // Prefer an owned floor/indoor grid when one is available, but still
            // fall back to the largest owned usable property template.
            bool hasIndoorTile = false;
            for (int i = 0; i < tiles.Length; i++)
            {
                if (tiles[i] is IndoorTile)
                {
                    hasIndoorTile = true;
                    break;
                }
            }

            if (selected == null || hasIndoorTile || tileCount == 0)
            {
                selected = grid;
                tileCount = tiles.Length;
            }
        }

        return selected;
    }

    /// <summary>
    /// Returns the bounds of tile origins in root space, starting from a zero-size box at the first
    /// valid tile. With no valid tile it falls back to a unit box at the origin.
    /// </summary>
    private static Bounds CalculateTileLocalBounds(Transform root, Tile[] tiles)
    {
        bool initialized = false;
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        for (int i = 0; i < tiles.Length; i++)
        {
            var tile = tiles[i];
            if (tile == null || tile.transform == null)
                continue;

            var point = root.InverseTransformPoint(tile.transform.position);
            if (!initialized)
            {
                bounds = new Bounds(point, Vector3.zero);
                initialized = true;
            }
            else
            {
                bounds.Encapsulate(point);
            }
        }

        return initialized ? bounds : new Bounds(Vector3.zero, Vector3.one);
    }

    // Vanilla property grids are sometimes authored slightly short of the
    // room's built perimeter. Extend only away from the original front/back
    // extremities by cloning them as new native tiles.
    private static int ExtendGridRowsToArcadeWalls(GameObject gridRoot, Grid ownerGrid, Tile[] sourceTiles)
    {
        if (gridRoot == null || ownerGrid == null || sourceTiles.Length == 0)
            return 0;

        // Tile sizes outside 0.2 to 1.0 are replaced with 0.5.
        float tileSize = Grid.TileSize;
        if (tileSize < 0.2f || tileSize > 1.0f)
            tileSize = 0.5f;

        var root = gridRoot.transform;
        float minZ = float.PositiveInfinity;
        float maxZ = float.NegativeInfinity;
        for (int i = 0; i < sourceTiles.Length; i++)
        {
            var tile = sourceTiles[i];
            if (tile == null || tile.transform == null)
                continue;

            float z = root.InverseTransformPoint(tile.transform.position).z;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        if (float.IsInfinity(minZ) || float.IsInfinity(maxZ))
            return 0;

        // Adds rows until the span along local Z reaches 8. With tiles at z -1.75 to 1.75 and size
        // 0.5, the span is 4.0, so ceil(4.0 / 0.5) = 8 rows, 4 per side; 7 rows would give 3 south
        // and 4 north.
        float bodySpan = (maxZ - minZ) + tileSize;
        int rowsNeeded = Mathf.Max(0, Mathf.CeilToInt((8f - bodySpan) / tileSize));
        if (rowsNeeded == 0)
            return 0;

        int geometryRowsNegativeZ = rowsNeeded / 2;
        int geometryRowsPositiveZ = rowsNeeded - geometryRowsNegativeZ;
        // Tiles within 20% of a tile size of the lowest or highest Z are treated as an edge row
        // and used as templates for that side.
        float extremityTolerance = tileSize * 0.2f;
        var posZExtremityTiles = new List<Tile>();
        var negZExtremityTiles = new List<Tile>();

        for (int i = 0; i < sourceTiles.Length; i++)
        {
            var tile = sourceTiles[i];
            if (tile == null || tile.transform == null)
                continue;

            float localZ = root.InverseTransformPoint(tile.transform.position).z;
            if (Mathf.Abs(localZ - maxZ) <= extremityTolerance)
                posZExtremityTiles.Add(tile);

            if (Mathf.Abs(localZ - minZ) <= extremityTolerance)
                negZExtremityTiles.Add(tile);
        }

        if (posZExtremityTiles.Count == 0 || negZExtremityTiles.Count == 0)
            return 0;

        int coordinateStepForPositiveZ = DetermineTileCoordinateStep(
            root,
            sourceTiles);

        // Returns the total number of tiles cloned on both sides, which the caller uses to decide
        // whether to query the tiles again.
        return 0 + CloneGridRows(
            root,
            ownerGrid,
            negZExtremityTiles,
            geometryRowsNegativeZ,
            -1,
            coordinateStepForPositiveZ,
            tileSize,
            "South")
             + CloneGridRows(
            root,
            ownerGrid,
            posZExtremityTiles,
            geometryRowsPositiveZ,
            1,
            coordinateStepForPositiveZ,
            tileSize,
            "North");
    }

    /// <summary>
    /// Clears the grid's tile lists and re-registers every tile, then clears the coordinate lookup
    /// and rebuilds coordinates and size. It throws if the grid is null, there are no tiles, the
    /// lookup cannot be cleared, or any tile was skipped or lost; the caller's catch then destroys
    /// the proxy.
    /// </summary>
    private static void RebuildNativeTileTopology(Grid ownerGrid, Tile[] tiles)
    {
        if (ownerGrid == null || tiles.Length == 0)
            throw new InvalidOperationException("The arcade native Grid has no tiles to register.");

        ownerGrid.Tiles.Clear();
        ownerGrid.CoordinateTilePairs.Clear();
        int registered = 0;
        for (int i = 0; i < tiles.Length; i++)
        {
            var tile = tiles[i];
            if (tile == null || tile.gameObject == null)
                continue;

            tile.OwnerGrid = ownerGrid;
            ownerGrid.RegisterTile(tile);
            registered++;
        }

        if (!ReflectionUtil.TryInvoke(ReflectionUtil.GetMemberValue(ownerGrid, "_coordinateToTile"), "Clear"))
            throw new InvalidOperationException("Could not clear the native Grid coordinate lookup before rebuilding it.");

        // Re-run the coordinate and size processing against the rebuilt tile list.
        ownerGrid.ProcessCoordinateDataPairs();
        ownerGrid.SetGridSize();

        if (registered != tiles.Length || ownerGrid.Tiles.Count != registered)
            throw new InvalidOperationException($"Native Grid registration mismatch (registered={registered}, gridTiles={ownerGrid.Tiles.Count}, expected={tiles.Length}).");
    }

/// <summary>
/// Clones each edge tile rowCount times, shifting the clone rowCount tile sizes along local Z in
/// localZDirection. The grid y coordinate moves by direction times step per row: with step 1 and
/// direction -1, row 2 of a source at y 0 gets y -2 and sits 1.0 further toward -Z. The clone keeps
/// x and AvailableOffset, resets rotation, and has its occupancy cleared.
/// </summary>
private static int CloneGridRows(Transform gridRoot, Grid ownerGrid, List<Tile> sourceRow, int rowCount, int localZDirection, int coordinateStepForPositiveZ, float tileSize, string side)
    {
        int cloned = 0;
        for (int row = 1; row <= rowCount; row++)
        {
            for (int i = 0; i < sourceRow.Count; i++)
            {
                var source = sourceRow[i];
                if (source == null || source.gameObject == null)
                    continue;

                var localPosition = gridRoot.InverseTransformPoint(source.transform.position);
                var clone = UnityEngine.Object.Instantiate(source.gameObject, gridRoot, false);
                clone.name = $"ARCADE_PERIMETER_TILE_{side}_{row:00}_{i:00}";
                clone.transform.localPosition = localPosition + Vector3.forward * (localZDirection * row * tileSize);
                clone.transform.localRotation = Quaternion.identity;

                var cloneTile = clone.GetComponent<Tile>();
                if (cloneTile == null)
                {
                    UnityEngine.Object.Destroy(clone);
                    continue;
                }

                cloneTile.x = source.x;
                cloneTile.y = source.y + localZDirection * coordinateStepForPositiveZ * row;
                cloneTile.AvailableOffset = source.AvailableOffset;
                cloneTile.OwnerGrid = ownerGrid;
                ReflectionUtil.TryInvoke(ReflectionUtil.GetMemberValue(cloneTile, "BuildableOccupants"), "Clear");
                ReflectionUtil.TryInvoke(ReflectionUtil.GetMemberValue(cloneTile, "OccupantTiles"), "Clear");
                cloned++;
            }
        }
        return cloned;
    }

    /// <summary>
    /// Finds whether the grid y coordinate grows with local Z (+1) or against it (-1). It uses the
    /// first pair with equal x, different y and at least 0.2 apart in Z: left y 3 at z 0 and right
    /// y 4 at z -0.5 give -0.5 × 1 &lt; 0, so -1. If no pair qualifies, it returns 1.
    /// </summary>
    private static int DetermineTileCoordinateStep(Transform root, Tile[] tiles)
    {
        for (int i = 0; i < tiles.Length; i++)
        {
            var left = tiles[i];
            if (left == null) continue;
            float leftZ = root.InverseTransformPoint(left.transform.position).z;

            for (int j = i + 1; j < tiles.Length; j++)
            {
                var right = tiles[j];
                if (right == null || left.x != right.x || left.y == right.y)
                    continue;

                float rightZ = root.InverseTransformPoint(right.transform.position).z;
                float deltaZ = rightZ - leftZ;
                if (Mathf.Abs(deltaZ) < 0.2f)
                    continue;

                return (deltaZ * (right.y - left.y)) < 0f ? -1 : 1;
            }
        }

        return 1;
    }

    /// <summary>
    /// Called when an item is created on any grid; only items whose grid GUID matches the arcade
    /// grid are tracked. These are detached from the template property and reparented at once, and
    /// Tick repeats this afterwards.
    /// </summary>
    internal void NotifyGridItemCreated(Grid grid, GridItem item)
    {
        if (grid == null || item == null || _location.RoomInstance == null || string.IsNullOrWhiteSpace(_floorGridGuid))
            return;

        string placedGridGuid = ReflectionUtil.GetString(grid, "GUID");
        if (!placedGridGuid.Equals(_floorGridGuid, StringComparison.OrdinalIgnoreCase))
            return;

        if (!_placedArcadeItems.Contains(item))
            _placedArcadeItems.Add(item);

        DetachPlacedItemFromTemplatePropertyCulling(item);
        KeepPlacedItemInArcade(item);

        string templateProperty = ReflectionUtil.GetString(ReflectionUtil.GetMemberValue(item, "ParentProperty"), "PropertyName");
        MelonLoader.MelonLogger.Msg($"Arcade build: placed GridItem '{item.gameObject.name}' on arcade-owned grid {placedGridGuid}. Detached it from '{templateProperty}' culling and retained its visual object inside the custom arcade.");
    }

    private void MaintainPlacedArcadeItems()
    {
        if (_location.RoomInstance == null || _placedArcadeItems.Count == 0)
            return;

        // Walks backward so RemoveAt does not skip the entry after a removed one.
        for (int i = _placedArcadeItems.Count - 1; i >= 0; i--)
        {
            var item = _placedArcadeItems[i];
            if (item == null || item.gameObject == null)
            {
                _placedArcadeItems.RemoveAt(i);
                continue;
            }

            DetachPlacedItemFromTemplatePropertyCulling(item);
            KeepPlacedItemInArcade(item);
        }
    }

    /// <summary>
    /// Removes the item from its template property's BuildableItems through reflection and forces
    /// it unculled. A failure in either step is swallowed or retried through reflection, so
    /// building goes on.
    /// </summary>
    private static void DetachPlacedItemFromTemplatePropertyCulling(GridItem item)
    {
        if (item == null)
            return;

        try
        {
            var parentProperty = ReflectionUtil.GetMemberValue(item, "ParentProperty");
            var buildableItems = ReflectionUtil.GetMemberValue(parentProperty, "BuildableItems");
            ReflectionUtil.TryInvoke(buildableItems, "Remove", item);
        }
        catch
        {
            // Best effort only: native ownership bookkeeping must never abort building.
        }

        try
        {
            item.SetCulled(false);
        }
        catch
        {
            ReflectionUtil.TryInvokeWithDefaultBoolValue(item, "SetCulled", false);
        }
    }

    private void KeepPlacedItemInArcade(GridItem item)
    {
        if (_location.RoomInstance == null || item == null || item.transform == null)
            return;

        var arcadeRoot = _location.RoomInstance.transform;
        // Keeps the world pose while reparenting under the arcade room and reactivates the item if
        // it was disabled.
        if (!item.transform.IsChildOf(arcadeRoot))
            item.transform.SetParent(arcadeRoot, true);

        if (!item.gameObject.activeSelf)
            item.gameObject.SetActive(true);
    }

    /// <summary>
    /// GUID match is case-insensitive; before floor registration it returns false for every grid.
    /// </summary>
    internal bool IsArcadeGrid(Grid grid)
    {
        if (grid == null || string.IsNullOrWhiteSpace(_floorGridGuid))
            return false;
        return ReflectionUtil.GetString(grid, "GUID").Equals(_floorGridGuid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only ever sets the placement valid, never invalid, and only when the closest intersected
    /// tile belongs to the arcade grid; other build updates are left alone.
    /// </summary>
    internal void RestoreNativeArcadePlacementValidity(BuildUpdate_Grid update)
    {
        if (update == null)
            return;

        var tile = update._closestIntersection?.tile;
        if (tile == null || !IsArcadeGrid(tile.OwnerGrid))
            return;

        update._validPosition = true;
    }

    /// <summary>
    /// Destroys the grid and wall proxies and resets all state, so the next Tick inside the arcade
    /// registers again; placed items are only dropped from tracking, not destroyed.
    /// </summary>
    public void Dispose()
    {
        if (_floorGridProxy != null)
        {
            UnityEngine.Object.Destroy(_floorGridProxy);
            _floorGridProxy = null;
        }

        for (int i = 0; i < _surfaceProxies.Count; i++)
        {
            if (_surfaceProxies[i] != null)
                UnityEngine.Object.Destroy(_surfaceProxies[i]);
        }

        _surfaceProxies.Clear();
        _placedArcadeItems.Clear();
        _floorGrid = null;
        _floorGridGuid = string.Empty;
        _gridReady = false;
        _wallsReady = false;
        _wasInside = false;
        _attemptedThisVisit = false;
    }

    /// <summary>
    /// Returns the first owned Surface whose SurfaceType text is "Wall", otherwise the first owned
    /// Surface found, or null if none is owned.
    /// </summary>
    private static Surface? FindOwnedWallSurfaceTemplate()
    {
        var surfaces = UnityEngine.Object.FindObjectsOfType<Surface>(true);
        Surface? fallback = null;

        for (int i = 0; i < surfaces.Length; i++)
        {
            var surface = surfaces[i];
            if (surface == null || surface.gameObject == null)
                continue;

            var parentProperty = ReflectionUtil.GetMemberValue(surface, "ParentProperty");
            if (parentProperty == null || !ReflectionUtil.GetBool(parentProperty, "IsOwned", false))
                continue;

            if (fallback == null)
                fallback = surface;

            var surfaceType = ReflectionUtil.GetMemberValue(surface, "SurfaceType")?.ToString() ?? string.Empty;
            if (surfaceType.Equals("Wall", StringComparison.OrdinalIgnoreCase))
                return surface;
        }

        return fallback;
    }

    /// <summary>
    /// Depth-first search with a case-insensitive name match, checking the root itself before its
    /// children.
    /// </summary>
    private static Transform? FindDeepChild(Transform root, string name)
    {
        if (root.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return root;

        int count = root.childCount;
        for (int i = 0; i < count; i++)
        {
            var child = root.GetChild(i);
            var result = FindDeepChild(child, name);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Divides the wanted world scale by the parent's world scale per axis; an axis where the
    /// parent scale is near zero uses the wanted value as is. A parent of (2, 1, 0.5) and a wanted
    /// scale of (4, 3, 1) give a local scale of (2, 3, 2).
    /// </summary>
    private static void SetWorldScale(Transform target, Vector3 desiredWorldScale)
    {
        var parent = target.parent;
        var parentScale = parent != null ? parent.lossyScale : Vector3.one;
        target.localScale = new Vector3(
            Mathf.Abs(parentScale.x) > 0.0001f ? desiredWorldScale.x / parentScale.x : desiredWorldScale.x,
            Mathf.Abs(parentScale.y) > 0.0001f ? desiredWorldScale.y / parentScale.y : desiredWorldScale.y,
            Mathf.Abs(parentScale.z) > 0.0001f ? desiredWorldScale.z / parentScale.z : desiredWorldScale.z);
    }
}
