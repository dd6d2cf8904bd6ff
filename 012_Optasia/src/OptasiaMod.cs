/*
 * Loads the packs at start-up, keeps the chosen pack, the strength and each pack's option values
 * in MelonLoader preferences, and hands them to Grading and Passes whenever one changes.
 * OnInitializeMelon creates the preferences, moves the old ones over, sets up the helpers,
 * installs the shipped packs and loads every pack. The first scene initialization then applies the
 * remembered pack through ApplyActive. OnUpdate handles the toggle key and the manager tick, and
 * fires one-shot timers (retarget, settings scan, delayed save) that scene loads and setting
 * changes arm. The internal members Select, SetStrength, SetOption and Reload change this state
 * from outside the class.
 */
using System.Text.Json;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;

// Optasia (formerly Mods/ShaderPacks). Every visual change is a pack: a folder
// with a pack.json, picked from the in-game Settings > Optasia.
//   Mods/Optasia/<pack>/pack.json
//
// pack.json:
//   { "name": "...", "author": "...", "version": "...", "description": "...",
//     "effects": { "<EffectName>": { "<Param>": value, ... } },
//     "passes":  [ { "name","bundle","shader","event",
//                    "needs":["<EffectName>",...],
//                    "properties":{"x":value,...} } ],
//     "options": { "<Key>": { "label","type","min","max","default","whole",
//                             "set": "<thing>" or ["<thing>",...] } } }
//
// The toggle key (F11 by default) switches the pack in force off and on.
namespace Optasia;

public sealed class OptasiaMod : MelonMod
{
  /// <summary>
  /// Compared with the hidden BuiltinsWrittenFor entry in PackLoader.InstallBuiltins, so the
  /// shipped packs are written again only when this string changes.
  /// </summary>
  public const string Version = "0.2.5";

  private MelonPreferences_Category _cat, _optCat;
  /// <summary>
  /// _last remembers the most recent real pack for QuickToggle; _builtinsFor and _builtinHashes are
  /// bookkeeping that only PackLoader.InstallBuiltins reads and writes.
  /// </summary>
  private MelonPreferences_Entry<string> _active, _last, _builtinsFor, _builtinHashes;
  private MelonPreferences_Entry<float> _strength;
  private MelonPreferences_Entry<KeyCode> _toggleKey;
  /// <summary>
  /// Cache of option entries keyed by the cleaned "packId__optionKey" string, emptied on Reload.
  /// </summary>
  private readonly Dictionary<string, MelonPreferences_Entry<float>> _options = [];
  private Manager _manager;

  internal static OptasiaMod Instance { get; private set; }
  internal List<Pack> Packs { get; private set; } = [];
  internal Pack Active { get; private set; }
  internal float Strength => _strength.Value;
  internal string MenuKeyName => _toggleKey.Value.ToString();

  /// <summary>
  /// Each timer holds an unscaledTime deadline, or -1 when not armed; OnUpdate fires it once and
  /// sets it back to -1.
  /// </summary>
  private float _scanAt = -1f, _retargetAt = -1f, _retargetAgainAt = -1f, _saveAt = -1f;
  /// <summary>
  /// Makes ApplyActive run at the first scene initialization only, not at every later scene.
  /// </summary>
  private bool _applied;
  // every-frame steps can produce a message every frame; log the first
  // failure of each step, then every 3600th.
  private readonly Dictionary<string, int> _stepFailures = [];

  public override void OnInitializeMelon()
  {
    Instance = this;
    _cat = MelonPreferences.CreateCategory("Optasia", "Optasia");
    _active = _cat.CreateEntry("ActivePack", "",
      "Active pack", "Folder name of the pack in force (empty = off). Picked in Settings > Optasia.");
    _last = _cat.CreateEntry("LastPack", "", is_hidden: true);
    _strength = _cat.CreateEntry("Strength", 1f,
      "Strength", "0 to 1: how much of the pack over the game's own look.");
    _toggleKey = _cat.CreateEntry("ToggleKey", KeyCode.F11,
      "On/off key", "Switches the pack in force off and on again - for comparing.");
    _builtinsFor = _cat.CreateEntry("BuiltinsWrittenFor", "", is_hidden: true);
    _builtinHashes = _cat.CreateEntry("BuiltinHashes", "", is_hidden: true);
    _optCat = MelonPreferences.CreateCategory("Optasia_Options", "Optasia pack options");

    // Must run before anything reads _active or _strength. Values are copied only where the
    // current ones are still at their defaults ("" and 1); the old ones are then reset, so they
    // move once.
    MoveOldPreferences();
    Grading.Init(LoggerInstance);
    Passes.Init(LoggerInstance);
    _manager = new Manager(this, LoggerInstance);
    SettingsTab.Patch(HarmonyInstance, LoggerInstance);

    PackLoader.MoveOldFolder(LoggerInstance);
    try { PackLoader.InstallBuiltins(_builtinsFor, _builtinHashes, LoggerInstance); }
    catch (Exception e) { LoggerInstance.Warning("Could not install the shipped packs: " + e.Message); }
    Packs = PackLoader.LoadAll(LoggerInstance);
    LoggerInstance.Msg($"Optasia {Version}: {Packs.Count} pack(s) in {PackLoader.Root}. " +
      $"Settings > Optasia picks one; {_toggleKey.Value} switches it off and on.");
  }

  /// <summary>
  /// CreateEntry on the old category yields its stored value if one was saved. For example, an old
  /// ActivePack "Warm" with the current one empty makes the current one "Warm", and the old one is
  /// reset to "". Any exception is swallowed so start-up goes on.
  /// </summary>
  private void MoveOldPreferences()
  {
    try
    {
      var old = MelonPreferences.CreateCategory("ShaderPacks");
      if (old == null) return;
      var a = old.CreateEntry("ActivePack", "");
      var s = old.CreateEntry("Strength", 1f);
      if (a != null && _active.Value.Length == 0) _active.Value = a.Value;
      // Strength counts as untouched when it is within 0.001 of its default 1, since floats are
      // compared here.
      if (s != null && Math.Abs(_strength.Value - 1f) < 0.001f) _strength.Value = s.Value;
      a?.ResetToDefault(); s?.ResetToDefault();
    }
    catch { }
  }

  public override void OnSceneWasInitialized(int buildIndex, string sceneName)
  {
    float now = Time.unscaledTime;
    // first load turns the remembered pack on
    if (!_applied) { _applied = true; ApplyActive(); }
    // Every scene load re-arms retargeting at +1 s and +8 s and a settings scan at +3 s, in
    // unscaled time so a timeScale of 0 does not hold them back.
    _retargetAt = now + 1f; _retargetAgainAt = now + 8f;
    _scanAt = now + 3f;
  }

  public override void OnUpdate()
  {
    float now = Time.unscaledTime;
    Passes.Tick(now);
    SettingsTab.Tick(now);
    // Each step guarded separately: one failing step
    // can't disable the key handling or everything else below it.
    Step("keys", () =>
    {
      if (Input.GetKeyDown(_toggleKey.Value))
      {
        // The key goes to the manager's Toggle while SettingsTab.Working is false; otherwise
        // QuickToggle switches between off and the last pack.
        if (!SettingsTab.Working) _manager.Toggle();
        else QuickToggle();
      }
      _manager.Tick();
    });
    // The timer step is skipped entirely while no timer is armed.
    if (_retargetAt >= 0f || _retargetAgainAt >= 0f || _scanAt >= 0f || _saveAt >= 0f)
      Step("timers", () =>
      {
        if (_retargetAt >= 0f && now >= _retargetAt) { _retargetAt = -1f; Grading.Retarget(); }
        if (_retargetAgainAt >= 0f && now >= _retargetAgainAt) { _retargetAgainAt = -1f; Grading.Retarget(); }
        if (_scanAt >= 0f && now >= _scanAt) { _scanAt = -1f; SettingsTab.Scan(); }
        if (_saveAt >= 0f && now >= _saveAt) { _saveAt = -1f; MelonPreferences.Save(); }
      });
  }

  public override void OnGUI() => _manager?.Draw();

  /// <summary>
  /// n is the count before this failure, so a message is logged at the 1st, 3601st, 7201st failure
  /// of that step, and so on.
  /// </summary>
  private void Step(string name, Action a)
  {
    try { a(); }
    catch (Exception e)
    {
      _stepFailures.TryGetValue(name, out int n);
      _stepFailures[name] = n + 1;
      if (n == 0 || n % 3600 == 0)
        LoggerInstance.Warning($"Update step '{name}' failed ({n + 1}x): {e}");
    }
  }

  /// <summary>
  /// Each call pushes the save one second past now, so a slider moved for several frames ends in a
  /// single save one second after it stops.
  /// </summary>
  private void SaveSoon() => _saveAt = Time.unscaledTime + 1f;
  internal void Select(Pack pack)
  {
    // An empty string means off.
    _active.Value = pack?.Id ?? "";
    // Saved at once, unlike strength and option values, which wait for SaveSoon.
    MelonPreferences.Save();
    ApplyActive();
  }

  /// <summary>
  /// When a pack is on, this turns it off. Otherwise it brings back the last pack (its Id compared
  /// without case), or else the first pack in name order. With no packs, null is selected and
  /// everything stays off.
  /// </summary>
  private void QuickToggle()
  {
    if (Active != null) { Select(null); return; }
    var p = Packs.Find(p => p.Id.Equals(_last.Value, StringComparison.OrdinalIgnoreCase))
            ?? (Packs.Count > 0 ? Packs[0] : null);
    Select(p);
  }

  internal void SetStrength(float s)
  {
    // Out-of-range values are clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0, before being passed
    // to both appliers.
    _strength.Value = Math.Clamp(s, 0f, 1f); SaveSoon();
    Grading.SetStrength(_strength.Value);
    Passes.SetStrength(_strength.Value);
  }

  /// <summary>
  /// The entry is taken from the cache, then from the preference file, and is created with the
  /// option's default only when neither has it. For example, pack "Warm Look" with key
  /// "grain-amount" gives "Warm_Look__grain_amount". Callers must have an active pack.
  /// </summary>
  private MelonPreferences_Entry<float> OptionEntry(Pack.Option o)
  {
    string id = Clean(Active.Id) + "__" + Clean(o.Key);
    if (!_options.TryGetValue(id, out var e))
      _options[id] = e = _optCat.GetEntry<float>(id)
        ?? _optCat.CreateEntry(id, o.Default, Active.Name + ": " + o.Label);
    return e;
  }

  /// <summary>
  /// Every character that is not a letter or digit becomes '_', and the length stays the same.
  /// </summary>
  private static string Clean(string s)
  {
    var c = s.ToCharArray();
    for (int i = 0; i < c.Length; i++) if (!char.IsLetterOrDigit(c[i])) c[i] = '_';
    return new string(c);
  }

  /// <summary>
  /// Min and max may be given in either order: with min 2, max 0 and a stored 5 the result is 2.
  /// With no active pack the default is returned untouched.
  /// </summary>
  internal float OptionValue(Pack.Option o)
    => Active == null ? o.Default
      : Math.Clamp(OptionEntry(o).Value, Math.Min(o.Min, o.Max), Math.Max(o.Min, o.Max));

  internal void SetOption(Pack.Option o, float value)
  {
    if (Active == null) return;
    // The raw value is stored; clamping happens only when OptionValue reads it back.
    OptionEntry(o).Value = value; SaveSoon();
    // Built once and shared by every target. Each target goes to Passes or Grading as
    // Grading.IsPassTarget decides, and a non-null result is an error text that is logged.
    var json = PackLoader.Json(o, value);
    foreach (string target in o.Targets)
    {
      string bad = Grading.IsPassTarget(Active, target)
        ? Passes.SetTarget(target, json, Active.Folder)
        : Grading.SetTarget(target, json);
      if (bad != null) LoggerInstance.Warning($"Option {o.Key} -> {target}: {bad}");
    }
  }

  /// <summary>
  /// Passes are cleared before the reread and the option cache is dropped, because pack Ids and
  /// keys may have changed. The stored Id is then reapplied, so a pack removed from disk turns off
  /// with a warning.
  /// </summary>
  internal string Reload()
  {
    Passes.Clear(true);
    Packs = PackLoader.LoadAll(LoggerInstance);
    _options.Clear();
    ApplyActive();
    return "Optasia reloaded: " + Packs.Count + " pack(s)" + (Active != null ? ", " + Active.Name + " " + Grading.Summary : ".");
  }

  internal string OpenFolder()
  {
    try
    {
      System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + PackLoader.Root + "\"") { UseShellExecute = true });
      return "Opened " + PackLoader.Root;
    }
    catch (Exception e) { return "Could not open the folder: " + e.Message; }
  }

  /// <summary>
  /// Active is passed to both appliers even when null, which is the off state. Each applier has its
  /// own try, so a failing grading still lets the passes apply. SettingsTab refreshes last, so it
  /// sees the new Active.
  /// </summary>
  private void ApplyActive()
  {
    Active = Packs.Find(p => p.Id.Equals(_active.Value, StringComparison.OrdinalIgnoreCase));
    if (Active == null && _active.Value.Length > 0)
      LoggerInstance.Warning("Optasia pack '" + _active.Value + "' is not in " + PackLoader.Root + " - off.");
    // _last only ever holds a real pack, so QuickToggle can bring it back.
    if (Active != null) _last.Value = Active.Id;
    try { Grading.Apply(Active, _strength.Value, OptionValue); }
    catch (Exception e) { LoggerInstance.Warning("Optasia: the pack's grading could not be applied: " + e); }
    try { Passes.Apply(Active, _strength.Value, OptionValue); }
    catch (Exception e) { LoggerInstance.Warning("Optasia: the pack's shader passes could not be applied: " + e); }
    SettingsTab.Refresh();
  }
}
