using Il2CppScheduleOne.Map;
using UnityEngine;

namespace BetterCasino.Casino;

/// <summary>
/// Finds the casino's access zone in the loaded scene, and the area its volume covers.
/// </summary>
public static class CasinoLocator
{
    private static TimedAccessZone? _zone;
    private static Bounds _area;

    /// <summary>
    /// The casino's zone, looked up on first use, or null while the scene has none.
    /// </summary>
    public static TimedAccessZone? Zone => Resolve() ? _zone : null;

    /// <summary>
    /// The space inside the casino. Valid once <see cref="Resolve"/> returned true.
    /// </summary>
    public static Bounds Area => _area;

    /// <summary>
    /// Forgets the zone of the previous scene.
    /// </summary>
    public static void Reset()
    {
        _zone = null;
        _area = default;
    }

    public static bool IsCasinoZone(TimedAccessZone zone) => zone != null && Resolve() && zone == _zone;

    /// <summary>
    /// Looks the zone up once per scene: the timed zone whose object is named for the casino.
    /// </summary>
    public static bool Resolve()
    {
        if (_zone != null) return true;

        foreach (var zone in UnityEngine.Object.FindObjectsOfType<TimedAccessZone>())
        {
            if (!zone.name.Contains("Casino", StringComparison.OrdinalIgnoreCase)) continue;

            var colliders = zone.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0) continue;

            var area = colliders[0].bounds;
            foreach (var c in colliders) area.Encapsulate(c.bounds);
            _zone = zone;
            _area = area;
            return true;
        }

        return false;
    }
}
