using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using ScheduleIArcade.Utils;
using UnityEngine;

#if IL2CPP
using Il2CppInterop.Runtime;
#endif

namespace ScheduleIArcade.Services;

/// <summary>
/// Makes the fully authored arcade TV and stand-up cabinets tracked, movable variation props.
/// </summary>
internal sealed class ArcadeCustomAssetPlacementService : IDisposable
{
    private const float PickupDistance = 2.35f;
    private const float GridSnap = 0.5f;
    // The "Round Floor - Top Surface" carpet/floor mesh top, in raw magnified-room
    // rendered space.
    private const float FloorY = 0.044f;

    private static readonly (string RootName, string DisplayName)[] AssetMarkers =
    {
        ("ARCADE_CABINET_TV", "Arcade TV"),
        ("ARCADE_CABINET_01", "Stand-up Arcade 1"),
        ("ARCADE_CABINET_02", "Stand-up Arcade 2"),
        ("Pinball Machine 01", "Pinball Machine 1"),
        ("Pinball Machine 02", "Pinball Machine 2"),
        ("Pinball Machine 03", "Pinball Machine 3"),
        ("Pinball Machine 04", "Pinball Machine 4"),
        ("ARCADE_CABINET_PACMAN", "Pac-Man Cocktail Table"),
        ("Air Hockey", "Air Hockey Table")
    };

    private sealed class MovableAsset
    {
        public MovableAsset(Transform root, string displayName, Bounds localBounds)
        {
            Root = root;
            DisplayName = displayName;
            LocalBounds = localBounds;
        }

        public Transform Root { get; }
        public string DisplayName { get; }
        public Bounds LocalBounds { get; }
    }

    private readonly ArcadeLocationService _location;
    private readonly Func<bool> _isInsideArcade;
    private readonly Func<bool> _isPlaying;
    private readonly Func<bool> _isLookingAtCabinet;
    private readonly List<MovableAsset> _assets = new();

    private MovableAsset _activeAsset;  // the one machine currently in hand
    private MovableAsset _lookedAtAsset;
    private GameObject _ghost;
    private Material _validGhostMaterial;
    private Material _invalidGhostMaterial;
    private Texture2D _hudIcon;

    private bool _assetsInitialized;
    private bool _insideArcade;
    private bool _cabinetPromptActive;
    private bool _insideStateFailureLogged;
    private bool _carrying;
    private bool _validPlacement;
    private float _localYaw;
    private Vector3 _pickupPosition;
    private Quaternion _pickupRotation;

    public ArcadeCustomAssetPlacementService(
        ArcadeLocationService location,
        Func<bool> isInsideArcade,
        Func<bool> isPlaying,
        Func<bool> isLookingAtCabinet)
    {
        _location = location;
        _isInsideArcade = isInsideArcade;
        _isPlaying = isPlaying;
        _isLookingAtCabinet = isLookingAtCabinet;
    }

    public void Tick()
    {
        if (_location.RoomInstance == null || !_location.UsingRawScene)
        {
            _insideArcade = false;
            return;
        }

        if (!_assetsInitialized)
            InitializeAssets();

        if (_assets.Count == 0)
            return;

        try
        {
            _insideArcade = _isInsideArcade();
            _insideStateFailureLogged = false;
        }
        catch (Exception ex)
        {
            _insideArcade = false;
            if (!_insideStateFailureLogged)
            {
                _insideStateFailureLogged = true;
                MelonLogger.Warning(
                    "Custom arcade furniture paused because the arcade-presence callback was unavailable: "
                    + ex.Message);
            }
        }
        if (!_insideArcade)
        {
            _cabinetPromptActive = false;
            _lookedAtAsset = null;
            if (_carrying)
                CancelPlacement();
            return;
        }

        _cabinetPromptActive = _isLookingAtCabinet();

        if (_carrying)
        {
            UpdatePlacement();
            return;
        }

        _lookedAtAsset = _isPlaying() ? null : ResolveLookedAtAsset();

        // F = pick up the looked-at machine (no visible in-world prompt — the cabinet
        // is a 3-D model, not a labelled button).
        if (_lookedAtAsset != null && Input.GetKeyDown(KeyCode.F))
            PickUp(_lookedAtAsset);
    }

    private void InitializeAssets()
    {
        _assetsInitialized = true;

        if (_location.RoomInstance == null)
            return;

        foreach (var (rootName, displayName) in AssetMarkers)
        {
            // Find the exact cabinet root anywhere in the imported prefab with a
            // depth-first search, so any layout that keeps this root name works.
            var root = FindDeepChild(_location.RoomInstance.transform, rootName);
            if (root == null)
                continue;

            if (!TryCalculateLocalBounds(root, out var bounds))
                continue;

            _assets.Add(new MovableAsset(root, displayName, bounds));
        }

        MelonLogger.Msg(
            $"Custom arcade furniture initialized: {_assets.Count} movable cabinet/machine asset(s), " +
            "each with HUD tracking and a placement ghost.");
    }

    private MovableAsset ResolveLookedAtAsset()
    {
        var cam = Camera.main;
        if (cam == null)
            return null;

        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, PickupDistance))
            return null;

        var t = hit.collider.transform;
        while (t != null)
        {
            for (int i = 0; i < _assets.Count; i++)
            {
                if (_assets[i].Root == t && t.gameObject.activeInHierarchy)
                    return _assets[i];
            }
            t = t.parent;
        }

        return null;
    }

    private void PickUp(MovableAsset asset)
    {
        if (_location.RoomInstance == null)
            return;

        _activeAsset = asset;
        _pickupPosition = asset.Root.localPosition;
        _pickupRotation = asset.Root.localRotation;
        _localYaw = NormalizeYaw(asset.Root.localEulerAngles.y);

        RebuildGhost(asset);
        if (_ghost == null)
        {
            _activeAsset = null;
            return;
        }

        _carrying = true;
        _lookedAtAsset = null;
        asset.Root.gameObject.SetActive(false);
        _ghost.SetActive(true);
        UpdatePlacementGhost();

        MelonLogger.Msg(
            $"Picked up custom '{asset.DisplayName}' (HUD quantity=1); " +
            "full-model placement ghost enabled.");
    }

    private void UpdatePlacement()
    {
        if (_activeAsset == null || _ghost == null)
        {
            CancelPlacement();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Q))
            _localYaw = NormalizeYaw(_localYaw - 90f);
        if (Input.GetKeyDown(KeyCode.E))
            _localYaw = NormalizeYaw(_localYaw + 90f);

        UpdatePlacementGhost();

        if (Input.GetMouseButtonDown(0) && _validPlacement)
        {
            Place();
            return;
        }

        if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            CancelPlacement();
    }

    private void UpdatePlacementGhost()
    {
        if (_ghost == null || _activeAsset == null || _location.RoomInstance == null)
            return;

        // Snap in the room root's local space.
        var room = _location.RoomInstance.transform;
        var cam = Camera.main;
        if (cam == null)
            return;

        var target = cam.transform.position + (cam.transform.forward * 2.65f);
        if (Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 5f))
            target = hit.point;

        var localTarget = room.InverseTransformPoint(target);
        localTarget.x = Mathf.Round(localTarget.x / GridSnap) * GridSnap;
        localTarget.z = Mathf.Round(localTarget.z / GridSnap) * GridSnap;
        localTarget = SnapFlushToNearbyWall(_activeAsset, localTarget, _localYaw);
        localTarget.y = FloorY - _activeAsset.LocalBounds.min.y;

        _ghost.transform.localPosition = localTarget;
        _ghost.transform.localRotation = Quaternion.Euler(0f, _localYaw, 0f);

        _validPlacement = IsValidPlacement(_activeAsset, localTarget, _localYaw);
        ApplyGhostMaterial(_validPlacement ? _validGhostMaterial : _invalidGhostMaterial);
    }


    // Use the machine's own transformed footprint, not a convenient cabinet width.
    // This is what prevents the wide Air Hockey table and the rear stand-up cabinets
    // from dipping into the corner wall.
    private static Vector3 SnapFlushToNearbyWall(
        MovableAsset asset, Vector3 rootPosition, float localYaw)
    {
        var corners = GetFootprintCorners(asset.LocalBounds, rootPosition, localYaw);

        float minX = corners.Min(c => c.x);
        float maxX = corners.Max(c => c.x);
        float minZ = corners.Min(c => c.z);
        float maxZ = corners.Max(c => c.z);
        float best = float.PositiveInfinity;
        Vector3 correction = Vector3.zero;

        void Consider(float gap, Vector3 wallCorrection)
        {
            float distance = Mathf.Abs(gap);
            if (distance <= 0.46f && distance < best)
            {
                best = distance;
                correction = wallCorrection;
            }
        }

        // Fixed axis planes: rear wall, front wall, and both straight side walls.
        // Use 1.5 cm of picker-safe visible clearance over the wall-finish radius.
        if (rootPosition.z < -2.766f)
            Consider(minZ - (-4.016f), Vector3.forward * (0.015f - (minZ - (-4.016f))));
        if (rootPosition.z > 2.766f && rootPosition.x > -1.526f)
            Consider(4.016f - maxZ, Vector3.forward * (4.016f - maxZ - 0.015f));
        if (rootPosition.x > 1.935f)
            Consider(3.185f - maxX, Vector3.right * (3.185f - maxX - 0.015f));
        if (rootPosition.x < -1.935f && rootPosition.z < 2.6269999f)
            Consider(minX - (-3.185f), Vector3.right * (0.015f - (minX - (-3.185f))));

        // Diagonal wall has an exact supporting line. Use the machine's extreme
        // outward footprint corner; hitbox noise cannot move the target.
        Vector2 diagonalStart = new Vector2(-3.185f, 2.0770001f);
        Vector2 diagonalDirection = new Vector2(-0.976f, 4.016f) - diagonalStart;
        float amount = Vector2.Dot(
            new Vector2(rootPosition.x, rootPosition.z) - diagonalStart,
            diagonalDirection) / diagonalDirection.sqrMagnitude;
        if (amount >= -0.15f && amount <= 1.15f)
        {
            var normal = new Vector2(diagonalDirection.y, -diagonalDirection.x).normalized;
            float signedDistance = float.PositiveInfinity;
            for (int i = 0; i < corners.Length; i++)
            {
                float value = Vector2.Dot(
                    new Vector2(corners[i].x, corners[i].z) - diagonalStart,
                    normal);
                signedDistance = Mathf.Min(signedDistance, value);
            }
            Consider(
                signedDistance,
                new Vector3(normal.x, 0f, normal.y) * (0.015f - signedDistance));
        }

        return rootPosition + correction;
    }

    private static Vector3[] GetFootprintCorners(
        Bounds bounds, Vector3 rootPosition, float localYaw)
    {
        var rotation = Quaternion.Euler(0f, localYaw, 0f);
        return new[]
        {
            rootPosition + rotation * new Vector3(bounds.min.x, 0f, bounds.min.z),
            rootPosition + rotation * new Vector3(bounds.min.x, 0f, bounds.max.z),
            rootPosition + rotation * new Vector3(bounds.max.x, 0f, bounds.min.z),
            rootPosition + rotation * new Vector3(bounds.max.x, 0f, bounds.max.z),
        };
    }

    private bool IsValidPlacement(MovableAsset asset, Vector3 localPosition, float localYaw)
    {
        if (_location.RoomInstance == null)
            return false;

        var bounds = asset.LocalBounds;
        var rotation = Quaternion.Euler(0f, localYaw, 0f);

        // All four transformed floor corners must remain inside the finished polygon.
        foreach (var corner in GetFootprintCorners(bounds, localPosition, localYaw))
        {
            if (!IsInsideFinishedFootprint(corner))
                return false;
        }

        var room = _location.RoomInstance.transform;
        var boxCenter = room.TransformPoint(
            localPosition + (rotation * bounds.center));
        // Tiny 0.025 m interior inset avoids rejecting flush wall/floor corners.
        // Use a slightly inset box to avoid false positives where the cabinet meets
        // the floor or wall exactly. Overlap checks remain conservative because any
        // furniture/wall collider inside the box rejects the placement.
        var halfExtents = bounds.extents;
        halfExtents.x = Mathf.Max(0.08f, halfExtents.x - 0.025f);
        halfExtents.y = Mathf.Max(0.08f, halfExtents.y - 0.025f);
        halfExtents.z = Mathf.Max(0.08f, halfExtents.z - 0.025f);
        var hits = Physics.OverlapBox(
            boxCenter,
            halfExtents,
            room.rotation * rotation,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);

        foreach (var collider in hits)
        {
            if (collider == null || !collider.enabled)
                continue;

            var hitTransform = collider.transform;
            if (!hitTransform.IsChildOf(room))
                continue;

            // Ignore the ghost's own machine colliders if enabled.
            if (_ghost != null && hitTransform.IsChildOf(_ghost.transform))
                continue;

            // Architecture is supplied by corner snapping/footprint rejection. The box
            // is an additional tolerant check against desks, structural FBX detritus
            // and imported arcade props.
            if (IsRoomArchitecture(hitTransform, room))
                continue;
            return false;
        }

        return true;
    }

    private static bool IsInsideFinishedFootprint(Vector3 point)
    {
        // This is the actual beveled, round-cornered floor polygon. A machine is
        // rejected when any footprint corner reaches outside this mesh —
        // including a nearby round-corner diagonal.
        if (point.x < -3.17f || point.x > 3.17f || point.z < 0f - 4.001f || point.z > 4.001f)
            return false;

        if (point.z <= 2.0770001f)
            return true;

        float t = Mathf.InverseLerp(2.0770001f, 4.016f, point.z);
        // Match the fixed corner-wall plane, not the raw floor edge. This leaves
        // both a collision skin and a 1.5 cm picker-safe visible clearance.
        float minimumX = Mathf.Lerp(-3.185f, -0.976f, t);
        return point.x >= minimumX + 0.015f;
    }

    private static bool IsRoomArchitecture(Transform transform, Transform room)
    {
        // Room shell pieces (floor, ceiling, walls and trim) are matched by name;
        // walls are bounded separately by their fixed planes/diagonal and every
        // footprint corner must stay inside the real floor polygon.
        for (var parent = transform; parent != null && parent != room; parent = parent.parent)
        {
            var name = parent.name;
            if (name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Ceiling", StringComparison.OrdinalIgnoreCase) >= 0
                || name.StartsWith("RawArcade_Collision_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("RawArcade_Wall_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Arcade_Baseboard", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Arcade_Crown", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Arcade_Corner", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Enviorment", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void Place()
    {
        if (_activeAsset == null || _ghost == null)
            return;

        var asset = _activeAsset;
        asset.Root.position = _ghost.transform.position;
        asset.Root.rotation = _ghost.transform.rotation;
        asset.Root.gameObject.SetActive(true);
        _ghost.SetActive(false);

        _carrying = false;
        _validPlacement = false;
        _activeAsset = null;
        Physics.SyncTransforms();

        MelonLogger.Msg(
            $"Placed custom '{asset.DisplayName}' at local {asset.Root.localPosition}, " +
            $"yaw={_localYaw:0}; cabinet/game identity preserved.");
    }

    private void CancelPlacement()
    {
        string name = _activeAsset?.DisplayName ?? "custom arcade asset";
        if (_activeAsset != null)
        {
            _activeAsset.Root.localPosition = _pickupPosition;
            _activeAsset.Root.localRotation = _pickupRotation;
            _activeAsset.Root.gameObject.SetActive(true);
        }

        if (_ghost != null)
            _ghost.SetActive(false);

        _carrying = false;
        _validPlacement = false;
        _activeAsset = null;
        Physics.SyncTransforms();

        MelonLogger.Msg($"Cancelled '{name}' placement; restored its previous position.");
    }


    private void RebuildGhost(MovableAsset asset)
    {
        if (_location.RoomInstance == null)
            return;

        if (_validGhostMaterial == null)
        {
            _validGhostMaterial = CreateGhostMaterial(
                new Color(0.15f, 1f, 0.4f, 0.48f), "ScheduleIArcade_M_ValidPlacementGhost");
        }
        if (_invalidGhostMaterial == null)
        {
            _invalidGhostMaterial = CreateGhostMaterial(
                new Color(1f, 0.12f, 0.18f, 0.48f), "ScheduleIArcade_M_InvalidPlacementGhost");
        }

        if (_ghost != null)
            UnityEngine.Object.Destroy(_ghost);

        _ghost = UnityEngine.Object.Instantiate(
            asset.Root.gameObject,
            _location.RoomInstance.transform,
            false);
        _ghost.name = "ARCADE_CUSTOM_ASSET_PLACEMENT_GHOST";

        // Keep built-in game triggers/logic on the real object only. The clone is a
        // visual-only projection.
        foreach (var collider in _ghost.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var light in _ghost.GetComponentsInChildren<Light>(true))
            light.enabled = false;

        ApplyGhostMaterial(_validGhostMaterial);
        _ghost.SetActive(false);
    }

    private void ApplyGhostMaterial(Material material)
    {
        if (_ghost == null || material == null)
            return;

        foreach (var renderer in _ghost.GetComponentsInChildren<Renderer>(true))
            renderer.sharedMaterial = material;
    }

    private static Material CreateGhostMaterial(Color color, string name)
    {
        var shader = Shader.Find("Universal Render Pipeline/Unlit")
                     ?? Shader.Find("Unlit/Color")
                     ?? Shader.Find("Standard");
        if (shader == null)
            throw new InvalidOperationException("Could not find a shader for the custom placement ghost.");

        var material = new Material(shader)
        {
            name = name,
            renderQueue = 3000
        };

        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color"))
            material.SetColor("_Color", color);
        if (material.HasProperty("_Surface"))
            material.SetFloat("_Surface", 1f); // transparent
        if (material.HasProperty("_SrcBlend"))
            material.SetFloat("_SrcBlend", 5f);
        if (material.HasProperty("_DstBlend"))
            material.SetFloat("_DstBlend", 10f);
        if (material.HasProperty("_ZWrite"))
            material.SetFloat("_ZWrite", 0f);

        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_ALPHABLEND_ON");
        return material;
    }

    public void OnGUI()
    {
        if (!_insideArcade)
            return;

        if (_lookedAtAsset != null && !_carrying)
        {
            // Prompt yields to the higher-priority button/cabinet prompts.
            if (_cabinetPromptActive)
                return;

            ArcadePromptUi.DrawCard(
                $"{_lookedAtAsset.DisplayName.ToUpperInvariant()}",
                "PRESS [F]  PICK UP & MOVE",
                "Close-range only — placement snaps flush to floors and walls.",
                132f, new Color(0.18f, 1f, 0.42f, 1f));

            return;
        }

        if (!_carrying || _activeAsset == null)
            return;

        ArcadePromptUi.DrawCard(
            $"CARRYING  1 × {_activeAsset.DisplayName.ToUpperInvariant()}",
            _validPlacement ? "GREEN GHOST — LEFT CLICK TO PLACE" : "RED GHOST — MOVE TO A CLEAR SPACE",
            "The placement grid snaps the machine flush to the floor or nearby wall.",
            220f, _validPlacement
                ? new Color(0.18f, 1f, 0.42f, 1f)
                : new Color(1f, 0.20f, 0.28f, 1f));
        ArcadePromptUi.DrawCard(
            "PLACEMENT CONTROLS",
            "[Q] / [E] ROTATE   •   RIGHT CLICK / ESC CANCEL",
            "The held item remains tracked as one arcade machine.",
            132f, new Color(0.10f, 0.75f, 1f, 1f));
    }

    private void EnsureHudIcon()
    {
        if (_hudIcon != null)
            return;

        const int size = 48;
        _hudIcon = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "ScheduleIArcade_CustomMachineInventoryIcon",
            filterMode = FilterMode.Point
        };

        var pixels = new Color32[size * size];
        Array.Fill(pixels, new Color32(0, 0, 0, 0));
        for (int y = 7; y < 42; y++)
        {
            for (int x = 8; x < 40; x++)
            {
                bool outline = x < 11 || x >= 37 || y < 10 || y >= 39;
                pixels[y * size + x] = outline
                    ? new Color32(22, 28, 45, 255)
                    : new Color32(20, 225, 255, 255);
            }
        }
        // A simple magenta chip-like machine marker for the inventory tile.
        for (int y = 15; y < 31; y++)
            for (int x = 14; x < 34; x++)
                pixels[y * size + x] = new Color32(255, 42, 132, 255);

        _hudIcon.SetPixels32(pixels);
        _hudIcon.Apply(false, false);
    }

    private static bool TryCalculateLocalBounds(Transform root, out Bounds localBounds)
    {
        bool found = false;
        localBounds = new Bounds(Vector3.zero, Vector3.zero);

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                continue;

            var b = renderer.bounds;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        var corner = b.center + Vector3.Scale(
                            b.extents,
                            new Vector3(sx, sy, sz));
                        var local = root.InverseTransformPoint(corner);
                        if (!found)
                        {
                            localBounds = new Bounds(local, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(local);
                        }
                    }
                }
            }
        }

        return found;
    }

    private static float NormalizeYaw(float yaw)
    {
        yaw %= 360f;
        return yaw < 0f ? yaw + 360f : yaw;
    }

    private static Transform FindDeepChild(Transform root, string name)
    {
        if (root.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            var match = FindDeepChild(root.GetChild(i), name);
            if (match != null)
                return match;
        }

        return null;
    }

    public void Dispose()
    {
        if (_carrying)
            CancelPlacement();

        if (_ghost != null)
            UnityEngine.Object.Destroy(_ghost);

        if (_validGhostMaterial != null)
            UnityEngine.Object.Destroy(_validGhostMaterial);
        if (_invalidGhostMaterial != null)
            UnityEngine.Object.Destroy(_invalidGhostMaterial);
        if (_hudIcon != null)
            UnityEngine.Object.Destroy(_hudIcon);

        _assets.Clear();
        _ghost = null;
        _validGhostMaterial = null;
        _invalidGhostMaterial = null;
        _hudIcon = null;
        _activeAsset = null;
        _lookedAtAsset = null;
        _assetsInitialized = false;
    }
}
