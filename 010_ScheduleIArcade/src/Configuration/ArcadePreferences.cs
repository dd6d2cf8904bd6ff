/*
 * Registers six preference entries under one category when constructed and exposes their values as
 * read-only properties. Each property reads its entry again, so a changed value shows on the next
 * read.
 */
using MelonLoader;
using ScheduleIArcade.Utils;
using UnityEngine;

namespace ScheduleIArcade.Configuration;

/// <summary>The mod's settings, kept in the MelonPreferences category Constants.PreferencesCategory.</summary>
internal sealed class ArcadePreferences
{
    private readonly MelonPreferences_Entry<bool> _ambienceEnabled;
    private readonly MelonPreferences_Entry<float> _ambienceVolume;
    private readonly MelonPreferences_Entry<bool> _debugLogs;
    private readonly MelonPreferences_Entry<float> _roomX;
    private readonly MelonPreferences_Entry<float> _roomY;
    private readonly MelonPreferences_Entry<float> _roomZ;

    public ArcadePreferences()
    {
        // The category uses the preferences identifier as its key and the mod name as its display
        // name.
        var category = MelonPreferences.CreateCategory(Constants.PreferencesCategory, Constants.ModName);
        _ambienceEnabled = category.CreateEntry("AmbienceEnabled", true, "Play the arcade ambience loop while inside");
        // Nothing here clamps the volume; "0-1" is only the description text.
        _ambienceVolume = category.CreateEntry("AmbienceVolume", 0.45f, "Arcade ambience volume (0-1)");
        _debugLogs = category.CreateEntry("DebugLogs", false, "Extra diagnostic log lines");
        _roomX = category.CreateEntry("RoomPositionX", 1000f, "Procedural test room position X");
        _roomY = category.CreateEntry("RoomPositionY", 0f, "Procedural test room position Y");
        _roomZ = category.CreateEntry("RoomPositionZ", 1000f, "Procedural test room position Z");
    }

    public bool AmbienceEnabled => _ambienceEnabled.Value;
    public float AmbienceVolume => _ambienceVolume.Value;
    public bool DebugLogs => _debugLogs.Value;
    /// <summary>
    /// A new vector from the three entries on each read; defaults give (1000, 0, 1000).
    /// </summary>
    public Vector3 RoomPosition => new(_roomX.Value, _roomY.Value, _roomZ.Value);
}
