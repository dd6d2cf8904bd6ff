using BetterCasino.Config;
using BetterCasino.Features;
using MelonLoader;

namespace BetterCasino;

/// <summary>
/// Entry point of the casino improvements mod.
/// </summary>
public class Core : MelonMod
{
    /// <summary>
    /// Only this scene starts the sign scan. Every other scene stops a scan that is still running.
    /// </summary>
    private const string GameplayScene = "Main";

    /// <summary>
    /// Shared log, available after initialization.
    /// </summary>
    public static MelonLogger.Instance Log { get; private set; } = null!;

    /// <summary>
    /// Initializes features that run for the entire session.
    /// </summary>
    public override void OnInitializeMelon()
    {
        // This is set first, so everything initialized below can already write through Core.Log.
        Log = LoggerInstance;

        // Settings come before the features, because their Init methods subscribe to
        // Settings.Changed and read the entries.
        Settings.Init();

        AlwaysOpen.Init();
        SignChanger.Init();
        SlotMachines.Init();

        Log.Msg($"Better Casino v{Info.Version} loaded.");
    }

    /// <summary>
    /// Reports where the settings live, once every mod is loaded.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        // This runs in late init so every mod is registered before ModManagerBridge.Available
        // caches its answer.
        Log.Msg(ModManagerBridge.Available
            ? "Mod Manager detected, settings can be changed in-game."
            : "Settings can be changed in UserData/MelonPreferences.cfg.");
    }

    /// <inheritdoc />
    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // This runs on every scene, gameplay or not, before the sign is looked for again.
        Casino.CasinoLocator.Reset();
        SignChanger.OnSceneLoaded(sceneName == GameplayScene);
    }

    /// <inheritdoc />
    public override void OnUpdate()
    {
        Safehouse.Tick();
    }

    /// <inheritdoc />
    public override void OnLateUpdate()
    {
        TableGames.LateTick();
    }
}
