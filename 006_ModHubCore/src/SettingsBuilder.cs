/*
 * Creates Setting objects for one module, each under a preference key that includes the module id.
 * It records every setting's Bind method so that BindAll can create all the MelonPreferences
 * entries in one pass, in the order the settings were added.
 */
using MelonLoader;

namespace ModHub.Core;

public sealed class SettingsBuilder
{
    private readonly MelonPreferences_Category _cat;
    private readonly string _moduleId;
    private readonly List<Action> _bindActions = new();

    public SettingsBuilder(MelonPreferences_Category cat, string moduleId)
    {
        _cat = cat;
        _moduleId = moduleId;
    }

    public SettingsBuilder(MelonPreferences_Category cat)
    {
        _cat = cat;
        // Keys made by a builder from this constructor use "unknown" as their module part.
        _moduleId = "unknown";
    }

    /// <summary>
    /// For example, module id "fov" and setting id "scale" give "module.fov.setting.scale".
    /// </summary>
    private string MakeKey(string settingId) => $"module.{_moduleId}.setting.{settingId}";

    /// <summary>Adds a numeric setting with optional min/max.</summary>
    public Setting<T> Add<T>(string settingId, T defaultValue, string displayName, string description = "", T? min = default, T? max = default) where T : struct
    {
        string key = MakeKey(settingId);
        // min and max are nullable T boxed to object; when left at their defaults they are passed
        // on as null.
        var s = new Setting<T>(_cat, key, settingId, defaultValue, displayName, description, min, max);
        _bindActions.Add(s.Bind);
        return s;
    }

    /// <summary>Adds a string setting.</summary>
    public Setting<string> Add(string settingId, string defaultValue, string displayName, string description = "")
    {
        string key = MakeKey(settingId);
        var s = new Setting<string>(_cat, key, settingId, defaultValue, displayName, description, null, null);
        _bindActions.Add(s.Bind);
        return s;
    }

    internal void BindAll()
    {
        // Setting.Bind returns early once bound, so running this again, or after a Value access,
        // creates no new entries.
        foreach (var act in _bindActions) act();
    }
}
