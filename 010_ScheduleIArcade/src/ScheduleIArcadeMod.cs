/*
 * Hooks into MelonLoader's lifecycle: it creates the preferences and the ArcadeRuntime once at
 * start. It builds the world when the "Main" scene has initialized, disposes it when "Menu" loads,
 * and forwards every frame's update and GUI calls. On quit it disposes the runtime and drops it.
 */
using MelonLoader;
using ScheduleIArcade.Configuration;
using ScheduleIArcade.Services;

namespace ScheduleIArcade;

/// <summary>The start: builds the arcade world when the gameplay scene is ready and drives it every frame.</summary>
public sealed class ScheduleIArcadeMod : MelonMod
{
    private const string GameplayScene = "Main";
    private const string MenuScene = "Menu";

    private ArcadePreferences? _preferences;
    private ArcadeRuntime? _runtime;

    public override void OnInitializeMelon()
    {
        _preferences = new ArcadePreferences();
        _runtime = new ArcadeRuntime(_preferences);
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        if (sceneName == GameplayScene) _runtime?.InitializeWorld();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (sceneName == MenuScene) _runtime?.DisposeWorld();
    }

    /// <summary>
    /// The null-conditional call skips frames before initialization and after quit.
    /// </summary>
    public override void OnUpdate() => _runtime?.Tick();

    public override void OnGUI() => _runtime?.OnGUI();

    public override void OnApplicationQuit()
    {
        _runtime?.Dispose();
        _runtime = null;
    }
}
