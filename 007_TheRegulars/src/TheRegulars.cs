/*
 * Keeps the mod's features isolated from failures and its settings saved, inside a MelonLoader mod
 * for the game. Guard runs feature code inside try/catch and pauses a feature for the rest of the
 * session after its first exception. It also raises events one listener at a time, so a listener
 * that throws is switched off without stopping the others. RegularsMod loads Settings and the
 * services at init, starts the engine and services when the "Main" scene initializes, stops them
 * when it unloads or the app quits, and ticks Settings every frame. Settings wraps
 * MelonPreferences entries with clamping, a debounced save and a batched Changed event, while
 * Faces hands out a crew icon taken from the game's popup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.SpecialCustomers.UI;
using UnityEngine;
using MelonLoader;
using MelonLoader.Utils;
namespace TheRegulars
{
  public static class Guard
  {
    /// <summary>
    /// Fires only on the first trip of a name, with that name, and is raised through RaiseEach so a
    /// throwing handler cannot break Trip.
    /// </summary>
    public static event Action<string> FeatureDisabled;

    /// <summary>
    /// A fresh array replaces the old one on each new pause, so a reference a caller obtained
    /// earlier keeps the contents it had.
    /// </summary>
    public static IReadOnlyList<string> PausedFeatures
    {
      get
      {
        return _pausedView;
      }
    }

    /// <summary>
    /// Paused keeps pause order for the view, while PausedSet gives ordinal lookups and catches
    /// repeat trips.
    /// </summary>
    private static readonly List<string> Paused = new List<string>();

    private static readonly HashSet<string> PausedSet = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Shared by every event raised through RaiseEach; delegates compare by target and method, so
    /// an equal handler subscribed again stays skipped for the session.
    /// </summary>
    private static readonly HashSet<Delegate> BrokenListeners = new HashSet<Delegate>();

    private static string[] _pausedView = Array.Empty<string>();

    public static bool IsPaused (string feature)
    {
      // A null name is never paused.
      return feature != null && PausedSet.Contains(feature);
    }

    /// <summary>
    /// Returns true only when the body ran to the end. It returns false for a null body, a paused
    /// feature, or a throw, which also pauses the feature.
    /// </summary>
    public static bool Run (string feature, Action body)
    {
      if (body == null || IsPaused(feature)) {
        return false;
      }
      try {
        body();
        return true;
      }
      catch (Exception e) {
        Trip(feature, e);
        return false;
      }
    }

    /// <summary>
    /// Same contract as Run, but the caller's fallback is the result when skipped or failed, e.g.
    /// Run("Faces", f, null) yields null once Faces is paused.
    /// </summary>
    public static T Run<T> (string feature, Func<T> body, T fallback)
    {
      if (body == null || IsPaused(feature)) {
        return fallback;
      }
      try {
        return body();
      }
      catch (Exception e) {
        Trip(feature, e);
        return fallback;
      }
    }

    public static void Trip (string feature, Exception ex)
    {
      // Null and empty names collapse to "Unknown", so all unnamed failures share one paused
      // entry.
      var name = String.IsNullOrEmpty(feature) ? "Unknown" : feature;
      try {
        // A repeat trip leaves the method here, so the error is logged and the event raised once
        // per name.
        if (!PausedSet.Add(name)) {
          return;
        }
        Paused.Add(name);
        // Rebuilt after the add so PausedFeatures includes the new name.
        _pausedView = Paused.ToArray();
        Engine.Log.Error("\"" + name + "\" hit an error and is paused until you restart the game. The game itself keeps running normally.", ex);
      }
      catch {
      }
      // Placed outside the try so listeners are still told when the logging above throws.
      RaiseEach("Guard.FeatureDisabled", FeatureDisabled, h => ((Action<string>)h)(name));
    }

    /// <summary>
    /// The caller passes the multicast delegate plus a callback that casts each single target to
    /// its concrete type and invokes it, so one helper serves events of any signature.
    /// </summary>
    internal static void RaiseEach (string eventName, Delegate multicast, Action<Delegate> invoke)
    {
      if (multicast == null || invoke == null) {
        return;
      }
      Delegate[] targets;
      try {
        // The invocation list is a copy taken now, so handlers added during this raise first run
        // on the next one.
        targets = multicast.GetInvocationList();
      }
      catch {
        return;
      }
      for (var i = 0; i < targets.Length; i++) {
        var target = targets[i];
        if (target == null || BrokenListeners.Contains(target)) {
          continue;
        }
        try {
          invoke(target);
        }
        catch (Exception ex) {
          // Recorded before logging, so the listener is off even if the log call throws too.
          BrokenListeners.Add(target);
          try {
            Engine.Log.Error("A listener of " + eventName + " (" + Describe(target) + ") failed and was switched off.", ex);
          }
          catch {
          }
        }
      }
    }

    /// <summary>
    /// Builds "Type.FullName.Method" for the log line and falls back to a fixed text if reflection
    /// fails.
    /// </summary>
    private static string Describe (Delegate d)
    {
      try {
        var m = d.Method;
        return (m.DeclaringType != null ? m.DeclaringType.FullName + "." : String.Empty) + m.Name;
      }
      catch {
        return "unknown listener";
      }
    }

    /// <summary>
    /// Lookups in Guard are ordinal and case-sensitive, so using these constants instead of typed
    /// literals keeps each feature under one paused name.
    /// </summary>
    public static class Features
    {
      public const string FixFirstVisit = "FixFirstVisit";

      public const string SleepWatchdog = "SleepWatchdog";

      public const string LateJoinSync = "LateJoinSync";

      public const string CoopMapPins = "CoopMapPins";

      public const string Alerts = "Alerts";

      public const string Tunables = "Tunables";

      public const string Steering = "Steering";

      public const string CallIn = "CallIn";

      public const string MarkOnMap = "MarkOnMap";

      public const string Snapshot = "Snapshot";

      public const string Engine = "Engine";

      public const string DebugDump = "DebugDump";

      public const string Faces = "Faces";
    }
  }
  public sealed class RegularsMod : MelonMod
  {
    /// <summary>
    /// The engine stops before the services; only the service stop is wrapped, and its failure is
    /// logged and swallowed.
    /// </summary>
    private static void StopAll ()
    {
      Engine.Engine.Stop();
      try {
        Services.ServiceHost.Stop();
      }
      catch (System.Exception ex) {
        MelonLogger.Error("Services stop failed", ex);
      }
    }

    public override void OnSceneWasInitialized (int buildIndex, string sceneName)
    {
      // Only the "Main" scene starts anything; the matching unload of "Main" stops it again, so
      // each session gets one start and one stop.
      if (sceneName == "Main") {
        Engine.Engine.Start();
        Services.ServiceHost.Start();
      }
    }

    public override void OnSceneWasUnloaded (int buildIndex, string sceneName)
    {
      if (sceneName == "Main") {
        StopAll();
      }
    }

    public override void OnUpdate ()
    {
      try {
        // Runs before the engine so a due debounced save is written; failures are swallowed so
        // Engine.Update still runs each frame.
        Settings.Tick();
      }
      catch {
      }
      Engine.Engine.Update();
    }

    public override void OnApplicationQuit ()
    {
      StopAll();
      // Writes any change still inside its 500 ms debounce window, which Tick can no longer reach
      // once the game exits.
      Settings.Flush();
    }

    public override void OnDeinitializeMelon ()
    {
      // If quit already flushed, this Flush does nothing, because SaveNow cleared _dirty.
      StopAll();
      Settings.Flush();
    }

    public override void OnInitializeMelon ()
    {
      // Settings load first so services and hooks read real values. The hook wiring shares one
      // try, so one failure skips the remaining assignments, while the phone app is still tried
      // separately.
      Settings.Init();
      try {
        Services.ServiceHost.Init();
        Engine.Steering.CanServe = Services.Products.CanServe;
        Engine.Hooks.NoteRepair = Services.History.NoteRepair;
        Engine.Hooks.CrewIcon = Services.Faces.CrewIcon;
        // Gives a visit's cash only when the current visit belongs to the asked crew, compared
        // case-sensitively, and -1 otherwise. Example: current visit crew "bikers" with Cash 1200;
        // VisitCash("bikers") is 1200, VisitCash("hippies") is -1.
        Engine.Hooks.VisitCash = (string id) =>
        {
          var v = Services.History.Current;
          return v == null || v.CrewId != id ? -1L : v.Cash;
        };
      }
      catch (Exception ex) {
        LoggerInstance.Error("Faces/products/history could not start; the fixes still run.", ex);
      }
      try {
        Phone.PhoneSupport.Init();
      }
      catch (Exception ex) {
        LoggerInstance.Error("The phone app could not start; the fixes still run.", ex);
      }
      LoggerInstance.Msg("The Regulars 1.0.0 loaded");
    }
  }
  public static class Settings
  {
    public const string CategoryId = "TheRegulars";

    public const string FileName = "TheRegulars.cfg";

    /// <summary>
    /// The Game* values describe the game's own numbers that an override of 0 stands for; order
    /// size uses 100 percent as "the game's amount".
    /// </summary>
    public const int GameFirstVisitDelay = 7;

    public const int GameNightsBetweenMin = 4;

    public const int GameNightsBetweenMax = 8;

    public const int GameWarningNights = 3;

    public const int GameStayNights = 3;

    public const int GameOrderSizePercent = 100;

    /// <summary>
    /// Each change pushes the save 500 ms past itself: changes at 1000 ms and 1300 ms give one save
    /// at or after 1800 ms.
    /// </summary>
    private const long SaveDelayMs = 500;

    /// <summary>
    /// A Stopwatch keeps running regardless of the game's time scale or pause, so the debounce is
    /// real time.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    private static MelonPreferences_Category _category;

    private static MelonPreferences_Entry<bool> _fixFirstVisit;

    private static MelonPreferences_Entry<bool> _sleepWatchdog;

    private static MelonPreferences_Entry<bool> _lateJoinSync;

    private static MelonPreferences_Entry<bool> _coopMapPins;

    private static MelonPreferences_Entry<bool> _alerts;

    private static MelonPreferences_Entry<int> _firstVisitDelay;

    private static MelonPreferences_Entry<int> _nightsBetweenVisits;

    private static MelonPreferences_Entry<bool> _guaranteedWhenDue;

    private static MelonPreferences_Entry<int> _warningNights;

    private static MelonPreferences_Entry<int> _stayNights;

    private static MelonPreferences_Entry<int> _orderSizePercent;

    private static MelonPreferences_Entry<string> _skippedCrews;

    private static MelonPreferences_Entry<bool> _onlyServableCrews;

    private static MelonPreferences_Entry<bool> _allowCallIn;

    private static MelonPreferences_Entry<bool> _debugKey;

    /// <summary>
    /// Lowercased ids from the stored comma list, rebuilt whenever that entry changes so reads need
    /// no parsing.
    /// </summary>
    private static string[] _skippedView = Array.Empty<string>();

    private static bool _dirty;

    private static long _saveDueMs;

    /// <summary>
    /// While above zero, Set only records a change in _batchChanged and Changed is raised once at
    /// the end of the batch.
    /// </summary>
    private static int _batchDepth;

    private static bool _batchChanged;

    public static bool IsLoaded
    {
      get
      {
        return _category != null;
      }
    }

    /// <summary>
    /// Before Init, or if an entry cannot be read, each getter returns the default given to Get.
    /// </summary>
    public static bool FixFirstVisit
    {
      get
      {
        return Get(_fixFirstVisit, true);
      }
      set
      {
        Set(_fixFirstVisit, value);
      }
    }

    public static bool SleepWatchdog
    {
      get
      {
        return Get(_sleepWatchdog, true);
      }
      set
      {
        Set(_sleepWatchdog, value);
      }
    }

    public static bool LateJoinSync
    {
      get
      {
        return Get(_lateJoinSync, true);
      }
      set
      {
        Set(_lateJoinSync, value);
      }
    }

    public static bool CoopMapPins
    {
      get
      {
        return Get(_coopMapPins, true);
      }
      set
      {
        Set(_coopMapPins, value);
      }
    }

    public static bool Alerts
    {
      get
      {
        return Get(_alerts, true);
      }
      set
      {
        Set(_alerts, value);
      }
    }

    public static int FirstVisitDelay
    {
      get
      {
        return Get(_firstVisitDelay, 0);
      }
      set
      {
        // 0 or less means "use the game's value"; above the limit is capped, e.g. 20 stores 14 and
        // -3 stores 0.
        Set(_firstVisitDelay, ClampOverride(value, 14));
      }
    }

    public static int NightsBetweenVisits
    {
      get
      {
        return Get(_nightsBetweenVisits, 0);
      }
      set
      {
        Set(_nightsBetweenVisits, ClampOverride(value, 14));
      }
    }

    public static bool GuaranteedWhenDue
    {
      get
      {
        return Get(_guaranteedWhenDue, false);
      }
      set
      {
        Set(_guaranteedWhenDue, value);
      }
    }

    public static int WarningNights
    {
      get
      {
        return Get(_warningNights, 0);
      }
      set
      {
        Set(_warningNights, ClampOverride(value, 7));
      }
    }

    public static int StayNights
    {
      get
      {
        return Get(_stayNights, 0);
      }
      set
      {
        Set(_stayNights, ClampOverride(value, 7));
      }
    }

    public static int OrderSizePercent
    {
      get
      {
        return Get(_orderSizePercent, GameOrderSizePercent);
      }
      set
      {
        // Snapped to steps of 25 within 50 to 300, e.g. 110 gives 100, 63 gives 75, 40 gives 50.
        Set(_orderSizePercent, NormalizePercent(value));
      }
    }

    public static string SkippedCrews
    {
      get
      {
        return Get(_skippedCrews, String.Empty);
      }
      set
      {
        // Normalized before storing, e.g. "Bikers; hippies bikers" is stored as "bikers,hippies".
        Set(_skippedCrews, NormalizeCsv(value));
      }
    }

    public static bool OnlyServableCrews
    {
      get
      {
        return Get(_onlyServableCrews, false);
      }
      set
      {
        Set(_onlyServableCrews, value);
      }
    }

    public static bool AllowCallIn
    {
      get
      {
        return Get(_allowCallIn, true);
      }
      set
      {
        Set(_allowCallIn, value);
      }
    }

    public static bool DebugKey
    {
      get
      {
        return Get(_debugKey, false);
      }
      set
      {
        Set(_debugKey, value);
      }
    }

    public static event Action Changed;

    public static IReadOnlyList<string> SkippedCrewIds
    {
      get
      {
        return _skippedView;
      }
    }

    /// <summary>
    /// Null or empty ids are never skipped; the compare ignores case so callers may pass mixed-case
    /// ids.
    /// </summary>
    public static bool IsCrewSkipped (string crewId)
    {
      if (String.IsNullOrEmpty(crewId)) {
        return false;
      }
      foreach (var id in _skippedView) {
        if (String.Equals(id, crewId, StringComparison.OrdinalIgnoreCase)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Edits a copy and writes it back through the SkippedCrews setter, so normalization, the view
    /// rebuild, the save and Changed all apply. When the state already matches, it returns before
    /// any write, so no event fires.
    /// </summary>
    public static void SetCrewSkipped (string crewId, bool skipped)
    {
      if (String.IsNullOrWhiteSpace(crewId)) {
        return;
      }
      var id = crewId.Trim().ToLowerInvariant();
      var list = new List<string>(_skippedView);
      var present = list.Contains(id);
      if (skipped && !present) {
        list.Add(id);
      }
      else if (!skipped && present) {
        list.Remove(id);
      }
      else {
        return;
      }
      SkippedCrews = String.Join(",", list);
    }

    /// <summary>
    /// CoopMapPins and Alerts act per player; DebugKey and unknown keys also fall through to false.
    /// </summary>
    public static bool IsHostOnly (string key)
    {
      switch (key) {
        case Keys.CoopMapPins:
        case Keys.Alerts:
          return false;
        case Keys.AllowCallIn:
        case Keys.FixFirstVisit:
        case Keys.SleepWatchdog:
        case Keys.WarningNights:
        case Keys.LateJoinSync:
        case Keys.SkippedCrews:
        case Keys.FirstVisitDelay:
        case Keys.NightsBetweenVisits:
        case Keys.GuaranteedWhenDue:
        case Keys.OnlyServableCrews:
        case Keys.StayNights:
        case Keys.OrderSizePercent:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Runs as a batch so listeners get one Changed after all overrides reset rather than one per
    /// property. Feature toggles, AllowCallIn and DebugKey keep their values.
    /// </summary>
    public static void ResetToGame ()
    {
      _batchDepth++;
      try {
        FirstVisitDelay = 0;
        NightsBetweenVisits = 0;
        GuaranteedWhenDue = false;
        WarningNights = 0;
        StayNights = 0;
        OrderSizePercent = GameOrderSizePercent;
        SkippedCrews = String.Empty;
        OnlyServableCrews = false;
      }
      finally {
        _batchDepth--;
      }
      // The depth check lets this reset sit inside an outer batch; the flag is cleared before
      // raising so a listener's own change starts a new cycle.
      if (_batchDepth == 0 && _batchChanged) {
        _batchChanged = false;
        RaiseChanged();
      }
    }

    public static void Init ()
    {
      // Once the category exists, later calls do nothing.
      if (_category != null) {
        return;
      }
      try {
        var dir = MelonEnvironment.UserDataDirectory;
        var path = Path.Combine(dir, FileName);
        // Checked before the category is created, so a first run writes a new file holding the
        // defaults and descriptions at once.
        var existed = File.Exists(path);
        _category = MelonPreferences.CreateCategory(CategoryId, "The Regulars");
        _category.SetFilePath(path, true, false);
        _fixFirstVisit = _category.CreateEntry("FixFirstVisit", true, "Fix the first visit", "Repairs the special-customer visit the game breaks on new saves (the \"Hippies\" name bug). Host only.");
        _sleepWatchdog = _category.CreateEntry("SleepWatchdog", true, "Sleep watchdog", "If the game silently skips special customers on a night, move them along anyway. Host only.");
        _lateJoinSync = _category.CreateEntry("LateJoinSync", true, "Sync late joiners", "Tell players who join mid-game where the special customers are at. Host only.");
        _coopMapPins = _category.CreateEntry("CoopMapPins", true, "Map pin for co-op players", "Show the crew's camp on your map when you are not the host (the game only gives the host a pin).");
        _alerts = _category.CreateEntry("Alerts", true, "Alerts", "Game notifications when a crew is coming, arrives, has its last night, or leaves.");
        _firstVisitDelay = _category.CreateEntry("FirstVisitDelay", 0, "First visit delay", "Sleeps before the first crew can be picked on a new save. 0 = game (7), else 1 to 14. Host only.");
        _nightsBetweenVisits = _category.CreateEntry("NightsBetweenVisits", 0, "Nights between visits", "Sleeps after a crew leaves before the next pick. 0 = game (4 to 8), else 1 to 14. Host only.");
        _guaranteedWhenDue = _category.CreateEntry("GuaranteedWhenDue", false, "Skip the luck roll", "After the wait, the game only has a 25% chance each night to pick a crew (+10% per miss). On = one comes the first night. Host only.");
        _warningNights = _category.CreateEntry("WarningNights", 0, "Warning nights", "Sleeps between \"coming to town\" and arrival. 0 = game (3), else 1 to 7. Host only.");
        _stayNights = _category.CreateEntry("StayNights", 0, "Stay nights", "Nights a crew stays in town. 0 = game (3), else 1 to 7. Host only.");
        _orderSizePercent = _category.CreateEntry("OrderSizePercent", GameOrderSizePercent, "Order size", "How much crews buy per day, in percent of the game's amount. 50 to 300 in steps of 25. Host only.");
        _skippedCrews = _category.CreateEntry("SkippedCrews", String.Empty, "Skipped crews", "Comma-separated crew ids the game should not pick (bikers, businessmen, hippies, partybus). Host only.");
        _onlyServableCrews = _category.CreateEntry("OnlyServableCrews", false, "Only crews I can serve", "Skip crews whose drugs you can't make yet. Host only.");
        _allowCallIn = _category.CreateEntry("AllowCallIn", true, "Call-ins and send-aways", "Allow \"Call them in\" and \"Send them away\" in the phone app. Host only.");
        _debugKey = _category.CreateEntry("DebugKey", false, "Debug dump key (F10)", "Press F10 in game to write a status report to MelonLoader/Latest.log (only needed for bug reports).");
        Sanitize();
        // A value Sanitize had to correct is saved now instead of waiting for the first Tick.
        if (!existed || _dirty) {
          SaveNow();
        }
      }
      catch (Exception ex) {
        Engine.Log.Error("Settings could not be loaded; the game's own behaviour is used.", ex);
      }
    }

    public static void Tick ()
    {
      // Called every frame; writes only once the debounce deadline set by MarkDirty has passed.
      if (_dirty && Clock.ElapsedMilliseconds >= _saveDueMs) {
        SaveNow();
      }
    }

    public static void Flush ()
    {
      if (_dirty) {
        SaveNow();
      }
    }

    private static T Get<T> (MelonPreferences_Entry<T> entry, T fallback)
    {
      try {
        // A missing entry or a throwing read yields the fallback, so callers never see an
        // exception from a getter.
        return entry != null ? entry.Value : fallback;
      }
      catch {
        return fallback;
      }
    }

    private static void Set<T> (MelonPreferences_Entry<T> entry, T value)
    {
      if (entry == null) {
        return;
      }
      // An equal value ends the call here, so no save is queued and Changed does not fire.
      if (EqualityComparer<T>.Default.Equals(entry.Value, value)) {
        return;
      }
      entry.Value = value;
      if (ReferenceEquals(entry, _skippedCrews)) {
        // Rebuilt before Changed is raised, so listeners already see the new skip list.
        RebuildSkippedView();
      }
      MarkDirty();
      if (_batchDepth > 0) {
        _batchChanged = true;
        return;
      }
      RaiseChanged();
    }

    private static void MarkDirty ()
    {
      _dirty = true;
      _saveDueMs = Clock.ElapsedMilliseconds + SaveDelayMs;
    }

    private static void SaveNow ()
    {
      // Cleared before saving, so a failed save is not retried every frame, only after the next
      // change.
      _dirty = false;
      try {
        _category?.SaveToFile(false);
      }
      catch (Exception ex) {
        Engine.Log.Error("Settings could not be saved to UserData/TheRegulars.cfg.", ex);
      }
    }

    private static void RaiseChanged ()
    {
      // Listeners run through Guard.RaiseEach, so one throwing listener is switched off while the
      // rest still hear the change.
      Guard.RaiseEach("Settings.Changed", Changed, h => ((Action)h)());
    }

    /// <summary>
    /// Writes entry values directly, not through Set, so loading raises no Changed event; it needs
    /// every entry created by Init first.
    /// </summary>
    private static void Sanitize ()
    {
      SanitizeInt(_firstVisitDelay, ClampOverride(_firstVisitDelay.Value, 14));
      SanitizeInt(_nightsBetweenVisits, ClampOverride(_nightsBetweenVisits.Value, 14));
      SanitizeInt(_warningNights, ClampOverride(_warningNights.Value, 7));
      SanitizeInt(_stayNights, ClampOverride(_stayNights.Value, 7));
      SanitizeInt(_orderSizePercent, NormalizePercent(_orderSizePercent.Value));
      var canon = NormalizeCsv(_skippedCrews.Value);
      if (!String.Equals(canon, _skippedCrews.Value, StringComparison.Ordinal)) {
        _skippedCrews.Value = canon;
        MarkDirty();
      }
      RebuildSkippedView();
    }

    private static void SanitizeInt (MelonPreferences_Entry<int> entry, int sane)
    {
      if (entry.Value != sane) {
        entry.Value = sane;
        MarkDirty();
      }
    }

    private static int ClampOverride (int value, int max)
    {
      if (value <= 0) {
        return 0;
      }
      return value <= max ? value : max;
    }

    private static int NormalizePercent (int value)
    {
      // value / 25.0 is rounded to a whole count of steps, e.g. 62 gives 2.48, 2 steps, 50; 137
      // gives 5.48, 5 steps, 125.
      var stepped = (int)Math.Round(value / 25.0, MidpointRounding.AwayFromZero) * 25;
      if (stepped < 50) {
        return 50;
      }
      return stepped <= 300 ? stepped : 300;
    }

    private static string NormalizeCsv (string csv)
    {
      if (String.IsNullOrWhiteSpace(csv)) {
        return String.Empty;
      }
      // Splits on commas, semicolons and whitespace, lowercases, drops blanks and repeats, e.g. "
      // A;b,,a " becomes "a,b".
      var ids = csv.Split(new[]
      {
        ',', ';', ' ', '\t', '\r', '\n'
      }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal);
      return String.Join(",", ids);
    }

    private static void RebuildSkippedView ()
    {
      var csv = Get(_skippedCrews, String.Empty);
      // Splitting on commas alone is enough because the stored value is already canonical.
      _skippedView = String.IsNullOrEmpty(csv) ? Array.Empty<string>() : csv.Split(',');
    }

    /// <summary>
    /// Match the entry identifiers created in Init; IsHostOnly switches on them.
    /// </summary>
    public static class Keys
    {
      public const string FixFirstVisit = "FixFirstVisit";

      public const string SleepWatchdog = "SleepWatchdog";

      public const string LateJoinSync = "LateJoinSync";

      public const string CoopMapPins = "CoopMapPins";

      public const string Alerts = "Alerts";

      public const string FirstVisitDelay = "FirstVisitDelay";

      public const string NightsBetweenVisits = "NightsBetweenVisits";

      public const string GuaranteedWhenDue = "GuaranteedWhenDue";

      public const string WarningNights = "WarningNights";

      public const string StayNights = "StayNights";

      public const string OrderSizePercent = "OrderSizePercent";

      public const string SkippedCrews = "SkippedCrews";

      public const string OnlyServableCrews = "OnlyServableCrews";

      public const string AllowCallIn = "AllowCallIn";

      public const string DebugKey = "DebugKey";
    }
  }
}
namespace TheRegulars.Services
{
  public static class Faces
  {
    /// <summary>
    /// After one failed lookup, VanIcon skips the scene search and returns null until Stop clears
    /// the flag.
    /// </summary>
    private static Sprite _vanIconCache;

    private static bool _vanIconLookupFailed;

    public static event Action<string> Updated;

    internal static void Init ()
    {
      PurgeOldRenderCache();
    }

    internal static void Start ()
    {
    }

    internal static void Stop ()
    {
      // Both are cleared so the next session searches again instead of holding a sprite from an
      // unloaded scene.
      _vanIconCache = null;
      _vanIconLookupFailed = false;
    }

    public static Sprite Get (string npcId)
    {
      return null;
    }

    /// <summary>
    /// The crew id is not used; every crew gets the same van icon.
    /// </summary>
    public static Sprite CrewIcon (string crewId)
    {
      return VanIcon();
    }

    private static Sprite VanIcon ()
    {
      if (_vanIconCache != null) {
        return _vanIconCache;
      }
      if (_vanIconLookupFailed) {
        return null;
      }
      try {
        var popup = UnityEngine.Object.FindObjectOfType<IncomingSpecialCustomerInfoPopup>();
        // The first test is a plain C# null check; the second is Unity's bool conversion, which is
        // false for a destroyed native object.
        if (popup != null && popup) {
          var icon = popup._groupIconImage;
          if (icon != null && icon && icon.sprite != null) {
            _vanIconCache = icon.sprite;
            return _vanIconCache;
          }
        }
      }
      catch (Exception ex) {
        MelonLogger.Warning("[TheRegulars] Faces: van icon lookup failed: " + ex.Message);
      }
      // Any miss, including no popup present yet, sets the flag.
      _vanIconLookupFailed = true;
      return null;
    }

    private static void PurgeOldRenderCache ()
    {
      try {
        var root = Path.Combine(MelonEnvironment.UserDataDirectory, "TheRegulars");
        // Both folders are tried and their counts summed; an error in either is logged as a
        // warning rather than stopping mod init.
        var deleted = PurgeCacheFolder(Path.Combine(root, "faces")) + PurgeCacheFolder(Path.Combine(root, "faces-v2"));
        if (deleted > 0) {
          MelonLogger.Msg($"[Faces] purged {deleted} stale render(s) from the old runtime-render cache.");
        }
      }
      catch (Exception ex) {
        MelonLogger.Warning("[TheRegulars] Faces: could not purge the old faces cache: " + ex.Message);
      }
    }

    /// <summary>
    /// Deletes only top-level *.png files, removes the folder only when nothing else is left in it,
    /// and returns how many PNGs were found.
    /// </summary>
    private static int PurgeCacheFolder (string dir)
    {
      if (!Directory.Exists(dir)) {
        return 0;
      }
      var files = Directory.GetFiles(dir, "*.png");
      foreach (var file in files) File.Delete(file);
      if (Directory.GetFileSystemEntries(dir).Length == 0) {
        Directory.Delete(dir);
      }
      return files.Length;
    }
  }
  /// <summary>
  /// Plain mutable tallies for one visit; the VisitCash hook reads CrewId and Cash from the current
  /// record.
  /// </summary>
  public sealed class VisitRecord
  {
    public string CrewId;

    public int ArrivedDay;

    public int LeftDay;

    public int Deals;

    public int Units;

    public long Cash;
  }
}
