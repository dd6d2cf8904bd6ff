/*
 * Lets the player choose where an owned vehicle is teleported. Begin snapshots the vehicle's
 * visible meshes into shared static state. Update, run each frame, reads scroll and rotate input,
 * finds ground ahead, tests that spot for overlaps, and then places or cancels on a click. Draw
 * renders the snapshot as a tinted ghost at the candidate pose. End clears the session and leaves
 * a short message in an overlay hint that is built on first use.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace TalmeMex;

// Parks a ghost of the owned vehicle ahead of the player and teleports it there.
internal static class VehiclePlacer
{
    /// <summary>
    /// Placement distance from the player is in metres, clamped to 4–25, starting at 7 and moving 1
    /// per scrolled frame.
    /// </summary>
    private const float MinDistance = 4f;
    private const float MaxDistance = 25f;
    private const float StartDistance = 7f;
    private const float ScrollStep = 1f;
    private const float RotateSpeed = 120f;      // degrees per second
    private const float InputDelay = 0.25f;      // ignore the click that opened us

    /// <summary>
    /// One drawable part of the ghost: a shared mesh, how many submeshes to draw, and its transform
    /// relative to the vehicle.
    /// </summary>
    private sealed class Piece
    {
        public Mesh Mesh;
        public int SubMeshes;
        public Matrix4x4 Local; // part-local -> vehicle-local
    }

    private static LandVehicle _vehicle;
    private static float _distance;
    private static float _yaw;
    private static float _startTime;
    private static float _baseOffset;            // vehicle origin sits this far above its lowest point
    private static float _hintUntil;             // unscaled time at which to hide the hint; 0 = until closed
    private static Vector3 _half;                // oriented collision box half-extents
    private static Vector3 _scale;
    private static Vector3? _pose;               // origin position of the candidate; null = no ground
    /// <summary>
    /// Whether the collision box at _pose overlapped nothing but the vehicle itself; it only means
    /// something while _pose has a value.
    /// </summary>
    private static bool _clear;
    /// <summary>
    /// Set after an exception so that a failure repeating every frame is logged once; a frame that
    /// completes clears it.
    /// </summary>
    private static bool _failed;
    private static readonly List<Piece> Pieces = new();

    // Tinted copies of a transparent game material, built on first use.
    private static Material _okMat;
    private static Material _badMat;

    private static GameObject _hintCanvas;
    private static Text _hint;

    public static bool Active => null != _vehicle;

    /// <summary>
    /// End(null) closes any session and hides the hint at once. Dropping the tinted materials and
    /// hint objects makes the next use build them again.
    /// </summary>
    public static void Reset()
    {
        End(null);
        _badMat = null;
        _okMat = null;
        _hintCanvas = null;
        _hint = null;
    }

    /// <summary>
    /// Returns the message for the caller. The blocker, player and preview checks all run before
    /// _vehicle is set, so a refusal opens no session.
    /// </summary>
    public static string Begin(LandVehicle v)
    {
        var blocked = VehicleRecall.Blocker(v);
        if (null != blocked)
            return $"Can't recall: {blocked}.";
        if (null == Player.Local)
            return "Can't recall: no player.";

        Pieces.Clear();
        CollectPieces(v);
        if (Pieces.Count == 0)
            return "Can't recall: couldn't build a preview.";

        _vehicle = v;
        _distance = StartDistance;
        _startTime = Time.unscaledTime;
        _scale = v.transform.lossyScale;
        // Half-extents come from the vehicle's box size; a box shorter than 0.1 m falls back to 1
        // × 0.8 × 2.3.
        _half = Vector3.Scale(v.BoundingBoxDimensions, new Vector3(0.5f, 0.5f, 0.5f));
        if (_half.sqrMagnitude < 0.01f)
            _half = new Vector3(1f, 0.8f, 2.3f);

        // Face the way the camera looks, at the vehicle's own height above the ground.
        _baseOffset = VehicleRecall.OriginAboveBottom(v);
        // Placement starts facing the camera's heading, or the player's heading when there is no
        // main camera.
        _yaw = (Camera.main != null ? Camera.main.transform : Player.Local.transform).eulerAngles.y;
        ClosePhone();
        ShowHint(HintText());
        DriftMod.Log.Msg($"Placing {VehicleTracker.DisplayName(v)}: {Pieces.Count} mesh part(s) in the preview.");
        return "Place it with left click.";
    }

    public static void Update()
    {
        // The timed hint is hidden here even with no session open, because End starts its
        // countdown after _vehicle is cleared.
        if (_hint != null && !Active && _hintUntil > 0f && Time.unscaledTime > _hintUntil)
        {
            SetHintVisible(false);
            _hintUntil = 0f;
        }
        if (!Active)
            return;

        try
        {
        // A vehicle that becomes occupied or destroyed during placement ends the session.
        if (null == _vehicle || VehicleRecall.Blocker(_vehicle) != null)
        {
            End("Recall cancelled: the vehicle is busy.");
            return;
        }

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        // Clicks in the first 0.25 s are ignored, but distance, rotation and pose still update, so
        // the ghost follows from the first frame.
        bool ready = Time.unscaledTime - _startTime > InputDelay;

        if (mouse != null)
        {
            float scroll = mouse.scroll.ReadValue().y;
            // Any scroll in a frame counts as one step whatever its size: at 7 m, one notch up
            // gives 8, and the clamp stops at 4 and 25.
            if (scroll > 0.01f) _distance += ScrollStep;
            else if (scroll < -0.01f) _distance -= ScrollStep;
            _distance = Mathf.Clamp(_distance, MinDistance, MaxDistance);
        }

        if (keyboard != null)
        {
            // Right minus left gives -1, 0 or 1. Holding one key turns 120 degrees per second of
            // unscaled time, about 2 degrees per frame at 60 fps.
            float spin = (keyboard[DriftMod.Cfg.RotateRightKey].isPressed ? 1f : 0f)
                       - (keyboard[DriftMod.Cfg.RotateLeftKey].isPressed ? 1f : 0f);
            _yaw += spin * RotateSpeed * Time.unscaledDeltaTime;
        }

        UpdatePose();

        if (!ready)
            return;

        if ((mouse != null && mouse.rightButton.wasPressedThisFrame)
            || (keyboard != null && keyboard.backspaceKey.wasPressedThisFrame))
        {
            End("Recall cancelled.");
            return;
        }

        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            // A refused click keeps the session open and puts the reason before the controls. That
            // hint stays up until replaced, because ShowHint clears the timeout.
            if (_pose == null)
                ShowHint("No ground there - aim at the road.\n" + HintText());
            else if (!_clear)
                ShowHint("Something's in the way.\n" + HintText());
            else
            {
                var v = _vehicle;
                var pos = _pose.Value;
                var rot = Quaternion.Euler(0f, _yaw, 0f);
                // Placement uses the pose and clear result that UpdatePose computed earlier in
                // this same frame.
                VehicleRecall.Place(v, pos, rot);
                DriftMod.Log.Msg($"Recalled {VehicleTracker.DisplayName(v)} to {pos.x:0}, {pos.y:0}, {pos.z:0}.");
                End($"{VehicleTracker.DisplayName(v)} placed.");
            }
        }
        _failed = false;
        }
        catch (System.Exception e)
        {
            // Any exception ends the session, and the full exception is logged only for the first
            // failure in a row.
            if (!_failed)
                DriftMod.Log.Error($"Vehicle placement failed: {e}");
            _failed = true;
            End("Recall failed (see the log).");
        }
    }

    /// <summary>
    /// Graphics.DrawMesh draws for a single frame, so this must be called every frame. Nothing
    /// shows when there is no ground under the aim point or no usable transparent material.
    /// </summary>
    public static void Draw()
    {
        if (!Active || _pose == null)
            return;
        var material = _clear ? OkMaterial() : BadMaterial();
        if (null == material)
            return;

        // The ghost carries only yaw and the vehicle's world scale captured at Begin; each piece's
        // own offset comes from its Local matrix.
        var world = Matrix4x4.TRS(_pose.Value, Quaternion.Euler(0f, _yaw, 0f), _scale);
        for (int p = 0; p < Pieces.Count; p++)
        {
            var piece = Pieces[p];
            var m = world * piece.Local;
            for (int s = 0; s < piece.SubMeshes; s++)
                Graphics.DrawMesh(piece.Mesh, m, material, 0, null, s, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }
    }

    private static void UpdatePose()
    {
        var cam = Camera.main != null ? Camera.main.transform : Player.Local.transform;
        // Aims along the camera's flattened heading. Looking straight up or down flattens that to
        // almost zero, so the camera's up vector supplies the heading instead.
        var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.ProjectOnPlane(cam.up, Vector3.up);
        forward.Normalize();

        var aim = Player.Local.transform.position + forward * _distance;
        if (!VehicleRecall.Ground(aim, out float groundY))
        {
            _pose = null;
            _clear = false;
            return;
        }

        // Example with ground at 10 and the origin 0.5 above the vehicle's bottom: the origin goes
        // to 10.8, so the bottom hangs 0.3 above ground. The box centre is then 10.35 plus
        // half-height, which puts its bottom 0.05 higher than the vehicle's.
        var pos = new Vector3(aim.x, groundY + _baseOffset + 0.3f, aim.z);
        var rot = Quaternion.Euler(0f, _yaw, 0f);
        var box = pos - Vector3.up * _baseOffset + Vector3.up * (_half.y + 0.05f);

        _pose = pos;
        _clear = VehicleRecall.Clear(box, _half, rot, _vehicle);
    }

    /// <summary>
    /// A null message hides the hint at once. Otherwise the message shows for 1.5 s, and the
    /// timeout is set after ShowHint because ShowHint resets it to 0.
    /// </summary>
    private static void End(string message)
    {
        _vehicle = null;
        _pose = null;
        Pieces.Clear();
        if (message != null)
        {
            ShowHint(message);
            _hintUntil = Time.unscaledTime + 1.5f;
        }
        else
        {
            SetHintVisible(false);
        }
    }

    private static string HintText()
        => $"Left click: place   Scroll: closer / further   {DriftMod.Cfg.RotateLeftKey} / {DriftMod.Cfg.RotateRightKey}: rotate   Right click: cancel";

    // One piece per enabled mesh renderer, skipping those listed in LOD 1 and up:
    // they are the same body, simpler.
    private static void CollectPieces(LandVehicle v)
    {
        // Instance ids are gathered across every LOD group; level 0 is skipped, so its renderers
        // stay eligible.
        var hidden = new HashSet<int>();
        var groups = v.GetComponentsInChildren<LODGroup>(false);
        for (int g = 0; g < groups.Length; g++)
        {
            var lods = groups[g].GetLODs();
            for (int i = 1; i < lods.Length; i++)
            {
                var rendererList = lods[i].renderers;
                if (null == rendererList)
                    continue;
                for (int r = 0; r < rendererList.Length; r++)
                {
                    if (null != rendererList[r])
                        hidden.Add(rendererList[r].GetInstanceID());
                }
            }
        }

        var toLocal = v.transform.worldToLocalMatrix;
        var renderers = v.GetComponentsInChildren<MeshRenderer>(false);
        for (int r = 0; r < renderers.Length; r++)
        {
            var mr = renderers[r];
            if (mr == null || !mr.enabled || hidden.Contains(mr.GetInstanceID()))
                continue;
            var filter = mr.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
                continue;

            // Relative to the vehicle's origin, so the preview turns with the yaw.
            var local = toLocal * mr.transform.localToWorldMatrix;

            // A mesh that reports no submeshes is still drawn once, as submesh 0.
            Pieces.Add(new Piece
            {
                Mesh = mesh,
                SubMeshes = Mathf.Max(1, mesh.subMeshCount),
                Local = local,
            });
        }
    }

    // Close any open phone app and the phone itself, so the world is in view while placing.
    private static void ClosePhone()
    {
        try
        {
            // Without a phone this does nothing, and any failure is only logged, so placement goes
            // ahead either way.
            if (!PlayerSingleton<Phone>.InstanceExists)
                return;
            var phone = PlayerSingleton<Phone>.Instance;
            phone.RequestCloseApp();
            if (phone.IsOpen)
                phone.SetIsOpen(false);
        }
        catch (System.Exception e) { DriftMod.Log.Warning($"Closing the phone for placement failed: {e.Message}"); }
    }

    /// <summary>
    /// Each tint is built on first use. A null result from Hologram is not stored, so the next call
    /// tries again.
    /// </summary>
    private static Material OkMaterial() => _okMat ?? (_okMat = Hologram(new Color(0.2f, 0.9f, 1f, 0.35f)));
    private static Material BadMaterial() => _badMat ?? (_badMat = Hologram(new Color(1f, 0.25f, 0.2f, 0.35f)));

    private static Material _glass;

    // A copy of a transparent URP Lit material from the scene, stripped of its
    // textures and tinted: a hologram.
    private static Material Hologram(Color tint)
    {
        // Returning null here leaves Draw with nothing to draw.
        var glass = FindGlass();
        if (null == glass)
        {
            DriftMod.Log.Warning("No transparent material found for the recall hologram; it won't be drawn.");
            return null;
        }

        var m = new Material(glass) { name = $"{nameof(TalmeMex)} Hologram" };

        // Only the colour shows through.
        foreach (var prop in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_SpecGlossMap" })
        {
            if (m.HasProperty(prop))
                m.SetTexture(prop, null);
        }
        m.DisableKeyword("_NORMALMAP");

        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", tint);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // Emission repeats the tint at 60%: the ok tint gives (0.12, 0.54, 0.6) with alpha
            // 0.6, since the multiply scales alpha too.
            m.SetColor("_EmissionColor", new Color(tint.r, tint.g, tint.b, 1f) * 0.6f);
        }
        return m;
    }

    /// <summary>
    /// Picks the first material in the scene that uses the URP Lit shader with the transparent
    /// surface keyword, and caches it for both tints; null if none is found.
    /// </summary>
    private static Material FindGlass()
    {
        if (null != _glass)
            return _glass;
        var renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
        for (int i = 0; i < renderers.Length && null == _glass; i++)
        {
            var materials = renderers[i] != null ? renderers[i].sharedMaterials : null;
            if (materials == null) continue;
            for (int m = 0; m < materials.Length; m++)
            {
                var mat = materials[m];
                if (mat == null || mat.shader == null || mat.shader.name != "Universal Render Pipeline/Lit")
                    continue;
                if (!mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
                    continue;
                _glass = mat;
                DriftMod.Log.Msg($"Recall hologram uses a copy of '{mat.name}'.");
                break;
            }
        }
        return _glass;
    }

    private static void ShowHint(string text)
    {
        // With no font, EnsureHint creates nothing and the text is dropped; a later call tries
        // again.
        EnsureHint();
        if (null == _hint)
            return;
        _hint.text = text;
        _hintUntil = 0f;
        SetHintVisible(true);
    }

    private static void SetHintVisible(bool on)
    {
        // Toggles only on a change, and does nothing before the canvas exists.
        if (_hintCanvas != null && _hintCanvas.activeSelf != on)
            _hintCanvas.SetActive(on);
    }

    private static void EnsureHint()
    {
        if (_hint != null)
            return;

        // Any existing text gives us a font to reuse - no need to hunt by name.
        Font font = null;
        var texts = UnityEngine.Object.FindObjectsOfType<Text>();
        for (int i = 0; i < texts.Length && null == font; i++)
        {
            if (null != texts[i] && null != texts[i].font)
                font = texts[i].font;
        }
        if (null == font)
            return;

        _hintCanvas = new GameObject($"{nameof(TalmeMex)} PlacementHint");
        var canvas = _hintCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 500 draws the overlay above screen-space canvases with lower orders.
        canvas.sortingOrder = 500;
        var scaler = _hintCanvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The sizes below are in 1920×1080 reference pixels and scale with the screen.
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        var go = new GameObject("Hint");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(_hintCanvas.transform, false);
        // Anchored at the bottom centre, the 1400 × 90 box sits 120 px up and grows upward from
        // its pivot.
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, 120f);
        rt.sizeDelta = new Vector2(1400f, 90f);

        _hint = go.AddComponent<Text>();
        _hint.font = font;
        _hint.fontSize = 26;
        _hint.alignment = TextAnchor.LowerCenter;
        _hint.color = Color.white;
        // It is not a raycast target, so it never takes clicks from the game's UI.
        _hint.raycastTarget = false;

        // Readable over the road and over the sky.
        var shadow = go.AddComponent<UnityEngine.UI.Outline>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
        shadow.effectDistance = new Vector2(2f, -2f);
    }
}
