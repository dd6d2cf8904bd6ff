/*
 * Hooks two native build methods with Harmony postfixes and passes their results on to the build
 * surface service. Initialize finds both targets and both postfix methods by reflection and
 * patches only when all four are found. It logs a warning instead of throwing if anything goes
 * wrong. The postfixes are static, so the service they call lives in a static field; the
 * constructor sets it and Dispose clears it before removing this instance's patches.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using System.Reflection;

namespace ScheduleIArcade.Services;

/// <summary>
/// Installs Harmony postfixes on the native build code for dedicated arcade pieces.
/// <para>
/// The BuildManager.CreateGridItem postfix passes each newly created GridItem to the build surface service.
/// The BuildUpdate_Grid.CheckIntersections postfix lets the build surface service restore the native
/// placement validity for arcade pieces after the intersection test.
/// </para>
/// </summary>
internal sealed class ArcadeBuildPlacementHookService : IDisposable
{
    private const string HarmonyId = "PelleRio.ScheduleIArcade.BuildPlacementHooks";
    /// <summary>
    /// Static because Harmony postfixes are static methods; the most recently constructed hook
    /// service decides which surface service receives the calls.
    /// </summary>
    private static ArcadeBuildSurfaceService? _activeBuildSurfaceService;

    /// <summary>
    /// The patches are registered under this id, and UnpatchSelf later removes only patches with
    /// this id.
    /// </summary>
    private readonly Harmony _harmony = new(HarmonyId);
    private bool _patched;

    public ArcadeBuildPlacementHookService(ArcadeBuildSurfaceService buildSurfaceService)
    {
        _activeBuildSurfaceService = buildSurfaceService;
    }

    public void Initialize()
    {
        if (_patched)
        {
            return;
        }

        try
        {
            // Takes the first public or non-public instance method named CreateGridItem with at
            // least four parameters.
            var createGridItem = typeof(BuildManager)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "CreateGridItem" && m.GetParameters().Length >= 4);
            var createGridItemPostfix = typeof(ArcadeBuildPlacementHookService).GetMethod(
                nameof(CreateGridItemPostfix),
                BindingFlags.Static | BindingFlags.NonPublic);

            var intersections = typeof(BuildUpdate_Grid).GetMethod(
                nameof(BuildUpdate_Grid.CheckIntersections),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var intersectionsPostfix = typeof(ArcadeBuildPlacementHookService).GetMethod(
                nameof(CheckIntersectionsPostfix),
                BindingFlags.Static | BindingFlags.NonPublic);

            // Nothing is patched unless all four lookups succeed, so a missing method never leaves
            // a single hook installed on its own.
            if (createGridItem == null || createGridItemPostfix == null ||
                intersections == null || intersectionsPostfix == null)
            {
                MelonLogger.Warning("Arcade build hook: a native placement wrapper was not found. Dedicated arcade placement can still work, but the final validity guard will be unavailable.");
                return;
            }

            _harmony.Patch(createGridItem, postfix: new HarmonyMethod(createGridItemPostfix));
            _harmony.Patch(intersections, postfix: new HarmonyMethod(intersectionsPostfix));
            _patched = true;
            MelonLogger.Msg("Installed arcade GridItem visibility and native-grid validity hooks.");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Arcade build hook could not patch BuildManager.CreateGridItem: {ex.Message}");
        }
    }

    /// <summary>
    /// Harmony binds parameters by name: grid must match the native parameter name, and __result
    /// receives the created GridItem.
    /// </summary>
    private static void CreateGridItemPostfix(Grid grid, GridItem __result)
    {
        if (__result == null || grid == null)
        {
            return;
        }

        _activeBuildSurfaceService?.NotifyGridItemCreated(grid, __result);
    }

    /// <summary>
    /// __instance is the BuildUpdate_Grid that ran the check; the postfix runs after the native
    /// intersection test, so the surface service sees and can adjust its outcome.
    /// </summary>
    private static void CheckIntersectionsPostfix(BuildUpdate_Grid __instance)
    {
        _activeBuildSurfaceService?.RestoreNativeArcadePlacementValidity(__instance);
    }

    public void Dispose()
    {
        // Cleared before unpatching so any postfix that still fires does nothing, even when
        // patching never happened or unpatching throws.
        _activeBuildSurfaceService = null;

        if (!_patched)
        {
            return;
        }

        try
        {
            _harmony.UnpatchSelf();
        }
        catch
        {
            // Best-effort cleanup during world shutdown.
        }

        _patched = false;
    }
}
