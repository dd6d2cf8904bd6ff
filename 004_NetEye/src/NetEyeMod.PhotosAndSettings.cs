/*
 * Drives the photo browser, the full-size photo viewer and the settings screen of the phone app,
 * and declares most of the mod's shared state plus a slice of the Steam lobby camera sync. Grid
 * thumbnails load lazily, a few per tick, while no photo is open. Opening a photo hides the grid
 * and builds a viewer sized to the image, and closing it destroys that viewer and shows the grid
 * again. Deleting a photo and resetting settings both need two taps within four seconds. Every
 * settings stepper clamps its value, writes it to its MelonPreferences entry and saves at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.ItemFramework;

namespace NetEye;

public sealed partial class NetEyeMod : MelonMod
{
    /// <summary>
    /// Only runs on the photos screen with no viewer open. Each call walks the tiles in order and
    /// attempts at most two unloaded ones, so ten tiles take five calls to fill.
    /// </summary>
    private void UiTickPhotos()
    {
        if (_currentScreen != "photos" || _uiPhotoView != null) return;
        if (_uiPhotoTiles.Count == 0) return;
        int loads = 0;
        foreach (NetEyeMod.UiPhotoTile tl in _uiPhotoTiles)
        {
            if (tl.Loaded) continue;
            // The tile is marked before the attempt. A thumb that throws or comes back null leaves
            // its placeholder showing and is never retried.
            tl.Loaded = true;
            Texture2D tex = null;
            try { if (tl.P != null) tex = GetPhotoThumb(tl.P); } catch { }
            // Only a real texture replaces the placeholder. UiCover sizes the image to the tile's
            // W and H before the image is shown and the placeholder hidden.
            if (tex != null && tl.Raw != null)
            {
                tl.Raw.texture = tex;
                UiCover(tl.Raw, tl.W, tl.H);
                tl.Raw.gameObject.SetActive(true);
                if (tl.Ph != null) tl.Ph.SetActive(false);
            }
            // Counts attempts, not successes, so failed loads also use up the per-call budget.
            if (++loads >= 2) break;
        }
    }
    /// <summary>
    /// Any earlier viewer is closed first so its full-size texture is destroyed. The grid is hidden
    /// and the delete button is disarmed. The file on disk is decoded at full size, and if that
    /// fails the cached thumbnail is used instead; with neither, a placeholder icon is drawn.
    /// </summary>
    private void UiOpenPhotoView(NetEyeMod.PhotoInfo p)
    {
        if (_screenHolder == null || p == null) return;
        UiClosePhotoView();
        _uiPhotoView = p;
        if (_uiPhotoGrid != null) _uiPhotoGrid.SetActive(false);
        _uiPhotoDelArmed = false; _uiPhotoDelUntil = 0;
        Texture tex = null;
        try
        {
            if (!string.IsNullOrEmpty(p.Path) && File.Exists(p.Path))
            {
                byte[] bytes = File.ReadAllBytes(p.Path);
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image's dimensions.
                Texture2D full = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                full.filterMode = FilterMode.Bilinear;
                // Only the decoded full-size texture goes into _uiPhotoFull, so closing the viewer
                // destroys it. A thumbnail fallback is left to the thumb cache.
                if (ImageConversion.LoadImage(full, bytes))
                { _uiPhotoFull = full; tex = full; }
                else UnityEngine.Object.Destroy(full);
            }
        }
        catch (Exception e) { if (_dbg) MelonLogger.Warning("[NetEye] Photo load: " + e.Message); }
        // Reached when the path is empty, the file is missing, decoding fails or reading throws.
        if (tex == null)              // fall back to the cached thumb
        {
            try { tex = GetPhotoThumb(p); } catch { }
        }
        // `back | timestamp · name | trash` on one strip; image size follows its aspect.
        GameObject view = NeKit.Px(_screenHolder, "PhotoView", 0, 0, 1177f, 539f);
        NeKit.Img(view, NeKit.T.Bg, false, true);
        _uiPhotoViewGo = view;
        NeKit.IconBtn(view.transform, "PhotoBack", 0, 0, 60, 50, "back", NeKit.T.SurfaceRaised, NeKit.T.Text, UiClosePhotoView);
        NeKit.TxtPx(view.transform, "Name", UiPhotoTime(p) + "   |   " + p.Name, 74, 0, 803, 50, 18, NeKit.T.TextDim,
            TextAlignmentOptions.Left, bold: true);
        GameObject del = NeKit.Btn(view.transform, "PhotoDelete", 897, 4, 280, 42, "DELETE", NeKit.Kind.DangerOutline,
            UiDeletePhotoTap, "trash", 17);
        // The label child is found by name so the delete handler can relabel it. If it is absent
        // this holds null.
        _uiPhotoDelLbl = del.transform.Find("T_XUAIGNORE")?.gameObject;
        const float FrameTop = 60, FrameH = 479;                       // region below the strip
        // Aspect is width over height, or 4:3 without a texture. A 1920x1080 photo gives f≈1.778
        // and fh≈662, which is taller than 479, so fh becomes 479 and fw≈851.6.
        float f = tex != null && tex.height > 0 ? (float)tex.width / tex.height : 4f / 3f;
        float fw = 1177f, fh = fw / f;
        if (fh > FrameH) { fh = FrameH; fw = fh * f; }                 // fit inside
        // The card is 6 px larger than the image and shifted by 3 px, giving a 3 px border, and is
        // centred in the area below the strip. For the 851.6x479 case, x≈159.7 and y=57.
        GameObject frame = NeKit.Card(view.transform, "Frame", (1177 - fw) / 2f - 3f, FrameTop + (FrameH - fh) / 2f - 3f,
            fw + 6f, fh + 6f, NeKit.T.SurfaceRaised);
        if (tex != null)
        {
            RawImage ri = NeKit.Inset(frame.transform, "Raw", 3, 3, 3, 3).AddComponent<RawImage>();
            ri.texture = tex;
            ri.raycastTarget = false;
        }
        else NeKit.IconImg(frame.transform, "Ph", "image", (fw - 64f) / 2f + 3f, (fh - 64f) / 2f + 3f, 64f, 64f, NeKit.T.TextFaint);
    }
    private void UiClosePhotoView()
    {
        // Deactivating hides the viewer at once, because Destroy only takes effect at the end of
        // the frame.
        if (_uiPhotoViewGo != null) { _uiPhotoViewGo.SetActive(false); UnityEngine.Object.Destroy(_uiPhotoViewGo); _uiPhotoViewGo = null; }
        if (_uiPhotoFull != null) { try { UnityEngine.Object.Destroy(_uiPhotoFull); } catch { } _uiPhotoFull = null; }
        _uiPhotoView = null; _uiPhotoDelLbl = null; _uiPhotoDelArmed = false; _uiPhotoDelUntil = 0;
        if (_uiPhotoGrid != null) _uiPhotoGrid.SetActive(true);
    }
    /// <summary>
    /// Two-tap delete. A first tap, or a tap after the window has expired, arms the button for 4 s
    /// and relabels it. A second tap inside the window deletes the photo.
    /// </summary>
    private void UiDeletePhotoTap()
    {
        NetEyeMod.PhotoInfo p = _uiPhotoView;
        if (p == null) return;
        float now = Time.unscaledTime;                      // tap-to-confirm, reverts after 4 s
        if (!_uiPhotoDelArmed || now > _uiPhotoDelUntil)
        {
            _uiPhotoDelArmed = true; _uiPhotoDelUntil = now + 4f;
            NeKit.SetLabel(_uiPhotoDelLbl, "CONFIRM DELETE", NeKit.T.Text);
            return;
        }
        // Disarming before the delete means that, whatever the outcome, the next delete needs two
        // fresh taps.
        _uiPhotoDelArmed = false;
        bool ok = false;
        try { ok = DeletePhoto(p); } catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] DeletePhoto: " + e.Message); }
        // On failure the viewer stays open with a FAILED label, and the photo list is left as it
        // was.
        if (!ok) { NeKit.SetLabel(_uiPhotoDelLbl, "FAILED", NeKit.T.Warning); _uiPhotoDelUntil = now + 2.5f; return; }
        // Tile textures and thumbnails are released before the screen is rebuilt, so the new grid
        // loads from a clean state.
        UiReleasePhotos();
        SwitchScreen("photos");                             // rebuild the grid without it
    }
    /// <summary>
    /// Unlike UiClosePhotoView, this drops the viewer reference without destroying the object. Tile
    /// RawImages are cleared before ReleasePhotoThumbs runs, so no tile keeps pointing at a
    /// released thumbnail. Each step swallows its own exceptions.
    /// </summary>
    private void UiReleasePhotos()
    {
        if (_uiPhotoFull != null) { try { UnityEngine.Object.Destroy(_uiPhotoFull); } catch { } _uiPhotoFull = null; }
        _uiPhotoView = null; _uiPhotoViewGo = null;
        foreach (NetEyeMod.UiPhotoTile tl in _uiPhotoTiles)
        { try { if (tl.Raw != null) tl.Raw.texture = null; } catch { } }
        _uiPhotoTiles.Clear();
        try { ReleasePhotoThumbs(); } catch { }
    }

    // NAV SETTINGS
    // FEED: fps / width / height / interval steppers. CONTROL: pan / tilt step.
    // DISPLAY: landscape scale, dashboard columns. DEBUG: log toggle. Every
    // change saves immediately; 'Reset to defaults' reverts everything after
    // one confirming tap.
    private void BuildSettingsScreen(Transform root)
    {
        NeKit.IconBtn(root, "BackBtn", 0, 0, 60, 50, "back", NeKit.T.SurfaceRaised,
            NeKit.T.Text, UiBack);
        NeKit.TxtPx(root, "Title", "SETTINGS", 74, 0, 300, 50, 24, NeKit.T.Text,
            TextAlignmentOptions.Left, bold: true, spacing: 2f);
        NeKit.TxtPx(root, "Sub", "Changes are saved automatically.", 717, 0, 460, 50,
            16, NeKit.T.TextDim, TextAlignmentOptions.Right);
        // Two columns sit below the 58 px header: a 580 px column at x 0 and a 585 px column at x
        // 592, with 6 px spacing.
        Transform left = NeKit.Column(root, "Left", 0, 58, 580, 481, out _, 6f);
        NeKit.Section(left, "FEED");
        // These are declared null before assignment so each button lambda captures the variable.
        // The lambdas read the row object only when clicked, after StepperRow has returned and the
        // variable is set.
        GameObject feedF = null, feedW = null, feedH = null, feedI = null;
        // Every stepper follows the same pattern: step and clamp the entry, save, then show the
        // stored value. FPS moves by 1 within 1..60, and a missing entry displays the default.
        feedF = NeKit.StepperRow(left, "Fps", "Feed FPS",
            "Live refresh rate. Default: 15", NeKit.Inv(_prefFeedFps?.Value ?? 15),
            () => NeKit.SetLabel(feedF, NeKit.Inv(UiStepInt(_prefFeedFps, -1, 1, 60))),
            () => NeKit.SetLabel(feedF, NeKit.Inv(UiStepInt(_prefFeedFps, +1, 1, 60))));
        // Width moves in 32 px steps within 64..1024. Starting from 640, one plus tap gives 672,
        // and tapping at 1024 keeps it at 1024.
        feedW = NeKit.StepperRow(left, "Width", "Feed width",
            "Pixels, for new cameras. Default: 640", NeKit.Inv(_prefFeedWidth?.Value ?? 640),
            () => NeKit.SetLabel(feedW, NeKit.Inv(UiStepInt(_prefFeedWidth, -32, 64, 1024))),
            () => NeKit.SetLabel(feedW, NeKit.Inv(UiStepInt(_prefFeedWidth, +32, 64, 1024))));
        feedH = NeKit.StepperRow(left, "Height", "Feed height",
            "Pixels, for new cameras. Default: 480", NeKit.Inv(_prefFeedHeight?.Value ?? 480),
            () => NeKit.SetLabel(feedH, NeKit.Inv(UiStepInt(_prefFeedHeight, -32, 64, 1024))),
            () => NeKit.SetLabel(feedH, NeKit.Inv(UiStepInt(_prefFeedHeight, +32, 64, 1024))));
        // The interval moves in 30 s steps within 30..1800 and is shown with an " s" suffix.
        feedI = NeKit.StepperRow(left, "Snap", "Snapshot interval",
            "Dashboard thumbnails. Default: 300 s", NeKit.Inv(_prefSnapshotIntervalSec?.Value ?? 300) + " s",
            () => NeKit.SetLabel(feedI, NeKit.Inv(UiStepInt(_prefSnapshotIntervalSec, -30, 30, 1800)) + " s"),
            () => NeKit.SetLabel(feedI, NeKit.Inv(UiStepInt(_prefSnapshotIntervalSec, +30, 30, 1800)) + " s"));
        NeKit.Section(left, "CAMERA CONTROL");
        GameObject tsP = null, tsT = null;
        // Pan and tilt are float entries stepped by 1 within 1..45 and displayed rounded to whole
        // degrees.
        tsP = NeKit.StepperRow(left, "Pan", "Pan step",
            "Degrees per arrow press. Default: 5", NeKit.Inv(Mathf.RoundToInt(_prefPanStep?.Value ?? 5f)) + " deg",
            () => NeKit.SetLabel(tsP, NeKit.Inv(Mathf.RoundToInt(UiStepFloat(_prefPanStep, -1f, 1f, 45f))) + " deg"),
            () => NeKit.SetLabel(tsP, NeKit.Inv(Mathf.RoundToInt(UiStepFloat(_prefPanStep, +1f, 1f, 45f))) + " deg"));
        tsT = NeKit.StepperRow(left, "Tilt", "Tilt step",
            "Degrees per arrow press. Default: 5", NeKit.Inv(Mathf.RoundToInt(_prefTiltStep?.Value ?? 5f)) + " deg",
            () => NeKit.SetLabel(tsT, NeKit.Inv(Mathf.RoundToInt(UiStepFloat(_prefTiltStep, -1f, 1f, 45f))) + " deg"),
            () => NeKit.SetLabel(tsT, NeKit.Inv(Mathf.RoundToInt(UiStepFloat(_prefTiltStep, +1f, 1f, 45f))) + " deg"));
        Transform right = NeKit.Column(root, "Right", 592, 58, 585, 481, out _, 6f);
        NeKit.Section(right, "DISPLAY");
        GameObject scaleRow = null, colsRow = null;
        // Scale moves by 0.1 within 0.5..2.0 and is shown with one decimal, for example 1.6 to
        // 1.7.
        scaleRow = NeKit.StepperRow(right, "Scale", "Landscape scale",
            "Phone zoom, next open. Default: 1.6", NeKit.F1(_prefLandscapeScale?.Value ?? 1.6f),
            () => NeKit.SetLabel(scaleRow, NeKit.F1(UiStepFloat(_prefLandscapeScale, -0.1f, 0.5f, 2f))),
            () => NeKit.SetLabel(scaleRow, NeKit.F1(UiStepFloat(_prefLandscapeScale, +0.10f, 0.5f, 2f))));
        // Columns are limited to 2..4 tiles per row.
        colsRow = NeKit.StepperRow(right, "Cols", "Dashboard columns",
            "Tiles per row. Default: 3", NeKit.Inv(_prefDashboardColumns?.Value ?? 3),
            () => NeKit.SetLabel(colsRow, NeKit.Inv(UiStepInt(_prefDashboardColumns, -1, 2, 4))),
            () => NeKit.SetLabel(colsRow, NeKit.Inv(UiStepInt(_prefDashboardColumns, +1, 2, 4))));
        NeKit.ToggleRef dbgOn = null;
        NeKit.Section(right, "DEBUG");
        // The handler flips the entry, saves it and redraws the switch. When the entry is missing
        // a tap does nothing.
        dbgOn = NeKit.ToggleRow(right, "TglDebug", "Debug log", "Verbose console log. Default: OFF",
          _prefDebug?.Value ?? false, () =>
          {
              if (_prefDebug == null) return;
              _prefDebug.Value = !_prefDebug.Value; UiSavePrefs(); NeKit.SetToggle(dbgOn, _prefDebug.Value);
          });
        NeKit.Gap(right, 8f);
        // A transparent 64 px row hosts the full-width reset button.
        GameObject reset = NeKit.Row(right, "ResetRow", 64, new UnityEngine.Color(0, 0, 0, 0));
        GameObject rst = NeKit.Btn(reset.transform, "ResetPrefs", 0, 4, NeKit.RowW, 56,
            "RESET TO DEFAULTS", NeKit.Kind.DangerOutline, UiResetPrefsTap, "refresh");
        _uiResetLbl = rst.transform.Find("T_XUAIGNORE")?.gameObject;
    }
    private void UiSavePrefs()
    {                                         // save now, not at exit
        // A failed save is swallowed. The value already set on the entry stays in memory.
        try { MelonPreferences.Save(); } catch { }
    }
    /// <summary>
    /// A missing entry returns min without storing anything, so the label shows the minimum.
    /// Otherwise, for example, 58+1 stays 59 and 60+1 clamps to 60, and the value is saved before
    /// it is returned.
    /// </summary>
    private int UiStepInt(MelonPreferences_Entry<int> p, int delta, int min, int max)
    {
        if (p == null) return min;
        p.Value = Mathf.Clamp(p.Value + delta, min, max);
        UiSavePrefs();
        return p.Value;
    }
    private float UiStepFloat(MelonPreferences_Entry<float> p, float delta, float min, float max)
    {
        if (p == null) return min;
        // Clamping happens before rounding. 1.6+0.1 in float is not exactly 1.7, so rounding to
        // hundredths stores 1.7 and repeated taps cannot drift.
        p.Value = Mathf.Round(Mathf.Clamp(p.Value + delta, min, max) * 100f) / 100f;   // round to hundredths: no drift
        UiSavePrefs();
        return p.Value;
    }
    /// <summary>
    /// This uses the same 4 s two-tap pattern as photo delete, with its own armed flag and
    /// deadline.
    /// </summary>
    private void UiResetPrefsTap()
    {
        float now = Time.unscaledTime;
        if (!_uiResetArmed || now > _uiResetUntil)
        {
            _uiResetArmed = true; _uiResetUntil = now + 4f;
            NeKit.SetLabel(_uiResetLbl, "TAP AGAIN TO RESET", NeKit.T.Text);
            return;
        }
        _uiResetArmed = false;
        ResetAllPrefs();
    }
    /// <summary>
    /// Restores the defaults of every entry shown on this screen, plus the NPC animation and
    /// landscape entries, skipping any entry that is null. It saves once, then rebuilds the
    /// settings screen so the rows and the reset label show the new values.
    /// </summary>
    private void ResetAllPrefs()
    {
        if (_prefFeedFps != null) _prefFeedFps.Value = 15;
        if (_prefFeedWidth != null) _prefFeedWidth.Value = 640;
        if (_prefFeedHeight != null) _prefFeedHeight.Value = 480;
        if (_prefSnapshotIntervalSec != null) _prefSnapshotIntervalSec.Value = 300;
        if (_prefPanStep != null) _prefPanStep.Value = 5f;
        if (_prefTiltStep != null) _prefTiltStep.Value = 5f;
        if (_prefLandscapeScale != null) _prefLandscapeScale.Value = 1.6f;
        if (_prefDashboardColumns != null) _prefDashboardColumns.Value = 3;
        if (_prefAnimateNpcs != null) _prefAnimateNpcs.Value = true;
        if (_prefLandscape != null) _prefLandscape.Value = true;
        if (_prefDebug != null) _prefDebug.Value = false;
        UiSavePrefs();
        if (_dbg) MelonLogger.Msg("[NetEye] Settings reset to defaults.");
        SwitchScreen("settings");
    }

    /// <summary>
    /// A value of -1 means no snapshot warm index has been chosen yet.
    /// </summary>
    private int _snapWarmIdx = -1;
    private readonly System.Collections.Generic.Dictionary<AvatarAnimation, bool>
        _animUnculled = new System.Collections.Generic.Dictionary<AvatarAnimation, bool>();
    private readonly HashSet<AvatarAnimation> _animNearTick = new HashSet<AvatarAnimation>();
    private readonly List<AvatarAnimation> _animRelTmp = new List<AvatarAnimation>();
    private readonly Dictionary<Animator, int> _animatorCullMode = new Dictionary<Animator, int>();
    private readonly Dictionary<nint, Il2CppScheduleOne.AvatarFramework.Avatar> _sweepRevealed = new Dictionary<nint, Il2CppScheduleOne.AvatarFramework.Avatar>();
    private readonly System.Collections.Generic.HashSet<nint> _sweepNearTick = new System.Collections.Generic.HashSet<nint>();
    private readonly List<nint> _sweepRelTmp = new List<nint>();
    private readonly List<Surface> _extCandidates = new List<Surface>();
    /// <summary>
    /// Starts at float.MaxValue so any measured distance counts as nearer.
    /// </summary>
    private float _extLastNearest = float.MaxValue;
    private bool _prevPhoneDrawn = true;
    // UI: current screen id, and registered cameras.
    private string _currentScreen = "dashboard";
    private readonly List<NetEyeCamera> _cameras = new List<NetEyeCamera>();
    /// <summary>
    /// A value of -1 means no camera is active.
    /// </summary>
    private int _activeCameraIdx = -1;
    private readonly System.Collections.Generic.Dictionary<NetEyeCamera, float> _snapDue
        = new System.Collections.Generic.Dictionary<NetEyeCamera, float>();
    private readonly System.Collections.Generic.List<NetEyeCamera> _snapDueTmp
        = new System.Collections.Generic.List<NetEyeCamera>();
    private readonly Dictionary<NetEyeCamera, BuildableItem> _camHosts
        = new Dictionary<NetEyeCamera, BuildableItem>();
    private readonly List<InputField> _camInputs = new List<InputField>();
    private readonly Dictionary<string, string> _vanillaCamNames
        = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _vanillaCamLocations
        = new Dictionary<string, string>();
    private readonly Dictionary<string, (float pan, float tilt)> _vanillaCamPanTilt
        = new Dictionary<string, (float, float)>();
    private readonly System.Collections.Generic.Dictionary<string, StorableItemDefinition> _camDefs = new System.Collections.Generic.Dictionary<string, StorableItemDefinition>();
    private readonly System.Collections.Generic.HashSet<int> _vanillaCamGoIds = new System.Collections.Generic.HashSet<int>();
    private readonly HashSet<int> _ghostWired = new HashSet<int>();
    private readonly System.Collections.Generic.Dictionary<int, bool> _extHitOk = new System.Collections.Generic.Dictionary<int, bool>();
    private float _identityWaitSince = -1f;
    internal readonly List<NetEyeEvent> Events = new List<NetEyeEvent>();
    private readonly Dictionary<string, NetEyeMod.FeatRec> _featMap = new Dictionary<string, NetEyeMod.FeatRec>();
    private readonly HashSet<string> _featSeenKeys = new HashSet<string>();
    private readonly List<UnityEngine.Vector3> _featMovPos = new List<UnityEngine.Vector3>();
    private readonly List<object> _featMovRef = new List<object>();
    private readonly List<UnityEngine.Vector3> _featCopPos = new List<UnityEngine.Vector3>();
    private readonly List<object> _featCopRef = new List<object>();
    /// <summary>
    /// The photo tick uses a literal budget of two rather than reading this field.
    /// </summary>
    internal int PhotoThumbLoadsPerFrame = 2;
    /// <summary>
    /// Case-insensitive keys, so paths that differ only in letter case share a single cache entry
    /// and a single failure mark.
    /// </summary>
    private readonly Dictionary<string, NetEyeMod.ThumbEntry> _thumbCache =
        new Dictionary<string, NetEyeMod.ThumbEntry>(System.StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _thumbFailed =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1 so no real frame number matches before the first use.
    /// </summary>
    private int _thumbFrame = -1;

    private readonly Dictionary<string, (Image row, GameObject content, Image icon)> _uiTabs
        = new Dictionary<string, (Image row, GameObject content, Image icon)>();
    private int _uiLastBadge = -1;                     // last drawn badge count

    private string _uiReturnScreen = "dashboard";
    private string _uiReopenScreen = "dashboard";
    private int _uiReopenAtFrame = -1;
    /// <summary>
    /// Starts well in the past so the first frame comparison does not look like a recent vanilla
    /// close.
    /// </summary>
    private int _uiVanillaCloseFrame = -100;
    private string _uiVanillaCloseScreen = "dashboard";

    private int _uiTickFrame = -1;
    /// <summary>
    /// Starts at -10 so the first frame is not treated as just after an exit.
    /// </summary>
    private int _uiLastExitFrame = -10;
    private string _uiGameTime = "--:--";

    private float _uiIdleSelectedSince = -1f;
    private int _uiHoldTypingFrame = -1;

    private readonly System.Collections.Generic.List<NetEyeMod.UiFeed> _uiFeeds = new System.Collections.Generic.List<NetEyeMod.UiFeed>();
    private readonly System.Collections.Generic.List<NetEyeMod.UiCamRow> _uiCamRows = new System.Collections.Generic.List<NetEyeMod.UiCamRow>();
    /// <summary>
    /// Starts at -1 so the first render never matches and always redraws.
    /// </summary>
    private int _uiAlertsShown = -1;                     // last rendered alert count

    private System.Collections.Generic.List<NetEyeMod.PhotoInfo> _uiPhotos
        = new System.Collections.Generic.List<NetEyeMod.PhotoInfo>();
    private readonly System.Collections.Generic.List<NetEyeMod.UiPhotoTile> _uiPhotoTiles
        = new System.Collections.Generic.List<NetEyeMod.UiPhotoTile>();
    private string _uiFilter = "";
    private float _uiGroupPicksW = 560;

    /// <summary>
    /// The fixed initial capacities of these static lists avoid growing them while they are
    /// refilled.
    /// </summary>
    internal static readonly List<UnityEngine.Vector3> ActiveCamOrigins = new List<UnityEngine.Vector3>(8);
    internal static readonly List<UnityEngine.Vector3> SnapshotWarmOrigins = new List<UnityEngine.Vector3>(2);
    /// <summary>
    /// The invariant culture keeps number formatting and parsing independent of the player's
    /// locale.
    /// </summary>
    private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

    // Shop catalogue.
    private static readonly NetEyeMod.CamProduct[] CAM_PRODUCTS =
    {
        new NetEyeMod.CamProduct
        {
            // This is the only product in the catalogue: a Classic-kind camera priced at 1500.
            Id = "NetEye_Camera_Classic",
            Display = "NetEye Surveillance Camera",
            Desc = "Wall-mounted security camera. Mount it on any wall, inside or outside, and watch it live in the NetEye phone app: pan, tilt and zoom, snap photos and get alerts when someone shows up. Hold right-click on a placed camera to pick it up again.",
            Kind = "Classic",
            IconFile = "NetEye_cam_classic.png",
            Price = 1500f
        }
    };
    private static readonly UnityEngine.Color ColAccent = new UnityEngine.Color(0.95f, 0.78f, 0.32f, 1f);
    internal static readonly List<Il2CppScheduleOne.AvatarFramework.Avatar> _snapRevealAvatars
        = new List<Il2CppScheduleOne.AvatarFramework.Avatar>(16);
    internal static readonly List<(Animator anim, int mode)> _snapRevealAnims = new List<(Animator, int)>(16);
    private static readonly string[] EXT_PROP_NAMES = { "skip bin", "skipbin", "dumpster", "trash", "garbage", "rubbish" };
    private static readonly Dictionary<string, System.Type> _typeCache = new Dictionary<string, System.Type>();

    private sealed class CamProduct
    {
        public float Price;
        public string Id = "";
        public string Display = "";
        public string Desc = "";
        public string Kind = "Classic";
        public string IconFile = "";
    }

    // Multiplayer camera state sync over a Steam lobby.
    public static partial class CamSync
    {
        /// <summary>
        /// These fix the channel, identifying bytes, protocol number, message ids and size and rate
        /// limits of the sync packets. Incoming data is bounded by MaxPacketBytes per packet and
        /// MaxPacketsPerTick per tick, and keys by MaxKeyLen.
        /// </summary>
        private const int Channel = 122;
        private const byte Magic0 = (byte)'N';
        private const byte Magic1 = (byte)'E';
        private const byte Proto = 1;
        private const byte MsgAim = 1;
        private const byte MsgRequest = 2;
        private const int HeaderLen = 4;
        private const int MaxPacketBytes = 65536;
        private const int MaxPacketsPerTick = 64;
        private const float AcceptInterval = 1f;
        private const float RequestInterval = 1.5f;
        private const int MaxRequestAttempts = 8;
        private const int MaxKeyLen = 64;
        private static float _requestTimer;
        private static int _requestAttempts;
        private static bool _pendingRequest;
        private static bool _applyingRemote;

        /// <summary>
        /// Sync is active only while the mod instance exists and the enabled entry is true, or when
        /// that entry is missing.
        /// </summary>
        private static bool Active => NetEyeMod.Instance != null && (NetEyeMod._prefEnabled?.Value ?? true);
        private static bool Dbg => NetEyeMod._prefDebug?.Value ?? false;

        /// <summary>
        /// Sets the accept timer far above AcceptInterval, and clears the request retry count and
        /// the pending and applying-remote flags.
        /// </summary>
        public static void Reset()
        {
            _acceptTimer = 99f;
            _requestTimer = 0f; _requestAttempts = 0;
            _pendingRequest = false; _applyingRemote = false;
        }

        /// <summary>
        /// Returns the lobby's service only when it is the Steam implementation. A null lobby, a
        /// null service, another service type or an exception all yield null.
        /// </summary>
        private static SteamLobbyService SteamSvc(Lobby lobby)
        {
            try
            {
                ILobbyService svc = lobby?._lobbyService;
                if (svc == null) return null;
                return svc.TryCast<SteamLobbyService>();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when there is no Steam service or the id cannot be read.
        /// </summary>
        private static ulong LocalSteamId(Lobby lobby)
        {
            SteamLobbyService svc = SteamSvc(lobby);
            if (svc == null) return 0ul;
            try { return svc._localPlayerID.m_SteamID; }
            catch { return 0ul; }
        }

        /// <summary>
        /// Returns 0 when there is no lobby, the player is not in one, the service is not Steam or
        /// anything throws. The host gets its own id, and a client asks Steamworks for the lobby
        /// owner.
        /// </summary>
        internal static ulong HostSteamId()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                if (lobby == null || !lobby.IsInLobby) return 0ul;
                SteamLobbyService svc = SteamSvc(lobby);
                if (svc == null) return 0ul;
                if (lobby.IsHost) return LocalSteamId(lobby);
                return Il2CppSteamworks.SteamMatchmaking.GetLobbyOwner(svc._lobbySteamID).m_SteamID;
            }
            catch { return 0ul; }
        }
    }
}
