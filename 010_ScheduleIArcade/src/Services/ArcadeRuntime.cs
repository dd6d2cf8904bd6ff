/*
 * Builds and tears down the whole arcade world as one unit and forwards per-frame Tick and OnGUI
 * calls to each service. InitializeWorld registers the games, loads the asset bundle, spawns the
 * room, then wires the remaining services around the spawned room. If no room can be spawned,
 * those services stay null and every forwarded call skips them. DisposeWorld releases the world
 * services, while the asset bundle service lives until Dispose.
 */
using MelonLoader;
using UnityEngine;
using ScheduleIArcade.Games;

namespace ScheduleIArcade.Services;

/// <summary>
/// Owns all arcade services and their shared lifecycle. Future games and
/// cabinets can be registered here without changing the room/interaction code.
/// </summary>
internal sealed class ArcadeRuntime : System.IDisposable
{
    private readonly ScheduleIArcade.Configuration.ArcadePreferences _preferences;
    private readonly AssetBundleService _assets = new();
    private readonly ArcadeGameRegistry _games = new();
    private readonly CabinetRegistryService _cabinets = new();

    private ArcadeLocationService? _location;
    private ArcadeSessionService? _session;
    private CabinetInteractionService? _interaction;
    private ArcadeEntranceService? _entrance;
    private ArcadeExitInteractionService? _exit;
    private VanillaDoorInteractionHookService? _doorHooks;
    private ArcadeBuildSurfaceService? _buildSurfaces;
    private ArcadeBuildPlacementHookService? _buildPlacementHooks;
    private ArcadeAmbienceService? _ambience;
    private ArcadeCustomAssetPlacementService? _customAssets;

    public ArcadeRuntime(ScheduleIArcade.Configuration.ArcadePreferences preferences)
    {
        _preferences = preferences;
    }

    public void InitializeWorld()
    {
        // Tearing down first lets InitializeWorld run again without leaving an earlier room or its
        // hooks alive.
        DisposeWorld();

        _games.Register("test_pattern", () => new TestPatternArcadeGame());
        _games.Register("arcade_tv", () => new ArcadeTvGame());
        _games.Register("pacman", () => new PacmanCocktailGame());
        _games.Register("doom1",
            () => new ExternalDoomArcadeGame(DoomCabinetEdition.Doom1));
        _games.Register("doom2",
            () => new ExternalDoomArcadeGame(DoomCabinetEdition.Doom2));
        _games.Register("space_cadet_pinball", () => new SpaceCadetPinballGame());

        _location = new ArcadeLocationService(_assets, _preferences);
        _session = new ArcadeSessionService(_games);
        // The bundle must be loaded before Spawn, which asks it for the room prefab.
        _assets.Load();

        if (!_location.Spawn() || _location.RoomInstance == null)
        {
            MelonLogger.Error(
                "Arcade world bootstrap stopped because neither the AssetBundle nor the procedural fallback room could be loaded."
            );
            return;
        }

        // Cabinets are found by scanning the spawned room, so this runs only after a successful
        // spawn.
        _cabinets.Scan(_location.RoomInstance);
        _entrance = new ArcadeEntranceService(_location, _preferences);
        _entrance.Initialize();
        _doorHooks = new VanillaDoorInteractionHookService(_entrance);
        _doorHooks.Initialize();
        // Services receive shared state as delegates that read these fields each time they are
        // called, so they see the entrance and interaction services created here.
        _interaction = new CabinetInteractionService(_cabinets, _session, () => _entrance.IsInsideArcade);
        _customAssets = new ArcadeCustomAssetPlacementService(
            _location,
            () => _entrance.IsInsideArcade,
            () => _session.IsPlaying,
            () => _interaction?.IsLookingAtCabinet == true);
        _exit = new ArcadeExitInteractionService(_location, _entrance, _session);
        _ambience = new ArcadeAmbienceService(
            _location,
            _preferences,
            () => _entrance.IsInsideArcade);
        _ambience.Initialize();
        _buildSurfaces = new ArcadeBuildSurfaceService(
            _location,
            () => _entrance.IsInsideArcade);
        _buildPlacementHooks = new ArcadeBuildPlacementHookService(_buildSurfaces);
        _buildPlacementHooks.Initialize();

        if (_location.UsingRawScene)
        {
            MelonLogger.Msg(
                "Schedule I Arcade runtime initialized with REAL FBX GEOMETRY + TEXTURES. Use the vanilla Arcade door to enter."
            );
        }
        else if (_location.UsingProceduralFallback)
        {
            MelonLogger.Msg(
                "Schedule I Arcade runtime initialized with PROCEDURAL TEST ROOM. Use the vanilla Arcade door to enter."
            );
        }
        else
        {
            MelonLogger.Msg(
                "Schedule I Arcade runtime initialized with custom AssetBundle room. Use the vanilla Arcade door to enter."
            );
        }
    }

    /// <summary>
    /// Entrance and cabinet handling run before the exit check, and the session's game advances
    /// last, using the frame's delta time.
    /// </summary>
    public void Tick()
    {
        _entrance?.Tick();
        _interaction?.Tick();
        _customAssets?.Tick();
        _exit?.Tick();
        _buildSurfaces?.Tick();
        _ambience?.Tick();
        _session?.Tick(Time.deltaTime);
    }

    /// <summary>
    /// Only these four services take part in the GUI pass.
    /// </summary>
    public void OnGUI()
    {
        _entrance?.OnGUI();
        _interaction?.OnGUI();
        _customAssets?.OnGUI();
        _exit?.OnGUI();
    }

    public void DisposeWorld()
    {
        // The session is stopped first, ending any running game and restoring its screen, and the
        // location service goes last, after every service built on its room.
        _session?.Dispose();
        _customAssets?.Dispose();
        _doorHooks?.Dispose();
        _entrance?.Dispose();
        _buildPlacementHooks?.Dispose();
        _buildSurfaces?.Dispose();
        _ambience?.Dispose();
        _location?.Dispose();

        // Every field is cleared, including the interaction and exit services, which have no
        // dispose step here, so Tick and OnGUI do nothing until InitializeWorld runs again.
        _session = null;
        _doorHooks = null;
        _location = null;
        _interaction = null;
        _customAssets = null;
        _entrance = null;
        _exit = null;
        _buildSurfaces = null;
        _buildPlacementHooks = null;
        _ambience = null;
    }

    public void Dispose()
    {
        DisposeWorld();
        // The asset bundle service outlives world rebuilds and is released only here.
        _assets.Dispose();
    }
}
