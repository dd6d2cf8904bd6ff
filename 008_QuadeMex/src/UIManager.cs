using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuadeMex
{


    public static class UIManager
    {
        /// <summary>
        /// One row of the cached location list. It is a struct, so UpdateDistancesOnly must write
        /// each modified copy back into the list for a new distance to stick.
        /// </summary>
        public struct LocationEntry
        {
            /// <summary>
            /// Key into LocationManager.locationPositions; used for lookups, favorite and ban
            /// checks, and as the text shown on the row.
            /// </summary>
            public string Name;
            /// <summary>
            /// Distance from the cached player position, in the same units as Vector3.Distance over
            /// the location positions; shown rounded with "F0".
            /// </summary>
            public float Distance;
            public LocationEntry(string name, float dist) { Name = name; Distance = dist; }
        }

        /// <summary>
        /// Master open flag. DrawUI returns at once when it is false, and the focus navigation,
        /// cache refresh and save flush in HandleInputCore only run while it is true.
        /// </summary>
        private static bool _showUI = false;
        /// <summary>
        /// These four flags pick the view DrawWindow draws, checked in the order statistics,
        /// favorites editor, banned editor, settings; when all are false the main view and the
        /// pinned summary are shown.
        /// </summary>
        private static bool _showFavoritesEditor = false;
        private static bool _showBannedEditor = false;
        private static bool _showStatistics = false;
        private static bool _showSettings = false;
        /// <summary>
        /// When set, DrawUI skips screen clamping and the resize handle, DrawWindow skips
        /// GUI.DragWindow, the footer hides the size readout and the title bar's subtitle reads
        /// "locked".
        /// </summary>
        private static bool _windowLocked = false;
        private static bool _isResizing = false;
        /// <summary>
        /// Multiplies the alpha of the window background, title bar, footer and lobby badge. The
        /// settings stepper moves it in 5% steps from MIN_WINDOW_ALPHA to 1.
        /// </summary>
        private static float _windowAlpha = 1.0f;
        private static float _fontScale = 1.0f;
        /// <summary>
        /// Guard for CaptureCursorState: only the first capture before a restore is kept, so
        /// repeated captures while open cannot overwrite the pre-window cursor state with the
        /// forced UI state.
        /// </summary>
        private static bool _cursorStateSaved = false;
        private static bool _savedCursorVisible;
        private static CursorLockMode _savedCursorLockState;
        /// <summary>
        /// True while the mouse is over the main window or an active location picker.
        /// RefreshMouseOverWindow sets it each input call, and DrawUI updates it from input events.
        /// </summary>
        public static bool IsMouseOverWindow = false;
        /// <summary>
        /// Preference entry currently waiting for a key press. While it is non-null,
        /// HandleInputCore only scans for a key and skips toggling and navigation.
        /// </summary>
        private static MelonPreferences_Entry<KeyCode> _listeningForKey = null;

        /// <summary>
        /// Window position and size in GUI screen coordinates (origin top-left). Loaded by
        /// LoadWindowRect, moved by GUI.Window dragging and HandleResize, and written back by
        /// SaveWindowRect.
        /// </summary>
        private static Rect _windowRect;
        private static Rect _resizeHandleRect;
        /// <summary>
        /// Offset of the main scroll view. It is also used to map scroll-view focus rects into
        /// window coordinates in FindNextFocusIndex and EnsureFocusVisible.
        /// </summary>
        private static Vector2 _scrollPos = Vector2.zero;
        /// <summary>
        /// Shared by DrawFavoritesSettings and DrawFavoritesEditor, so switching between those two
        /// views keeps the same offset.
        /// </summary>
        private static Vector2 _favoritesScrollPos = Vector2.zero;
        private static Vector2 _bannedScrollPos = Vector2.zero;
        private static Vector2 _chooseLocationScrollPos = Vector2.zero;
        private static Vector2 _statsScrollPos = Vector2.zero;

        /// <summary>
        /// One focusable control registered during the last draw pass.
        /// </summary>
        private struct Focusable
        {
            /// <summary>
            /// The control's rect. It is in scroll-content coordinates when isInScroll is true, and
            /// in window coordinates otherwise; the navigation code converts the first kind with y
            /// - _scrollPos.y + _lastTBH.
            /// </summary>
            public Rect rect;
            /// <summary>
            /// Runs when the control is activated by confirm. It may be null (a stepper without a
            /// callback), and DrawWindow invokes it with ?. for that reason.
            /// </summary>
            public Action onActivate;
            public bool isInScroll;
        }

        /// <summary>
        /// Rebuilt from empty on every DrawWindow call. The position of each entry is its focus
        /// index, so the order follows the draw order: title bar, scroll content, pinned summary.
        /// </summary>
        private static readonly System.Collections.Generic.List<Focusable> _focusList = new System.Collections.Generic.List<Focusable>();
        /// <summary>
        /// Index into _focusList of the focused control, or -1 for none. DrawWindow clamps it into
        /// range after each rebuild while focus mode is active.
        /// </summary>
        private static int _focusIndex = -1;
        /// <summary>
        /// Focus mode. Keyboard or gamepad navigation turns it on; moving the mouse more than 6
        /// pixels between input calls turns it off, and closing the window clears it.
        /// </summary>
        private static bool _focusActive = false;
        private static Vector2 _lastMousePos = Vector2.zero;
        /// <summary>
        /// True only while DrawWindow is inside the main scroll view, so RegisterFocusable can tag
        /// each control with the right coordinate space.
        /// </summary>
        private static bool _isInScrollView = false;
        /// <summary>
        /// Gamepad presence sampled once per DrawWindow call; the settings view reads it to decide
        /// whether to show the gamepad sub-options.
        /// </summary>
        private static bool _cachedHasPad = false;
        /// <summary>
        /// Height of the main scroll view from the last DrawWindow call. EnsureFocusVisible needs
        /// it and does nothing while it is still 0.
        /// </summary>
        private static float _lastScrollH = 0f;
        /// <summary>
        /// Title bar height from the last DrawWindow call, used to shift scroll-view rects into
        /// window coordinates. The starting value 56 matches the title bar height at scale 1.
        /// </summary>
        private static float _lastTBH = 56f;
        /// <summary>
        /// Focus index queued for activation by a confirm press in HandleInputCore. DrawWindow runs
        /// it at the start of its next call, against the list from the previous pass, and then
        /// resets it to -1.
        /// </summary>
        private static int _pendingActivate = -1;

        /// <summary>
        /// Size limits applied when loading, saving and resizing the window; LoadWindowRect's 480
        /// by 700 default lies inside them.
        /// </summary>
        private const float MIN_WINDOW_WIDTH  = 400f;
        private const float MIN_WINDOW_HEIGHT  = 560f;
        private const float MAX_WINDOW_WIDTH  = 1000f;
        private const float MAX_WINDOW_HEIGHT = 1500f;

        /// <summary>
        /// Lower bound of the opacity stepper, shown there as a percentage (30).
        /// </summary>
        public const float MIN_WINDOW_ALPHA = 0.3f;
        /// <summary>
        /// FontScale clamps to this range. The settings stepper works in percent, so its range is
        /// 80 to 160.
        /// </summary>
        public const float MIN_FONT_SCALE = 0.8f;
        public const float MAX_FONT_SCALE = 1.6f;

        /// <summary>
        /// Horizontal padding on each side of the content column. It is also reused as a minimum
        /// height for the X and star/ban buttons, and as a base in a few size formulas.
        /// </summary>
        private const float WIN_PAD = 20f;

        /// <summary>
        /// Width kept free on the right of each inner scroll list, so the rows stop short of the
        /// thin indicator drawn by DrawInnerScrollIndicator.
        /// </summary>
        private const float INNER_SCROLL_RESERVE = 12f;

        /// <summary>
        /// Counts the window as open while the location picker is blocking input, even when the
        /// main window itself is closed.
        /// </summary>
        public static bool IsUIOpen => _showUI || LocationPickerUI.IsBlockingInput;

        public static float WindowAlpha
        {
            get => _windowAlpha;
            // No clamping here. Callers supply values already in range; the settings stepper
            // limits opacity to 0.3 to 1.
            set => _windowAlpha = value;
        }

        public static float FontScale
        {
            get => _fontScale;
            // Clamps to [0.8, 1.6], for example 1.7 becomes 1.6. An unchanged value returns early.
            // Otherwise it clears _stylesInitialized, so the next InitStyles call rebuilds every
            // font size from the new scale.
            set
            {
                float newScale = Mathf.Clamp(value, MIN_FONT_SCALE, MAX_FONT_SCALE);
                if (Mathf.Approximately(newScale, _fontScale)) return;
                _fontScale = newScale;
                _stylesInitialized = false;
            }
        }

        /// <summary>
        /// Shrinks a rect on all sides. With the defaults, (0,0,200,30) becomes (2,1,196,28); row
        /// backgrounds use this so neighbouring rows get a visible gap.
        /// </summary>
        private static Rect InsetRow(Rect r, float insetX = 2f, float insetY = 1f)
        {
            return new Rect(r.x + insetX, r.y + insetY, r.width - insetX * 2f, r.height - insetY * 2f);
        }

        /// <summary>
        /// Width of the content column between the two WIN_PAD margins; a 480-wide window gives
        /// 440. The Max keeps layout widths positive for degenerate window sizes.
        /// </summary>
        private static float InnerW => Mathf.Max(1f, _windowRect.width - WIN_PAD * 2f);

        /// <summary>
        /// Player position from the last UpdateCaches call. Every distance shown in the window is
        /// measured from this value, not from the live position.
        /// </summary>
        private static Vector3 _cachedPlayerPosition;
        private static float _lastPositionUpdateTime;
        private static string _cachedClosestLocation;
        private static float _cachedClosestDistance;
        /// <summary>
        /// These three fields record the sort mode, banned count and location count the sorted list
        /// was built with. UpdateCaches compares them to decide between a full rebuild and a
        /// distance-only update.
        /// </summary>
        private static Main.LocationSortMode _cachedSortMode;
        private static int _cachedBannedCount;
        private static int _cachedLocationCount;

        /// <summary>
        /// Seconds between cache refreshes; the check is strictly greater than, so a refresh needs
        /// more than one second to have passed.
        /// </summary>
        private const float POSITION_UPDATE_INTERVAL = 1f;

        private static GUIStyle _styleWindow;
        private static GUIStyle _styleHeaderTitle;
        private static GUIStyle _styleHeaderTitleAccent;
        private static GUIStyle _styleHeaderSub;
        private static GUIStyle _styleEyebrow;
        private static GUIStyle _styleLabel;
        private static GUIStyle _styleLabelMuted;
        private static GUIStyle _styleLabelFaint;
        private static GUIStyle _styleLabelGreen;
        private static GUIStyle _styleLabelOrange;
        private static GUIStyle _styleLabelRed;
        private static GUIStyle _styleLabelBlue;
        private static GUIStyle _styleBtn;
        private static GUIStyle _styleBtnActive;
        private static GUIStyle _styleBtnDanger;
        private static GUIStyle _styleBtnGhost;
        private static GUIStyle _styleMetricBig;
        private static GUIStyle _styleMetricSuffix;
        private static GUIStyle _styleMetricLabel;
        private static GUIStyle _styleRowName;
        private static GUIStyle _styleRowNum;
        private static GUIStyle _styleRowSlotsOk;
        private static GUIStyle _styleRowSlotsFull;
        private static GUIStyle _styleRowDist;
        private static GUIStyle _styleNextLocationName;
        private static GUIStyle _styleStepBtn;
        private static GUIStyle _styleStepValue;
        private static GUIStyle _styleStepValueHover;
        private static GUIStyle _styleSettingsCard;
        /// <summary>
        /// Set when all styles have been built; cleared by FontScale and ResetStyles to force
        /// InitStyles to run again.
        /// </summary>
        private static bool _stylesInitialized;
        /// <summary>
        /// Tracks the one-time replacement of scroll-view and scrollbar styles on GUI.skin in
        /// DrawWindow; ResetStyles clears it so the replacement is applied again.
        /// </summary>
        private static bool _skinOverridden;
        /// <summary>
        /// These styles are created once from a base style and then mutated on each use (colour,
        /// size). Each draw therefore sets every property it depends on before drawing.
        /// </summary>
        private static GUIStyle _cachedBadgeLabel;
        private static GUIStyle _cachedMetricBigColor;
        private static GUIStyle _cachedSlotStyleLocal;
        private static GUIStyle _cachedToggleLabel;
        private static readonly Color C_BG_WINDOW = new Color(0.039f, 0.043f, 0.039f, 1f);
        private static readonly Color C_BG_HEADER = new Color(0.055f, 0.063f, 0.055f, 1f);
        private static readonly Color C_BG_CARD = new Color(0.086f, 0.094f, 0.082f, 1f);
        private static readonly Color C_BG_CARD_ALT = new Color(0.08f, 0.098f, 0.067f, 1f);
        private static readonly Color C_CARD_BORDER = new Color(1f, 1f, 1f, 0.05f);
        private static readonly Color C_TEXT = new Color(0.925f, 0.933f, 0.918f, 1f);
        private static readonly Color C_TEXT_MUTED = new Color(0.56f, 0.574f, 0.542f, 1f);
        private static readonly Color C_TEXT_FAINT = new Color(0.415f, 0.427f, 0.392f, 1f);
        private static readonly Color C_SLOTS_FULL = new Color(0.878f, 0.361f, 0.361f, 1f);
        private static readonly Color C_SLOTS_WARN = new Color(0.878f, 0.627f, 0.29f, 1f);
        private static readonly Color C_SLOTS_OK = new Color(0.345f, 0.851f, 0.404f, 1f);
        private static readonly Color C_SLOTS_TEXT = new Color(0.925f, 0.933f, 0.918f, 1f);
        private static readonly Color C_ROW_BG = new Color(0.108f, 0.118f, 0.102f, 1f);
        private static readonly Color C_GREEN = new Color(0.345f, 0.851f, 0.404f, 1f);
        private static readonly Color C_BLUE = new Color(0.498f, 0.722f, 0.878f, 1f);
        private static readonly Color C_ORANGE = new Color(0.878f, 0.627f, 0.29f, 1f);
        private static readonly Color C_RED = new Color(0.878f, 0.361f, 0.361f, 1f);
        private static readonly Color C_ACCENT_TAG = new Color(0.345f, 0.851f, 0.404f, 1f);
        /// <summary>
        /// Supersampling factor for rounded textures: each output pixel is the average of a 2 by 2
        /// block of inside/outside samples.
        /// </summary>
        private const int SS_FACTOR = 2;

        /// <summary>
        /// Plain white pixel. Flat rectangles are drawn with this texture tinted by GUI.color.
        /// </summary>
        private static Texture2D _texWhite1x1;
        /// <summary>
        /// Rounded textures keyed by colour, radius and texture size. The colour is baked into the
        /// pixels, so each distinct colour, including each alpha produced by _windowAlpha, gets its
        /// own texture.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<(Color, float, int), Texture2D> _roundedTexCache
            = new System.Collections.Generic.Dictionary<(Color, float, int), Texture2D>();
        /// <summary>
        /// Box styles for the GUI.Box fallback, one per texture, each carrying the nine-slice
        /// border.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Texture2D, GUIStyle> _texBoxStyleCache
            = new System.Collections.Generic.Dictionary<Texture2D, GUIStyle>();
        /// <summary>
        /// Set by InitRoundedTextures and cleared by ResetStyles.
        /// </summary>
        private static bool _texturesReady;

        /// <summary>
        /// Corner radii in GUI units; each also sets the size of the cached texture and its
        /// nine-slice border through GetRoundedTex and RadiusToBorder.
        /// </summary>
        private const float RADIUS_WINDOW = 16f;
        private const float RADIUS_CARD = 12f;
        private const float RADIUS_BTN = 8f;
        private const float RADIUS_ROW = 8f;

        private static readonly Color C_BADGE_SOLO = new Color(0.56f, 0.574f, 0.542f, 1f);
        private static readonly Color C_BADGE_HOST = new Color(0.345f, 0.851f, 0.404f, 1f);
        private static readonly Color C_BADGE_CLIENT = new Color(0.498f, 0.722f, 0.878f, 1f);
        private static readonly Color C_BADGE_UNKNOWN = new Color(0.878f, 0.627f, 0.29f, 1f);
        private static readonly Color C_BADGE_LOCAL = new Color(0.56f, 0.574f, 0.542f, 1f);



        /// <summary>
        /// Save throttling: ScheduleSave only sets _pendingSave, and HandleInputCore writes the
        /// file once more than SAVE_COOLDOWN seconds have passed since _lastSaveTime.
        /// </summary>
        private static float _lastSaveTime;
        private const float SAVE_COOLDOWN = 0.5f;
        private static bool _pendingSave = false;

        /// <summary>
        /// Non-banned locations with distances, kept sorted by Main.SortMode. Filled by
        /// RebuildSortedLocations and refreshed by UpdateDistancesOnly.
        /// </summary>
        private static List<LocationEntry> _cachedSortedLocations = new List<LocationEntry>();
        private static readonly List<string> _cachedBannedList = new List<string>();
        private static readonly List<string> _sortedFavsCache = new List<string>();
        /// <summary>
        /// Element counts seen at the last rebuild of the banned and favorites caches; -1 forces
        /// the first rebuild.
        /// </summary>
        private static int _lastBannedCount = -1;
        private static int _lastFavCount = -1;
        /// <summary>
        /// Version text for the footer, resolved on first use by GetModVersion and kept after that.
        /// </summary>
        private static string _cachedModVersion = null;
        private static float _lastFavRebuild;

        /// <summary>
        /// Tick accumulators for the debug timing breakdown; they are summed over frames and reset
        /// after each five-second log.
        /// </summary>
        private static double _dbgRebindTicks;
        private static double _dbgToggleTicks;
        private static double _dbgRefreshTicks;
        private static double _dbgCursorTicks;
        private static double _dbgHotkeysTicks;
        private static double _dbgUpdateCachesTicks;
        private static long _dbgSamples;
        private static float _dbgLastLogTime;

        /// <summary>
        /// Lazily filled list of every KeyCode value, scanned while waiting for a rebind key.
        /// </summary>
        private static KeyCode[] _allKeyCodes;

        /// <summary>
        /// Set after the first failed GUI.DrawTexture call; from then on DrawRoundedRect goes
        /// straight to the GUI.Box fallback.
        /// </summary>
        private static bool _drawTextureConfirmedStripped = false;

        /// <summary>
        /// Records the game's cursor state before the window forces its own. It runs only once
        /// until RestoreCursorState clears the flag.
        /// </summary>
        private static void CaptureCursorState()
        {
            if (_cursorStateSaved) return;
            _savedCursorVisible = Cursor.visible;
            _savedCursorLockState = Cursor.lockState;
            _cursorStateSaved = true;
        }

        /// <summary>
        /// Forces a visible, unlocked cursor while Main.ShowCursor is on. HandleInputCore calls
        /// this on every input call while open, which re-asserts the state if the game changes it.
        /// </summary>
        private static void EnforceUICursor()
        {
            if (!Main.ShowCursor) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Puts back the state saved by CaptureCursorState and clears the flag; does nothing if
        /// nothing was saved.
        /// </summary>
        private static void RestoreCursorState()
        {
            if (!_cursorStateSaved) return;
            Cursor.visible = _savedCursorVisible;
            Cursor.lockState = _savedCursorLockState;
            _cursorStateSaved = false;
        }

        /// <summary>
        /// Builds the window rect from preferences. Missing entries fall back to (100, 100, 480,
        /// 700), and the size is clamped, so a stored width of 2000 loads as 1000.
        /// </summary>
        public static void LoadWindowRect()
        {
            float posX = Main.prefWindowX?.Value ?? 100f;
            float posY = Main.prefWindowY?.Value ?? 100f;
            float posWidth = Mathf.Clamp(Main.prefWindowWidth?.Value ?? 480f, MIN_WINDOW_WIDTH, MAX_WINDOW_WIDTH);
            float posHeight = Mathf.Clamp(Main.prefWindowHeight?.Value ?? 700f, MIN_WINDOW_HEIGHT, MAX_WINDOW_HEIGHT);
            _windowRect = new Rect(posX, posY, posWidth, posHeight);
        }

        /// <summary>
        /// Writes the rect back only when the preference entries exist, clamping the size again,
        /// and flushes the preference category to disk at once.
        /// </summary>
        private static void SaveWindowRect()
        {
            if (Main.prefWindowX == null) return;
            Main.prefWindowX.Value = _windowRect.x;
            Main.prefWindowY.Value = _windowRect.y;
            Main.prefWindowWidth.Value = Mathf.Clamp(_windowRect.width, MIN_WINDOW_WIDTH, MAX_WINDOW_WIDTH);
            Main.prefWindowHeight.Value = Mathf.Clamp(_windowRect.height, MIN_WINDOW_HEIGHT, MAX_WINDOW_HEIGHT);
            Main.catMain.SaveToFile(false);
        }
        /// <summary>
        /// True only with both the gamepad and its toggle enabled and the combo pressed; any
        /// exception from the helper counts as not pressed.
        /// </summary>
        private static bool CheckGamepadToggleRequested()
        {
            if (!Main.EnableGamepad || !Main.GamepadToggleEnabled) return false;
            try { return GamepadHelper.WasToggleComboPressed(); } catch { return false; }
        }

        /// <summary>
        /// Gamepad cancel, used to close the window. Exceptions count as not pressed.
        /// </summary>
        private static bool CheckGamepadCloseRequested()
        {
            if (!Main.EnableGamepad) return false;
            try { return GamepadHelper.WasCancelPressed(); } catch { return false; }
        }

        /// <summary>
        /// Applies a ShowCursor change while the window is open: turning it on saves and overrides
        /// the cursor, turning it off restores the saved state. It does nothing while closed.
        /// </summary>
        public static void OnShowCursorChanged()
        {
            if (!_showUI) return;
            if (Main.ShowCursor) { CaptureCursorState(); EnforceUICursor(); }
            else RestoreCursorState();
        }

        /// <summary>
        /// Applies a BlockInputWhenOpen change while the window is open. It first consumes any
        /// pending mouse click and drops IMGUI hot and keyboard control, so a half-finished click
        /// cannot carry over into the new input mode.
        /// </summary>
        public static void OnBlockInputChanged()
        {
            if (!_showUI) return;

            try
            {
                if (Event.current != null &&
                    (Event.current.type == EventType.MouseUp ||
                     Event.current.type == EventType.MouseDown))
                {
                    Event.current.Use();
                }
            }
            catch { }

            try
            {
                GUIUtility.hotControl = 0;
                GUIUtility.keyboardControl = 0;
            }
            catch { }

            // Switches both the game-side input block and the native screen blocker together, so
            // the two stay in the same state.
            if (Main.BlockInputWhenOpen)
            {
                Main.BlockGameInput();
                NativeScreenBlocker.Register();
            }
            else
            {
                Main.UnblockGameInput();
                NativeScreenBlocker.Unregister();
            }

            // After every change of blocking state the code releases stuck input through
            // InputBlockGate and invalidates its cache; the same pair ends HideAll,
            // ForceReleaseAllInput and both branches of ToggleMainUI.
            InputBlockGate.ForceReleaseAllStuck(12);
            InputBlockGate.InvalidateCache();
        }

        /// <summary>
        /// Closes every view without saving the window rect, restores the cursor and unblocks input
        /// unconditionally, whatever the current settings.
        /// </summary>
        public static void HideAll()
        {
            _showSettings = _showStatistics = _showBannedEditor = _showFavoritesEditor = _showUI = false;
            _listeningForKey = null;
            IsMouseOverWindow = false;
            RestoreCursorState();
            Main.UnblockGameInput();
            NativeScreenBlocker.Unregister();

            try
            {
                GUIUtility.hotControl = 0;
                GUIUtility.keyboardControl = 0;
            }
            catch { }

            try { if (Event.current != null) Event.current.Use(); }
            catch { }

            InputBlockGate.ForceReleaseAllStuck(12);
            InputBlockGate.InvalidateCache();
        }

        /// <summary>
        /// Like HideAll, but it also cancels an active location picker and saves the window rect
        /// before releasing input.
        /// </summary>
        public static void ForceReleaseAllInput()
        {
            if (LocationPickerUI.IsActive)
                LocationPickerUI.Cancel();

            _showUI = false;
            _showFavoritesEditor = false;
            _showBannedEditor = false;
            _showStatistics = false;
            _showSettings = false;
            _listeningForKey = null;
            IsMouseOverWindow = false;

            SaveWindowRect();
            RestoreCursorState();
            Main.UnblockGameInput();
            NativeScreenBlocker.Unregister();

            try
            {
                GUIUtility.hotControl = 0;
                GUIUtility.keyboardControl = 0;
            }
            catch { }

            try { if (Event.current != null) Event.current.Use(); }
            catch { }

            InputBlockGate.ForceReleaseAllStuck(12);
            InputBlockGate.InvalidateCache();
        }

        /// <summary>
        /// Entry point for the per-call input logic. The using block ends the InputBlockGate.Bypass
        /// scope even if the core throws; debug mode selects the timed variant.
        /// </summary>
        public static void HandleInput()
        {

            using (InputBlockGate.Bypass())
            {
                if (Main.debugMode) HandleInputCoreInstrumented();
                else HandleInputCore();
            }
        }

        /// <summary>
        /// Timed variant of the input logic. It covers rebind capture, the toggle, hover refresh,
        /// cursor and block enforcement, the greeting hotkey and the cache and save step, timing
        /// each with Stopwatch ticks. The focus-navigation block of HandleInputCore is not part of
        /// this path, and a gamepad toggle here always passes viaGamepad as false.
        /// </summary>
        private static void HandleInputCoreInstrumented()
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();

            if (_listeningForKey != null)
            {
                if (_allKeyCodes == null) _allKeyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                foreach (KeyCode key in _allKeyCodes)
                {
                    if (key != KeyCode.None && Input.GetKeyDown(key))
                    {
                        // Escape ends listening without assigning a key, so Escape itself can
                        // never become a binding.
                        if (key != KeyCode.Escape) _listeningForKey.Value = key;
                        _listeningForKey = null;
                        SaveNow();
                        break;
                    }
                }
                RefreshMouseOverWindow();
                long tRebind = System.Diagnostics.Stopwatch.GetTimestamp();
                _dbgRebindTicks += (tRebind - t0);
                return;
            }

            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgRebindTicks += (t1 - t0);

            bool toggleKeyPressed = false;
            try { toggleKeyPressed = Input.GetKeyDown(Main.ToggleKey); } catch { }
            if (!toggleKeyPressed) toggleKeyPressed = CheckGamepadToggleRequested();
            if (toggleKeyPressed) ToggleMainUI(false);
            else if (_showUI && CheckGamepadCloseRequested() && !LocationPickerUI.IsActive) ToggleMainUI(false);

            long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgToggleTicks += (t2 - t1);

            RefreshMouseOverWindow();

            long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgRefreshTicks += (t3 - t2);

            if (_showUI)
            {
                if (Main.ShowCursor) EnforceUICursor();
                if (Main.BlockInputWhenOpen) Main.BlockGameInput();
            }

            long t4 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgCursorTicks += (t4 - t3);

            bool altHeld = false, shiftHeld = false;
            try
            {
                altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            catch { }
            try
            {
                if (Input.GetKeyDown(Main.ClearGreetingKey))
                {
                    bool mod = Main.ClearGreetingRequiresAlt ? altHeld : (!altHeld && !shiftHeld);
                    if (mod) NPCTracker.ClearAllGreetings();
                }
            }
            catch { }

            long t5 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgHotkeysTicks += (t5 - t4);

            if (_showUI)
            {
                float now = Time.time;
                if (now - _lastPositionUpdateTime > POSITION_UPDATE_INTERVAL) UpdateCaches(now);
                if (_pendingSave && now - _lastSaveTime > SAVE_COOLDOWN) { Main.catMain.SaveToFile(false); _pendingSave = false; _lastSaveTime = now; }
            }

            long t6 = System.Diagnostics.Stopwatch.GetTimestamp();
            _dbgUpdateCachesTicks += (t6 - t5);

            _dbgSamples++;
            if (Time.time - _dbgLastLogTime >= 5f)
            {
                _dbgLastLogTime = Time.time;
                // Converts ticks to microseconds; the log lines then divide by 1000 to print
                // milliseconds. Max(1, …) avoids dividing by zero if no samples were taken.
                double tickToUs = 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency;
                long n = Math.Max(1, _dbgSamples);
                Main.Log($"[Perf] HandleInputCore breakdown (avg over {n} frames):");
                Main.Log($"  Rebind-check:        {_dbgRebindTicks / n * tickToUs / 1000.0:F3} ms");
                Main.Log($"  ToggleKey:           {_dbgToggleTicks / n * tickToUs / 1000.0:F3} ms");
                Main.Log($"  RefreshMouseOverWin: {_dbgRefreshTicks / n * tickToUs / 1000.0:F3} ms");
                Main.Log($"  Cursor/BlockInput:   {_dbgCursorTicks / n * tickToUs / 1000.0:F3} ms");
                Main.Log($"  Hotkeys:             {_dbgHotkeysTicks / n * tickToUs / 1000.0:F3} ms");
                Main.Log($"  UpdateCaches/Save:   {_dbgUpdateCachesTicks / n * tickToUs / 1000.0:F3} ms");
                _dbgRebindTicks = _dbgToggleTicks = _dbgRefreshTicks = _dbgCursorTicks = _dbgHotkeysTicks = _dbgUpdateCachesTicks = 0;
                _dbgSamples = 0;
            }
        }

        /// <summary>
        /// Flips the window open or closed and applies every side effect for the new state. Callers
        /// pass viaGamepad as true only when the gamepad combo, not the key, opened it.
        /// </summary>
        private static void ToggleMainUI(bool viaGamepad = false)
        {
            // When closing, a pending mouse click is consumed and IMGUI control focus is dropped
            // first, so a click in progress does not land in the game after the window disappears.
            if (_showUI)
            {
                try
                {
                    if (Event.current != null &&
                        (Event.current.type == EventType.MouseUp || Event.current.type == EventType.MouseDown))
                        Event.current.Use();
                }
                catch { }

                try
                {
                    GUIUtility.hotControl = 0;
                    GUIUtility.keyboardControl = 0;
                }
                catch { }
            }
            _showUI = !_showUI;
            if (_showUI)
            {
                // Location data is refreshed on every open, so the window starts from current deal
                // locations.
                LocationManager.RefreshDealLocations();
                // Opening by gamepad with a pad connected starts in focus mode on the first
                // control. With the gamepad disabled, focus mode is cleared; a keyboard open with
                // the gamepad enabled leaves the previous focus state unchanged.
                if (viaGamepad && Main.EnableGamepad)
                {
                    try { if (GamepadHelper.IsAnyGamepadConnected()) { _focusActive = true; _focusIndex = 0; } } catch { }
                }
                else if (!Main.EnableGamepad)
                {
                    _focusActive = false;
                }
                // The cursor is captured before it is forced, so closing can put the game's own
                // state back.
                if (Main.ShowCursor) { CaptureCursorState(); EnforceUICursor(); }
                if (Main.BlockInputWhenOpen)
                {
                    Main.BlockGameInput();
                    NativeScreenBlocker.Register();
                }
                InputBlockGate.ForceReleaseAllStuck(8);
                InputBlockGate.InvalidateCache();
            }
            else
            {
                // Closing saves the window rect and clears all focus state; the list is rebuilt on
                // the next draw anyway.
                SaveWindowRect();
                _focusActive = false;
                _focusIndex = -1;
                _focusList.Clear();
                // Cursor restore and unblocking only run when their settings are on, matching the
                // calls made when opening.
                if (Main.ShowCursor) RestoreCursorState();
                if (Main.BlockInputWhenOpen)
                {
                    Main.UnblockGameInput();
                    NativeScreenBlocker.Unregister();
                }
                InputBlockGate.ForceReleaseAllStuck(15);
                InputBlockGate.InvalidateCache();
            }
        }

        /// <summary>
        /// Main per-call input logic. It runs in this order: rebind capture (which returns early),
        /// open/close toggle, hover refresh, cursor and block enforcement, focus activation, focus
        /// navigation and confirm, the greeting hotkey, then the cache refresh and save flush.
        /// </summary>
        private static void HandleInputCore()
        {
            if (_listeningForKey != null)
            {
                // While a rebind is pending, the first pressed KeyCode in enum order, other than
                // None, wins; everything else is skipped this call.
                if (_allKeyCodes == null) _allKeyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                foreach (KeyCode key in _allKeyCodes)
                {
                    if (key != KeyCode.None && Input.GetKeyDown(key))
                    {
                        if (key != KeyCode.Escape) _listeningForKey.Value = key;
                        _listeningForKey = null;
                        SaveNow();
                        break;
                    }
                }
                // Gamepad cancel also abandons the rebind. It leaves the preference unchanged and
                // does not save.
                if (Main.EnableGamepad)
                {
                    try { if (GamepadHelper.WasCancelPressed()) _listeningForKey = null; }
                    catch { }
                }
                RefreshMouseOverWindow();
                return;
            }


            bool toggleKeyPressed = false;
            try { toggleKeyPressed = Input.GetKeyDown(Main.ToggleKey); } catch { }

            bool gamepadToggle = false;
            try { gamepadToggle = CheckGamepadToggleRequested(); } catch { }

            // If the key and the combo fire together, the open counts as a keyboard open. Gamepad
            // cancel closes the window only while the location picker is not active, so cancel can
            // go to the picker first.
            if (toggleKeyPressed || gamepadToggle)
                ToggleMainUI(viaGamepad: gamepadToggle && !toggleKeyPressed);
            else if (_showUI && CheckGamepadCloseRequested() && !LocationPickerUI.IsActive)
                ToggleMainUI(false);

            RefreshMouseOverWindow();

            if (_showUI)
            {
                if (Main.ShowCursor) EnforceUICursor();
                if (Main.BlockInputWhenOpen) Main.BlockGameInput();
            }

            if (_showUI)
            {
                try
                {
                    Vector2 curMouse = Input.mousePosition;
                    Vector2 deltaMouse = curMouse - _lastMousePos;
                    // A mouse move of more than 6 pixels between calls (squared length over 36)
                    // leaves focus mode, so hover highlighting takes over from the focus frame.
                    if (deltaMouse.sqrMagnitude > 36f && _focusActive)
                    {
                        _focusActive = false;
                    }
                    _lastMousePos = curMouse;

                    if (!_focusActive)
                    {
                        bool shouldActivate = false;
                        // Any held direction, confirm or cancel on the pad, or a held arrow, Enter
                        // or Escape on the keyboard, enters focus mode. Held keys are checked
                        // here, not presses.
                        bool hasPad = Main.EnableGamepad && GamepadHelper.IsAnyGamepadConnected();

                        if (hasPad)
                        {
                            int vert = 0;
                            try { vert = GamepadHelper.GetNavVertical(Time.unscaledTime); } catch { }
                            if (vert != 0) shouldActivate = true;
                            if (!shouldActivate)
                            {
                                int horiz = 0;
                                try { horiz = GamepadHelper.GetNavHorizontal(Time.unscaledTime); } catch { }
                                if (horiz != 0) shouldActivate = true;
                            }
                            if (!shouldActivate)
                            {
                                try { if (GamepadHelper.WasConfirmPressed() || GamepadHelper.WasCancelPressed()) shouldActivate = true; } catch { }
                            }
                        }

                        // Input System keyboard first. The legacy Input API is used only when no
                        // Input System keyboard is present, and it is read inside a bypass scope.
                        if (!shouldActivate)
                        {
                            try
                            {
                                Keyboard kbd = Keyboard.current;
                                if (kbd != null)
                                {
                                    if (kbd.upArrowKey.isPressed || kbd.downArrowKey.isPressed ||
                                        kbd.leftArrowKey.isPressed || kbd.rightArrowKey.isPressed)
                                        shouldActivate = true;
                                    if (!shouldActivate && (kbd.enterKey.isPressed || kbd.numpadEnterKey.isPressed || kbd.escapeKey.isPressed))
                                        shouldActivate = true;
                                }
                                else
                                {
                                    using (InputBlockGate.Bypass())
                                    {
                                        if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow) ||
                                            Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.RightArrow))
                                            shouldActivate = true;
                                        if (!shouldActivate && (Input.GetKey(KeyCode.Return) ||
                                            Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Escape)))
                                            shouldActivate = true;
                                    }
                                }
                            }
                            catch { }
                        }

                        // Focus starts at the first control if none was focused. Because this runs
                        // before the navigation block, the same arrow press that turns focus mode
                        // on can also move focus in this call.
                        if (shouldActivate)
                        {
                            _focusActive = true;
                            if (_focusIndex < 0) _focusIndex = 0;
                        }
                    }
                }
                catch { }
            }

            if (_showUI)
            {
                try
                {
                    bool hasPad = false;
                    try { hasPad = Main.EnableGamepad && GamepadHelper.IsAnyGamepadConnected(); } catch { }

                    // Navigation only runs with focus mode on and at least one control registered
                    // by the last draw.
                    if (_focusActive && _focusList.Count > 0)
                    {

                        Vector2 nav = Vector2.zero;

                        if (hasPad)
                        {
                            try { nav = GamepadHelper.GetNav2D(Time.unscaledTime); } catch { }
                        }

                        // Arrow keys are read only when the pad gave no direction. Only the frame
                        // a key goes down counts, so each tap moves focus once.
                        if (nav == Vector2.zero)
                        {
                            try
                            {
                                Keyboard kbd = Keyboard.current;
                                if (kbd != null)
                                {
                                    if (kbd.upArrowKey.wasPressedThisFrame) nav.y = 1f;
                                    else if (kbd.downArrowKey.wasPressedThisFrame) nav.y = -1f;
                                    if (kbd.leftArrowKey.wasPressedThisFrame) nav.x = -1f;
                                    else if (kbd.rightArrowKey.wasPressedThisFrame) nav.x = 1f;
                                }
                                else
                                {
                                    using (InputBlockGate.Bypass())
                                    {
                                        if (Input.GetKeyDown(KeyCode.UpArrow)) nav.y = 1f;
                                        else if (Input.GetKeyDown(KeyCode.DownArrow)) nav.y = -1f;
                                        if (Input.GetKeyDown(KeyCode.LeftArrow)) nav.x = -1f;
                                        else if (Input.GetKeyDown(KeyCode.RightArrow)) nav.x = 1f;
                                    }
                                }
                            }
                            catch { }
                        }

                        // Pad and arrow input use y = +1 for up, while GUI coordinates grow
                        // downward, so y is negated before the direction search.
                        if (nav != Vector2.zero)
                        {
                            Vector2 dir = new Vector2(nav.x, -nav.y);
                            int newIdx = FindNextFocusIndex(dir.normalized);
                            // A different target found by the geometric search becomes the focus,
                            // and the scroll view follows it.
                            if (newIdx != -1 && newIdx != _focusIndex)
                            {
                                _focusIndex = newIdx;
                                EnsureFocusVisible();
                            }
                            else if (newIdx == -1)
                            {
                                // When the search finds nothing, vertical input steps through the
                                // list order: up goes to index - 1, down to index + 1, clamped to
                                // the list ends. For example, up on index 0 stays at 0.
                                if (Mathf.Abs(nav.y) > 0.5f)
                                {
                                    int next = _focusIndex + (nav.y > 0f ? -1 : 1);
                                    next = Mathf.Clamp(next, 0, _focusList.Count - 1);
                                    if (next != _focusIndex) { _focusIndex = next; EnsureFocusVisible(); }
                                }
                                else if (Mathf.Abs(nav.x) > 0.5f)
                                {
                                    // Horizontal fallback: find the nearest control lying fully
                                    // past the current control's horizontal centre whose vertical
                                    // centre is within 60% of the current control's height.
                                    if (_focusIndex >= 0 && _focusIndex < _focusList.Count)
                                    {
                                        Focusable curF = _focusList[_focusIndex];
                                        // Scroll-view rects are converted into window coordinates
                                        // before comparing with controls outside the scroll view.
                                        float curY = curF.isInScroll ? curF.rect.y - _scrollPos.y + _lastTBH : curF.rect.y;
                                        float curCenterY = curY + curF.rect.height * 0.5f;
                                        int bestHSnap = -1;
                                        for (int k = 0; k < _focusList.Count; k++)
                                        {
                                            if (k == _focusIndex) continue;
                                            Focusable cand = _focusList[k];
                                            bool isHSnap = nav.x > 0f
                                                ? (cand.rect.x > curF.rect.x + curF.rect.width * 0.5f)
                                                : (cand.rect.x + cand.rect.width < curF.rect.x + curF.rect.width * 0.5f);
                                            if (!isHSnap) continue;
                                            float candY = cand.isInScroll ? cand.rect.y - _scrollPos.y + _lastTBH : cand.rect.y;
                                            float candCenterY = candY + cand.rect.height * 0.5f;
                                            float dy = Mathf.Abs(candCenterY - curCenterY);
                                            if (dy > curF.rect.height * 0.6f) continue;
                                            if (bestHSnap == -1) { bestHSnap = k; continue; }
                                            Focusable best = _focusList[bestHSnap];
                                            // Among the candidates, the one nearest on the side of
                                            // travel wins: the smallest left edge when moving
                                            // right, the largest right edge when moving left.
                                            bool better = nav.x > 0f
                                                ? (cand.rect.x < best.rect.x)
                                                : (cand.rect.x + cand.rect.width > best.rect.x + best.rect.width);
                                            if (better) bestHSnap = k;
                                        }
                                        if (bestHSnap != -1) { _focusIndex = bestHSnap; EnsureFocusVisible(); }
                                    }
                                }
                            }
                        }

                        // Confirm comes from the pad's confirm button or from a fresh Enter,
                        // keypad Enter or Space press.
                        bool confirmPressed = false;
                        try { confirmPressed = GamepadHelper.WasConfirmPressed(); } catch { }
                        if (!confirmPressed)
                        {
                            try
                            {
                                Keyboard kbd = Keyboard.current;
                                if (kbd != null)
                                {
                                    if (kbd.enterKey.wasPressedThisFrame || kbd.numpadEnterKey.wasPressedThisFrame || kbd.spaceKey.wasPressedThisFrame)
                                        confirmPressed = true;
                                }
                                else
                                {
                                    using (InputBlockGate.Bypass())
                                    {
                                        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
                                            confirmPressed = true;
                                    }
                                }
                            }
                            catch { }
                        }
                        // Activation is deferred to the next DrawWindow call, which invokes the
                        // callback inside the GUI pass where the control was registered.
                        if (confirmPressed && _focusIndex >= 0 && _focusIndex < _focusList.Count)
                            _pendingActivate = _focusIndex;
                    }

                    else if (!_focusActive)
                    {
                        int vert = 0;
                        if (hasPad) { try { vert = GamepadHelper.GetNavVertical(Time.unscaledTime); } catch { } }
                        if (vert == 0)
                        {
                            try
                            {
                                Keyboard kbd = Keyboard.current;
                                if (kbd != null)
                                {
                                    if (kbd.upArrowKey.isPressed) vert = 1;
                                    else if (kbd.downArrowKey.isPressed) vert = -1;
                                }
                                else
                                {
                                    using (InputBlockGate.Bypass())
                                    {
                                        if (Input.GetKey(KeyCode.UpArrow)) vert = 1;
                                        else if (Input.GetKey(KeyCode.DownArrow)) vert = -1;
                                    }
                                }
                            }
                            catch { }
                        }
                        if (vert != 0)
                        {
                            float step = 70f * (vert > 0 ? -1f : 1f);
                            step *= Mathf.Max(1f, _fontScale);
                            _scrollPos.y = Mathf.Max(0f, _scrollPos.y + step);
                        }
                    }
                }
                catch { }
            }

            bool altHeld = false, shiftHeld = false;
            try
            {
                altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            catch { }

            try
            {
                // The greeting hotkey is checked whether the window is open or not. With
                // ClearGreetingRequiresAlt set it needs Alt held; otherwise it fires only when
                // neither Alt nor Shift is held.
                if (Input.GetKeyDown(Main.ClearGreetingKey))
                {
                    bool shouldTrigger = Main.ClearGreetingRequiresAlt
                        ? altHeld
                        : (!altHeld && !shiftHeld);
                    if (shouldTrigger) NPCTracker.ClearAllGreetings();
                }
            }
            catch { }

            // Cache refresh and save flush run only while open. For example, a stepper change
            // scheduled at 10.2 s with the last save at 10.0 s is written on the first call after
            // 10.5 s.
            if (_showUI)
            {
                float now = Time.time;
                if (now - _lastPositionUpdateTime > POSITION_UPDATE_INTERVAL) UpdateCaches(now);
                if (_pendingSave && now - _lastSaveTime > SAVE_COOLDOWN) { Main.catMain.SaveToFile(false); _pendingSave = false; _lastSaveTime = now; }
            }
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom left, so y is flipped to match the GUI
        /// rects. Each window counts only while it is shown or active.
        /// </summary>
        public static void RefreshMouseOverWindow()
        {
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool overMain = _showUI && _windowRect.Contains(mouse);
            bool overPicker = LocationPickerUI.IsActive &&
                              LocationPickerUI.CurrentRect.Contains(mouse);
            IsMouseOverWindow = overMain || overPicker;
        }

        /// <summary>
        /// Refreshes the cached player position and closest location. It returns without touching
        /// the timestamp when no player is found, so it retries on the next input call.
        /// </summary>
        private static void UpdateCaches(float now)
        {
            GameObject playerObj = Utils.FindPlayer();
            if (playerObj == null) return;
            _cachedPlayerPosition = playerObj.transform.position;
            _cachedClosestLocation = LocationManager.GetClosestAvailableLocation(_cachedPlayerPosition, out _cachedClosestDistance);
            _lastPositionUpdateTime = now;
            // A change in sort mode, banned count or location count rebuilds and re-sorts the
            // whole list. Otherwise only the distances are recomputed.
            if (_cachedSortMode != Main.SortMode || _cachedBannedCount != Main.BannedLocations.Count || _cachedLocationCount != LocationManager.locationPositions.Count)
            { RebuildSortedLocations(); return; }
            UpdateDistancesOnly();
        }

        /// <summary>
        /// Rebuilds the list from every known location except banned ones, sorts it, and records
        /// the values UpdateCaches compares against.
        /// </summary>
        private static void RebuildSortedLocations()
        {
            _cachedSortedLocations.Clear();
            foreach (var kvp in LocationManager.locationPositions)
            {
                if (Main.BannedLocations.Contains(kvp.Key)) continue;
                _cachedSortedLocations.Add(new LocationEntry(kvp.Key, Vector3.Distance(_cachedPlayerPosition, kvp.Value)));
            }
            SortLocationList(_cachedSortedLocations);
            _cachedSortMode = Main.SortMode;
            _cachedBannedCount = Main.BannedLocations.Count;
            _cachedLocationCount = LocationManager.locationPositions.Count;
        }

        /// <summary>
        /// Updates distances in place. Entries whose name is no longer in the position map keep
        /// their old distance.
        /// </summary>
        private static void UpdateDistancesOnly()
        {
            for (int i = 0; i < _cachedSortedLocations.Count; i++)
            {
                var entry = _cachedSortedLocations[i];
                if (LocationManager.locationPositions.TryGetValue(entry.Name, out Vector3 loc))
                { entry.Distance = Vector3.Distance(_cachedPlayerPosition, loc); _cachedSortedLocations[i] = entry; }
            }
            // Only Distance mode is re-sorted here. In Favorites mode the distances change but the
            // order stays as it is until the next rebuild.
            if (Main.SortMode == Main.LocationSortMode.Distance) SortLocationList(_cachedSortedLocations);
        }

        /// <summary>
        /// Sorts in place according to Main.SortMode. Alphabetical order ignores case by ordinal
        /// comparison.
        /// </summary>
        private static void SortLocationList(List<LocationEntry> list)
        {
            switch (Main.SortMode)
            {
                case Main.LocationSortMode.Distance:
                    list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                    break;
                case Main.LocationSortMode.Alphabetical:
                    list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                    break;
                case Main.LocationSortMode.Favorites:
                    // Favorites come first, and within each group the nearer location comes first;
                    // for example a favorite at 300 sorts ahead of a non-favorite at 50.
                    list.Sort((a, b) =>
                    {
                        bool af = Main.FavoriteLocations.Contains(a.Name), bf = Main.FavoriteLocations.Contains(b.Name);
                        if (af != bf) return af ? -1 : 1;
                        return a.Distance.CompareTo(b.Distance);
                    });
                    break;
            }
        }

        /// <summary>
        /// Defers the write to the next HandleInputCore call after the cooldown; used for stepper
        /// changes, which can fire many times in a row.
        /// </summary>
        private static void ScheduleSave() { _pendingSave = true; }

        /// <summary>
        /// Writes immediately and resets the cooldown, which also cancels any deferred save,
        /// because this write covers it.
        /// </summary>
        private static void SaveNow()
        {
            Main.catMain.SaveToFile(false);
            _lastSaveTime = Time.time;
            _pendingSave = false;
        }

        /// <summary>
        /// Builds an anti-aliased rounded-rectangle texture of a single colour. Inside/outside is
        /// sampled on a grid SS_FACTOR times finer, and the covered fraction of each output pixel
        /// becomes its alpha.
        /// </summary>
        private static Texture2D MakeRoundedTexAA(Color c, float radius, int texSize, int border)
        {
            // For radius 12 the texture is 36 pixels, so the fine grid is 72 by 72 with a corner
            // radius of 24.
            int hiSize = texSize * SS_FACTOR;
            float hiRadius = radius * SS_FACTOR;
            bool[] inside = new bool[hiSize * hiSize];
            for (int y = 0; y < hiSize; y++)
            {
                for (int x = 0; x < hiSize; x++)
                {
                    // Only samples inside one of the four corner squares can fall outside the
                    // shape; all other samples are filled.
                    bool inCorner = (x < hiRadius && y < hiRadius)
                                 || (x >= hiSize - hiRadius && y < hiRadius)
                                 || (x < hiRadius && y >= hiSize - hiRadius)
                                 || (x >= hiSize - hiRadius && y >= hiSize - hiRadius);
                    bool filled = true;
                    if (inCorner)
                    {
                        // Each corner circle is centred one radius in from both edges, and the
                        // test uses the sample centre (x + 0.5). For example, sample (0,0) on the
                        // 72 grid is 23.5 from the centre on each axis: 23.5² + 23.5² = 1104.5 >
                        // 576, so it is empty.
                        float cx = x < hiRadius ? hiRadius : hiSize - hiRadius;
                        float cy = y < hiRadius ? hiRadius : hiSize - hiRadius;
                        float dx = x + 0.5f - cx;
                        float dy = y + 0.5f - cy;
                        filled = dx * dx + dy * dy <= hiRadius * hiRadius;
                    }
                    inside[y * hiSize + x] = filled;
                }
            }

            // RGB is the same for every pixel; only alpha varies, which keeps the edges smooth
            // under bilinear filtering.
            Color32[] pixels = new Color32[texSize * texSize];
            byte r = (byte)Mathf.RoundToInt(c.r * 255f);
            byte g = (byte)Mathf.RoundToInt(c.g * 255f);
            byte b = (byte)Mathf.RoundToInt(c.b * 255f);
            for (int y = 0; y < texSize; y++)
            {
                for (int x = 0; x < texSize; x++)
                {
                    int covered = 0;
                    int sx = x * SS_FACTOR;
                    int sy = y * SS_FACTOR;
                    for (int oy = 0; oy < SS_FACTOR; oy++)
                        for (int ox = 0; ox < SS_FACTOR; ox++)
                            if (inside[(sy + oy) * hiSize + (sx + ox)]) covered++;
                    // Alpha is coverage times the colour's alpha. One of four samples covered at
                    // full alpha gives 0.25 × 255 = 63.75, rounded to 64.
                    byte alpha = (byte)Mathf.RoundToInt(covered / (float)(SS_FACTOR * SS_FACTOR) * c.a * 255f);
                    pixels[y * texSize + x] = new Color32(r, g, b, alpha);
                }
            }

            // Clamp wrap keeps bilinear sampling from bleeding in pixels from the opposite edge.
            // HideAndDontSave and DontDestroyOnLoad keep the texture alive across scene loads
            // until ResetStyles destroys it.
            var tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Returns a cached texture for the colour and radius. Its size is three times the radius,
        /// clamped to 16 to 48 (radius 5 gives 16, radius 12 gives 36, radius 16 gives 48).
        /// </summary>
        private static Texture2D GetRoundedTex(Color color, float radius)
        {
            int texSize = Mathf.Clamp(Mathf.RoundToInt(radius * 3f), 16, 48);
            int border = Mathf.Clamp(Mathf.RoundToInt(radius) + 2, 4, texSize / 2);
            var key = (color, radius, texSize);
            // A texture destroyed elsewhere compares equal to null under Unity's equality, so it
            // is rebuilt instead of being returned dead.
            if (!_roundedTexCache.TryGetValue(key, out var tex) || tex == null)
            {
                tex = MakeRoundedTexAA(color, radius, texSize, border);
                _roundedTexCache[key] = tex;
            }
            return tex;
        }

        /// <summary>
        /// Creates the white pixel if it is missing or destroyed, then warms the cache for the
        /// window and card backgrounds.
        /// </summary>
        private static void InitRoundedTextures()
        {
            if (_texWhite1x1 == null || !_texWhite1x1)
            {
                _texWhite1x1 = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                _texWhite1x1.SetPixel(0, 0, Color.white);
                _texWhite1x1.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_texWhite1x1);
            }
            GetRoundedTex(C_BG_WINDOW, RADIUS_WINDOW);
            GetRoundedTex(C_BG_CARD, RADIUS_CARD);
            GetRoundedTex(C_BG_CARD_ALT, RADIUS_CARD);
            _texturesReady = true;
        }

        /// <summary>
        /// Nine-slice border for a radius: radius + 2, clamped to 4 to 24. Radius 8 gives 10,
        /// radius 12 gives 14; the corners stay unstretched when the texture is scaled.
        /// </summary>
        private static int RadiusToBorder(float radius)
        {
            return Mathf.Clamp(Mathf.RoundToInt(radius) + 2, 4, 24);
        }

        /// <summary>
        /// Returns one cached GUIStyle per texture. The border passed with the first request for a
        /// texture is the one kept.
        /// </summary>
        private static GUIStyle GetBoxStyle(Texture2D tex, int border)
        {
            if (!_texBoxStyleCache.TryGetValue(tex, out var style))
            {
                style = new GUIStyle
                {
                    normal = { background = tex },
                    border = new RectOffset(border, border, border, border)
                };
                _texBoxStyleCache[tex] = style;
            }
            return style;
        }

        /// <summary>
        /// Draws a filled rectangle, rounded when radius is above 0.01. It uses GUI.DrawTexture
        /// with nine-slice borders, and falls back to GUI.Box with a bordered style once
        /// DrawTexture has thrown.
        /// </summary>
        private static void DrawRoundedRect(Rect r, Color color, float radius, Color strokeColor = default, float strokeWidth = 0f)
        {
            if (r.width <= 0f || r.height <= 0f) return;
            // Flat rects use the white pixel tinted by GUI.color. Rounded ones already carry their
            // colour in the texture, which is why the tint passed to DrawTexture stays white.
            bool flat = radius <= 0.01f;
            Texture2D tex = flat ? _texWhite1x1 : GetRoundedTex(color, radius);
            int border = flat ? 0 : RadiusToBorder(radius);

            // The previous GUI.color is restored on both the success and the failure path, so a
            // failed attempt leaves no tint behind.
            if (!_drawTextureConfirmedStripped)
            {
                Color prevColor = GUI.color;
                if (flat) GUI.color = color;
                try
                {
                    GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true, 0f, Color.white, Vector4.zero, new Vector4(border, border, border, border));
                    GUI.color = prevColor;
                    return;
                }
                catch (Exception ex)
                {
                    GUI.color = prevColor;
                    // After one exception the flag stays set for the rest of the session, and
                    // every later call goes straight to GUI.Box.
                    _drawTextureConfirmedStripped = true;
                    Main.LogWarning("[DrawRoundedRect] GUI.DrawTexture unavailable, falling back to GUI.Box: " + ex.Message);
                }
            }

            // Box fallback for flat rects: the tinted white pixel with no border.
            if (flat)
            {
                Color prev = GUI.color;
                GUI.color = color;
                GUI.Box(r, GUIContent.none, GetBoxStyle(_texWhite1x1, 0));
                GUI.color = prev;
                return;
            }
            // Box fallback for rounded rects: the coloured texture with its nine-slice border.
            GUI.Box(r, GUIContent.none, GetBoxStyle(tex, border));
        }

        /// <summary>
        /// Draws a rect rounded only at the bottom: it draws the full rounded shape, then covers
        /// the top strip (one radius high, or the whole height if shorter) with a flat rect to
        /// square off the top corners.
        /// </summary>
        private static void DrawRoundedRectBottomOnly(Rect r, Color color, float radius)
        {
            if (r.width <= 0f || r.height <= 0f) return;
            DrawRoundedRect(r, color, radius);
            float squareH = Mathf.Min(radius, r.height);
            DrawRoundedRect(new Rect(r.x, r.y, r.width, squareH), color, 0f);
        }

        /// <summary>
        /// The mirror of the bottom-only version: the flat strip covers the bottom edge and squares
        /// the lower corners.
        /// </summary>
        private static void DrawRoundedRectTopOnly(Rect r, Color color, float radius)
        {
            if (r.width <= 0f || r.height <= 0f) return;
            DrawRoundedRect(r, color, radius);
            float squareH = Mathf.Min(radius, r.height);
            DrawRoundedRect(new Rect(r.x, r.y + r.height - squareH, r.width, squareH), color, 0f);
        }

        /// <summary>
        /// Builds every GUIStyle from GUI.skin, so it must run inside a GUI pass. It does nothing
        /// once _stylesInitialized is set, until FontScale or ResetStyles clears the flag.
        /// </summary>
        private static void InitStyles()
        {
            // Scales a base font size and keeps it at 8 or more; for example 13 at scale 0.8 is
            // 10.4, which rounds to 10.
            int Sz(int baseSize) => Mathf.Max(8, Mathf.RoundToInt(baseSize * _fontScale));

            if (_stylesInitialized) return;
            InitRoundedTextures();

            _styleHeaderTitle = new GUIStyle(GUI.skin.label) { fontSize = Sz(15), fontStyle = FontStyle.Bold, normal = { textColor = C_TEXT } };
            _styleHeaderTitleAccent = new GUIStyle(GUI.skin.label) { fontSize = Sz(15), fontStyle = FontStyle.Bold, normal = { textColor = C_ACCENT_TAG } };
            _styleHeaderSub = new GUIStyle(GUI.skin.label) { fontSize = Sz(12), normal = { textColor = C_TEXT_MUTED } };
            _styleEyebrow = new GUIStyle(GUI.skin.label) { fontSize = Sz(12), fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.62f, 0.64f, 0.6f, 1f) } };

            _styleLabel = MakeLabel(C_TEXT, Sz(13), FontStyle.Bold);
            _styleLabelMuted = MakeLabel(C_TEXT_MUTED, Sz(12), FontStyle.Bold);
            _styleLabelFaint = MakeLabel(C_TEXT_FAINT, Sz(11), FontStyle.Normal);
            _styleLabelGreen = MakeLabel(C_GREEN, Sz(13), FontStyle.Bold);
            _styleLabelOrange = MakeLabel(C_ORANGE, Sz(13), FontStyle.Bold);
            _styleLabelRed = MakeLabel(C_RED, Sz(13), FontStyle.Bold);
            _styleLabelBlue = MakeLabel(C_BLUE, Sz(13), FontStyle.Bold);

            // Buttons have no skin backgrounds: DrawButtonBg paints the background first and the
            // style only supplies the text colour per state.
            _styleBtn = new GUIStyle(GUI.skin.button)
            {
                fontSize = Sz(13),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(0, 0, 0, 0),
                normal = { textColor = new Color(0.8f, 0.82f, 0.78f), background = null },
                hover = { textColor = C_TEXT, background = null },
                active = { textColor = C_TEXT, background = null },
                focused = { textColor = C_TEXT, background = null }
            };
            _styleBtnActive = new GUIStyle(_styleBtn)
            {
                fontStyle = FontStyle.Bold,
                normal = { textColor = C_GREEN, background = null },
                hover = { textColor = C_GREEN, background = null },
                active = { textColor = C_GREEN, background = null },
                focused = { textColor = C_GREEN, background = null }
            };
            _styleBtnDanger = new GUIStyle(_styleBtn)
            {
                fontStyle = FontStyle.Bold,
                normal = { textColor = C_RED, background = null },
                hover = { textColor = C_RED, background = null },
                active = { textColor = C_RED, background = null },
                focused = { textColor = C_RED, background = null }
            };
            _styleBtnGhost = new GUIStyle(GUI.skin.button)
            {
                fontSize = Sz(13),
                normal = { textColor = C_TEXT_MUTED, background = null },
                hover = { textColor = C_TEXT, background = null },
                active = { textColor = C_TEXT, background = null }
            };

            _styleMetricBig = new GUIStyle(GUI.skin.label) { fontSize = Sz(36), fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow, normal = { textColor = C_TEXT } };
            _styleMetricSuffix = new GUIStyle(GUI.skin.label) { fontSize = Sz(17), fontStyle = FontStyle.Normal, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow, normal = { textColor = C_TEXT_MUTED } };
            _styleMetricLabel = new GUIStyle(GUI.skin.label) { fontSize = Sz(12), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = C_TEXT_MUTED } };

            InitLocationListStyles(Sz(14), Sz(14));

            _styleNextLocationName = new GUIStyle(GUI.skin.label) { fontSize = Sz(23), fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip, normal = { textColor = C_TEXT } };

            _styleStepBtn = new GUIStyle(_styleBtn) { fontSize = Sz(15), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT, background = null } };
            _styleStepValue = new GUIStyle(GUI.skin.label) { fontSize = Sz(16), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT } };
            _styleStepValueHover = new GUIStyle(_styleStepValue) { normal = { textColor = C_GREEN } };

            // The window style strips the skin's background and padding, so DrawWindow's own
            // rounded background is all that shows.
            _styleWindow = new GUIStyle(GUI.skin.window) { border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _styleWindow.normal.background = null;
            _styleWindow.onNormal.background = null;
            _styleWindow.focused.background = null;
            _styleWindow.onFocused.background = null;

            // The settings card style uses the same cached card texture and nine-slice border that
            // DrawRoundedRect would use for a card.
            Texture2D cardTex = GetRoundedTex(C_BG_CARD, RADIUS_CARD);
            int cardBorder = RadiusToBorder(RADIUS_CARD);
            _styleSettingsCard = new GUIStyle
            {
                normal = { background = cardTex },
                border = new RectOffset(cardBorder, cardBorder, cardBorder, cardBorder),
                padding = new RectOffset(8, 8, 6, 6),
                margin = new RectOffset(0, 0, 0, 0)
            };

            _stylesInitialized = true;
        }

        /// <summary>
        /// Single-line left-centred label with no padding, margin or background, so its rects line
        /// up exactly with the surrounding layout.
        /// </summary>
        private static GUIStyle MakeLabel(Color color, int size, FontStyle fontStyle)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                normal = { textColor = color, background = null }
            };
        }

        /// <summary>
        /// Same base as MakeLabel, with the alignment chosen by the caller for number, name, slot
        /// and distance columns.
        /// </summary>
        private static GUIStyle MakeLocationRowStyle(Color color, int size, FontStyle fontStyle, TextAnchor alignment)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = alignment,
                clipping = TextClipping.Clip,
                wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                normal = { textColor = color, background = null }
            };
        }

        /// <summary>
        /// Slot counts are drawn 15% larger than the row text; for example row size 14 gives
        /// round(16.1) = 16.
        /// </summary>
        private static void InitLocationListStyles(int numberSize, int rowSize)
        {
            _styleRowNum = MakeLocationRowStyle(C_TEXT_FAINT, numberSize, FontStyle.Normal, TextAnchor.MiddleCenter);
            _styleRowName = MakeLocationRowStyle(C_TEXT, rowSize, FontStyle.Normal, TextAnchor.MiddleLeft);
            _styleRowSlotsOk = MakeLocationRowStyle(C_SLOTS_OK, Mathf.RoundToInt(rowSize * 1.15f), FontStyle.Bold, TextAnchor.MiddleCenter);
            _styleRowSlotsFull = MakeLocationRowStyle(C_SLOTS_FULL, Mathf.RoundToInt(rowSize * 1.15f), FontStyle.Bold, TextAnchor.MiddleCenter);
            _styleRowDist = MakeLocationRowStyle(C_BLUE, rowSize, FontStyle.Normal, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Drops all cached drawing resources: clears the flags, destroys every rounded texture and
        /// the white pixel, clears the style caches and asks the location picker to do the same.
        /// The next DrawUI call rebuilds everything.
        /// </summary>
        public static void ResetStyles()
        {
            _stylesInitialized = false;
            _skinOverridden = false;
            _texturesReady = false;
            // Textures are destroyed before the dictionary is cleared so they do not outlive the
            // cache entries that refer to them.
            foreach (var kv in _roundedTexCache)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            _roundedTexCache.Clear();
            _texBoxStyleCache.Clear();
            if (_texWhite1x1 != null) { UnityEngine.Object.Destroy(_texWhite1x1); _texWhite1x1 = null; }
            _cachedBadgeLabel = _cachedMetricBigColor = _cachedSlotStyleLocal = _cachedToggleLabel = null;
            LocationPickerUI.ResetStyles();
        }

        /// <summary>
        /// Draws the window for the current GUI event while it is open: it prepares resources, runs
        /// GUI.Window with DrawWindow, then clamps, resizes and consumes mouse events.
        /// </summary>
        public static void DrawUI()
        {
            if (!_showUI) return;

            Event e = Event.current;
            // Layout and Repaint events are skipped here; hover is updated only from input events,
            // whose mouse position is already in GUI coordinates.
            if (e != null && e.type != EventType.Repaint && e.type != EventType.Layout)
            {
                IsMouseOverWindow = _windowRect.Contains(e.mousePosition);
            }

            InitStyles();

            // If the white texture was destroyed (for example by a scene unload despite the
            // flags), every resource is rebuilt in this same pass before drawing.
            if (_texWhite1x1 == null || !_texWhite1x1)
            {
                ResetStyles(); 
                InitStyles();  
            }

            Color prevColor = GUI.color;

            // GUI.Window returns the rect after any drag in this event, which becomes the new
            // window rect. The window function draws in window-local coordinates starting at
            // (0,0).
            _windowRect = GUI.Window(123321, _windowRect, (GUI.WindowFunction)new Action<int>(DrawWindow), "", _styleWindow);

            GUI.color = prevColor;

            if (!_windowLocked)
            {
                // Keeps an unlocked window on screen, then places a 22-pixel resize handle over
                // the bottom-right corner in screen coordinates, outside the window function.
                _windowRect.x = Mathf.Clamp(_windowRect.x, 0, Screen.width - _windowRect.width);
                _windowRect.y = Mathf.Clamp(_windowRect.y, 0, Screen.height - _windowRect.height);
                _resizeHandleRect = new Rect(_windowRect.x + _windowRect.width - 22, _windowRect.y + _windowRect.height - 22, 22, 22);
                GUI.depth = -1;
                DrawResizeHandle(_resizeHandleRect);
                HandleResize();
            }

            // Mouse and scroll events over the window are consumed after drawing, so IMGUI code
            // that runs later does not see them.
            Event current = Event.current;
            if (current != null && _showUI && IsMouseOverWindow)
            { if (current.isMouse || current.isScrollWheel || current.type == EventType.ScrollWheel) current.Use(); }

        }

        /// <summary>
        /// A mouse-down on the handle starts a resize. While it lasts, drag events set the size
        /// from the mouse position relative to the window's top-left corner; for example the mouse
        /// at x 700 with the window at x 100 gives width 600, within 400 to 1000. Mouse-up ends it.
        /// </summary>
        private static void HandleResize()
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && _resizeHandleRect.Contains(e.mousePosition))
            { _isResizing = true; e.Use(); }
            if (!_isResizing) return;
            if (e.type == EventType.MouseDrag)
            {
                _windowRect.width = Mathf.Clamp(e.mousePosition.x - _windowRect.x, MIN_WINDOW_WIDTH, MAX_WINDOW_WIDTH);
                _windowRect.height = Mathf.Clamp(e.mousePosition.y - _windowRect.y, MIN_WINDOW_HEIGHT, MAX_WINDOW_HEIGHT);
                e.Use();
            }
            else if (e.type == EventType.MouseUp) { _isResizing = false; e.Use(); }
        }

        /// <summary>
        /// Window body: it runs any pending activation, rebuilds the focus list while drawing the
        /// title bar, the scroll view with one view, the pinned summary and the footer, then clamps
        /// the focus index and enables dragging.
        /// </summary>
        private static void DrawWindow(int id)
        {
            // Replaces the scroll-view and horizontal scrollbar styles on the shared GUI.skin
            // once, which hides their backgrounds for every later user of that skin as well.
            if (!_skinOverridden)
            {
                GUI.skin.scrollView = new GUIStyle
                {
                    normal = { background = null },
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
                GUIStyle noScrollBar = new GUIStyle { normal = { background = null } };
                GUI.skin.horizontalScrollbar = noScrollBar;
                GUI.skin.horizontalScrollbarThumb = noScrollBar;
                _skinOverridden = true;
            }
            // Window background; its alpha is scaled by the opacity setting, which creates a new
            // cached texture for each opacity value.
            DrawRoundedRect(
                new Rect(0f, 0f, _windowRect.width, _windowRect.height),
                new Color(C_BG_WINDOW.r, C_BG_WINDOW.g, C_BG_WINDOW.b, C_BG_WINDOW.a * _windowAlpha),
                RADIUS_WINDOW);

            // The index refers to the list built in the previous pass. It runs before the list is
            // cleared, and a stale index outside the list is ignored.
            if (_pendingActivate >= 0 && _pendingActivate < _focusList.Count)
            {
                try { _focusList[_pendingActivate].onActivate?.Invoke(); }
                catch (Exception ex) { Main.DebugLog($"[Focus] Pending activate error: {ex.Message}"); }
            }
            _pendingActivate = -1;

            _focusList.Clear();
            _isInScrollView = false;
            try { _cachedHasPad = Main.EnableGamepad && GamepadHelper.IsAnyGamepadConnected(); } catch { _cachedHasPad = false; }

            // The title bar grows with scale above 1: 56 at scale 1 and 56 + 0.6 × 80 = 104 at
            // 1.6. Below scale 1 it stays at 56.
            float titleBarH = Mathf.Round(56f + Mathf.Max(0f, _fontScale - 1f) * 80f);
            _lastTBH = titleBarH;
            DrawTitleBar(titleBarH);

            bool showPinnedSummary =
                !_showStatistics &&
                !_showFavoritesEditor &&
                !_showBannedEditor &&
                !_showSettings;

            // The scroll view gets whatever height the title bar, footer and pinned summary leave.
            // At 700 high and scale 1 that is 700 - 56 - 28 - 72 = 544.
            float footerH = Mathf.Round(28f * Mathf.Max(1f, _fontScale));
            float pinnedH = showPinnedSummary
                ? Mathf.Round(72f * Mathf.Max(1f, _fontScale))
                : 0f;

            float scrollH = _windowRect.height - titleBarH - footerH - pinnedH;
            _lastScrollH = scrollH;
            _isInScrollView = true;
            // Both scrollbars are hidden (GUIStyle.none). Scrolling comes from the mouse wheel or
            // from EnsureFocusVisible moving _scrollPos.
            _scrollPos = GUILayout.BeginScrollView(
                _scrollPos,
                false, false,
                GUIStyle.none, GUIStyle.none,
                GUILayout.Width(_windowRect.width),
                GUILayout.Height(scrollH));

            GUILayout.BeginHorizontal();
            GUILayout.Space(WIN_PAD);
            GUILayout.BeginVertical(GUILayout.Width(InnerW));

            float contentTop = GUILayoutUtility.GetRect(0f, 0f).y;

            GUILayout.Space(6f);

            // Only one view is drawn per pass, in this priority order, so only that view's
            // controls are registered.
            if (_showStatistics) DrawStatisticsView();
            else if (_showFavoritesEditor) DrawFavoritesEditor();
            else if (_showBannedEditor) DrawBannedEditor();
            else if (_showSettings) DrawSettingsView();
            else DrawMainView();

            GUILayout.Space(6f);

            float contentBottom = GUILayoutUtility.GetRect(0f, 0f).yMax;
            float innerContentH = contentBottom - contentTop;

            GUILayout.EndVertical();
            GUILayout.Space(WIN_PAD);
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
            _isInScrollView = false;

            // The pinned summary is drawn with absolute rects under the scroll view. The matching
            // layout space keeps the footer's layout rect below it.
            if (showPinnedSummary)
            {
                DrawPinnedMainSummary(new Rect(0f, titleBarH + scrollH, _windowRect.width, pinnedH));
                GUILayout.Space(pinnedH);
            }

            DrawFooter();

            // Keeps the focus index valid for a list that changed size; for example after leaving
            // a longer view, an index of 30 with 12 controls becomes 11.
            if (_focusActive)
            {
                if (_focusList.Count == 0) _focusIndex = -1;
                else if (_focusIndex < 0) _focusIndex = 0;
                else if (_focusIndex >= _focusList.Count) _focusIndex = _focusList.Count - 1;
            }

            // Dragging is limited to a strip as high as the title bar; 10000 covers any window
            // width. It comes last, so the buttons drawn earlier receive their clicks first.
            if (!_windowLocked)
                GUI.DragWindow(new Rect(0f, 0f, 10000f, titleBarH));
        }

        /// <summary>
        /// Draws the resize handle: the background colour shows idle, hover or resizing, and three
        /// bars 12, 6 and 4 high step in from the corner.
        /// </summary>
        private static void DrawResizeHandle(Rect r)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            Color c = _isResizing ? new Color(0.129f, 0.239f, 0.129f, 1f)
                    : hover ? new Color(0.145f, 0.157f, 0.135f, 1f)
                    : new Color(0.114f, 0.125f, 0.106f, 1f);
            DrawRoundedRect(r, c, RADIUS_BTN);
            Color line = _isResizing ? C_GREEN : hover ? C_TEXT : C_TEXT_MUTED;
            for (int i = 0; i < 3; i++)
            {
                float off = i * 6f;
                float len = Mathf.Max(4f, 12f - off);
                DrawRoundedRect(new Rect(r.xMax - 4f - off - 3f, r.yMax - 4f - 12f + off, 3f, len), line, 0f);
            }
        }

        /// <summary>
        /// Draws the title bar: brand and title on the first line, mode and lock state below, then
        /// from the right a close button, a lock button and the lobby badge, all centred vertically
        /// in a bar of height h.
        /// </summary>
        private static void DrawTitleBar(float h)
        {
            Rect bar = GUILayoutUtility.GetRect(0f, h, GUILayout.ExpandWidth(true));
            DrawRoundedRectTopOnly(bar,
                new Color(C_BG_HEADER.r, C_BG_HEADER.g, C_BG_HEADER.b, C_BG_HEADER.a * _windowAlpha),
                RADIUS_WINDOW);

            float left = WIN_PAD;

            var styleTitle = _styleHeaderTitle;
            // Fixed sample strings give line heights that do not depend on the live text, with
            // minimums of 18 and 16.
            float titleMainH = Mathf.Max(styleTitle.CalcSize(new GUIContent("Smart Deal Location")).y, 18f);
            Vector2 subSz = _styleHeaderSub.CalcSize(new GUIContent("Mode: Closest · unlocked"));
            float subH = Mathf.Max(subSz.y, 16f);
            float lineGap = 4f;
            float stackH = titleMainH + lineGap + subH;
            float stackTop = bar.y + (h - stackH) / 2f;
            float titleY = stackTop;
            float subY = titleY + titleMainH + lineGap;

            // Button height follows the title line, at least 24, and the width is 0.95 of that
            // height, at least 22.
            float btnH = Mathf.Max(24f, titleMainH);
            float btnW = Mathf.Max(22f, btnH * 0.95f);
            float btnGap = 4f;
            float btnCluster = btnW + btnGap + btnW + 4f;

            float uiScale = Mathf.Max(1f, _fontScale);
            // Badge height: at scale 1 with a 16-high subtitle this is max(20, 22) × 1.0 = 22,
            // then clamped between 18 and h - 6.
            float btnTargetH = Mathf.Round(Mathf.Max(WIN_PAD, subH + 6f) * (0.85f + uiScale * 0.15f));
            btnTargetH = Mathf.Clamp(btnTargetH, 18f, h - 6f);

            float dotD = Mathf.Clamp(Mathf.Round(btnTargetH * 0.35f), 5f, 10f);
            float badgePad = Mathf.Round(8f * uiScale);
            float badgeGap = Mathf.Round(8f * uiScale);
            float clientTextW = _styleEyebrow.CalcSize(new GUIContent("CLIENT")).x + 2f;
            float badgeW = badgePad + dotD + 4f + clientTextW + badgePad;
            // Space reserved on the right for the badge and buttons. The title and subtitle widths
            // subtract it so the text clips before reaching them.
            float right = badgeW + badgeGap + btnCluster;

            var brandW = _styleHeaderTitleAccent.CalcSize(new GUIContent("LORVOZA")).x + 2f;
            GUI.Label(new Rect(bar.x + left, titleY, brandW, titleMainH), "LORVOZA", _styleHeaderTitleAccent);
            GUI.Label(new Rect(bar.x + left + brandW + 4f, titleY, bar.width - left - brandW - 4f - right, titleMainH), "Smart Deal Location", _styleHeaderTitle);
            GUI.Label(new Rect(bar.x + left, subY, bar.width - left - right, subH), "Mode: " + ModeShort(Main.CurrentMode) + " - " + (_windowLocked ? "locked" : "unlocked"), _styleHeaderSub);

            // The badge sits left of the two buttons with badgeGap plus 4 between them.
            float badgeX = bar.xMax - btnCluster - badgeW - badgeGap - 4f;
            float badgeY = bar.y + (h - btnTargetH) * 0.5f;
            DrawLobbyStatusBadge(new Rect(badgeX, badgeY, badgeW, btnTargetH));

            float btnY = bar.y + (h - btnH) / 2f;
            // Lock toggle; the change is saved at once.
            DrawIconButton(new Rect(bar.xMax - btnW * 2 - 4f - 4f, btnY, btnW, btnH),
                _windowLocked ? "L" : "U", () => { _windowLocked = !_windowLocked; SaveNow(); });
            // Close button. It repeats the close path of ToggleMainUI, and in addition consumes
            // the click and drops IMGUI control before and after, so the click does not reach the
            // game.
            DrawIconButton(new Rect(bar.xMax - btnW - 4f, btnY, btnW, btnH),
                "✕", () =>
            {
                try { if (Event.current != null) Event.current.Use(); } catch { }
                try { GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0; } catch { }
                _showUI = false;
                _listeningForKey = null;
                IsMouseOverWindow = false;
                SaveWindowRect();
                _focusActive = false;
                _focusIndex = -1;
                _focusList.Clear();
                if (Main.ShowCursor) RestoreCursorState();
                else RestoreCursorState();
                if (Main.BlockInputWhenOpen)
                {
                    Main.UnblockGameInput();
                    NativeScreenBlocker.Unregister();
                }
                InputBlockGate.ForceReleaseAllStuck(15);
                InputBlockGate.InvalidateCache();
                try { Event.current?.Use(); } catch { }
            }, C_RED);
        }

        /// <summary>
        /// Draws a pill for the lobby role, with a translucent fill, a solid dot and the role text
        /// in the accent colour.
        /// </summary>
        private static void DrawLobbyStatusBadge(Rect r)
        {
            var status = DeliveryRedirectAuthority.GetLobbyStatus();
            string text;
            Color accent;
            switch (status)
            {
                case DeliveryRedirectAuthority.LobbyStatus.Host:
                    text = "HOST"; accent = C_BADGE_HOST; break;
                case DeliveryRedirectAuthority.LobbyStatus.Client:
                    text = "CLIENT"; accent = C_BADGE_CLIENT; break;
                case DeliveryRedirectAuthority.LobbyStatus.Solo:
                    text = "LOCAL"; accent = C_BADGE_LOCAL; break;
                // Any other status shows the orange accent with no text.
                default:
                    text = ""; accent = C_BADGE_UNKNOWN; break;
            }
            // The pill radius is half the height but no more than 10; for a 22-high badge that
            // gives 10.
            float pillR = Mathf.Min(r.height / 2f, 10f);
            DrawRoundedRect(r, new Color(accent.r, accent.g, accent.b, 0.18f * _windowAlpha), pillR);
            float dotD = Mathf.Clamp(Mathf.Round(r.height * 0.38f), 5f, 9f);
            float padX = Mathf.Clamp(Mathf.Round(r.height * 0.32f), 6f, 10f);
            DrawRoundedRect(new Rect(r.x + padX, r.y + (r.height - dotD) * 0.5f, dotD, dotD),
                new Color(accent.r, accent.g, accent.b, _windowAlpha), dotD * 0.5f);
            // Created once and then recoloured per call.
            _cachedBadgeLabel ??= new GUIStyle(_styleEyebrow) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _cachedBadgeLabel.normal.textColor = accent;
            GUI.Label(new Rect(r.x + padX + dotD + 4f, r.y, r.xMax - (r.x + padX + dotD + 4f) - padX * 0.5f, r.height), text, _cachedBadgeLabel);
        }

        /// <summary>
        /// Ghost-style button with a hover wash. The click runs onClick directly; the same action
        /// is also registered for focus activation unless the button is pinned.
        /// </summary>
        private static void DrawIconButton(Rect r, string label, Action onClick, Color? hoverColor = null)
        {
            // Buttons near the top of the window (y below 45), such as the title bar's lock and
            // close buttons, are kept out of the focus list and never show a focus frame.
            bool pinned = r.y < 45f;

            int focusIdx = -1;
            if (!pinned) focusIdx = RegisterFocusable(r, onClick);

            bool hover = r.Contains(Event.current.mousePosition);
            // A focused button is drawn as hovered, so keyboard and pad focus look the same as
            // mouse hover.
            if (!pinned && _focusActive && focusIdx == _focusIndex) hover = true;

            if (hover)
            {
                DrawRoundedRect(r, new Color(1f, 1f, 1f, 0.06f), RADIUS_BTN);
            }

            Color prev = GUI.color;
            GUI.color = hover ? (hoverColor ?? C_TEXT) : C_TEXT_MUTED;
            bool res = GUI.Button(r, label, _styleBtnGhost);
            if (res) onClick?.Invoke();
            GUI.color = prev;
            if (!pinned) DrawFocusFrameIfNeeded(r, focusIdx);
        }

        /// <summary>
        /// Short mode text for the title subtitle; Choose includes the selected location or "none".
        /// </summary>
        private static string ModeShort(Main.DealMode m)
        {
            switch (m)
            {
                case Main.DealMode.Random: return "Random";
                case Main.DealMode.Closest: return "Closest";
                case Main.DealMode.ClosestRandom: return $"Closest random (x{Main.ClosestRandomPoolSize})";
                case Main.DealMode.Choose: return "Manual: " + (Main.SelectedLocation ?? "none");
                case Main.DealMode.Favorites: return "Favorites";
                default: return m.ToString();
            }
        }

        /// <summary>
        /// Main view: prediction card, mode section, location list buttons, and NPC management when
        /// any NPCs are tracked.
        /// </summary>
        private static void DrawMainView()
        {
            DrawNextContractCard();
            GUILayout.Space(10);
            DrawModeSection();
            GUILayout.Space(10);
            DrawLocationLists();
            // The trailing space is added only when the NPC section drew something.
            if (DrawNPCManagement()) GUILayout.Space(16f);
        }

        /// <summary>
        /// Random mode gets a note because it has no single prediction, ClosestRandom lists its
        /// candidate pool, and every other mode shows one predicted location.
        /// </summary>
        private static void DrawNextContractCard()
        {
            GUILayout.Label("NEXT CONTRACT LOCATION:", _styleEyebrow);
            GUILayout.Space(8f);

            switch (Main.CurrentMode)
            {
                case Main.DealMode.Random:
                    DrawInfoNote("Random mode destination is unpredictable.");
                    break;
                case Main.DealMode.ClosestRandom:
                    DrawClosestRandomPool();
                    break;
                default:
                    DrawSinglePredictionCard();
                    break;
            }
        }

        /// <summary>
        /// Shows the predicted location with its free slots and distance in two side-by-side cards.
        /// </summary>
        private static void DrawSinglePredictionCard()
        {
            string predicted = LocationManager.GetPredictedNextLocationCached(_cachedPlayerPosition, out float dist);
            if (predicted == null) { DrawInfoNote("No available locations."); return; }
            int count = LocationManager.CountNPCsAtLocation(predicted);
            // Free slots are the limit minus the NPCs already there, floored at 0; with a limit of
            // 3 and 2 present that leaves 1, shown in the warning colour.
            int freeSlots = Mathf.Max(0, Main.MaxContractsPerLocation - count);
            bool isFav = Main.FavoriteLocations.Contains(predicted);

            Color slotsAccent = freeSlots == 1 ? C_SLOTS_WARN
                              : freeSlots > 1 ? C_SLOTS_OK : C_SLOTS_FULL;

            DrawAutoFitLabel(isFav ? "★ " + predicted : predicted, InnerW, 22, 15, _styleNextLocationName, C_TEXT);
            GUILayout.Space(10);

            const float gap = 8f;
            // Two cards share the column with an 8-pixel gap; an InnerW of 440 gives cards of
            // floor(432 / 2) = 216.
            float cardW = Mathf.Floor((InnerW - gap) / 2f);
            var cardRow = GUILayoutUtility.GetRect(InnerW, 88f, GUILayout.Width(InnerW));
            var leftCard = new Rect(cardRow.x, cardRow.y, cardW, 88f);
            DrawRoundedRect(leftCard, C_BG_CARD, RADIUS_CARD, C_CARD_BORDER, 1f);
            string slotsBig = freeSlots.ToString();
            string slotsSuffix = $"/{Main.MaxContractsPerLocation}";
            // The shared metric style is recoloured and resized here, and DrawMetric sets both
            // again for the right card, so each card draws with its own settings.
            if (_cachedMetricBigColor == null) _cachedMetricBigColor = new GUIStyle(_styleMetricBig);
            _cachedMetricBigColor.normal.textColor = slotsAccent;
            _cachedMetricBigColor.fontSize = Mathf.RoundToInt(36f * _fontScale);
            Vector2 bigSz = _cachedMetricBigColor.CalcSize(new GUIContent(slotsBig));
            Vector2 sufSz = _styleMetricSuffix.CalcSize(new GUIContent(slotsSuffix));
            float slotsRightEdge = leftCard.x + 14f + 4f;
            float slotsNumY = leftCard.y + 6f + 2f;
            GUI.Label(new Rect(slotsRightEdge, slotsNumY, bigSz.x + 2f, bigSz.y), slotsBig, _cachedMetricBigColor);
            // The suffix label is bottom-aligned with the big number by placing its bottom 2
            // pixels above the number's bottom.
            float sufY = slotsNumY + bigSz.y - sufSz.y - 2f;
            GUI.Label(new Rect(slotsRightEdge + bigSz.x + 4f, sufY, sufSz.x + 2f, sufSz.y), slotsSuffix, _styleMetricSuffix);
            float slotsLabelY = leftCard.y + 6f + bigSz.y + 8f;
            GUI.Label(new Rect(leftCard.x + 14f, slotsLabelY, leftCard.width - 28f, 20f), "SLOTS FREE", _styleMetricLabel);

            var rightCard = new Rect(cardRow.x + cardW + gap, cardRow.y, cardW, 88f);
            DrawRoundedRect(rightCard, C_BG_CARD, RADIUS_CARD, C_CARD_BORDER, 1f);
            string distBig = dist.ToString("F0");
            DrawMetric(rightCard, 14f, 6f, distBig, "m", "DISTANCE", C_BLUE);
        }

        /// <summary>
        /// Draws a big value, a smaller suffix and a caption in a card. If value and suffix
        /// together are wider than the card minus padding, the value's font shrinks in proportion,
        /// but not below 18.
        /// </summary>
        private static void DrawMetric(Rect card, float padL, float padTop,
            string bigText, string suffix, string label, Color bigColor)
        {
            if (_cachedMetricBigColor == null) _cachedMetricBigColor = new GUIStyle(_styleMetricBig);
            _cachedMetricBigColor.normal.textColor = bigColor;
            // The font size is reset from the base style first, so shrinking from an earlier call
            // does not carry over.
            _cachedMetricBigColor.fontSize = _styleMetricBig.fontSize;

            Vector2 bigSz = _cachedMetricBigColor.CalcSize(new GUIContent(bigText));
            Vector2 suffixSz = _styleMetricSuffix.CalcSize(new GUIContent(suffix));
            float availW = card.width - padL * 2f;
            float totalW = bigSz.x + 2f + suffixSz.x;
            // For example, available width 188 against a total of 236 gives a ratio of 0.797, so
            // size 36 becomes 29 and the value is measured again.
            if (totalW > availW && bigText.Length > 0)
            {
                float ratio = Mathf.Clamp01(availW / totalW);
                _cachedMetricBigColor.fontSize = Mathf.Max(18, Mathf.RoundToInt(_cachedMetricBigColor.fontSize * ratio));
                bigSz = _cachedMetricBigColor.CalcSize(new GUIContent(bigText));
            }

            GUI.Label(new Rect(card.x + padL, card.y + padTop, bigSz.x + 2f, bigSz.y), bigText, _cachedMetricBigColor);
            float baseY = card.y + padTop + bigSz.y - suffixSz.y - 2f;
            GUI.Label(new Rect(card.x + padL + bigSz.x + 4f, baseY, suffixSz.x + 2f, suffixSz.y), suffix, _styleMetricSuffix);
            GUI.Label(new Rect(card.x + padL, card.y + padTop + bigSz.y + 4f, card.width - padL * 2f, 20f), label, _styleMetricLabel);
        }

        /// <summary>
        /// Shrinks the font one point at a time until the text fits maxWidth or reaches the scaled
        /// minimum; the label then takes the measured height. A new style is created on each call.
        /// </summary>
        private static void DrawAutoFitLabel(string text, float maxWidth, int startSize, int minSize, GUIStyle baseStyle, Color color)
        {
            var s = new GUIStyle(baseStyle) { normal = { textColor = color } };
            int size = Mathf.Max(8, Mathf.RoundToInt(startSize * _fontScale));
            int min = Mathf.Max(8, Mathf.RoundToInt(minSize * _fontScale));
            s.fontSize = size;
            Vector2 sz = s.CalcSize(new GUIContent(text));
            while (sz.x > maxWidth && size > min) { size--; s.fontSize = size; sz = s.CalcSize(new GUIContent(text)); }
            GUILayout.Label(text, s, GUILayout.Width(maxWidth), GUILayout.Height(sz.y));
        }

        /// <summary>
        /// Lists the pool of closest candidates that ClosestRandom mode picks from, one row per
        /// candidate, with index, name, occupied slots and distance.
        /// </summary>
        private static void DrawClosestRandomPool()
        {
            var pool = LocationManager.GetClosestRandomCandidatesCached(_cachedPlayerPosition, Main.ClosestRandomPoolSize);
            if (pool.Count == 0) { DrawInfoNote("No candidates in pool."); return; }

            GUILayout.Label($"Random pick from {pool.Count} closest locations", _styleLabelMuted);
            GUILayout.Space(6);

            float rowH = Mathf.Round(34f * Mathf.Max(1f, _fontScale));

            for (int i = 0; i < pool.Count; i++)
            {
                var (name, dist) = pool[i];
                int count = LocationManager.CountNPCsAtLocation(name);
                int freeSlots = Mathf.Max(0, Main.MaxContractsPerLocation - count);
                bool isFav = Main.FavoriteLocations.Contains(name);

                var prefHRect = GUILayoutUtility.GetRect(InnerW, rowH, GUILayout.Width(InnerW), GUILayout.Height(rowH));
                // A full location gets a dark red row background.
                Color prefBg = freeSlots == 0 ? new Color(0.18f, 0.08f, 0.08f, 0.5f) : C_ROW_BG;
                DrawRoundedRect(InsetRow(prefHRect, 0f, 2f), prefBg, RADIUS_ROW);

                float rowNumW = 32f, distW = 68f, slotsW = 64f;
                // The name column gets what is left after padding, index, slots, distance and an
                // extra WIN_PAD: 440 - 14 - 32 - 64 - 68 - 20 - 14 = 228 at InnerW 440.
                float nameW = InnerW - 14f - rowNumW - slotsW - distW - WIN_PAD - 14f;
                GUI.Label(new Rect(prefHRect.x + 14f, prefHRect.y, rowNumW, rowH), $"{i + 1}", _styleRowNum);

                string locDisplay = isFav ? "★ " + name : name;
                GUI.Label(new Rect(prefHRect.x + 14f + rowNumW, prefHRect.y, nameW, rowH), locDisplay, _styleRowName);

                Color slotsAccent = freeSlots == 0 ? C_SLOTS_FULL
                         : freeSlots == 1 ? C_SLOTS_WARN
                         : C_SLOTS_OK;
                const float pillPadX = 4f;
                var pillX = prefHRect.x + InnerW - 14f - distW - 10f - slotsW - pillPadX;
                DrawRoundedRect(new Rect(pillX, prefHRect.y + (rowH - 24f) * 0.5f, slotsW + pillPadX * 2, 24f),
                    new Color(slotsAccent.r, slotsAccent.g, slotsAccent.b, 0.14f), 5f);
                if (_cachedSlotStyleLocal == null) _cachedSlotStyleLocal = new GUIStyle(_styleRowSlotsOk);
                _cachedSlotStyleLocal.fontSize = Mathf.RoundToInt(15f * _fontScale);
                _cachedSlotStyleLocal.fontStyle = FontStyle.Bold;
                _cachedSlotStyleLocal.alignment = TextAnchor.MiddleCenter;
                _cachedSlotStyleLocal.normal.textColor = slotsAccent;
                // This row shows occupied over limit, while the single-prediction card shows free
                // slots over limit.
                GUI.Label(new Rect(prefHRect.x + InnerW - 14f - distW - 10f - slotsW, prefHRect.y, slotsW, rowH),
                    $"{count}/{Main.MaxContractsPerLocation}", _cachedSlotStyleLocal);
                GUI.Label(new Rect(prefHRect.x + InnerW - 14f - distW, prefHRect.y, distW, rowH), $"{dist:F0} m", _styleRowDist);
            }
        }

        /// <summary>
        /// Card with wrapped muted text; the height is the text height at InnerW - 24 plus WIN_PAD.
        /// </summary>
        private static void DrawInfoNote(string text)
        {
            float h = WIN_PAD + _styleLabelMuted.CalcHeight(new GUIContent(text), InnerW - 24f);
            var r = GUILayoutUtility.GetRect(InnerW, h, GUILayout.Width(InnerW));
            DrawRoundedRect(r, C_BG_CARD, RADIUS_CARD, C_CARD_BORDER, 1f);
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, r.height - 16f), text, _styleLabelMuted);
        }

        /// <summary>
        /// Draws the mode buttons (two rows of two and one full-width row), the settings for the
        /// current mode, and the per-location contract limit with a stepper and presets.
        /// </summary>
        private static void DrawModeSection()
        {
            GUILayout.Label("ASSIGNMENT MODE", _styleEyebrow);
            GUILayout.Space(8f);
            float btnH = Mathf.Round(36f * Mathf.Max(1f, _fontScale));
            const float bGap = 6f;
            // Half-width buttons: floor((440 - 6) / 2) = 217 at InnerW 440. The last button's
            // width, 2 × 217 + 6 = 440, spans the whole column.
            float bw = Mathf.Floor((InnerW - bGap) / 2f);
            float modeH = bw * 2 + bGap;
            GUILayout.BeginHorizontal();
            ModeBtn("Random", Main.DealMode.Random, bw, btnH);
            GUILayout.Space(bGap);
            ModeBtn("Closest", Main.DealMode.Closest, bw, btnH);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            ModeBtn($"Closest random (x{Main.ClosestRandomPoolSize})", Main.DealMode.ClosestRandom, bw, btnH);
            GUILayout.Space(6);
            ModeBtn("Favorites", Main.DealMode.Favorites, bw, btnH);
            GUILayout.EndHorizontal();
            GUILayout.Space(bGap);
            ModeBtn("Choose manually", Main.DealMode.Choose, modeH, btnH);

            GUILayout.Space(12);
            switch (Main.CurrentMode)
            {
                case Main.DealMode.Random: GUILayout.Label("No settings for random mode.", _styleLabelMuted); break;
                case Main.DealMode.Closest: DrawClosestSettings(); break;
                case Main.DealMode.ClosestRandom: DrawClosestRandomSettings(); break;
                case Main.DealMode.Choose: DrawChooseSettings(); break;
                case Main.DealMode.Favorites: DrawFavoritesSettings(); break;
            }
            GUILayout.Space(14);
            GUILayout.Label("CONTRACT LIMIT", _styleEyebrow);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Max NPCs per location", _styleLabel);
            GUILayout.FlexibleSpace();
            float stW = Mathf.Round(120f * Mathf.Max(1f, _fontScale));
            // The stepper allows 1 to 50. Changes go to the preference and are saved through the
            // throttled path.
            DrawStepper(Main.MaxContractsPerLocation, 1, 50, 1, stW, nv =>
            { Main.prefMaxContractsPerLocation.Value = nv; ScheduleSave(); });
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            DrawMaxPreset(1); GUILayout.Space(4); DrawMaxPreset(3); GUILayout.Space(4);
            DrawMaxPreset(5); GUILayout.Space(4); DrawMaxPreset(10); GUILayout.Space(4);
            DrawMaxPreset(15);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Mode button. The same action serves clicks and focus activation: it sets the mode
        /// preference, saves at once and rebuilds the sorted list.
        /// </summary>
        private static void ModeBtn(string label, Main.DealMode mode, float w, float h)
        {
            bool active = Main.CurrentMode == mode;
            Rect r = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));

            Action go = () => { Main.prefMode.Value = mode; SaveNow(); RebuildSortedLocations(); };
            int focusIdx = RegisterFocusable(r, go);

            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(r, active, false, hover);

            if (GUI.Button(r, label, active ? _styleBtnActive : _styleBtn)) go();
            DrawFocusFrameIfNeeded(r, focusIdx);
        }

        /// <summary>
        /// Button fill for three states (danger, active, normal), each with a lighter hover
        /// variant; danger takes precedence over active.
        /// </summary>
        private static void DrawButtonBg(Rect r, bool active, bool danger, bool hover)
        {
            Color c = danger ? new Color(0.15f, 0.078f, 0.078f, 1f)
                    : active ? new Color(0.086f, 0.165f, 0.086f, 1f)
                    : new Color(0.114f, 0.125f, 0.106f, 1f);
            if (hover) c = danger ? new Color(0.185f, 0.098f, 0.098f, 1f)
                         : active ? new Color(0.108f, 0.2f, 0.108f, 1f)
                         : new Color(0.145f, 0.157f, 0.135f, 1f);
            DrawRoundedRect(r, c, RADIUS_BTN);
        }

        /// <summary>
        /// Appends a control and returns its index. It must be called in the same order on every
        /// draw, because indices carry over between passes through _focusIndex and
        /// _pendingActivate.
        /// </summary>
        private static int RegisterFocusable(Rect r, Action onActivate)
        {
            int idx = _focusList.Count;
            _focusList.Add(new Focusable { rect = r, onActivate = onActivate, isInScroll = _isInScrollView });
            return idx;
        }

        /// <summary>
        /// Finds the control to move focus to in the given direction (GUI axes, y down). It returns
        /// -1 when the list or the current index is invalid, or when no control qualifies.
        /// </summary>
        private static int FindNextFocusIndex(Vector2 dir)
        {
            if (_focusList.Count == 0) return -1;
            if (_focusIndex < 0 || _focusIndex >= _focusList.Count) return -1;

            Focusable cur = _focusList[_focusIndex];
            // Positions are compared in window coordinates: scroll-view rects are shifted by the
            // scroll offset and the title bar height.
            float curY = cur.isInScroll ? cur.rect.y - _scrollPos.y + _lastTBH : cur.rect.y;
            float curX = cur.rect.x + cur.rect.width * 0.5f;
            float curCenterY = curY + cur.rect.height * 0.5f;

            int best = -1;
            float bestScore = float.MaxValue;

            for (int i = 0; i < _focusList.Count; i++)
            {
                if (i == _focusIndex) continue;
                Focusable cand = _focusList[i];
                float candY = cand.isInScroll ? cand.rect.y - _scrollPos.y + _lastTBH : cand.rect.y;
                float candX = cand.rect.x + cand.rect.width * 0.5f;
                float candCenterY = candY + cand.rect.height * 0.5f;

                float dx = candX - curX;
                float dy = candCenterY - curCenterY;

                // Only candidates whose centre lies ahead along the direction are kept.
                if (dx * dir.x + dy * dir.y <= 0f) continue;

                // Moving sideways needs the vertical spans to overlap by at least 10% of the
                // shorter control. Moving vertically rejects a candidate only when the horizontal
                // overlap is below 15% of the narrower control and its centre is more than half
                // the current width away.
                if (Mathf.Abs(dir.x) > Mathf.Abs(dir.y))
                {
                    float overlapY = Mathf.Min(curY + cur.rect.height, candY + cand.rect.height)
                                   - Mathf.Max(curY, candY);
                    if (overlapY < Mathf.Min(cur.rect.height, cand.rect.height) * 0.1f)
                        continue;
                }
                else
                {
                    float overlapX = Mathf.Min(cur.rect.x + cur.rect.width, cand.rect.x + cand.rect.width)
                                   - Mathf.Max(cur.rect.x, cand.rect.x);
                    if (overlapX < Mathf.Min(cur.rect.width, cand.rect.width) * 0.15f
                        && Mathf.Abs(dx) > cur.rect.width * 0.5f)
                        continue;
                }

                // Score is the squared distance plus twice the squared offset across the direction
                // of travel. Moving down, a candidate at dx 10, dy 40 scores 1700 + 200 = 1900 and
                // beats one at dx 0, dy 60 scoring 3600.
                float dist2 = dx * dx + dy * dy;
                float penalty = Mathf.Abs(dir.x) > 0.5f ? Mathf.Abs(dy) : Mathf.Abs(dx);
                float score = dist2 + penalty * penalty * 2f;

                if (score < bestScore) { bestScore = score; best = i; }
            }

            // Fallback when no candidate qualifies: vertical moves step to the next or previous
            // index, and sideways moves take the nearest control fully beside the current one
            // whose centre is within half its height.
            if (best == -1)
            {
                if (dir.y > 0.5f)
                {
                    int next = _focusIndex + 1;
                    if (next < _focusList.Count) best = next;
                }
                else if (dir.y < -0.5f)
                {
                    int prev = _focusIndex - 1;
                    if (prev >= 0) best = prev;
                }
                else if (dir.x > 0.5f)
                {
                    float curCenterY2 = curY + cur.rect.height * 0.5f;
                    for (int i = 0; i < _focusList.Count; i++)
                    {
                        if (i == _focusIndex) continue;
                        Focusable cand = _focusList[i];
                        if (cand.rect.x <= cur.rect.x + cur.rect.width) continue;
                        float candY = cand.isInScroll ? cand.rect.y - _scrollPos.y + _lastTBH : cand.rect.y;
                        float candCenterY = candY + cand.rect.height * 0.5f;
                        if (Mathf.Abs(candCenterY - curCenterY2) > cur.rect.height * 0.5f) continue;
                        if (best == -1 || cand.rect.x < _focusList[best].rect.x)
                            best = i;
                    }
                }
                else if (dir.x < -0.5f)
                {
                    float curCenterY2 = curY + cur.rect.height * 0.5f;
                    for (int i = 0; i < _focusList.Count; i++)
                    {
                        if (i == _focusIndex) continue;
                        Focusable cand = _focusList[i];
                        if (cand.rect.x + cand.rect.width >= cur.rect.x) continue;
                        float candY = cand.isInScroll ? cand.rect.y - _scrollPos.y + _lastTBH : cand.rect.y;
                        float candCenterY = candY + cand.rect.height * 0.5f;
                        if (Mathf.Abs(candCenterY - curCenterY2) > cur.rect.height * 0.5f) continue;
                        if (best == -1 || cand.rect.x + cand.rect.width > _focusList[best].rect.x + _focusList[best].rect.width)
                            best = i;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Draws a translucent blue halo and a 2-pixel border around the control, but only for the
        /// focused index while focus mode is on.
        /// </summary>
        private static void DrawFocusFrameIfNeeded(Rect r, int idx)
        {
            if (!_focusActive || idx != _focusIndex) return;
            const float ring = 2f;
            DrawRoundedRect(new Rect(r.x - ring, r.y - ring, r.width + ring * 2f, r.height + ring * 2f),
                new Color(0.22f, 0.55f, 1f, 0.28f), RADIUS_ROW + ring);
            Color brdCol = new Color(0.38f, 0.68f, 1f, 0.95f);
            DrawRoundedRect(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, ring), brdCol, 0f);
            DrawRoundedRect(new Rect(r.x - 1f, r.y + r.height - 1f, r.width + 2f, ring), brdCol, 0f);
            DrawRoundedRect(new Rect(r.x - 1f, r.y - 1f, ring, r.height + 2f), brdCol, 0f);
            DrawRoundedRect(new Rect(r.x + r.width - 1f, r.y - 1f, ring, r.height + 2f), brdCol, 0f);
        }

        /// <summary>
        /// Scrolls the main view so the focused control stays RADIUS_WINDOW inside the visible
        /// band. This applies only to controls in the scroll view and only once a scroll height is
        /// known.
        /// </summary>
        private static void EnsureFocusVisible()
        {
            if (_focusIndex < 0 || _focusIndex >= _focusList.Count) return;
            if (_lastScrollH <= 0f) return;
            Focusable cur = _focusList[_focusIndex];
            if (!cur.isInScroll) return;

            float scrollTop = _scrollPos.y;
            float scrollBottom = _scrollPos.y + _lastScrollH;
            float pad = RADIUS_WINDOW;

            float curTop = cur.rect.y;
            float curBot = cur.rect.y + cur.rect.height;

            // For example, with a visible height of 544 at offset 0 and a control spanning 560 to
            // 590, the bottom 590 lies past 528, so the offset becomes 590 - 544 + 16 = 62.
            if (curTop < scrollTop + pad)
                _scrollPos.y = Mathf.Max(0f, curTop - pad);
            else if (curBot > scrollBottom - pad)
                _scrollPos.y = curBot - _lastScrollH + pad;
        }

        /// <summary>
        /// Minus, value and plus stepper. With a callback, presses and focus activation call it
        /// with the clamped new value and the original value is returned. Without one, the new
        /// value is returned and the focus actions are null.
        /// </summary>
        private static int DrawStepper(int value, int min, int max, int step, float totalWidth, Action<int> onChanged = null)
        {
            float h = Mathf.Round(32f * Mathf.Max(1f, _fontScale));
            float stW = Mathf.Round(32f * Mathf.Max(1f, _fontScale));
            // The value box gets the width left after both buttons and the two 4-pixel spaces; 120
            // at scale 1 leaves 120 - 64 - 8 = 48.
            float valW = totalWidth - stW * 2 - 8;

            void Apply(int nv) { if (onChanged != null) onChanged(nv); }

            GUILayout.BeginHorizontal(GUILayout.Width(totalWidth));

            Rect minusR = GUILayoutUtility.GetRect(stW, h, GUILayout.Width(stW), GUILayout.Height(h));
            // The value is captured when the action is created, so a deferred activation steps
            // from the value shown when the action was registered.
            Action minusAct = onChanged != null ? () => Apply(Mathf.Clamp(value - step, min, max)) : null;
            int minusIdx = RegisterFocusable(minusR, minusAct);
            bool minusHover = minusR.Contains(Event.current.mousePosition);
            if (_focusActive && minusIdx == _focusIndex) minusHover = true;
            DrawButtonBg(minusR, false, false, minusHover);
            bool pressMinus = GUI.Button(minusR, "-", _styleStepBtn);
            DrawFocusFrameIfNeeded(minusR, minusIdx);

            GUILayout.Space(4);
            Rect valR = GUILayoutUtility.GetRect(valW, h, GUILayout.Width(valW), GUILayout.Height(h));
            GUI.Label(valR, value.ToString(), _styleStepValue);
            GUILayout.Space(4);

            Rect plusR = GUILayoutUtility.GetRect(stW, h, GUILayout.Width(stW), GUILayout.Height(h));
            Action plusAct = onChanged != null ? () => Apply(Mathf.Clamp(value + step, min, max)) : null;
            int plusIdx = RegisterFocusable(plusR, plusAct);
            bool plusHover = plusR.Contains(Event.current.mousePosition);
            if (_focusActive && plusIdx == _focusIndex) plusHover = true;
            DrawButtonBg(plusR, false, false, plusHover);
            bool pressPlus = GUI.Button(plusR, "+", _styleStepBtn);
            DrawFocusFrameIfNeeded(plusR, plusIdx);

            GUILayout.EndHorizontal();

            // If both buttons report a press in the same event without a callback, plus wins
            // because it is applied last.
            int result = value;
            if (pressMinus)
            {
                int nv = Mathf.Clamp(value - step, min, max);
                if (onChanged != null) onChanged(nv); else result = nv;
            }
            if (pressPlus)
            {
                int nv = Mathf.Clamp(value + step, min, max);
                if (onChanged != null) onChanged(nv); else result = nv;
            }
            return result;
        }

        /// <summary>
        /// Closest mode settings: a toggle for distributing deals, and when it is on, the sort
        /// buttons and a hint about the order in which slots fill.
        /// </summary>
        private static void DrawClosestSettings()
        {
            DrawToggleRow("Distribute deals across free locations", Main.DistributeDeals, _styleLabel, false, v =>
            { Main.prefDistributeDeals.Value = v; SaveNow(); });

            if (Main.DistributeDeals)
            {
                GUILayout.Space(8);
                GUILayout.Label("Sort priority when distributing", _styleLabelMuted);
                GUILayout.Space(6);
                DrawSortButtons(Mathf.Round(30f * Mathf.Max(1f, _fontScale)));
                GUILayout.Space(6);
                DrawDistributeHint();
            }
            else
            {
                GUILayout.Space(4);
                GUILayout.Label("All contracts go to the single nearest location.", _styleLabelMuted);
            }
        }

        private static void DrawDistributeHint()
        {
            switch (Main.SortMode)
            {
                case Main.LocationSortMode.Distance:
                    GUILayout.Label("Next free slot goes to closest location.", _styleLabelFaint); break;
                case Main.LocationSortMode.Alphabetical:
                    GUILayout.Label("Next free slot goes to first location alphabetically.", _styleLabelFaint); break;
                case Main.LocationSortMode.Favorites:
                    GUILayout.Label("Favorites fill first, then nearest available.", _styleLabelFaint); break;
            }
        }

        /// <summary>
        /// Pool size stepper from 2 to 10 with presets, plus a hint that changes at pool sizes 2,
        /// up to 4, up to 7 and above.
        /// </summary>
        private static void DrawClosestRandomSettings()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Pool size", _styleLabel);
            GUILayout.FlexibleSpace();
            DrawStepper(Main.ClosestRandomPoolSize, 2, 10, 1, Mathf.Round(120f * Mathf.Max(1f, _fontScale)), nv =>
            { Main.prefClosestRandomPoolSize.Value = nv; ScheduleSave(); });
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            DrawPoolPreset(2); GUILayout.Space(4); DrawPoolPreset(3); GUILayout.Space(4);
            DrawPoolPreset(5); GUILayout.Space(4); DrawPoolPreset(10);
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.Label(
                Main.ClosestRandomPoolSize == 2 ? "Almost like Closest, but with a slight random twist." :
                Main.ClosestRandomPoolSize <= 4 ? "Good balance between predictability and variety." :
                Main.ClosestRandomPoolSize <= 7 ? "More variety — NPCs may end up slightly further." :
                "Almost like Random, but limited to nearby locations.", _styleLabelFaint);
        }

        /// <summary>
        /// Pool-size preset button; active when it matches the current pool size, and saved
        /// immediately.
        /// </summary>
        private static void DrawPoolPreset(int v)
        {
            bool active = Main.ClosestRandomPoolSize == v;
            float bw = Mathf.Round(38f * Mathf.Max(1f, _fontScale));
            float bh = Mathf.Round(26f * Mathf.Max(1f, _fontScale));
            var r = GUILayoutUtility.GetRect(bw, bh, GUILayout.Width(bw), GUILayout.Height(bh));

            Action go = () => { Main.prefClosestRandomPoolSize.Value = v; SaveNow(); };
            int focusIdx = RegisterFocusable(r, go);

            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(r, active, false, hover);

            if (GUI.Button(r, v.ToString(), active ? _styleBtnActive : _styleBtn)) go();
            DrawFocusFrameIfNeeded(r, focusIdx);
        }

        /// <summary>
        /// Choose mode: shows the selected location with its free slots, the sort buttons, then a
        /// scrollable list of every non-banned location; clicking a row selects it.
        /// </summary>
        private static void DrawChooseSettings()
        {
            if (!string.IsNullOrEmpty(Main.SelectedLocation))
            {
                var sc = LocationManager.CountNPCsAtLocation(Main.SelectedLocation);
                var sf = Mathf.Max(0, Main.MaxContractsPerLocation - sc);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Selected", _styleLabelMuted, GUILayout.Width(64));
                GUILayout.Label(Main.SelectedLocation, _styleLabelGreen);
                GUILayout.FlexibleSpace();
                GUILayout.Label($"{sf} free", _styleLabelMuted);
                GUILayout.EndHorizontal();
            }
            else GUILayout.Label("No location selected.", _styleLabelMuted);

            GUILayout.Space(10);
            GUILayout.Label("Sort list by", _styleLabelMuted);
            GUILayout.Space(6);
            DrawSortButtons(Mathf.Round(30f * Mathf.Max(1f, _fontScale)));
            GUILayout.Space(10);

            var cs = _cachedSortedLocations;
            float rowH = Mathf.Round(32f * Mathf.Max(1f, _fontScale));
            float totalH = cs.Count * rowH;
            // The list height is the full list height, clamped between one row and the smaller of
            // 320 and window height minus 500. At 700 high with 20 rows of 32 this gives 200.
            float availH = Mathf.Clamp(totalH, rowH, Mathf.Min(320f, _windowRect.height - 500f));
            Rect clipRect = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.ExpandWidth(true), GUILayout.Height(availH));
            float csInW = Mathf.Max(1f, clipRect.width - INNER_SCROLL_RESERVE);

            Event cse = Event.current;
            // When the wheel would push the inner list past its top or bottom, the outer scroll
            // view moves instead (delta × 20) and the event is consumed, so the wheel is never
            // stuck on the inner list.
            if (cse != null && cse.type == EventType.ScrollWheel && clipRect.Contains(cse.mousePosition))
            {
                float maxScr = Mathf.Max(0f, totalH - availH);
                bool atTop = _chooseLocationScrollPos.y <= 0.5f;
                bool atBottom = _chooseLocationScrollPos.y >= maxScr - 0.5f;
                bool scrollUp = cse.delta.y < 0f;
                bool scrollDown = cse.delta.y > 0f;
                if ((scrollUp && atTop) || (scrollDown && atBottom))
                {
                    _scrollPos.y = Mathf.Clamp(_scrollPos.y + cse.delta.y * 20f, 0f, 9999f);
                    cse.Use();
                }
            }
            // Rows are drawn in the inner view's own coordinates starting at (0,0) and are
            // mouse-only: they are not registered in the focus list.
            _chooseLocationScrollPos = GUI.BeginScrollView(clipRect,
                _chooseLocationScrollPos,
                new Rect(0, 0, csInW, totalH), false, false,
                GUIStyle.none, GUIStyle.none);
            float csNameW = csInW - 12f - 58f - 8f - 68f - 12f;
            float csY = 0;
            for (int i = 0; i < cs.Count; i++)
            {
                var loc = cs[i];
                bool can = LocationManager.CanAddNPCToLocation(loc.Name);
                bool isFav = Main.FavoriteLocations.Contains(loc.Name);
                bool isSel = loc.Name == Main.SelectedLocation;
                int count = LocationManager.CountNPCsAtLocation(loc.Name);
                int freeSlots = Mathf.Max(0, Main.MaxContractsPerLocation - count);

                Rect hRect = new Rect(0, csY, csInW, rowH);
                Color rowBg = !can ? new Color(0.2f, 0.08f, 0.08f, 0.5f)
                             : isSel ? C_BG_CARD_ALT : C_ROW_BG;
                DrawRoundedRect(InsetRow(hRect, 0f, 2f), rowBg, RADIUS_ROW);

                // An invisible full-row button is drawn before the labels and catches clicks
                // anywhere on the row. The selection is stored in both Main and the preference and
                // saved at once.
                if (GUI.Button(new Rect(0, csY, csInW, rowH), "", GUIStyle.none))
                { Main.SelectedLocation = loc.Name; Main.prefSelectedLocation.Value = loc.Name; SaveNow(); }

                string locDisplay = isFav ? "★ " + loc.Name : loc.Name;
                GUI.Label(new Rect(12, csY, csNameW, rowH), locDisplay, isSel ? _styleLabelGreen : _styleRowName);

                Color slotsAccent = freeSlots == 0 ? C_SLOTS_FULL
                         : freeSlots == 1 ? C_SLOTS_WARN
                         : C_SLOTS_OK;
                float pillPadX = 4f;
                float pillW = 58f + pillPadX * 2;
                var pillX = csInW - 12f - 68f - 8f - 58f - pillPadX;
                DrawRoundedRect(new Rect(pillX, csY + (rowH - 22f) * 0.5f, pillW, 22f),
                    new Color(slotsAccent.r, slotsAccent.g, slotsAccent.b, 0.14f), 5f);
                if (_cachedSlotStyleLocal == null) _cachedSlotStyleLocal = new GUIStyle(_styleRowSlotsOk);
                _cachedSlotStyleLocal.fontSize = Mathf.RoundToInt(14f * _fontScale);
                _cachedSlotStyleLocal.fontStyle = FontStyle.Bold;
                _cachedSlotStyleLocal.alignment = TextAnchor.MiddleCenter;
                _cachedSlotStyleLocal.normal.textColor = slotsAccent;
                GUI.Label(new Rect(csInW - 12f - 68f - 8f - 58f, csY, 58f, rowH),
                    $"{count}/{Main.MaxContractsPerLocation}", _cachedSlotStyleLocal);
                GUI.Label(new Rect(csInW - 12f - 68f, csY, 68f, rowH), $"{loc.Distance:F0} m", _styleRowDist);
                csY += rowH;
            }
            GUI.EndScrollView();

            DrawInnerScrollIndicator(clipRect, totalH, _chooseLocationScrollPos.y);
        }

        /// <summary>
        /// Favorites mode: a short, nearest-first list of favorites that are neither banned nor
        /// unknown. Clicking a row switches to Choose mode with that location selected, and X
        /// removes the favorite.
        /// </summary>
        private static void DrawFavoritesSettings()
        {
            if (Main.FavoriteLocations.Count == 0)
            { GUILayout.Label("No favorites set. Add them in Location Lists below.", _styleLabelMuted); return; }

            GUILayout.Label("Priority: closest favorite, then closest available.", _styleLabelMuted);
            GUILayout.Space(8);

            // The cache is rebuilt at most once per second unless the favorites count changes, so
            // the order follows the player's movement with up to a second of lag.
            RebuildFavoritesCache();
            var sortedFavs = _sortedFavsCache;

            float rowH = Mathf.Round(29f * Mathf.Max(1f, _fontScale));
            float totalH = sortedFavs.Count * rowH;
            // The list is capped at the smaller of 200 and window height minus 580, which is 120
            // for a 700-high window.
            float availH = Mathf.Clamp(totalH, rowH, Mathf.Min(200f, _windowRect.height - 580f));
            var favHClip = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.ExpandWidth(true), GUILayout.Height(availH));
            float favInW = Mathf.Max(1f, favHClip.width - INNER_SCROLL_RESERVE);
            _favoritesScrollPos = GUI.BeginScrollView(favHClip, _favoritesScrollPos,
                new Rect(0, 0, favInW, totalH), false, false,
                GUIStyle.none, GUIStyle.none);
            float favListW = favInW - 28f - 6;
            float favY = 0;
            for (int i = 0; i < sortedFavs.Count; i++)
            {
                string fn = sortedFavs[i];
                var locExists = LocationManager.locationObjects.ContainsKey(fn);
                // Slot availability and counts are queried only for locations present in
                // locationObjects; others show 0 NPCs and a distance of 0.
                bool can = locExists && LocationManager.CanAddNPCToLocation(fn);
                float dist = locExists && LocationManager.locationPositions.TryGetValue(fn, out var loc)
                             ? Vector3.Distance(_cachedPlayerPosition, loc) : 0;
                int count = locExists ? LocationManager.CountNPCsAtLocation(fn) : 0;
                int freeSlots = Mathf.Max(0, Main.MaxContractsPerLocation - count);
                {
                    var favRowRect = new Rect(0, favY, favListW, rowH);
                    DrawRoundedRect(InsetRow(favRowRect, 2f, 1f), C_ROW_BG, RADIUS_ROW);
                    if (GUI.Button(favRowRect, GUIContent.none, GUIStyle.none))
                    { Main.SelectedLocation = fn; Main.prefSelectedLocation.Value = fn; Main.prefMode.Value = Main.DealMode.Choose; SaveNow(); }
                    float distX = favListW - 8 - 70;
                    float slotsX = distX - 6 - 52;
                    float nameW = slotsX - 10 - 6;
                    GUI.Label(new Rect(10, favY, nameW, rowH), "★ " + fn, _styleRowName);
                    GUI.Label(new Rect(slotsX, favY, 52, rowH), $"{freeSlots}/{Main.MaxContractsPerLocation}", can ? _styleRowSlotsOk : _styleRowSlotsFull);
                    GUI.Label(new Rect(distX, favY, 70, rowH), $"{dist:F0} m", _styleRowDist);
                    float remH = Mathf.Max(rowH - 4, WIN_PAD);
                    var remR = new Rect(favListW + 6, favY + (rowH - remH) * 0.5f, 26f, remH);
                    DrawButtonBg(remR, false, true, remR.Contains(Event.current.mousePosition));
                    // Removing a favorite saves the lists and rebuilds the cache at once, so the
                    // removed row is gone in the next pass.
                    if (GUI.Button(remR, "X", _styleBtnDanger))
                    { Main.FavoriteLocations.Remove(fn); Main.SaveListsToPrefs(); RebuildFavoritesCache(); }
                }
                favY += rowH;
            }
            GUI.EndScrollView();
            DrawInnerScrollIndicator(favHClip, totalH, _favoritesScrollPos.y);
        }

        /// <summary>
        /// Contract-limit preset button; active when it matches the current limit, and saved
        /// immediately.
        /// </summary>
        private static void DrawMaxPreset(int v)
        {
            bool active = Main.MaxContractsPerLocation == v;
            float bw = Mathf.Round(36f * Mathf.Max(1f, _fontScale));
            float bh = Mathf.Round(26f * Mathf.Max(1f, _fontScale));
            var r = GUILayoutUtility.GetRect(bw, bh, GUILayout.Width(bw), GUILayout.Height(bh));

            Action go = () => { Main.prefMaxContractsPerLocation.Value = v; SaveNow(); };
            int focusIdx = RegisterFocusable(r, go);

            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(r, active, false, hover);

            if (GUI.Button(r, v.ToString(), active ? _styleBtnActive : _styleBtn)) go();
            DrawFocusFrameIfNeeded(r, focusIdx);
        }

        /// <summary>
        /// Draws the NPC tools and returns whether anything was drawn: nothing when no NPC is
        /// tracked.
        /// </summary>
        private static bool DrawNPCManagement()
        {
            int total = NPCTracker.GetTrackedCount();
            if (total == 0) return false;
            GUILayout.Label($"NPC MANAGEMENT · {total} TRACKED", _styleEyebrow);
            GUILayout.Space(8);

            float bh = Mathf.Round(32f * Mathf.Max(1f, _fontScale));
            float bw = Mathf.Floor((InnerW - 6f) / 2f);
            GUILayout.BeginHorizontal();
            DrawTextBtn("Show list", bw, bh, false, () => NPCTracker.ShowTrackedNPCsList());
            GUILayout.Space(6);
            DrawTextBtn("Clear greetings", bw, bh, false, () => NPCTracker.ClearAllGreetings());
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            int stuck = NPCTracker.GetStuckCount();
            // The stuck button uses the danger style only when at least one NPC is stuck; the
            // label changes to match.
            DrawTextBtn(
                stuck > 0 ? $"Stuck: {stuck}" : "No stuck NPCs",
                InnerW, bh, stuck > 0, () => NPCTracker.ShowStuckNPCsList(), stuck > 0);
            return true;
        }

        /// <summary>
        /// Generic full-state text button registered for focus; danger styling overrides active.
        /// </summary>
        private static void DrawTextBtn(string label, float w, float h, bool active, Action onClick, bool danger = false)
        {
            Rect r = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));

            int focusIdx = RegisterFocusable(r, onClick);

            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(r, active && !danger, danger, hover);
            var st = danger ? _styleBtnDanger : active ? _styleBtnActive : _styleBtn;
            if (GUI.Button(r, label, st)) onClick();
            DrawFocusFrameIfNeeded(r, focusIdx);
        }

        /// <summary>
        /// Two half-width buttons open the favorites and banned editors and reset the main scroll
        /// to the top; the banned button turns red when any location is banned.
        /// </summary>
        private static void DrawLocationLists()
        {
            if (_showFavoritesEditor || _showBannedEditor) return;
            GUILayout.Label("LOCATION LISTS", _styleEyebrow);
            GUILayout.Space(8);
            float half = Mathf.Floor((InnerW - 6f) / 2f);
            GUILayout.BeginHorizontal();
            float btnH = Mathf.Round(34f * Mathf.Max(1f, _fontScale));
            DrawTextBtn($"★ Favorites ({Main.FavoriteLocations.Count})", half, btnH, false, () =>
            { _showFavoritesEditor = true; _scrollPos = Vector2.zero; });
            GUILayout.Space(6);
            DrawTextBtn($"Banned ({Main.BannedLocations.Count})", half, btnH, false, () =>
            { _showBannedEditor = true; _scrollPos = Vector2.zero; }, Main.BannedLocations.Count > 0);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Summary line and Settings button drawn with absolute window coordinates below the scroll
        /// view, so they stay in place while the main view scrolls.
        /// </summary>
        private static void DrawPinnedMainSummary(Rect rect)
        {
            // Open locations are all known positions minus the banned count.
            int openLocs = LocationManager.locationPositions.Count - Main.BannedLocations.Count;
            int trackedNpcs = NPCTracker.GetTrackedCount();
            // Share of player contracts that were redirected, 0 when there were none; 40 of 50
            // shows as 80%.
            float redirectPct = Statistics.totalPlayerContracts > 0 ? (Statistics.totalRedirected * 100f / Statistics.totalPlayerContracts) : 0f;
            float uiScale = Mathf.Max(1f, _fontScale);
            const float padX = WIN_PAD;

            float summaryH = Mathf.Round(18f * uiScale);
            float summaryY = rect.y + Mathf.Round(5f * uiScale);
            float settingsH = Mathf.Round(32f * Mathf.Max(1f, _fontScale));
            float settingsY = rect.y + Mathf.Round(28f * uiScale);
            float settingsW = rect.width - padX * 2f;

            GUI.Label(new Rect(padX, summaryY, rect.width - padX * 2f, summaryH), $"{openLocs} locations · {trackedNpcs} active · {redirectPct:F0}% redirected", _styleLabelFaint);

            Rect btnR = new Rect(padX, settingsY, settingsW, settingsH);
            // Opening settings also resets the main scroll to the top; the action is registered
            // for focus outside the scroll view.
            Action goSettings = () => { _showSettings = true; _scrollPos = Vector2.zero; };
            int settingsIdx = RegisterFocusable(btnR, goSettings);
            bool hover = btnR.Contains(Event.current.mousePosition);
            if (_focusActive && settingsIdx == _focusIndex) hover = true;
            DrawButtonBg(btnR, false, false, hover);
            if (GUI.Button(btnR, "Settings >", _styleBtn)) goSettings();
            DrawFocusFrameIfNeeded(btnR, settingsIdx);
        }

        /// <summary>
        /// Footer strip with squared top corners, showing the toggle key, the location count and
        /// the version, plus the window size on the right while unlocked.
        /// </summary>
        private static void DrawFooter()
        {
            float ftH = Mathf.Round(28f * Mathf.Max(1f, _fontScale));
            var r = GUILayoutUtility.GetRect(0f, ftH, GUILayout.ExpandWidth(true));
            DrawRoundedRectBottomOnly(r,
                new Color(C_BG_HEADER.r, C_BG_HEADER.g, C_BG_HEADER.b, C_BG_HEADER.a * _windowAlpha),
                RADIUS_WINDOW);
            GUI.Label(new Rect(r.x + WIN_PAD, r.y, r.width - 40f, r.height), $"{Main.ToggleKey} toggle   {LocationManager.locationGuids.Count} locs   {GetModVersion()}", _styleLabelFaint);
            if (!_windowLocked)
            {
                var szS = new GUIStyle(_styleLabelFaint) { alignment = TextAnchor.MiddleRight };
                GUI.Label(new Rect(r.x + WIN_PAD, r.y, r.width - 40f, r.height), $"{_windowRect.width:F0}x{_windowRect.height:F0}", szS);
            }
        }

        /// <summary>
        /// Editor listing every non-banned location with star and ban toggles, name, free slots and
        /// distance, in the current sort order.
        /// </summary>
        private static void DrawFavoritesEditor()
        {
            DrawBackHeader("FAVORITES EDITOR", () => { _showFavoritesEditor = false; _scrollPos = Vector2.zero; });
            GUILayout.Label("Sort by", _styleLabelMuted);
            GUILayout.Space(6);
            DrawSortButtons(Mathf.Round(30f * Mathf.Max(1f, _fontScale)));
            GUILayout.Space(10);
            GUILayout.Label($"{Main.FavoriteLocations.Count} favorites · {Main.BannedLocations.Count} banned", _styleLabelFaint);
            GUILayout.Space(8);

            var cs = _cachedSortedLocations;
            float rowH = Mathf.Round(29f * Mathf.Max(1f, _fontScale));
            float totalH = cs.Count * rowH;
            // Capped at the smaller of 350 and window height minus 300.
            float availH = Mathf.Clamp(totalH, rowH, Mathf.Min(350f, _windowRect.height - 300f));
            var editClip = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.ExpandWidth(true), GUILayout.Height(availH));
            float editInW = Mathf.Max(1f, editClip.width - INNER_SCROLL_RESERVE);
            _favoritesScrollPos = GUI.BeginScrollView(editClip, _favoritesScrollPos,
                new Rect(0, 0, editInW, totalH), false, false,
                GUIStyle.none, GUIStyle.none);
            float rc = Mathf.Max(rowH - 4, WIN_PAD);
            float starW = 54;
            float banW = 54;
            float slotsW = 46;
            float distW = 44;
            float distX = editInW - distW;
            float slotsX = distX - 4 - slotsW;
            float nameX = starW + 4 + banW + 10;
            float nameW = slotsX - nameX - 4;
            float rY = 0;
            for (int i = 0; i < cs.Count; i++)
            {
                var loc = cs[i];
                bool fav = Main.FavoriteLocations.Contains(loc.Name);
                bool ban = Main.BannedLocations.Contains(loc.Name);
                int fs = Mathf.Max(0, Main.MaxContractsPerLocation
                          - LocationManager.CountNPCsAtLocation(loc.Name));

                DrawRoundedRect(InsetRow(new Rect(0, rY, editInW, rowH), 2f, 1f), C_ROW_BG, RADIUS_ROW);

                float cy = rY + (rowH - rc) / 2f;
                var starR = new Rect(0, cy, starW, rc);
                DrawButtonBg(starR, fav, false, starR.Contains(Event.current.mousePosition));
                // Starring a location also removes it from the banned set, so this button keeps
                // the two lists from overlapping.
                if (GUI.Button(starR, fav ? "★" : "☆", fav ? _styleBtnActive : _styleBtn))
                { if (fav) Main.FavoriteLocations.Remove(loc.Name); else { Main.FavoriteLocations.Add(loc.Name); Main.BannedLocations.Remove(loc.Name); } Main.SaveListsToPrefs(); }

                var banR = new Rect(starW + 4, cy, banW, rc);
                DrawButtonBg(banR, false, ban, banR.Contains(Event.current.mousePosition));
                // Banning also removes the favorite, saves the lists and rebuilds the sorted list.
                // Because that list skips banned names, the row drops out of the editor.
                if (GUI.Button(banR, ban ? "Unban" : "Ban", ban ? _styleBtnDanger : _styleBtn))
                { if (ban) Main.BannedLocations.Remove(loc.Name); else { Main.BannedLocations.Add(loc.Name); Main.FavoriteLocations.Remove(loc.Name); } Main.SaveListsToPrefs(); RebuildSortedLocations(); }

                GUI.Label(new Rect(nameX, rY, nameW, rowH), loc.Name, ban ? _styleLabelRed : fav ? _styleLabelGreen : _styleRowName);
                GUI.Label(new Rect(slotsX, rY, slotsW, rowH), $"{fs}/{Main.MaxContractsPerLocation}", fs == 0 ? _styleRowSlotsFull : _styleRowSlotsOk);
                GUI.Label(new Rect(distX, rY, distW, rowH), $"{loc.Distance:F0}m", _styleRowDist);
                rY += rowH;
            }
            GUI.EndScrollView();
            DrawInnerScrollIndicator(editClip, totalH, _favoritesScrollPos.y);
        }

        /// <summary>
        /// Sorted list of banned names, each with an Unban button and its distance, or "missing"
        /// when the name has no known position.
        /// </summary>
        private static void DrawBannedEditor()
        {
            DrawBackHeader($"BANNED LOCATIONS: {Main.BannedLocations.Count}", () => { _showBannedEditor = false; _scrollPos = Vector2.zero; });
            // An empty set shows a note and skips the list entirely.
            if (Main.BannedLocations.Count == 0) { DrawInfoNote("No banned locations."); return; }

            // The cache is rebuilt only when the banned count differs from the last rebuild.
            RebuildBannedCache();
            var banned = _cachedBannedList;
            float rowH = Mathf.Round(29f * Mathf.Max(1f, _fontScale));
            float totalH = banned.Count * rowH;
            float availH = Mathf.Clamp(totalH, rowH, Mathf.Min(350f, _windowRect.height - 260f));
            var banClip = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.ExpandWidth(true), GUILayout.Height(availH));
            float banInW = Mathf.Max(1f, banClip.width - INNER_SCROLL_RESERVE);
            _bannedScrollPos = GUI.BeginScrollView(banClip, _bannedScrollPos,
                new Rect(0, 0, banInW, totalH), false, false,
                GUIStyle.none, GUIStyle.none);
            float rc = Mathf.Max(rowH - 4, WIN_PAD);
            float unbanW = Mathf.Round(66f * Mathf.Max(1f, _fontScale));
            float bnY = 0;
            for (int i = 0; i < banned.Count; i++)
            {
                string bn = banned[i];
                bool ok = LocationManager.locationPositions.TryGetValue(bn, out var loc);
                float dist = ok ? Vector3.Distance(_cachedPlayerPosition, loc) : 0;
                DrawRoundedRect(InsetRow(new Rect(0, bnY, banInW, rowH), 2f, 1f), C_ROW_BG, RADIUS_ROW);
                float cy = bnY + (rowH - rc) / 2f;
                var ubR = new Rect(0, cy, unbanW, rc);
                DrawButtonBg(ubR, false, false, ubR.Contains(Event.current.mousePosition));
                // Unbanning rebuilds both the banned cache (its count changed) and the sorted
                // list, so the location reappears in the other views.
                if (GUI.Button(ubR, "Unban", _styleBtn))
                { Main.BannedLocations.Remove(bn); Main.SaveListsToPrefs(); RebuildBannedCache(); RebuildSortedLocations(); }
                float nX = unbanW + 8;
                GUI.Label(new Rect(nX, bnY, banInW - nX - 4, rowH), bn + (ok ? $"  {dist:F0}m" : "  missing"), ok ? _styleLabelRed : _styleLabelFaint);
                bnY += rowH;
            }
            GUI.EndScrollView();
            DrawInnerScrollIndicator(banClip, totalH, _bannedScrollPos.y);
        }

        /// <summary>
        /// Statistics view: totals and redirect rate, the top ten locations by usage with their
        /// current NPC counts, and a summary of the current configuration.
        /// </summary>
        private static void DrawStatisticsView()
        {
            DrawBackHeader("STATISTICS", () => { _showStatistics = false; _scrollPos = Vector2.zero; });
            // Percentage of contracts redirected, shown with one decimal: 40 of 50 shows 80.0%.
            float pct = Statistics.totalPlayerContracts > 0 ? (Statistics.totalRedirected * 100f / Statistics.totalPlayerContracts) : 0f;
            var summaryRect = GUILayoutUtility.GetRect(InnerW, 90f, GUILayout.Width(InnerW));
            DrawRoundedRect(summaryRect, C_BG_CARD, RADIUS_CARD, C_CARD_BORDER, 1f);
            DrawStatRow(summaryRect, summaryRect.y + 8f, ("Total contracts", Statistics.totalPlayerContracts.ToString()), ("Redirected", Statistics.totalRedirected.ToString()), ("Success rate", $"{pct:F1}%"));
            DrawStatRow(summaryRect, summaryRect.y + 8f + 37f, ("Active NPCs", NPCTracker.GetTrackedCount().ToString()), ("Stuck NPCs", NPCTracker.GetStuckCount().ToString()));
            GUILayout.Space(14);
            GUILayout.Label("TOP LOCATIONS BY USAGE", _styleEyebrow);
            GUILayout.Space(8);
            // Usage entries are ordered by count descending; only the first ten are kept.
            var topLocs = Statistics.locationUsageStats.OrderByDescending(k => k.Value).Take(10).ToList();
            if (topLocs.Count > 0)
            {
                float statRowH = Mathf.Round(28f * Mathf.Max(1f, _fontScale));
                float totalStatH = topLocs.Count * statRowH;
                // Capped at the smaller of 290 and window height minus 400.
                float availStatH = Mathf.Clamp(totalStatH, statRowH, Mathf.Min(290f, _windowRect.height - 400f));
                var statClip = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                    GUILayout.ExpandWidth(true), GUILayout.Height(availStatH));
                float stInW = Mathf.Max(1f, statClip.width - INNER_SCROLL_RESERVE);
                _statsScrollPos = GUI.BeginScrollView(statClip, _statsScrollPos,
                    new Rect(0, 0, stInW, totalStatH), false, false,
                    GUIStyle.none, GUIStyle.none);
                float stY = 0; int rank = 1;
                foreach (var kv in topLocs)
                {
                    int cur = LocationManager.CountNPCsAtLocation(kv.Key);
                    {
                        DrawRoundedRect(InsetRow(new Rect(0, stY, stInW, statRowH), 2f, 1f), C_ROW_BG, RADIUS_ROW);
                        GUI.Label(new Rect(8, stY, 24, statRowH), $"{rank}", _styleRowNum);
                        GUI.Label(new Rect(34, stY, stInW - 152, statRowH), kv.Key, _styleRowName);
                        GUI.Label(new Rect(stInW - 118, stY, 72, statRowH), $"{kv.Value} deals", _styleLabelMuted);
                        GUI.Label(new Rect(stInW - 46, stY, 46, statRowH), $"{cur} now", _styleLabelBlue);
                    }
                    stY += statRowH; rank++;
                }
                GUI.EndScrollView();
                DrawInnerScrollIndicator(statClip, totalStatH, _statsScrollPos.y);
            }
            else GUILayout.Label("No data yet.", _styleLabelMuted);
            GUILayout.Space(14);
            GUILayout.Label("CURRENT CONFIG", _styleEyebrow);
            GUILayout.Space(8);
            var configRect = GUILayoutUtility.GetRect(InnerW, 90f, GUILayout.Width(InnerW));
            DrawRoundedRect(configRect, C_BG_CARD, RADIUS_CARD, C_CARD_BORDER, 1f);
            string modeStr = Main.CurrentMode == Main.DealMode.ClosestRandom ? $"Closest random (x{Main.ClosestRandomPoolSize})" : Main.CurrentMode.ToString();
            DrawStatRow(configRect, configRect.y + 8f, ("Mode", modeStr), ("Sort", Main.SortMode.ToString()));
            DrawStatRow(configRect, configRect.y + 8f + 37f, ("Distribute", Main.DistributeDeals ? "On" : "Off"), ("Max/location", Main.MaxContractsPerLocation.ToString()), ("Favs / banned", $"{Main.FavoriteLocations.Count} / {Main.BannedLocations.Count}"));
        }

        /// <summary>
        /// Thin scroll indicator for an inner list; it is drawn only when the content is taller
        /// than the area by more than a pixel.
        /// </summary>
        private static void DrawInnerScrollIndicator(Rect area, float contentH, float scrollY)
        {
            if (contentH <= area.height + 1f) return;

            const float trackW = 3f;

            float trackX = area.xMax - 6f - trackW / 2f;

            Rect track = new Rect(trackX, area.y + 3f, trackW, Mathf.Max(1f, area.height - 6f));
            DrawRoundedRect(track, new Color(1f, 1f, 1f, 0.05f), trackW / 2f);

            // Bar height is proportional to the visible fraction, at least 18. For example, an
            // area 200 high over 640 of content gives a 194 track and a 60.6 bar; a scroll of 220
            // of 440 puts the bar halfway down the remaining 133.4.
            float barH = Mathf.Clamp(track.height * (area.height / contentH), 18f, track.height);
            float maxScroll = Mathf.Max(1f, contentH - area.height);
            float t = Mathf.Clamp01(scrollY / maxScroll);
            float barY = track.y + t * (track.height - barH);
            Rect bar = new Rect(track.x, barY, trackW, barH);

            // Hover brightening compares the track with the mouse in flipped screen coordinates.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Color barCol = track.Contains(mouse) ? new Color(1f, 1f, 1f, 0.3f) : new Color(1f, 1f, 1f, 0.14f);
            DrawRoundedRect(bar, barCol, trackW / 2f);
        }

        /// <summary>
        /// Splits the card width minus padding into equal columns, one per item, with the value in
        /// green above a faint caption; three items in a 440 card get 137 each.
        /// </summary>
        private static void DrawStatRow(Rect card, float y, params (string key, string value)[] items)
        {
            if (items.Length == 0) return;
            float padX = 14f;
            float inW = card.width - padX * 2f;
            float colW = inW / items.Length;
            for (int i = 0; i < items.Length; i++)
            {
                float cx = card.x + padX + i * colW;
                GUI.Label(new Rect(cx, y, colW, 20f), items[i].value, _styleLabelGreen);
                GUI.Label(new Rect(cx, y + 20f, colW, 16f), items[i].key, _styleLabelFaint);
            }
        }

        /// <summary>
        /// Settings view made of cards for popup, window, hotkeys, gamepad, NPC behaviour and
        /// debug, followed by reset buttons. Going back also cancels any pending rebind.
        /// </summary>
        private static void DrawSettingsView()
        {
            DrawBackHeader("SETTINGS", () => { _showSettings = false; _listeningForKey = null; _scrollPos = Vector2.zero; });

            GUILayout.Label("DEAL POPUP", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);

            DrawToggleRow("Enable deal selection popup", Main.UsePopupMode, _styleLabel, false, v =>
            { Main.prefUsePopupMode.Value = v; Main.UsePopupMode = v; SaveNow(); });

            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Popup width", _styleLabel);
            GUILayout.FlexibleSpace();
            // Popup size steppers: width 300 to 900 and height 400 to 1200, in steps of 10. Both
            // the runtime value and the preference are updated, and the save is throttled.
            DrawStepper(Mathf.RoundToInt(Main.PopupWidth), 300, 900, 10,
                Mathf.Round(120f * Mathf.Max(1f, _fontScale)), nv =>
                {
                    Main.PopupWidth = nv;
                    Main.prefPopupWidth.Value = (float)nv;
                    ScheduleSave();
                });
            GUILayout.EndHorizontal();

            GUILayout.Space(6);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Popup height", _styleLabel);
            GUILayout.FlexibleSpace();
            DrawStepper(Mathf.RoundToInt(Main.PopupHeight), 400, 1200, 10,
                Mathf.Round(120f * Mathf.Max(1f, _fontScale)), nv =>
                {
                    Main.PopupHeight = nv;
                    Main.prefPopupHeight.Value = (float)nv;
                    ScheduleSave();
                });
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            GUILayout.Label("Popup appears when accepting a deal, regardless of the selected mode.", _styleLabelFaint);
            GUILayout.EndVertical();

            GUILayout.Space(10);
            GUILayout.Label("WINDOW", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Window opacity", _styleLabel);
            GUILayout.FlexibleSpace();
            // Opacity is edited in percent: a value of 85 sets alpha to 0.85, in steps of 5 from
            // 30 to 100.
            DrawStepper(Mathf.RoundToInt(_windowAlpha * 100f), Mathf.RoundToInt(MIN_WINDOW_ALPHA * 100f), 100, 5,
                Mathf.Round(120f * Mathf.Max(1f, _fontScale)), nv => { _windowAlpha = nv / 100f; Main.prefWindowAlpha.Value = _windowAlpha; ScheduleSave(); });
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label("UI scale", _styleLabel);
            GUILayout.FlexibleSpace();
            // Scale is edited in percent in steps of 10 and applied through FontScale, so styles
            // rebuild. The stored preference takes the clamped result.
            DrawStepper(Mathf.RoundToInt(_fontScale * 100f), Mathf.RoundToInt(MIN_FONT_SCALE * 100f), Mathf.RoundToInt(MAX_FONT_SCALE * 100f), 10,
                Mathf.Round(120f * Mathf.Max(1f, _fontScale)), nv =>
                { FontScale = nv / 100f; Main.prefUIFontScale.Value = _fontScale; ScheduleSave(); });
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            DrawToggleRow("Block game input when window open", Main.BlockInputWhenOpen, _styleLabel, false, v =>
            { Main.prefBlockInputWhenOpen.Value = v; SaveNow(); });
            GUILayout.Label("OFF = overlay only, game keeps moving. Navigation with gamepad still works.", _styleLabelFaint);

            GUILayout.Space(6);
            DrawToggleRow("Show cursor when window open", Main.ShowCursor, _styleLabel, false, v =>
            { Main.prefShowCursor.Value = v; SaveNow(); });

            GUILayout.EndVertical();

            GUILayout.Space(8);
            GUILayout.Label("HOTKEYS", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);

            DrawKeybindRow("Toggle menu", Main.prefToggleKey, () => Main.ToggleKey = Main.prefToggleKey.Value);

            GUILayout.Space(6);

            DrawKeybindRow("Clear greetings", Main.prefClearGreetingKey, () => Main.ClearGreetingKey = Main.prefClearGreetingKey.Value);
            DrawModifierToggle("   → Require ALT", Main.prefClearGreetingModifier, () => Main.ClearGreetingRequiresAlt = Main.prefClearGreetingModifier.Value);

            GUILayout.Space(6);
            GUILayout.EndVertical();

            GUILayout.Space(8);
            GUILayout.Label("GAMEPAD", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);

            // The sub-options are shown only when a pad was detected at the start of this draw.
            bool glDetected = _cachedHasPad;
            DrawToggleRow("Enable gamepad", Main.EnableGamepad, _styleLabel, false, v =>
            {
                Main.prefEnableGamepad.Value = v;
                Main.EnableGamepad = v;
                SaveNow();
            });

            if (glDetected)
            {
                if (Main.EnableGamepad)
                {
                    GUILayout.Space(4);
                    DrawToggleRow("   → LB+RB+Y toggles Main Window", Main.GamepadToggleEnabled, _styleLabel, false, v =>
                    {
                        Main.prefGamepadToggleEnabled.Value = v;
                        Main.GamepadToggleEnabled = v;
                        SaveNow();
                    });
                    GUILayout.Label("LB+RB+Y: toggle  ·  Popup: Dpad/Stick move, A confirm, B cancel", _styleLabelFaint);
                }
                else
                {
                    GUILayout.Space(2);
                    GUILayout.Label("Gamepad detected → enable to use LB+RB+Y / Dpad / A/B", _styleLabelFaint);
                }
            }

            GUILayout.Space(6);
            GUILayout.EndVertical();

            GUILayout.Space(8);
            GUILayout.Label("NPC BEHAVIOR", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);
            DrawToggleRow("Skip greeting (instant interaction)", Main.SkipGreeting, _styleLabel, false, v =>
            { Main.prefSkipGreeting.Value = v; SaveNow(); });

            GUILayout.EndVertical();

            GUILayout.Space(8);
            GUILayout.Label("DEBUG", _styleEyebrow);
            GUILayout.Space(4);
            GUILayout.BeginVertical(_styleSettingsCard);
            DrawToggleRow("Debug logging", Main.debugMode, _styleLabel, false, v =>
            { Main.debugMode = v; Main.prefDebugMode.Value = v; SaveNow(); });
            GUILayout.Space(4);
            GUILayout.Label("Outputs detailed diagnostic information to the console.", _styleLabelFaint);
            GUILayout.EndVertical();

            GUILayout.Space(8);
            float btnW = Mathf.Floor((InnerW - 6f) / 2f);
            GUILayout.BeginHorizontal();
            float btnH = Mathf.Round(30f * Mathf.Max(1f, _fontScale));
            // Only the in-memory rect changes here; the new position or size is written to
            // preferences when the window closes.
            DrawTextBtn("Reset position", btnW, btnH, false, () => { _windowRect.x = 100f; _windowRect.y = 100f; });
            GUILayout.Space(6);
            DrawTextBtn("Reset size", btnW, btnH, false, () => { _windowRect.width = 480f; _windowRect.height = 700f; _isResizing = false; });
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            // Restores a fixed set of settings and their preferences, saves, and resets the window
            // rect. Hotkeys, mode, lists and the gamepad options are left as they are.
            DrawTextBtn("Reset settings", InnerW, btnH, false, () =>
            {
                Main.UsePopupMode = true; Main.prefUsePopupMode.Value = true;
                Main.PopupWidth = 600f; Main.prefPopupWidth.Value = 600f;
                Main.PopupHeight = 800f; Main.prefPopupHeight.Value = 800f;
                _windowAlpha = 0.85f; Main.prefWindowAlpha.Value = _windowAlpha;
                FontScale = 1.0f; Main.prefUIFontScale.Value = 1.0f;
                Main.ShowCursor = false; Main.prefShowCursor.Value = false;
                Main.BlockInputWhenOpen = true; Main.prefBlockInputWhenOpen.Value = true;
                Main.SkipGreeting = true; Main.prefSkipGreeting.Value = true;
                Main.debugMode = false; Main.prefDebugMode.Value = false;
                Main.ClearGreetingRequiresAlt = false; Main.prefClearGreetingModifier.Value = false;
                SaveNow();
                _windowRect.x = 100f; _windowRect.y = 100f;
                _windowRect.width = 480f; _windowRect.height = 700f; _isResizing = false;
            });
            GUILayout.Space(8);
            GUILayout.Label("Settings are saved automatically.", _styleLabelFaint);
        }

        /// <summary>
        /// Keybind row: shows the bound key, or "press a key" while listening. The button toggles
        /// listening for this entry, and HandleInputCore captures the key.
        /// </summary>
        private static void DrawKeybindRow(string label, MelonPreferences_Entry<KeyCode> entry, Action onApplied)
        {
            bool listening = _listeningForKey == entry;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _styleLabel);
            GUILayout.FlexibleSpace();
            float rowW = Mathf.Round(90f * Mathf.Max(1f, _fontScale));
            float bW = Mathf.Round(70f * Mathf.Max(1f, _fontScale));
            float bH = Mathf.Round(26f * Mathf.Max(1f, _fontScale));
            GUILayout.Label(listening ? "press a key" : entry.Value.ToString(),
                listening ? _styleLabelOrange : _styleLabelGreen, GUILayout.Width(rowW));
            Rect r = GUILayoutUtility.GetRect(bW, bH, GUILayout.Width(bW), GUILayout.Height(bH));
            // The listening state is captured at draw time, so a deferred activation toggles from
            // the state shown on screen.
            Action go = () => _listeningForKey = listening ? null : entry;
            int focusIdx = RegisterFocusable(r, go);
            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(r, listening, false, hover);
            if (GUI.Button(r, listening ? "Cancel" : "Rebind", listening ? _styleBtnActive : _styleBtn)) go();
            DrawFocusFrameIfNeeded(r, focusIdx);
            GUILayout.EndHorizontal();
            // While not listening, each draw copies the preference into the runtime field, so a
            // captured key takes effect on the next draw.
            if (!listening) onApplied();
        }

        /// <summary>
        /// Toggle bound directly to a bool preference; the runtime field is refreshed from it on
        /// every draw.
        /// </summary>
        private static void DrawModifierToggle(string label, MelonPreferences_Entry<bool> entry, Action onApplied)
        {
            DrawToggleRow(label, entry.Value, _styleLabelMuted, true,
                v => { entry.Value = v; SaveNow(); });
            onApplied();
        }

        /// <summary>
        /// Switch-style toggle with a clickable label. A click calls onToggled with the flipped
        /// value and returns the old value. Without a callback the flipped value is returned. The
        /// whole row is registered for focus.
        /// </summary>
        private static bool DrawToggleRow(string label, bool value, GUIStyle labelStyle,
                                  bool compact = false, Action<bool> onToggled = null)
        {
            // Sizes at scale 1, not compact: base 18, switch 33 by 17, row height max(25, 28) =
            // 28.
            float padSmall = Mathf.Round((compact ? 16f : 18f) * Mathf.Max(1f, _fontScale));
            float switchW = Mathf.Round(padSmall * 1.85f);
            float switchH = Mathf.Round(padSmall * 0.95f);
            float minRowH = Mathf.Max(switchH + 8f, compact ? 22f : 28f);

            // Leading spaces and '↳' are split off and drawn as a plain prefix. For "   → Require
            // ALT" the prefix is three spaces and the button text is "→ Require ALT", because '→'
            // is not trimmed.
            string cleanLabel = label.TrimStart(' ', '↳');
            string labelPad = label.Substring(0, label.Length - cleanLabel.Length);

            Action toggleAction = onToggled != null ? () => onToggled(!value) : null;

            // The full row rect is taken for the focus target, then the layout steps back by the
            // same height so the visible row is drawn on top of it.
            Rect hitR = GUILayoutUtility.GetRect(0f, minRowH, GUILayout.ExpandWidth(true));
            GUILayout.Space(-minRowH);
            GUILayout.BeginHorizontal(GUILayout.Height(minRowH));

            if (!string.IsNullOrEmpty(labelPad))
                GUILayout.Label(labelPad, labelStyle, GUILayout.ExpandWidth(false));

            Rect sw = GUILayoutUtility.GetRect(switchW, switchH,
                          GUILayout.Width(switchW), GUILayout.Height(switchH));
            sw.y = sw.y + (minRowH - switchH) * 0.5f;

            GUILayout.Space(8);

            if (_cachedToggleLabel == null) _cachedToggleLabel = new GUIStyle(GUI.skin.label);
            _cachedToggleLabel.alignment = TextAnchor.MiddleLeft;
            _cachedToggleLabel.fontSize = labelStyle.fontSize;
            _cachedToggleLabel.fontStyle = labelStyle.fontStyle;
            _cachedToggleLabel.normal.textColor = labelStyle.normal.textColor;
            bool labelClicked = GUILayout.Button(cleanLabel, _cachedToggleLabel,
                                    GUILayout.ExpandWidth(false));

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // The focus action flips the value captured in this draw, the same as a click.
            int focusIdx = RegisterFocusable(hitR, toggleAction);
            bool hover = sw.Contains(Event.current.mousePosition) || hitR.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            Color trackCol = value
                ? hover
                    ? new Color(0.128f, 0.225f, 0.128f, 1f)
                    : new Color(0.098f, 0.185f, 0.098f, 1f)
                : hover
                    ? new Color(0.16f, 0.17f, 0.15f, 1f)
                    : new Color(0.125f, 0.135f, 0.118f, 1f);
            DrawRoundedRect(sw, trackCol, switchH * 0.5f);

            // The knob is a circle 4 pixels smaller than the track height, set 2 pixels inside the
            // left edge when off and the right edge when on.
            float pad = switchH - 4f;
            float knobX = value ? sw.xMax - pad - 2f : sw.x + 2f;
            Rect knob = new Rect(knobX, sw.y + 2f, pad, pad);
            Color knobCol = value ? C_GREEN : new Color(0.920f, 0.920f, 0.880f, 1f);
            if (hover) knobCol = Color.Lerp(knobCol, Color.white, 0.08f);
            DrawRoundedRect(knob, knobCol, pad * 0.5f);

            // The label click is checked first, so the switch button is not hit-tested when the
            // label was clicked.
            bool pressed = labelClicked || GUI.Button(sw, GUIContent.none, GUIStyle.none);

            DrawFocusFrameIfNeeded(sw, focusIdx);

            // After a toggle, IMGUI control is dropped, the event consumed and stuck input
            // released, so the click does not carry into the game or a later control.
            if (pressed)
            {
                try
                {
                    GUIUtility.hotControl = 0;
                    GUIUtility.keyboardControl = 0;
                }
                catch { }
                try
                {
                    if (Event.current != null)
                        Event.current.Use();
                }
                catch { }
                try { InputBlockGate.ForceReleaseAllStuck(10); }
                catch { }

                if (onToggled != null) { onToggled(!value); return value; }
                else return !value;
            }

            return value;
        }

        /// <summary>
        /// Back arrow and title row used by the sub-views; the arrow is registered for focus and
        /// runs onBack by click or confirm.
        /// </summary>
        private static void DrawBackHeader(string title, Action onBack)
        {
            float hdrH = Mathf.Round(28f * Mathf.Max(1f, _fontScale));
            float backW = Mathf.Round(hdrH * 1.1f);

            GUILayout.BeginHorizontal();
            Rect r = GUILayoutUtility.GetRect(backW, hdrH, GUILayout.Width(backW), GUILayout.Height(hdrH));
            int focusIdx = RegisterFocusable(r, onBack);
            bool hover = r.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            if (hover) DrawRoundedRect(r, new Color(1f, 1f, 1f, 0.06f), RADIUS_BTN);
            if (GUI.Button(r, "<", _styleBtnGhost)) onBack();
            DrawFocusFrameIfNeeded(r, focusIdx);
            GUILayout.Space(8);
            GUILayout.Label(title, _styleEyebrow, GUILayout.Height(hdrH));
            GUILayout.EndHorizontal();
            GUILayout.Space(12);
        }

        /// <summary>
        /// Three equal sort buttons in the column with two 6-pixel gaps; 440 gives floor(428 / 3) =
        /// 142 each.
        /// </summary>
        private static void DrawSortButtons(float h)
        {
            float w = Mathf.Floor((InnerW - 12f) / 3f);
            GUILayout.BeginHorizontal();
            DrawSortBtn("Distance", Main.LocationSortMode.Distance, h, w);
            GUILayout.Space(6);
            DrawSortBtn("A to Z", Main.LocationSortMode.Alphabetical, h, w);
            GUILayout.Space(6);
            DrawSortBtn("Favorites", Main.LocationSortMode.Favorites, h, w);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Sort button: sets the preference, saves at once and rebuilds the sorted list so the new
        /// order shows in the same pass.
        /// </summary>
        private static void DrawSortBtn(string label, Main.LocationSortMode mode, float h, float w)
        {
            bool active = Main.SortMode == mode;
            Rect sr = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));
            Action go = () => { Main.prefSortMode.Value = mode; SaveNow(); RebuildSortedLocations(); };
            int focusIdx = RegisterFocusable(sr, go);
            bool hover = sr.Contains(Event.current.mousePosition);
            if (_focusActive && focusIdx == _focusIndex) hover = true;
            DrawButtonBg(sr, active, false, hover);
            if (GUI.Button(sr, label, active ? _styleBtnActive : _styleBtn)) go();
            DrawFocusFrameIfNeeded(sr, focusIdx);
        }
        /// <summary>
        /// Resolves the version from MelonInfoAttribute on Main's assembly, then from the
        /// registered Main instance, and finally falls back to a fixed literal. The result is
        /// cached, so the lookup runs once.
        /// </summary>
        private static string GetModVersion()
        {
            if (!string.IsNullOrEmpty(_cachedModVersion)) return _cachedModVersion;
            try
            {
                var attrs = typeof(Main).Assembly.GetCustomAttributes(typeof(MelonInfoAttribute), false);
                if (attrs != null && attrs.Length > 0 && attrs[0] is MelonInfoAttribute info && !string.IsNullOrEmpty(info.Version))
                { _cachedModVersion = "v" + info.Version; return _cachedModVersion; }
                var m = MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons.FirstOrDefault(x => x is Main);
                if (m != null && m.Info != null && !string.IsNullOrEmpty(m.Info.Version))
                { _cachedModVersion = "v" + m.Info.Version; return _cachedModVersion; }
            }
            catch { }
            _cachedModVersion = "v2.4.8";
            return _cachedModVersion;
        }
        /// <summary>
        /// Copies the banned set into a list sorted case-insensitively. The copy is redone only
        /// when the count differs, so a change that keeps the count the same keeps the old list.
        /// </summary>
        private static void RebuildBannedCache()
        {
            if (Main.BannedLocations.Count == _lastBannedCount) return;
            _cachedBannedList.Clear();
            _cachedBannedList.AddRange(Main.BannedLocations);
            _cachedBannedList.Sort(StringComparer.OrdinalIgnoreCase);
            _lastBannedCount = Main.BannedLocations.Count;
        }

        /// <summary>
        /// Rebuilds the nearest-first favorites list when the count changes or at least a second
        /// has passed since the last rebuild.
        /// </summary>
        private static void RebuildFavoritesCache()
        {
            if (Main.FavoriteLocations.Count == _lastFavCount && Time.time - _lastFavRebuild < 1f)
                return;
            _sortedFavsCache.Clear();
            foreach (string fav in Main.FavoriteLocations)
            {
                if (Main.BannedLocations.Contains(fav)) continue;
                if (!LocationManager.locationPositions.ContainsKey(fav)) continue;
                _sortedFavsCache.Add(fav);
            }
            _sortedFavsCache.Sort((a, b) =>
            {
                // Names without a position sort last through float.MaxValue, although the filter
                // above already drops them.
                float dA = LocationManager.locationPositions.TryGetValue(a, out var la) ? Vector3.Distance(_cachedPlayerPosition, la) : float.MaxValue;
                float dB = LocationManager.locationPositions.TryGetValue(b, out var lb) ? Vector3.Distance(_cachedPlayerPosition, lb) : float.MaxValue;
                return dA.CompareTo(dB);
            });
            _lastFavCount = Main.FavoriteLocations.Count;
            _lastFavRebuild = Time.time;
        }
    }
}
