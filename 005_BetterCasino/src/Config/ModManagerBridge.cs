using System.Runtime.CompilerServices;
using MelonLoader;

namespace BetterCasino.Config;

/// <summary>
/// Loose coupling with the Mod Manager &amp; Phone App.
/// The type is only referenced from a method that nothing calls unless
/// <see cref="Available"/> is true, so the mod runs unchanged without it.
/// </summary>
public static class ModManagerBridge
{
    /// <summary>
    /// Null until first asked. It is set to false after a failed refresh, which stops all later
    /// refreshes.
    /// </summary>
    private static bool? _available;

    /// <summary>
    /// <see langword="true"/> when Mod Manager &amp; Phone App is installed.
    /// </summary>
    public static bool Available => _available ??= MelonBase.RegisteredMelons.Any(m =>
        m.Info.Name == "Mod Manager & Phone App");

    /// <summary>
    /// Rebuilds the mod's entry in the Mod Manager's list.
    /// </summary>
    public static void RequestUIRefresh()
    {
        // Without the Mod Manager this returns before Refresh is ever compiled or called.
        if (!Available) return;

        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            _available = false;   // don't retry with an error per change
            Core.Log.Warning($"Mod Manager refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// NoInlining keeps the ModManagerPhoneApp reference inside this method. The type is then
    /// resolved only when Refresh runs, and a load failure surfaces inside the try above.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Refresh() => ModManagerPhoneApp.ModSettingsEvents.RequestUIRefresh();
}
