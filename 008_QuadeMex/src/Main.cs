/*
 * Bootstraps the mod: it builds the console styling helpers, creates and mirrors its preference
 * entries into static properties, and applies a series of optional Harmony patches that each log a
 * status line and never abort startup. Scene loads drive a reset cycle: a menu scene clears every
 * subsystem, while a gameplay scene clears the per-session trackers and arms a short, time-spaced
 * retry that rediscovers delivery locations. Each frame, gamepad state, the picker's deferred
 * confirm and its gamepad input run before the location retry, UI input handling and NPC tracking,
 * which are optionally timed for a periodic performance report. Static settings are shared with
 * the other classes, which read them directly.
 */
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne;
using UnityEngine;
using CustomerMod = Il2CppScheduleOne.Economy.Customer;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuadeMex
{
    /// <summary>
    /// MelonLoader entry point; nearly all state is static so patches and UI classes can read
    /// settings without holding this instance.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// Preference entries, all created in InitializePreferences; any access before that call
        /// finds them null.
        /// </summary>
        public static MelonPreferences_Category catMain;
        public static MelonPreferences_Entry<DealMode> prefMode;
        public static MelonPreferences_Entry<KeyCode> prefToggleKey;
        public static MelonPreferences_Entry<string> prefSelectedLocation;
        public static MelonPreferences_Entry<bool> prefDistributeDeals;
        public static MelonPreferences_Entry<string> prefFavoriteLocations;
        public static MelonPreferences_Entry<string> prefBannedLocations;
        public static MelonPreferences_Entry<int> prefMaxContractsPerLocation;
        public static MelonPreferences_Entry<bool> prefSkipGreeting;
        public static MelonPreferences_Entry<KeyCode> prefClearGreetingKey;
        public static MelonPreferences_Entry<bool> prefClearGreetingModifier;
        public static MelonPreferences_Entry<LocationSortMode> prefSortMode;
        public static MelonPreferences_Entry<int> prefPopupSortMode;
        public static MelonPreferences_Entry<bool> prefPopupSortAscending;
        public static MelonPreferences_Entry<int> prefClosestRandomPoolSize;
        public static MelonPreferences_Entry<bool> prefShowCursor;
        public static MelonPreferences_Entry<bool> prefDebugMode;
        public static MelonPreferences_Entry<float> prefWindowAlpha;
        public static MelonPreferences_Entry<float> prefUIFontScale;
        public static MelonPreferences_Entry<float> prefWindowX;
        public static MelonPreferences_Entry<float> prefWindowY;
        public static MelonPreferences_Entry<float> prefWindowWidth;
        public static MelonPreferences_Entry<float> prefWindowHeight;
        public static MelonPreferences_Entry<float> prefPopupWidth;
        public static MelonPreferences_Entry<float> prefPopupHeight;
        public static MelonPreferences_Entry<bool> prefUsePopupMode;
        public static MelonPreferences_Entry<bool> prefEnableGamepad;
        public static MelonPreferences_Entry<bool> prefGamepadToggleEnabled;
        public static MelonPreferences_Entry<bool> prefBlockInputWhenOpen;
        /// <summary>
        /// Runtime mirrors of the preferences. These initial values only hold until
        /// InitializeSettings overwrites them from the loaded entries during OnInitializeMelon.
        /// </summary>
        public static HashSet<string> FavoriteLocations { get; set; } = new HashSet<string>();
        public static HashSet<string> BannedLocations { get; set; } = new HashSet<string>();
        public static int MaxContractsPerLocation { get; set; } = 1;
        public static bool SkipGreeting { get; set; } = true;
        public static KeyCode ClearGreetingKey { get; set; } = KeyCode.E;
        public static bool ClearGreetingRequiresAlt { get; set; } = true;
        public static int ClosestRandomPoolSize { get; set; } = 3;
        public static bool ShowCursor { get; set; } = false;
        public static float PopupWidth { get; set; } = 520f;
        public static float PopupHeight { get; set; } = 740f;
        public static bool UsePopupMode { get; set; } = true;
        public static bool EnableGamepad { get; set; } = true;
        public static bool GamepadToggleEnabled { get; set; } = true;
        public static bool BlockInputWhenOpen { get; set; } = true;
        /// <summary>
        /// Set once at startup by CheckForModManager from a name match against the loaded mods.
        /// </summary>
        public static bool isModManagerPresent = false;

        /// <summary>
        /// Gates DebugLog output and the performance timing in OnUpdate; kept in sync with
        /// prefDebugMode.
        /// </summary>
        public static bool debugMode = false;
        /// <summary>
        /// One-shot guard so LogInitialConfiguration prints a single config line even if called
        /// again.
        /// </summary>
        private static bool hasLoggedInitialization = false;

        // Terminal output colors
        public static readonly string C_RST  = "\u001b[0m";

        /// <summary>
        /// Console escape sequences embedded in log text; every Log variant appends C_RST so a
        /// color never carries over into the next line.
        /// </summary>
        public static readonly string C_DIM  = "\u001b[37m";
        public static readonly string C_TAG  = "\u001b[33m";
        public static readonly string C_OK   = "\u001b[32m";
        public static readonly string C_SKIP = "\u001b[93m";
        public static readonly string C_WARN = "\u001b[33m";
        public static readonly string C_ERR  = "\u001b[31m";
        public static readonly string C_ART  = "\u001b[1;36m";
        public static readonly string C_TXT  = "\u001b[37m";
        public static readonly string C_LGT  = "\u001b[1;38;5;46m";
        public static readonly string C_MID  = "\u001b[38;5;40m";
        public static readonly string C_SHD  = "\u001b[38;5;28m";
        public static readonly string C_G1   = "\u001b[1;38;5;46m";
        public static readonly string C_G2   = "\u001b[38;5;40m";
        public static readonly string C_G3   = "\u001b[38;5;34m";
        public static readonly string C_G4   = "\u001b[38;5;28m";
        public static readonly string C_G5   = "\u001b[38;5;22m";
        public static readonly string C_G6   = "\u001b[38;5;22m";

        /// <summary>
        /// Builds a dotted status line whose padding is measured on the plain text, since the
        /// escape codes add no visible width. Example: tag "HANDOVER", msg "handover tracker
        /// patched", status "OK" gives left of 35 characters and right of 4, so 62-35-4 = 23 dots;
        /// with the two separating spaces the visible line is 64 characters.
        /// </summary>
        public static string FmtStatus(string tag, string msg, string status, string statusColor, int width = 62)
        {
            string left  = "[" + tag + "] " + msg;
            string right = "[" + status + "]";
            int dotsLen  = width - left.Length - right.Length;
            // Long messages would give zero or negative padding, and new string would throw on a
            // negative count, so at least three dots are kept and the line simply runs past the
            // width.
            if (dotsLen < 3) dotsLen = 3;
            string dots  = new string('.', dotsLen);
            return $"{C_TAG}[{tag}]{C_RST} {C_TXT}{msg}{C_RST} {C_TXT}{dots}{C_RST} {statusColor}{right}{C_RST}";
        }

        /// <summary>
        /// Indented follow-up line printed under a status line, with the marker left uncolored and
        /// the text dimmed.
        /// </summary>
        public static string FmtSub(string marker, string text)
            => $" {marker} {C_DIM}{text}{C_RST}";

        /// <summary>
        /// Routes through this mod's own logger once OnInitializeMelon has stored _instance, and
        /// falls back to the global MelonLogger before that.
        /// </summary>
        public static void Log(string message)
        {
            if (_instance != null)
                _instance.LoggerInstance.Msg(message + C_RST);
            else
                MelonLogger.Msg(message + C_RST);
        }

        /// <summary>
        /// Same routing as Log, at warning level.
        /// </summary>
        public static void LogWarning(string message)
        {
            if (_instance != null)
                _instance.LoggerInstance.Warning(message + C_RST);
            else
                MelonLogger.Warning(message + C_RST);
        }

        /// <summary>
        /// Same routing as Log, at error level.
        /// </summary>
        public static void LogError(string message)
        {
            if (_instance != null)
                _instance.LoggerInstance.Error(message + C_RST);
            else
                MelonLogger.Error(message + C_RST);
        }

        /// <summary>
        /// Live settings read by other classes; written by InitializeSettings and by the change
        /// subscriptions.
        /// </summary>
        public static DealMode CurrentMode { get; set; }
        public static KeyCode ToggleKey { get; set; }
        public static string SelectedLocation { get; set; }
        public static bool DistributeDeals { get; set; }
        public static LocationSortMode SortMode { get; set; }

        /// <summary>
        /// Assigned as the first step of OnInitializeMelon so every later log line goes through the
        /// instance logger.
        /// </summary>
        private static Main _instance;
        /// <summary>
        /// Records whether this class set GameInput.IsTyping, so unblocking never clears a flag it
        /// did not set.
        /// </summary>
        private static bool _gameInputBlocked = false;

        /// <summary>
        /// With 20 attempts spaced 0.25 s apart, location discovery keeps running for about 5
        /// seconds after a gameplay scene loads.
        /// </summary>
        private const float LOCATION_LOAD_RETRY_INTERVAL = 0.25f;
        private const int MAX_LOCATION_LOAD_RETRIES = 20;
        /// <summary>
        /// Attempts left for the current scene; zero means no scan is pending.
        /// </summary>
        private static int _pendingLocationLoadRetries = 0;
        private static float _nextLocationLoadAttemptTime = 0f;
        /// <summary>
        /// Ensures the discovered-locations message is logged once per gameplay scene.
        /// </summary>
        private static bool _hasAnnouncedInitialLocations = false;

        // Performance measurement
        private float _lastRaycastPerfLogTime = 0f;
        /// <summary>
        /// Stopwatch tick totals accumulated over frames while debugMode is on; cleared after each
        /// 5-second report.
        /// </summary>
        private float _lastUpdatePerfLogTime = 0f;
        private double _tickRetryTicks = 0;
        private double _handleInputTicks = 0;
        private double _npcTrackerTicks = 0;
        private long _updatePerfSamples = 0;

        /// <summary>
        /// Deal assignment modes stored in prefMode and mirrored in CurrentMode.
        /// </summary>
        public enum DealMode
        {
            Random,
            Closest,
            ClosestRandom,
            Choose,
            Favorites
        }

        /// <summary>
        /// Sort priority stored in prefSortMode and mirrored in SortMode.
        /// </summary>
        public enum LocationSortMode
        {
            Distance,
            Alphabetical,
            Favorites
        }
        
        /// <summary>
        /// Order matters: preferences must exist before the subscriptions and InitializeSettings
        /// dereference them, and the config line is logged only after settings are loaded so it
        /// shows real values. Each patch step catches its own failure, so one missing game method
        /// only costs that feature.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _instance = this;
            PrintTerminalHeader_HeavyBlock();
            CheckForModManager();
            CheckHighBallerCompatibility();
            InitializePreferences();
            SubscribeToSettingChanges();
            InitializeSettings();
            LogInitialConfiguration();

            // The scheduler patch, the redirect authority and the handover tracker all receive the
            // same Harmony instance, and each reports its own result.
            TryPatchHighBaller();
            DeliveryRedirectAuthority.TryInitialize(HarmonyInstance);

            try
            {
                // A false return means the target methods were not found; it is logged as a
                // warning instead of a failure.
                if (HandoverChosenTrackerPatch.TryPatch(HarmonyInstance))
                {
                    Log(FmtStatus("HANDOVER", "handover tracker patched", "OK", C_OK));
                }
                else
                {
                    LogWarning(FmtStatus("HANDOVER", "HandoverSubmitted/HandoverChosen not found", "WARN", C_WARN));
                }
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("HANDOVER", "Failed (non-critical) | " + ex.Message, "WARN", C_WARN));
            }
            TryPatchGraphicRaycaster();
            TryPatchDealWindowSelector();
            TryPatchPhoneBlock();

            // Extension Patches
            try { ExtraGameInputPatches.TryPatchAll(HarmonyInstance); }
            catch (Exception ex) { LogWarning("[ExtraInputPatch] failed: " + ex.Message); }

            Log($"{C_DIM}--------------------------------------------------{C_RST}");
            Log(FmtStatus("EXECUTION", "console load", "READY", C_OK));
        }

        /// <summary>
        /// Prints the startup banner with one color per art row.
        /// </summary>
        private void PrintTerminalHeader_HeavyBlock()
        {
            Log($"{C_TAG}[SYSTEM_INITIALIZE]{C_RST} {C_TXT}Starting execution sequence...{C_RST}");
            Log("");
            Log($"{C_G1}  ██████╗  ████████╗ ██████╗  {C_RST}");
            Log($"{C_G2}  ██╔══██╗ ██╔═════╝██╔════╝  {C_RST}  {C_TXT}Smart Deal Location{C_RST}");
            Log($"{C_G3}  ██████╔╝ █████╗   ██║  ███╗ {C_RST}  {C_DIM}v2.4.8 | DorviDex{C_RST}");
            Log($"{C_G4}  ██╔══██╗ ██╔══╝   ██║   ██║ {C_RST}");
            Log($"{C_G5}  ██████╔╝ ██║      ╚██████╔╝ {C_RST}");
            Log($"{C_G6}  ╚═════╝  ╚═╝       ╚═════╝  {C_RST}");
            Log("");
            Log($"{C_DIM}--------------------------------------------------{C_RST}");
        }

        // Optional HighBaller compatibility
        private void TryPatchHighBaller()
        {
            // Patches the scheduler type of another loaded mod, found by a substring match on its
            // registered name, so contracts it auto-accepts are tracked too. Every lookup failure
            // logs and returns without throwing.
            try
            {
                var highBallerMod = MelonTypeBase<MelonMod>.RegisteredMelons.FirstOrDefault(m =>
                    m.Info.Name.Contains("HighBaller") || m.Info.Name.Contains("High Baller"));

                if (highBallerMod == null)
                {
                    Log(FmtStatus("HIGHBALLER", "module not detected", "SKIP", C_SKIP));
                    return;
                }

                // The type is resolved by its full name inside that mod's assembly, so a rename on
                // its side ends up in the diagnostic branch below.
                var assembly = highBallerMod.MelonAssembly.Assembly;
                var schedulerType = assembly.GetType("HighBaller.DelayedScheduler");

                if (schedulerType == null)
                {
                    LogWarning(FmtStatus("HIGHBALLER", "DelayedScheduler type not found", "WARN", C_WARN));
                    LogDiagnosticTypes(assembly);
                    return;
                }

                // Only the constructor taking exactly (Customer, EDealWindow) is patched; any
                // other signature leaves the patch unapplied and lists the constructors that do
                // exist.
                var constructor = schedulerType.GetConstructor(new[] {
                    typeof(CustomerMod),
                    typeof(EDealWindow)
                });

                if (constructor == null)
                {
                    LogWarning(FmtStatus("HIGHBALLER", "constructor not found", "WARN", C_WARN));
                    LogDiagnosticConstructors(schedulerType);
                    return;
                }

                // The prefix runs before the constructor body, so it sees the customer and window
                // passed in.
                var prefix = new HarmonyMethod(typeof(HighBallerDelayedSchedulerPatch), "Prefix");
                HarmonyInstance.Patch(constructor, prefix: prefix);

                Log(FmtStatus("HIGHBALLER", "DelayedScheduler patched", "OK", C_OK));
                Log(FmtSub("└─", "Auto-accept contracts will be tracked"));
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("HIGHBALLER", "Failed (non-critical) | " + ex.Message, "WARN", C_WARN));
            }
        }

        /// <summary>
        /// The raycaster patch class supplies its own target lookup; a null result means the method
        /// could not be resolved and no patch is applied.
        /// </summary>
        private void TryPatchGraphicRaycaster()
        {
            try
            {
                var targetMethod = Patch_GraphicRaycaster_Raycast.TargetMethod();
                if (targetMethod == null)
                {
                    LogWarning(FmtStatus("INPUTBLOCK", "target method not found", "WARN", C_WARN));
                    return;
                }

                var prefix = new HarmonyMethod(typeof(Patch_GraphicRaycaster_Raycast), "Prefix");
                HarmonyInstance.Patch(targetMethod, prefix: prefix);

                Log(FmtStatus("INPUTBLOCK", "Patched successfully!", "OK", C_OK));
                Log(FmtSub("└─", "UI click blocking active"));
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("INPUTBLOCK", "Failed (non-critical) | " + ex.Message, "WARN", C_WARN));
            }
        }

        /// <summary>
        /// Two independent patches: a missing SetIsOpen overload only warns and still lets
        /// ButtonClicked be patched, but a missing ButtonClicked returns before any prefix is
        /// attached.
        /// </summary>
        private void TryPatchDealWindowSelector()
        {
            try
            {
                // SetIsOpen(bool, MSGConversation, Action) — capture context + block game window
                if (DealWindowSelectorPatch.TryPatchCaptureConversation(HarmonyInstance))
                {
                    Log(FmtStatus("DEALWINDOW", "SetIsOpen capture patched", "OK", C_OK));
                }
                else
                {
                    LogWarning(FmtStatus("DEALWINDOW", "SetIsOpen(bool,MSGConversation,Action) not found", "WARN", C_WARN));
                }

                // ButtonClicked(EDealWindow) — intercept Confirm and open LocationPickerUI
                var buttonClickedMethod = HarmonyLib.AccessTools.Method(
                    typeof(DealWindowSelector),
                    "ButtonClicked",
                    new[] { typeof(EDealWindow) });

                if (buttonClickedMethod == null)
                {
                    LogWarning(FmtStatus("DEALWINDOW", "ButtonClicked not found", "WARN", C_WARN));
                    return;
                }

                var prefix = new HarmonyMethod(typeof(DealWindowSelectorPatch), "Prefix");
                HarmonyInstance.Patch(buttonClickedMethod, prefix: prefix);

                Log(FmtStatus("DEALWINDOW", "ButtonClicked patched", "OK", C_OK));
                Log(FmtSub("└─", "Location picker will show on deal acceptance"));
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("DEALWINDOW", "Failed (non-critical) | " + ex.Message, "WARN", C_WARN));
            }
        }

        /// <summary>
        /// A false result is reported as SKIP, not WARN, because the patch class itself decided not
        /// to apply.
        /// </summary>
        private void TryPatchPhoneBlock()
        {
            try
            {
                if (PhoneBlockPatch.TryPatch(HarmonyInstance))
                    Log(FmtStatus("PHONEBLOCK", "Phone suppression patched", "OK", C_OK));
                else
                    Log(FmtStatus("PHONEBLOCK", "phone patch not applied", "SKIP", C_SKIP));
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("PHONEBLOCK", "Failed (non-critical) | " + ex.Message, "WARN", C_WARN));
            }
        }

        /// <summary>
        /// Diagnostic listing of types whose names contain Scheduler, Deal or Contract, to show
        /// what the assembly offers instead.
        /// </summary>
        private void LogDiagnosticTypes(Assembly assembly)
        {
            try
            {
                LogWarning($"{C_DIM}[DIAGNOSTIC] Available types in assembly:{C_RST}");
                // GetTypes can throw when some types fail to load; the empty catch drops the
                // diagnostic without affecting startup.
                foreach (var type in assembly.GetTypes())
                {
                    if (type.Name.Contains("Scheduler") || type.Name.Contains("Deal") || type.Name.Contains("Contract"))
                    {
                        LogWarning($"{C_DIM}             {type.FullName}{C_RST}");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prints each constructor's parameter type names, for example ".ctor(Customer,
        /// EDealWindow)", and lists nothing beyond the header if the type has none.
        /// </summary>
        private void LogDiagnosticConstructors(Type schedulerType)
        {
            try
            {
                var constructors = schedulerType.GetConstructors();
                LogWarning($"{C_DIM}[DIAGNOSTIC] Available constructors ({constructors.Length}):{C_RST}");
                foreach (var ctor in constructors)
                {
                    var parameters = ctor.GetParameters();
                    // Name is the short type name, so parameters with equal short names from
                    // different namespaces look identical here.
                    LogWarning($"{C_DIM}             .ctor({string.Join(", ", Array.ConvertAll(parameters, p => p.ParameterType.Name))}){C_RST}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Values are saved under these entry identifiers, so renaming an identifier starts that
        /// setting from its default again. The numeric prefixes only order the entries.
        /// </summary>
        private void InitializePreferences()
        {
            catMain = MelonPreferences.CreateCategory("LORVOZASmartDealLocation", "LORVOZA Smart Deal Location");
            prefMode = catMain.CreateEntry("01_Mode", DealMode.Random, "Deal Assignment Mode");
            prefDistributeDeals = catMain.CreateEntry("02_DistributeDeals", false, "Distribute Deals");
            prefSortMode = catMain.CreateEntry("03_SortMode", LocationSortMode.Distance, "Location Sort Priority");
            // Stored as a plain int with the meaning given in its description (0 to 3); nothing
            // here clamps it.
            prefPopupSortMode = catMain.CreateEntry("03a_PopupSortMode", 0, "Popup Sort Mode (0=Dist,1=Fav,2=Free,3=Name)");
            prefPopupSortAscending = catMain.CreateEntry("03b_PopupSortAscending", true, "Popup Sort Ascending");
            prefSelectedLocation = catMain.CreateEntry("04_SelectedLocation", "", "Chosen Location (Choose Mode)");
            // Raw value; the runtime copy is clamped to 1..50 when it is read.
            prefMaxContractsPerLocation = catMain.CreateEntry("05_MaxContractsPerLocation", 5, "Max NPCs per Location");
            prefFavoriteLocations = catMain.CreateEntry("06_FavoriteLocations", "", "Favorite Locations");
            prefBannedLocations = catMain.CreateEntry("07_BannedLocations", "", "Banned Locations");
            prefSkipGreeting = catMain.CreateEntry("08_SkipGreeting", true, "Skip Deal Greeting");
            prefToggleKey = catMain.CreateEntry("10_MenuKey", KeyCode.F1, "Toggle Menu Key");
            prefClearGreetingKey = catMain.CreateEntry("11_ClearGreetingKey", KeyCode.E, "Clear Greetings Key");
            prefClearGreetingModifier = catMain.CreateEntry("12_ClearGreetingRequiresAlt", true, "   ↳ Require ALT modifier");
            prefClosestRandomPoolSize = catMain.CreateEntry("15_ClosestRandomPoolSize", 3, "ClosestRandom Pool Size");
            prefShowCursor = catMain.CreateEntry("16_ShowCursor", false, "Show Cursor When ModWindow Open");
            prefDebugMode = catMain.CreateEntry("17_DebugMode", false, "Debug Log");
            prefWindowAlpha = catMain.CreateEntry("18_WindowAlpha", 1f, "Mod Window Opacity");
            prefUIFontScale = catMain.CreateEntry("19_UIFontScale", 1f, "Mod Window Font Scale");
            // Window position and size entries have no change subscription and are not copied into
            // properties here; they are only passed on through UIManager.LoadWindowRect at
            // startup.
            prefWindowX = catMain.CreateEntry("20_WindowX", 100f, "Window X");
            prefWindowY = catMain.CreateEntry("21_WindowY", 100f, "Window Y");
            prefWindowWidth = catMain.CreateEntry("22_WindowWidth", 480f, "Window Width");
            prefWindowHeight = catMain.CreateEntry("23_WindowHeight", 700f, "Window Height");
            prefPopupWidth = catMain.CreateEntry("24_PopupWidth", 620f, "Popup Window Width");
            prefPopupHeight = catMain.CreateEntry("25_PopupHeight", 740f, "Popup Window Height");
            prefUsePopupMode = catMain.CreateEntry("26_UsePopupMode", true, "Use Popup Mode (manual pick)");
            prefEnableGamepad = catMain.CreateEntry("27_EnableGamepad", true, "Enable Gamepad Support (LB+RB+Y / Dpad+A/B)");
            prefGamepadToggleEnabled = catMain.CreateEntry("28_GamepadToggle", true, "   ↳ LB+RB+Y toggles Main Window");
            prefBlockInputWhenOpen = catMain.CreateEntry("29_BlockInputWhenOpen", true, "Block Game Input When Window Open");
        }

        /// <summary>
        /// Mirrors each preference into its runtime property when the entry changes, repeating the
        /// clamps used by InitializeSettings; a new clamp has to be added in both places or the two
        /// paths will disagree.
        /// </summary>
        private static void SubscribeToSettingChanges()
        {
            prefMode.OnEntryValueChanged.Subscribe((oldVal, newVal) => CurrentMode = newVal);
            prefToggleKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => ToggleKey = newVal);
            prefSelectedLocation.OnEntryValueChanged.Subscribe((oldVal, newVal) => SelectedLocation = newVal);
            prefDistributeDeals.OnEntryValueChanged.Subscribe((oldVal, newVal) => DistributeDeals = newVal);
            // Either list changing rebuilds both sets from both entries, so the sets always match
            // the stored text.
            prefFavoriteLocations.OnEntryValueChanged.Subscribe((oldVal, newVal) => LoadListsFromPrefs());
            prefBannedLocations.OnEntryValueChanged.Subscribe((oldVal, newVal) => LoadListsFromPrefs());
            // Out-of-range input is pinned rather than rejected: 0 becomes 1 and 80 becomes 50.
            prefMaxContractsPerLocation.OnEntryValueChanged.Subscribe((oldVal, newVal) => MaxContractsPerLocation = Mathf.Clamp(newVal, 1, 50));
            prefClearGreetingKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => ClearGreetingKey = newVal);
            prefClearGreetingModifier.OnEntryValueChanged.Subscribe((oldVal, newVal) => ClearGreetingRequiresAlt = newVal);
            prefSkipGreeting.OnEntryValueChanged.Subscribe((oldVal, newVal) => SkipGreeting = newVal);
            prefSortMode.OnEntryValueChanged.Subscribe((oldVal, newVal) => SortMode = newVal);
            // Pool size is kept between 2 and 10, so a stored 1 behaves as 2.
            prefClosestRandomPoolSize.OnEntryValueChanged.Subscribe((oldVal, newVal) => ClosestRandomPoolSize = Mathf.Clamp(newVal, 2, 10));
            // ShowCursor and BlockInputWhenOpen also notify UIManager so an open window applies
            // the new value at once.
            prefShowCursor.OnEntryValueChanged.Subscribe((oldVal, newVal) => { ShowCursor = newVal; UIManager.OnShowCursorChanged(); });
            prefDebugMode.OnEntryValueChanged.Subscribe((oldVal, newVal) => debugMode = newVal);
            // Opacity is held between UIManager.MIN_WINDOW_ALPHA and fully opaque.
            prefWindowAlpha.OnEntryValueChanged.Subscribe((oldVal, newVal) => UIManager.WindowAlpha = Mathf.Clamp(newVal, UIManager.MIN_WINDOW_ALPHA, 1.0f));
            prefPopupWidth.OnEntryValueChanged.Subscribe((oldVal, newVal) => PopupWidth = Mathf.Clamp(newVal, 300f, 900f));
            prefPopupHeight.OnEntryValueChanged.Subscribe((oldVal, newVal) => PopupHeight = Mathf.Clamp(newVal, 400f, 1200f));
            prefUsePopupMode.OnEntryValueChanged.Subscribe((oldVal, newVal) => UsePopupMode = newVal);
            prefEnableGamepad.OnEntryValueChanged.Subscribe((oldVal, newVal) => EnableGamepad = newVal);
            prefGamepadToggleEnabled.OnEntryValueChanged.Subscribe((oldVal, newVal) => GamepadToggleEnabled = newVal);
            prefBlockInputWhenOpen.OnEntryValueChanged.Subscribe((oldVal, newVal) => { BlockInputWhenOpen = newVal; UIManager.OnBlockInputChanged(); });
            prefUIFontScale.OnEntryValueChanged.Subscribe((oldVal, newVal) => UIManager.FontScale = Mathf.Clamp(newVal, 0.8f, 1.6f));
        }

        /// <summary>
        /// One-time copy of every loaded preference into the runtime properties and UIManager
        /// fields, using the same clamps as the change handlers.
        /// </summary>
        private static void InitializeSettings()
        {
            CurrentMode = prefMode.Value;
            ToggleKey = prefToggleKey.Value;
            SelectedLocation = prefSelectedLocation.Value;
            DistributeDeals = prefDistributeDeals.Value;
            MaxContractsPerLocation = Mathf.Clamp(prefMaxContractsPerLocation.Value, 1, 50);
            ClearGreetingKey = prefClearGreetingKey.Value;
            ClearGreetingRequiresAlt = prefClearGreetingModifier.Value;
            SkipGreeting = prefSkipGreeting.Value;
            SortMode = prefSortMode.Value;
            ClosestRandomPoolSize = Mathf.Clamp(prefClosestRandomPoolSize.Value, 2, 10);
            ShowCursor = prefShowCursor.Value;
            debugMode = prefDebugMode.Value;
            UIManager.WindowAlpha = Mathf.Clamp(prefWindowAlpha.Value, UIManager.MIN_WINDOW_ALPHA, 1.0f);
            UIManager.FontScale = Mathf.Clamp(prefUIFontScale.Value, 0.8f, 1.6f);
            PopupWidth = Mathf.Clamp(prefPopupWidth.Value, 300f, 900f);
            PopupHeight = Mathf.Clamp(prefPopupHeight.Value, 400f, 1200f);
            UsePopupMode = prefUsePopupMode.Value;
            EnableGamepad = prefEnableGamepad.Value;
            GamepadToggleEnabled = prefGamepadToggleEnabled.Value;
            BlockInputWhenOpen = prefBlockInputWhenOpen.Value;
            UIManager.LoadWindowRect();
            LoadListsFromPrefs();
        }

        /// <summary>
        /// Rebuilds both sets from comma-separated text, clearing them first so removed names
        /// disappear. Example: " Docks, ,Motel ,Docks" gives {"Docks","Motel"}, because blank
        /// pieces are skipped, whitespace is trimmed and HashSet drops the duplicate.
        /// </summary>
        public static void LoadListsFromPrefs()
        {
            FavoriteLocations.Clear();
            BannedLocations.Clear();
            foreach (var loc in prefFavoriteLocations.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // RemoveEmptyEntries keeps only non-empty pieces, but a piece of just spaces trims
                // to empty, which this check catches.
                var trimmed = loc.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    // The default string comparer is case-sensitive, so "Docks" and "docks" are
                    // kept as separate entries.
                    FavoriteLocations.Add(trimmed);
                }
            }
            foreach (var loc in prefBannedLocations.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = loc.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    BannedLocations.Add(trimmed);
                }
            }
        }

        /// <summary>
        /// Writes both sets back as ", "-joined text; LoadListsFromPrefs trims each piece, so the
        /// extra space survives a round trip.
        /// </summary>
        public static void SaveListsToPrefs()
        {
            // Both strings are built before either entry is assigned: an assignment that changes a
            // value fires LoadListsFromPrefs, which rebuilds both sets from the stored entries, so
            // text built after the first assignment could come from a set reset to the old banned
            // list.
            string favoriteText = string.Join(", ", FavoriteLocations);
            string bannedText = string.Join(", ", BannedLocations);
            prefFavoriteLocations.Value = favoriteText;
            prefBannedLocations.Value = bannedText;
            // Writes the category to the preferences file immediately instead of waiting for a
            // later save.
            catMain.SaveToFile(false);
        }

        /// <summary>
        /// No-op unless debugMode is on, so callers can log freely in hot paths at the cost of
        /// building the string.
        /// </summary>
        public static void DebugLog(string msg)
        {
            if (debugMode) Log(C_TXT + "[DEBUG] " + msg + C_RST);
        }

        /// <summary>
        /// Suppresses game input by raising the game's typing flag; the guard makes repeated calls
        /// harmless, and any exception from the game type is swallowed.
        /// </summary>
        public static void BlockGameInput()
        {
            try
            {
                if (!_gameInputBlocked)
                {
                    GameInput.IsTyping = true;
                    _gameInputBlocked = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the typing flag only if BlockGameInput set it, so one unblock undoes any number
        /// of blocks, then asks InputBlockGate to release inputs left held while blocked.
        /// </summary>
        public static void UnblockGameInput()
        {
            try
            {
                if (_gameInputBlocked)
                {
                    GameInput.IsTyping = false;
                    _gameInputBlocked = false;
                    try { InputBlockGate.ForceReleaseAllStuck(12); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prints the active mode, distribution flag and ClosestRandom pool size once per process.
        /// </summary>
        private static void LogInitialConfiguration()
        {
            if (!hasLoggedInitialization)
            {
                Log($"{C_TAG}[CONFIG]{C_RST} {C_TXT}mode={CurrentMode} dist={(DistributeDeals ? "ON" : "OFF")} pool={ClosestRandomPoolSize}{C_RST}");
                hasLoggedInitialization = true;
            }
        }

        /// <summary>
        /// Substring match on registered mod names; any exception leaves the flag false.
        /// </summary>
        private static void CheckForModManager()
        {
            try
            {
                isModManagerPresent = MelonTypeBase<MelonMod>.RegisteredMelons.Any(m =>
                    m.Info.Name.Contains("ModManager") || m.Info.Name.Contains("Mod Manager") || m.Info.Name.Contains("PhoneApp"));
            }
            catch { isModManagerPresent = false; }
        }

        /// <summary>
        /// Only logs detection; the patch itself is applied later by TryPatchHighBaller, which
        /// repeats the same name match.
        /// </summary>
        private static void CheckHighBallerCompatibility()
        {
            try
            {
                bool hasHighBaller = MelonTypeBase<MelonMod>.RegisteredMelons.Any(m =>
                    m.Info.Name.Contains("HighBaller") || m.Info.Name.Contains("High Baller"));
                if (hasHighBaller)
                {
                    Log(FmtStatus("MOD_DETECT", "HighBaller found", "OK", C_OK));
                    Log(FmtSub("└─", "Compatibility enabled"));
                }
            }
            catch (Exception ex)
            {
                LogWarning(FmtStatus("MOD_DETECT", "check failed | " + ex.Message, "WARN", C_WARN));
            }
        }

        /// <summary>
        /// Any scene name containing "Menu" (which includes "MainMenu") or build index 0 is treated
        /// as the menu and fully resets; other scenes with a positive index reset the trackers
        /// only. A negative index with a non-menu name changes nothing.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            base.OnSceneWasLoaded(buildIndex, sceneName);
            if (sceneName.Contains("MainMenu") || sceneName.Contains("Menu") || buildIndex == 0)
            {
                ResetAllSystems();
                Log(FmtStatus("SCENE_LOAD", "Main Menu | All systems reset", "OK", C_OK));
            }
            else if (buildIndex > 0)
            {
                // Trackers and statistics are cleared on every gameplay load so data from a
                // previous session cannot leak into the new one.
                UIManager.ResetStyles();
                NPCTracker.ClearAll();
                Statistics.Reset();
                ContractTracking.ClearAll();

                // Gameplay instances such as DeliveryLocation can appear slightly after the
                // gameplay scene becomes active. Retry location discovery briefly so the first
                // menu open (or controller toggle) sees a populated delivery location list.
                _pendingLocationLoadRetries = MAX_LOCATION_LOAD_RETRIES;
                // Setting the next attempt to the current time makes the first scan run on the
                // very next OnUpdate.
                _nextLocationLoadAttemptTime = Time.time;
                _hasAnnouncedInitialLocations = false;
            }
        }

        /// <summary>
        /// Called every frame; returns at once unless retries remain and the spacing interval has
        /// passed.
        /// </summary>
        private void TickLocationLoadRetry()
        {
            if (_pendingLocationLoadRetries <= 0)
                return;

            if (Time.time < _nextLocationLoadAttemptTime)
                return;

            // The refresh runs on every remaining attempt, even after locations were found, so
            // instances that appear later in the retry window are still picked up.
            LocationManager.RefreshDealLocations();

            if (!_hasAnnouncedInitialLocations && LocationManager.locationGuids.Count > 0)
            {
                Log(FmtStatus("WORLD_INIT", $"{LocationManager.locationGuids.Count} delivery locations discovered", "OK", C_OK));
                _hasAnnouncedInitialLocations = true;
            }

            // Each pass costs one attempt and pushes the next one 0.25 s out.
            _pendingLocationLoadRetries--;
            _nextLocationLoadAttemptTime = Time.time + LOCATION_LOAD_RETRY_INTERVAL;

            // The error is raised only after the final attempt, and only if no location was ever
            // found.
            if (_pendingLocationLoadRetries <= 0 && LocationManager.locationGuids.Count == 0)
            {
                LogError(FmtStatus("WORLD_INIT", "Delivery Locations not found during startup scan", "ERR", C_ERR));
            }
        }

        /// <summary>
        /// Full teardown on returning to the menu: stopping the retries keeps the location scan
        /// from running there, and releasing input ensures the typing flag is not left raised
        /// outside gameplay.
        /// </summary>
        private void ResetAllSystems()
        {
            _pendingLocationLoadRetries = 0;
            _hasAnnouncedInitialLocations = false;
            LocationManager.ClearAll();
            NPCTracker.ClearAll();
            Statistics.Reset();
            ContractTracking.ClearAll();
            DeliveryRedirectAuthority.Reset();
            UIManager.HideAll();
            Utils.ResetCache();
            UnblockGameInput();
            InputBlockGate.InvalidateCache();
            // The gamepad reset is isolated so a failure there cannot stop the rest of the
            // teardown.
            try { GamepadHelper.Reset(); } catch { }
        }

        public override void OnUpdate()
        {
            // State machine runs first — latches buttons, detects chords, may queue OpenCombo.
            try { if (EnableGamepad) GamepadHelper.TickState(); } catch (Exception e) { DebugLog("[Gamepad] TickState error: " + e.Message); }

            // Drain deferred confirm queued by gamepad button-A.
            LocationPickerUI.TickDeferredConfirm();

            // Highlight management depends on the current PickerActive state, so TickGamepadInput
            // must run after TickDeferredConfirm (which is what updates PickerActive).
            try { if (EnableGamepad && LocationPickerUI.IsActive) LocationPickerUI.TickGamepadInput(); }
            catch (Exception e) { DebugLog("[Gamepad] TickGamepadInput error: " + e.Message); }

            // In debug mode the three per-frame steps are timed with Stopwatch ticks; the calls
            // run in the same order as in the untimed branch below.
            if (debugMode)
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                TickLocationLoadRetry();
                long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                UIManager.HandleInput();
                long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
                NPCTracker.Update();
                long t3 = System.Diagnostics.Stopwatch.GetTimestamp();

                _tickRetryTicks += (t1 - t0);
                _handleInputTicks += (t2 - t1);
                _npcTrackerTicks += (t3 - t2);
                _updatePerfSamples++;

                // Reports averages every 5 seconds of game time. Example: with a Stopwatch
                // frequency of 10,000,000, tickToMs is 0.0001, so 150,000 ticks over 300 frames
                // average 500 ticks, shown as 0.050 ms.
                if (Time.time - _lastUpdatePerfLogTime >= 5f)
                {
                    _lastUpdatePerfLogTime = Time.time;
                    double tickToMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    // Math.Max keeps the divisor at least 1, avoiding a division by zero when no
                    // sample was taken.
                    long n = Math.Max(1L, _updatePerfSamples);
                    Log($"{C_DIM}[PERF] OnUpdate breakdown (avg over {n} frames):{C_RST}");
                    Log($"{C_DIM}       TickLocationLoadRetry: {(_tickRetryTicks / n) * tickToMs:F3} ms{C_RST}");
                    Log($"{C_DIM}       UIManager.HandleInput: {(_handleInputTicks / n) * tickToMs:F3} ms{C_RST}");
                    Log($"{C_DIM}       NPCTracker.Update:     {(_npcTrackerTicks / n) * tickToMs:F3} ms{C_RST}");
                    // Totals and sample count are cleared together so each report covers only its
                    // own window.
                    _tickRetryTicks = _handleInputTicks = _npcTrackerTicks = 0;
                    _updatePerfSamples = 0;
                }
            }
            else
            {
                TickLocationLoadRetry();
                UIManager.HandleInput();
                NPCTracker.Update();
            }

            // Raycaster perf
            if (debugMode && Time.time - _lastRaycastPerfLogTime >= 10f)
            {
                _lastRaycastPerfLogTime = Time.time;
                double avgUs = Patch_GraphicRaycaster_Raycast.AverageMicroseconds;
                Log($"{C_DIM}[PERF] GraphicRaycaster prefix avg: {avgUs:F2} µs/call{C_RST}");
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame for different events, so both draw calls
        /// must tolerate repeated invocation; the picker is drawn first, then the main UI.
        /// </summary>
        public override void OnGUI()
        {
            LocationPickerUI.OnGUI();
            UIManager.DrawUI();
        }
    }
}
