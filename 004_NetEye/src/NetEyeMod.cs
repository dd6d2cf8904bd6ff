/*
 * Runs the NetEye mod's setup and per-frame loop inside MelonLoader. OnInitializeMelon registers
 * the preferences, and OnSceneWasLoaded clears the UI, camera, sync and feature state on every
 * scene change; only the "Main" scene starts the snapshot grace timer. Each OnUpdate ticks
 * features, LEDs and CamSync, loads and autosaves cameras, and retries shop and buildable
 * patching. After that it scans for the local player's phone every two seconds until one is found.
 * Once the phone is bound it maintains the app panel and icon, retries the remaining patches, and
 * drives the camera, snapshot, origin and NPC-sweep work in a fixed order. Static fields such as
 * Instance, S_OurPlacementActive and S_Dbg give code outside an instance access to this state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyX = HarmonyLib.Harmony;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppUI = Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Police;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        /// <summary>
        /// Prefix put at the start of every log message written here, so NetEye lines can be told
        /// apart in the MelonLoader log.
        /// </summary>
        private const string LP = "[NetEye] ";
        /// <summary>
        /// Set in OnInitializeMelon and never cleared, so static code can reach the live mod object
        /// once initialization has run.
        /// </summary>
        internal static NetEyeMod Instance;
        private bool _harmonyPatched;
        /// <summary>
        /// Static and never cleared on scene load: after CamSync.Tick throws a missing-method,
        /// missing-field or type-load exception, syncing stays off until the game restarts.
        /// </summary>
        private static bool _camSyncDead;
        private bool _hostVisPatched;
        private bool _contentCullPatched;
        /// <summary>
        /// The squared radii let distance checks compare sqrMagnitude without a square root, for
        /// example 50 becomes 2500 and 120 becomes 14400.
        /// </summary>
        internal const float CAM_ANCHOR_RADIUS = 50f;
        internal const float CAM_ANCHOR_RADIUS_SQ = CAM_ANCHOR_RADIUS * CAM_ANCHOR_RADIUS;
        internal const float PROPERTY_CAM_RADIUS = 120f;
        internal const float PROPERTY_CAM_RADIUS_SQ = PROPERTY_CAM_RADIUS * PROPERTY_CAM_RADIUS;

        /// <summary>
        /// Because the field is ThreadStatic, each thread has its own reentry flag, which starts
        /// false on every thread.
        /// </summary>
        [ThreadStatic] private static bool _hostVisReentry;
        /// <summary>
        /// Set in OnSceneWasLoaded to the unscaled time plus this many seconds, but only when the
        /// Main scene loads.
        /// </summary>
        private const float SNAPSHOT_LOAD_GRACE = 10f;
        private static float _snapshotsReadyAt;

        private float _snapWarmStart;
        private const float SNAP_WARM_SEC = 0.5f;

        private float _lastNpcSweep;
        private float _lastNpcLog;

        /// <summary>
        /// Created once in OnInitializeMelon; until then every entry is null, which is why reads
        /// such as _dbg and the Enabled check use null-conditional fallbacks.
        /// </summary>
        private static MelonPreferences_Category _prefCat;
        private static MelonPreferences_Entry<bool> _prefEnabled;
        private static MelonPreferences_Entry<bool> _prefDebug;
        private static MelonPreferences_Entry<int> _prefFeedWidth;
        private static MelonPreferences_Entry<int> _prefFeedHeight;
        private static MelonPreferences_Entry<int> _prefFeedFps;
        private static MelonPreferences_Entry<float> _prefPanStep;
        private static MelonPreferences_Entry<float> _prefTiltStep;
        private static MelonPreferences_Entry<int> _prefSnapshotIntervalSec;
        private static MelonPreferences_Entry<bool> _prefLandscape;           // Legacy: no effect since 1.2.0, kept for config compatibility
        private static MelonPreferences_Entry<float> _prefLandscapeScale;
        private static MelonPreferences_Entry<int> _prefDashboardColumns;
        private static MelonPreferences_Entry<bool> _prefVanillaPlace;        // Legacy: no effect since 1.2.0, kept for config compatibility
        private static MelonPreferences_Entry<bool> _prefAnimateNpcs;

        /// <summary>
        /// Cleared in ResetCameras; OnUpdate commits a free placement on a left click only while
        /// this and _freePlaceReady are both true.
        /// </summary>
        internal static bool S_OurPlacementActive;

        internal static int S_DetMaskValue;
        internal static bool S_HaveDetMask;

        /// <summary>
        /// The phone fields from here down are filled by TryFindPhone and wiped together by
        /// ResetUIState whenever the phone is lost or a scene loads.
        /// </summary>
        private bool _phoneFound;
        private bool _panelCreated;
        private bool _iconCreated;
        private bool _panelOpen;
        private float _lastIconRetry;
        private float _lastScan;
        private float _lastAimDiag;
        private float _extLastSearch;
        private bool _extCacheValid;
        private float _extDiagLast;
        private int _extLastCandCount;
        private bool _freePlaceReady;
        private Vector3 _freePlacePos;
        private Quaternion _freePlaceRot;
        private string _freePlaceKind;

        private Transform _phoneModel;
        private Transform _homeScreenTransform;
        private Transform _appsCanvasTransform;
        private Canvas _homeScreenCanvas;
        private Canvas _appsCanvasCanvas;
        private object _phoneInstance;
        private Type _phoneType;
        private Transform _phoneButton;
        private Camera _overlayCam;
        /// <summary>
        /// The phone's original rotation and scale are taken once from the phone model's parent;
        /// _phoneOrigSaved stops a later scan from overwriting them with values that have already
        /// been changed.
        /// </summary>
        private bool _phoneOrigSaved;
        private Quaternion _phoneOrigRot;
        private Vector3 _phoneOrigScale;
        /// <summary>
        /// For 30 frames after this frame number, OnUpdate keeps forcing the panel and its
        /// container active.
        /// </summary>
        private int _panelOpenFrame;
        /// <summary>
        /// Unscaled time before which CreateAppPanel is not retried, which limits panel creation to
        /// one attempt per second until it succeeds.
        /// </summary>
        private float _panelRetryAt;

        private Sprite _brandSprite;
        private GameObject _appIcon;
        private GameObject _panel;
        private GameObject _container;
        private Transform _screenHolder;
        private float _lastFeedRender;
        private bool _liveModeAll;
        private int _liveCursor;

        private const float SNAP_DEFER_SEC = 0.6f;
        private float _lastStaleCheck;

        private NetEyeCamera _rmbTarget;
        private float _rmbHeld;
        private bool _rmbLatch;
        private bool _camerasLoaded;
        private bool _camerasDirty;
        private bool _camerasLoadOk;
        private string _camerasPath;
        private string _loadedFromFolder;
        private bool _gameInputSuppressed;
        private bool _shopPatched;
        private bool _camDefsBuilt;
        private bool _shopMembersDumped;
        private bool _surfaceScanned;
        private BuildableItemDefinition _surfaceTemplateDef;
        private bool _surfaceDiagDone;
        private bool _buildablesPatched;
        private BuildManager _pendingGhostMgr;
        private string _pendingGhostKind;
        private int _pendingGhostFrames;
        private bool _ghostDumpDone;
        private SurfaceItem _surfTypeItem;
        private List<int> _surfTypeBackup;
        private static Material _urpMatCache;
        /// <summary>
        /// Returns false while _prefDebug is still null, so logging guards are safe to use before
        /// preferences exist.
        /// </summary>
        private bool _dbg => _prefDebug?.Value ?? false;

        /// <summary>
        /// Static copy of the debug flag for code that has no instance.
        /// </summary>
        internal static bool S_Dbg => _prefDebug?.Value ?? false;

        // ---------- Save identity / client mode ----------
        private const string SAVE_ID_FILE = "save_id.txt";
        /// <summary>
        /// Identity wait length in seconds; _identityWaitSince is set to -1 on scene load to mean
        /// the wait has not started.
        /// </summary>
        private const float IDENTITY_WAIT_SEC = 15f;
        private float _ensureNextCheck;
        private bool _clientMode;
        private float _clientNextAutosave;
        /// <summary>
        /// Client-mode autosave interval in seconds, used by ClientAutosaveTick.
        /// </summary>
        private const float CLIENT_AUTOSAVE_SEC = 2f;
        private bool _preSceneHooked;
        private LoadManager _preSceneHookedOn;

        // ---------- Removal / local pickup ----------
        internal const float REMOVE_RANGE = 30f;
        /// <summary>
        /// Pickup range and hold time used by the local right-click pickup gesture handled in
        /// TickLocalPickupGesture.
        /// </summary>
        private const float LOCAL_PICKUP_RANGE = 5f;
        private const float LOCAL_PICKUP_HOLD_FALLBACK = 0.5f;

        // ---------- Feats: motion alerts + detection badges ----------
        internal int UnseenEvents;
        /// <summary>
        /// Motion and police checks use different ranges, 15 and 25 units, and alerts repeat for
        /// the same source at most once per 60 seconds.
        /// </summary>
        private const float FEAT_MOTION_RANGE = 15f;
        private const float FEAT_POLICE_RANGE = 25f;
        private const float FEAT_CONE_MARGIN = 8f;
        private const float FEAT_ALERT_COOLDOWN = 60f;
        private const int FEAT_MAX_EVENTS = 40;
        private const float FEAT_DETECT_INTERVAL = 1f;
        private const float FEAT_SLOW_INTERVAL = 0.5f;
        private const string FEAT_FILE = "features.txt";
        private float _featNextDetect;
        private float _featNextSlow;
        private int _featPatrolCount;
        private bool _featNightCached;
        private bool _featNightKnown;
        private Sprite _featNotifIcon;
        private bool _featNotifIconTried;

        // ---------- Snapshots / thumbnails ----------
        private const int PHOTO_MAX_LIST  = 200;
        private const int THUMB_MAX_W     = 256;
        private const int THUMB_CACHE_CAP = 24;
        private int _thumbLoadsThisFrame;
        // ---------- Phone shell ----------
        internal const string UiVersion = "1.2.1";
        private Image    _uiGearImg;

        private GameObject _uiAlertBadge;
        private GameObject _uiAlertBadgeTxt;

        private Phone _uiPhone;
        private HomeScreen _uiHome;
        private AppsCanvas _uiApps;
        private Transform _uiBoundModel;
        private float _uiResolveRetryAt;
        private bool _uiRegistered;
        private bool _uiReopenPending;
        private bool _uiPrevPhoneOpen;
        private float _uiNextRefresh;
        private bool _uiBlink;
        private Transform _uiStateModel;
        private bool _uiLand;
        private Transform _uiLandT;
        private Vector3 _uiScaleBase;
        private Vector3 _uiScaleSet;
        private bool _uiRotDirect;
        private Quaternion _uiRotBase;

        // Game-input suppression while typing
        private float _uiTypingUntil;
        private bool _uiWasFocused;
        /// <summary>
        /// Timing window, in seconds, for holding game-input suppression after a text field loses
        /// focus or goes idle.
        /// </summary>
        private const float UiTypingGrace = 0.15f;
        private const float UiTypingIdleRelease = 0.10f;

        private Sprite   _uiBrandSprite;
        private GameObject _uiStatCamsTxt, _uiStatOnlineTxt, _uiStatAlertsTxt;
        private Image      _uiStatAlertsBg, _uiStatAlertsIco;
        // Detail-screen quick toggles (online / patrol / night-vision)
        private UiQuick _uiQOnline, _uiQPatrol, _uiQNight;
        private GameObject _uiPtLbl;
        // Info-screen photo button
        private GameObject _uiPhotoLbl;
        private Image      _uiPhotoBg, _uiPhotoIco;
        private float      _uiPhotoFeedbackUntil;
        private NetEyeCamera _uiEditCam;

        /// <summary>
        /// Lower and upper bounds for the patrol range set from the detail screen.
        /// </summary>
        private const float UiPatrolRangeMin = 20f;
        private const float UiPatrolRangeMax = 170f;
        private NeKit.ToggleRef  _uiTOnline, _uiTFav, _uiTMotion, _uiTPolice, _uiTPatrol;
        private NeKit.SegRef     _uiNvSeg;

        // Remove (double-tap armed)
        private GameObject _uiRemoveLbl;
        private Image      _uiRemoveBg;
        private bool       _uiRemoveArmed;
        private float      _uiRemoveUntil;

        // Alerts list
        private NetEyeEvent _uiAlertsFirst;
        private ScrollRect  _uiAlertsSr;
        private const float UiAlertRowH = 80f;
        private const float UiAlertGap  = 6f;

        // Photos: a 5×3 gallery page plus a full-size viewer
        private const int UiPhotoCols = 5, UiPhotoRows = 3, UiPhotosPerPage = UiPhotoCols * UiPhotoRows;
        private int        _uiPhotoPage;
        private PhotoInfo  _uiPhotoView;
        private Texture2D  _uiPhotoFull;
        private GameObject _uiPhotoGrid;
        private GameObject _uiPhotoViewGo;
        private GameObject _uiPhotoDelLbl;
        private bool       _uiPhotoDelArmed;
        private float      _uiPhotoDelUntil;
        private GameObject _uiResetLbl;
        private bool       _uiResetArmed;
        private float      _uiResetUntil;

        // PTZ screen
        private GameObject _uiPtzZoomLbl;

        // Group screen
        private InputField  _uiGroupField;
        private GameObject  _uiGroupPicksRow;

        /// <summary>
        /// Gives the first entry in CAM_PRODUCTS whose Kind matches exactly, or the type's default
        /// value when none matches.
        /// </summary>
        private static CamProduct ProductForKind(string kind) =>
            CAM_PRODUCTS.FirstOrDefault(p => p.Kind == kind);


        // =====================================================================
        // Lifecycle
        // =====================================================================

        public override void OnInitializeMelon()
        {
            // The whole setup is wrapped in one try block; a failure is logged only if the debug
            // entry already exists and is on.
            try
            {
                Instance = this;

                // All entries go in the "NetEye" category; the second argument of each CreateEntry
                // is its default value.
                _prefCat = MelonPreferences.CreateCategory("NetEye");
                _prefEnabled       = _prefCat.CreateEntry<bool>("Enabled", true, null, "Master switch");
                _prefDebug         = _prefCat.CreateEntry<bool>("DebugLog", false, null, "Verbose logging");
                _prefFeedWidth     = _prefCat.CreateEntry<int>("FeedWidth", 640, null, "RenderTexture width");
                _prefFeedHeight    = _prefCat.CreateEntry<int>("FeedHeight", 480, null, "RenderTexture height");
                _prefFeedFps       = _prefCat.CreateEntry<int>("FeedFps", 15, null, "Live feed FPS");
                // The 1 to 45 range is stated only in the description text; no clamping is done at
                // this point.
                _prefPanStep       = _prefCat.CreateEntry<float>("PanStepDeg", 5f, null, "Pan degrees per click (1-45; lower = finer aim)");
                _prefTiltStep      = _prefCat.CreateEntry<float>("TiltStepDeg", 5f, null, "Tilt degrees per click (1-45; lower = finer aim)");
                _prefSnapshotIntervalSec = _prefCat.CreateEntry<int>("SnapshotIntervalSec", 300, null, "How often dashboard tiles refresh their thumbnail (default 300s = 5 min)");
                _prefLandscape     = _prefCat.CreateEntry<bool>("LandscapeMode", true, null,
                    "Legacy setting, no effect since 1.2.0: the NetEye app is always shown in landscape (its layout exists only in landscape). Use LandscapeScale to change the size.");
                _prefLandscapeScale = _prefCat.CreateEntry<float>("LandscapeScale", 1.6f, null,
                    "Phone scale multiplier in landscape (1.0 = vanilla, 1.5 = DealerPlus, 1.6 = NetEye default). Reduce if widgets look broken.");
                _prefDashboardColumns = _prefCat.CreateEntry<int>("DashboardColumns", 3, null,
                    "Camera tiles per row on the dashboard (2, 3 or 4). Default 3.");
                _prefVanillaPlace = _prefCat.CreateEntry<bool>("VanillaPlacement", true, null,
                    "Legacy setting, no effect since 1.2.0: bought cameras are always real buildables (held in hand, placed with the vanilla preview, picked up by holding right-click).");
                _prefAnimateNpcs   = _prefCat.CreateEntry<bool>("AnimateWatchedNpcs", true, null,
                    "Keep NPCs animated on camera feeds so they walk normally instead of sliding/freezing. Small cost only while watching; reverts when no camera looks at them.");

                // The startup summary is printed only when DebugLog is on.
                if (_dbg) MelonLogger.Msg($"{LP}=== NetEye v{UiVersion} initialized. DebugLog={_prefDebug.Value} Landscape={_prefLandscape.Value} Scale={_prefLandscapeScale.Value:F2} AnimateNpcs={_prefAnimateNpcs.Value} ===");
                // Clears sync state from the start so the first Tick runs from a known baseline.
                CamSync.Reset();
            }
            catch (Exception ex)
            {
                if (_dbg) MelonLogger.Error($"{LP}OnInitializeMelon: {ex}");
            }
        }

        /// <summary>
        /// Runs for every scene, not only gameplay; all per-session state is torn down before the
        /// scene name is checked.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (_dbg) MelonLogger.Msg($"{LP}--- Scene loaded: '{sceneName}' (idx={buildIndex}) ---");
            // Landscape mode is left first, while the UI references are still set, and any error
            // is ignored so the rest of the reset still runs.
            try { if (_uiLand) UiLeaveLandscape(false); } catch { }
            // ResetUIState runs before ResetCameras, so UI bindings are dropped before the camera
            // objects they point at are destroyed.
            ResetUIState();
            ResetCameras();
            NetEyeMod.CamSync.Reset();
            try { Feat_Reset(); } catch (Exception ex) { if (_dbg) MelonLogger.Error($"{LP}Feat_Reset: {ex.Message}"); }
            // Clears the avatar, animator and sweep collections so no state carries over into the
            // new scene.
            _snapRevealAvatars.Clear();
            _snapRevealAnims.Clear();
            _sweepRevealed.Clear();
            _sweepNearTick.Clear();
            _rmbTarget = null;
            _rmbHeld = 0f;
            _rmbLatch = false;
            _camerasLoaded = false;
            _camerasDirty = false;
            _camerasLoadOk = false;
            _camerasPath = null;
            _loadedFromFolder = null;
            _clientMode = false;
            // A value of -1 marks the identity wait as not started; _ensureNextCheck at 0 lets the
            // next EnsureCamerasLoaded check run at once.
            _identityWaitSince = -1f;
            _ensureNextCheck = 0f;
            // Outside Main the camera definitions are also discarded, so they are built again, and
            // the snapshot grace timer is left unset.
            if (sceneName != "Main")
            {
                _camDefsBuilt = false;
                _camDefs.Clear();
                return;
            }
            // Snapshots are held back for SNAPSHOT_LOAD_GRACE seconds of unscaled time after Main
            // loads, for example load at t=100 means ready at t=110.
            _snapshotsReadyAt = Time.unscaledTime + SNAPSHOT_LOAD_GRACE;
        }

        /// <summary>Client only: on quit, write unsaved camera changes one last time.</summary>
        public override void OnApplicationQuit()
        {
            // Writes only in client mode, and only when cameras loaded and have unsaved changes;
            // errors are swallowed because the application is closing anyway.
            try { if (_clientMode && _camerasLoaded && _camerasDirty) WriteModData(); } catch { }
        }

        // =====================================================================
        // UI lifecycle
        // =====================================================================

        private void ResetUIState()
        {
            // Chained assignments reset every discovery and panel flag, so the next OnUpdate
            // starts phone discovery again from scratch.
            _phoneFound = _panelCreated = _iconCreated = _panelOpen = false;
            _phoneModel = _homeScreenTransform = _appsCanvasTransform = null;
            _homeScreenCanvas = _appsCanvasCanvas = null;
            _phoneInstance = null;
            _phoneButton = null; _overlayCam = null;
            _panel = null; _container = null;
            _appIcon = null; _screenHolder = null;
            _lastIconRetry = 0f; _lastScan = 0f;
            _phoneOrigSaved = false;
            _camInputs.Clear();
            // Releases any game-input block so the player is not left unable to move when the UI
            // is torn down while typing.
            ReleaseInputSuppression();
            _uiReopenPending = false;
            // -1 means no reopen is scheduled; the screen to reopen falls back to the dashboard.
            _uiReopenAtFrame = -1;
            _uiReopenScreen = "dashboard";
            // Set to a frame far in the past, so the last vanilla phone close is not counted as
            // recent.
            _uiVanillaCloseFrame = -100;
            _uiPrevPhoneOpen = false;
            _uiPhone = null;
            _uiHome = null;
            _uiApps = null;
            _uiBoundModel = null;
            // Every reset returns the app to the dashboard screen.
            _currentScreen = "dashboard";
            _panelRetryAt = 0f;
        }

        private void ResetCameras()
        {
            // Each camera is destroyed before the list is cleared, so no camera objects are left
            // in the scene; an index of -1 means no camera is selected.
            foreach (var cam in _cameras)
                cam.Destroy();
            _cameras.Clear();
            _activeCameraIdx = -1;
            _snapDue.Clear();
            _camHosts.Clear();
            _vanillaCamGoIds.Clear();
            _vanillaCamNames.Clear();
            _vanillaCamLocations.Clear();
            _vanillaCamPanTilt.Clear();
            _ghostWired.Clear();
            _pendingGhostMgr = null;
            _pendingGhostKind = null;
            _pendingGhostFrames = 0;
            _ghostDumpDone = false;
            _surfaceDiagDone = false;
            // Turns off the placement flag and restores any surface-type override, so no placement
            // state carries into the next session.
            S_OurPlacementActive = false;
            RestoreSurfaceTypeOverride();
        }

        /// <summary>Remove every non-vanilla camera before a load; vanilla cameras are kept.</summary>
        private void ResetForReload()
        {
            // Walks backwards so RemoveAt never shifts entries not yet visited; for example with
            // [vanilla, A, B], B and then A are removed and the vanilla camera stays at index 0.
            for (int i = _cameras.Count - 1; i >= 0; i--)
            {
                var c = _cameras[i];
                // Null entries are dropped without calling Destroy.
                if (c == null) { _cameras.RemoveAt(i); continue; }
                if (c.IsVanilla) continue;
                // Each camera is taken out of the pending-snapshot set before it is destroyed.
                _snapDue.Remove(c);
                c.Destroy();
                _cameras.RemoveAt(i);
            }
            // Selects the first remaining camera, or -1 when the list is empty.
            _activeCameraIdx = _cameras.Count > 0 ? 0 : -1;
            _vanillaCamNames.Clear();
            _vanillaCamLocations.Clear();
            _vanillaCamPanTilt.Clear();

            // Clears the animator tracking sets and the saved cull modes, then undoes every sweep
            // reveal by passing true.
            _animUnculled.Clear();
            _animNearTick.Clear();
            _animatorCullMode.Clear();

            ReleaseSweepReveal(true);
        }

        public override void OnUpdate()
        {
            try
            {
                // A missing preference counts as enabled; when the switch is off the whole frame
                // is skipped.
                if (!(_prefEnabled?.Value ?? true)) return;

                // Each subsystem tick has its own try block, so one failing does not stop the
                // others running in the same frame.
                try { Feat_Tick(); } catch (Exception fx) { if (_dbg) MelonLogger.Error($"{LP}Feat_Tick: {fx.Message}"); }

                try { NetEyeCamera.TickLeds(); } catch (Exception lx) { if (_dbg) MelonLogger.Error($"{LP}TickLeds: {lx.Message}"); }

                // Once CamSync fails on a missing game API it stays disabled for the session.
                if (!_camSyncDead) { try { CamSync.Tick(); } catch (Exception sEx) {
                    // Only missing-member and type-load errors, which point to a game API change,
                    // turn CamSync off; other exceptions are logged and Tick runs again next
                    // frame.
                    if (sEx is MissingMethodException || sEx is MissingFieldException || sEx is TypeLoadException) {
                        _camSyncDead = true;
                        if (_dbg) MelonLogger.Warning($"{LP}CamSync disabled for this session (game API mismatch): {sEx.Message}");
                    } else if (_dbg) MelonLogger.Error($"{LP}CamSync.Tick: {sEx}"); } }

                // Loading, autosave, patching, ghost, stale-camera and pickup work run on every
                // frame, even before a phone has been found.
                EnsureCamerasLoaded();
                ClientAutosaveTick();

                if (!_shopPatched) TryPatchShop();

                if (!_buildablesPatched) TryPatchBuildables();

                if (_pendingGhostFrames > 0) TickPendingGhost();

                if (_dbg && _camerasLoaded)
                {
                    RunSurfaceDiagnostic();
                }

                TickStaleCameras();
                TickLocalPickupGesture();

                // ---- phone discovery & panel lifecycle ----
                if (!_phoneFound)
                {
                    float now = Time.unscaledTime;
                    // Uses unscaled time so the two-second scan keeps running while the game is
                    // paused; the return skips the rest of the frame until the phone is found.
                    if (now - _lastScan < 2f) return;
                    _lastScan = now;
                    TryFindPhone();
                    return;
                }

                try
                {
                    // When the phone component or its GameObject is gone, or checking it throws,
                    // all UI state is reset and discovery starts over.
                    if ((_phoneInstance as UnityEngine.Component)?.gameObject == null)
                    {
                        ResetUIState();
                        return;
                    }
                }
                catch
                {
                    ResetUIState();
                    return;
                }

                // Panel creation is marked done only when _panel ends up non-null; otherwise it is
                // tried again a second later.
                if (!_panelCreated && Time.unscaledTime >= _panelRetryAt)
                {
                    _panelRetryAt = Time.unscaledTime + 1f;
                    CreateAppPanel();
                    _panelCreated = _panel != null;
                }
                // Once a second the icon is checked, and rebuilt when it is missing or has lost
                // its parent.
                if (Time.unscaledTime - _lastIconRetry > 1f)
                {
                    _lastIconRetry = Time.unscaledTime;
                    bool iconValid = false;
                    try { iconValid = _appIcon != null && _appIcon.transform != null && _appIcon.transform.parent != null; }
                    catch { iconValid = false; }
                    if (!iconValid)
                    {
                        CreateAppIcon();
                        _iconCreated = _appIcon != null;
                    }
                }

                // Each patch attempt repeats every frame until its flag is set.
                if (!_harmonyPatched)
                {
                    TryPatchPhoneClose();
                }
                if (!_hostVisPatched)
                    TryPatchHostVisibility();
                if (!_contentCullPatched)
                    TryPatchContentCulling();
                Ui_Tick();

                if (_panelOpen && _panel != null)
                {
                    // While the app is open, the home screen canvas is kept hidden and the apps
                    // canvas kept visible on every frame.
                    if (_homeScreenCanvas != null && _homeScreenCanvas.enabled) _homeScreenCanvas.enabled = false;
                    if (_appsCanvasCanvas != null && !_appsCanvasCanvas.enabled) _appsCanvasCanvas.enabled = true;

                    // Only during the first 30 frames after opening are the panel and container
                    // forced active.
                    if (Time.frameCount <= _panelOpenFrame + 30)
                    {
                        if (!_panel.activeSelf) _panel.SetActive(true);
                        if (_container != null && !_container.activeSelf) _container.SetActive(true);
                    }
                    HandleHomeButtonClick();
                }
                // Hides the panel whenever it is active while the app is not open.
                if (_panel != null && _panel.activeSelf && !_panelOpen) _panel.SetActive(false);

                // ---- free-placement click ----
                if (_freePlaceReady && S_OurPlacementActive && Input.GetMouseButtonDown(0))
                {
                    CommitFreePlacement();
                }

                // Cameras are updated and snapshots processed and captured before the origin list
                // is rebuilt and the NPC sweep runs in the same frame.
                UpdateCamerasForFrame();
                ProcessDeferredSnapshots();
                MaybeCaptureSnapshots();
                UpdateActiveCamOrigins();
                SweepNpcVisibilityNearCams();
            }
            catch (Exception ex)
            {
                if (_dbg) MelonLogger.Error($"{LP}OnUpdate: {ex}");
            }
        }

        private static IEnumerable<GameObject> AllSceneRoots()
        {
            // Lazy iterator: each loaded scene's roots are fetched only when enumeration reaches
            // it, and scenes that are not loaded are skipped.
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (!s.isLoaded) continue;
                Il2CppReferenceArray<GameObject> roots = s.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++) yield return roots[r];
            }
        }

        // =====================================================================
        // Phone discovery
        // =====================================================================

        private void TryFindPhone()
        {
            try
            {
                // Every scene root is checked for a "Player_Local" child; the first one that
                // passes all checks below is bound and the scan stops.
                foreach (GameObject root in AllSceneRoots())
                {
                    Transform ownerPlayer = root.transform.Find("Player_Local");
                    if (ownerPlayer == null) continue;

                    Transform local = ownerPlayer.Find("CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone");
                    if (local == null) continue;

                    Transform found = local.Find("phone");
                    if (found == null) continue;

                    _phoneModel = found;

                    _homeScreenTransform = found.Find("HomeScreen");
                    _appsCanvasTransform = found.Find("AppsCanvas");
                    // Wait until the home screen has its app icons.
                    if (_homeScreenTransform != null)
                    {
                        // Looks for "AppIcons" directly under the home screen, then one and two
                        // levels below each of its children.
                        Transform hsIcons = _homeScreenTransform.Find("AppIcons");
                        if (hsIcons == null)
                            for (int hi = 0; hi < _homeScreenTransform.childCount; hi++)
                            {
                                Transform hc = _homeScreenTransform.GetChild(hi);
                                Transform d = hc.Find("AppIcons");
                                if (d != null) { hsIcons = d; break; }
                                for (int gi = 0; gi < hc.childCount; gi++)
                                {
                                    Transform g = hc.GetChild(gi).Find("AppIcons");
                                    if (g != null) { hsIcons = g; break; }
                                }
                                if (hsIcons != null) break;
                            }
                        // If the icons are absent or empty, the phone counts as not ready; fields
                        // set above stay assigned, but _phoneFound stays false, so the next scan
                        // runs two seconds later.
                        if (hsIcons == null || hsIcons.childCount == 0) { continue; }
                    }

                    if (_homeScreenTransform != null)
                        _homeScreenCanvas = _homeScreenTransform.GetComponent<Canvas>();
                    if (_appsCanvasTransform != null)
                        _appsCanvasCanvas = _appsCanvasTransform.GetComponent<Canvas>();

                    // overlay camera (Camera on OverlayCamera child)
                    Transform overlayT = ownerPlayer.Find("CameraContainer/Camera/OverlayCamera");
                    if (overlayT != null)
                    {
                        try { _overlayCam = overlayT.GetComponent<Camera>(); }
                        catch { }
                    }

                    // If there is no child named "Button", the first child whose name contains
                    // "Button" or "Home" is used as the home button.
                    _phoneButton = found.Find("Button");
                    if (_phoneButton == null)
                    {
                        for (int i = 0; i < found.childCount; i++)
                        {
                            Transform c = found.GetChild(i);
                            if (c.name.Contains("Button") || c.name.Contains("Home")) { _phoneButton = c; break; }
                        }
                    }

                    if (_phoneType == null)
                        _phoneType = typeof(Phone);
                    if (_phoneInstance == null)
                        try { _phoneInstance = local.GetComponent<Phone>(); } catch { }

                    // The phone's original pose is saved only once per UI lifetime, because
                    // ResetUIState clears the flag.
                    if (!_phoneOrigSaved)
                    {
                        try
                        {
                            // The pose is read from the phone model's parent when it has one.
                            Transform phonePresentation = found.parent != null ? found.parent : found;
                            _phoneOrigRot = phonePresentation.localRotation;
                            _phoneOrigScale = phonePresentation.localScale;
                            _phoneOrigSaved = true;
                        }
                        catch { }
                    }

                    _phoneFound = true;
                    if (_dbg) MelonLogger.Msg($"{LP}Phone FOUND. HomeScreen={_homeScreenTransform != null}, AppsCanvas={_appsCanvasTransform != null}, HomeButton={_phoneButton != null}, OverlayCam={_overlayCam != null}");
                    return;
                }
            }
            catch (Exception ex)
            {
                if (_dbg) MelonLogger.Error($"{LP}TryFindPhone: {ex}");
            }
        }

        private void UpdateActiveCamOrigins()
        {
            // The list is rebuilt from scratch every frame, and snapshot warm-up origins are added
            // even while the panel is closed.
            ActiveCamOrigins.Clear();
            if (SnapshotWarmOrigins.Count > 0) ActiveCamOrigins.AddRange(SnapshotWarmOrigins);
            if (!_panelOpen) return;

            // The live screen adds only the selected camera, and only when its index is in range
            // and it is online.
            if (_currentScreen == "live")
            {
                if (_activeCameraIdx >= 0 && _activeCameraIdx < _cameras.Count)
                {
                    var cam = _cameras[_activeCameraIdx];
                    GameObject hostObj = cam != null && cam.Online ? cam.Root : null;
                    if (hostObj != null) ActiveCamOrigins.Add(hostObj.transform.position);
                }
            }
            else if (_currentScreen == "dashboard" && _liveModeAll)
            {
                // The dashboard with live mode for all cameras adds every online camera that has a
                // root; other screens add nothing beyond the warm-up origins.
                for (int i = 0; i < _cameras.Count; i++)
                {
                    var cam = _cameras[i];
                    if (cam != null && cam.Online)
                    {
                        GameObject hostObj = cam.Root;
                        if (hostObj != null) ActiveCamOrigins.Add(hostObj.transform.position);
                    }
                }
            }
        }
    }
}
