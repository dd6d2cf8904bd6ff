/*
 * Runs one paid arcade game at a time on a cabinet's screen. Start checks that the machine is
 * free, that a game exists for the cabinet's GameId and that the player has the cash. It then
 * starts the game, charges, swaps the screen textures and marks the cabinet occupied; any failure
 * fills LastStartFailure with a message for display. Tick advances the active game each frame and
 * copies its texture to the screen. Stop, reached through Escape or Dispose, restores the original
 * textures and frees the cabinet.
 */
using System;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using ScheduleIArcade.Games;
using ScheduleIArcade.Models;
using UnityEngine;

namespace ScheduleIArcade.Services;

internal sealed class ArcadeSessionService : IDisposable
{
    public const float PlayPrice = 10f;
    private readonly ArcadeGameRegistry _games;
    private IArcadeGame? _activeGame;
    private ArcadeCabinet? _activeCabinet;
    private Material? _screenMaterial;
    private Texture? _originalBaseMap;
    private Texture? _originalMainTexture;
    private Texture? _originalEmissionMap;
    private readonly ArcadeTvViewService _tvView = new();

    /// <summary>
    /// Cleared at the start of each Start call and left empty when the call succeeds.
    /// </summary>
    public string LastStartFailure { get; private set; } = string.Empty;

    public ArcadeSessionService(ArcadeGameRegistry games) => _games = games;

    public bool IsPlaying => _activeGame != null;
    public ArcadeCabinet? ActiveCabinet => _activeCabinet;

    public bool Start(ArcadeCabinet cabinet)
    {
        LastStartFailure = string.Empty;
        // Only one session runs across all cabinets, so a second start fails even on a free
        // cabinet.
        if (IsPlaying || cabinet.IsOccupied)
        {
            LastStartFailure = "MACHINE IN USE";
            return false;
        }

        if (!_games.TryCreate(cabinet.GameId, out var game) || game == null)
        {
            LastStartFailure = "MACHINE IS NOT READY";
            MelonLogger.Error($"No arcade game runtime is registered for '{cabinet.GameId}'.");
            return false;
        }

        var money = NetworkSingleton<MoneyManager>.Instance;
        if (money == null)
        {
            LastStartFailure = "CASH SYSTEM NOT READY — TRY AGAIN";
            // A created game is disposed on each early return.
            game.Dispose();
            return false;
        }

        var balance = money.cashBalance;
        // The small tolerance lets a balance a hair under the price through: 9.9995 + 0.001 =
        // 10.0005 passes, while 9.99 fails.
        if (balance + 0.001f < PlayPrice)
        {
            LastStartFailure = $"NOT ENOUGH CASH — ${balance:0.00} AVAILABLE";
            game.Dispose();
            return false;
        }

        var charged = false;
        try
        {
            // The game starts before money is taken, so a throw in Initialize or Start reaches the
            // catch with charged still false and costs nothing.
            game.Initialize();
            game.Start();
            money.ChangeCashBalance(-PlayPrice, visualizeChange: true, playCashSound: true);
            charged = true;

            // Renderer.material gives this renderer its own material instance in Unity, so the
            // texture swaps touch only this cabinet's screen.
            _screenMaterial = cabinet.ScreenRenderer.material;
            CaptureOriginalScreen(_screenMaterial);
            ApplyTexture(_screenMaterial, game.ScreenTexture);

            cabinet.IsOccupied = true;
            _activeCabinet = cabinet;
            _activeGame = game;
            // Matching is by cabinet Id for TV and PACMAN and by GameId for the Doom and pinball
            // games.
            if (cabinet.Id.Equals("TV", StringComparison.OrdinalIgnoreCase) ||
                cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase) ||
                cabinet.GameId.Equals("doom1", StringComparison.OrdinalIgnoreCase) ||
                cabinet.GameId.Equals("doom2", StringComparison.OrdinalIgnoreCase) ||
                cabinet.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase))
            {
                _tvView.Enter(cabinet);
            }
            MelonLogger.Msg(
                $"Started {game.DisplayName} on cabinet {cabinet.Id} after a ${PlayPrice:0.00} cash payment.");
            return true;
        }
        catch (Exception exception)
        {
            // A throw after the charge, such as during screen setup, refunds the same amount
            // without the cash sound.
            if (charged)
            {
                try
                {
                    money.ChangeCashBalance(PlayPrice, visualizeChange: true, playCashSound: false);
                    LastStartFailure = "MACHINE COULD NOT START — $10 REFUNDED";
                }
                catch (Exception refundException)
                {
                    LastStartFailure = "MACHINE COULD NOT START — CHECK CASH BALANCE";
                    MelonLogger.Error($"Failed to refund arcade payment: {refundException}");
                }
            }
            else
                LastStartFailure = "MACHINE COULD NOT START — NO CHARGE";

            MelonLogger.Error($"Failed to start cabinet {cabinet.Id}: {exception}");
            // A game already made active ends through Stop, which also frees the cabinet and
            // restores its screen. Stop on a partly started game may throw; it is ignored.
            if (_activeGame == game)
            {
                try { Stop(); } catch { }
                return false;
            }
            try { game.Stop(); } catch { }
            game.Dispose();
            return false;
        }
    }

    public void Tick(float deltaTime)
    {
        if (_activeGame == null)
            return;

        _tvView.Tick();
        _activeGame.Tick(deltaTime);

        // The texture is reapplied every frame because the game may hand back a different texture
        // object.
        if (_screenMaterial != null)
            ApplyTexture(_screenMaterial, _activeGame.ScreenTexture);

        // Escape is checked after the game's tick, so the game still runs its last frame.
        if (Input.GetKeyDown(KeyCode.Escape))
            Stop();
    }

    public void Stop()
    {
        if (_activeGame == null)
            return;

        try
        {
            // The finally block runs cleanup even when the game's Stop throws; that exception
            // still propagates afterwards.
            _activeGame.Stop();
        }
        finally
        {
            _tvView.Exit();
            RestoreOriginalScreen();
            _activeGame.Dispose();
            _activeGame = null;
            if (_activeCabinet != null)
                _activeCabinet.IsOccupied = false;
            _activeCabinet = null;
            _screenMaterial = null;
            _originalBaseMap = null;
            _originalMainTexture = null;
            _originalEmissionMap = null;
            MelonLogger.Msg("Arcade session ended.");
        }
    }

    private void CaptureOriginalScreen(Material material)
    {
        // Each slot is captured only if the shader has it; missing slots are stored as null.
        _originalBaseMap = material.HasProperty("_BaseMap")
            ? material.GetTexture("_BaseMap") : null;
        _originalMainTexture = material.HasProperty("_MainTex")
            ? material.GetTexture("_MainTex") : null;
        _originalEmissionMap = material.HasProperty("_EmissionMap")
            ? material.GetTexture("_EmissionMap") : null;
    }

    private void RestoreOriginalScreen()
    {
        if (_screenMaterial == null)
            return;

        if (_screenMaterial.HasProperty("_BaseMap"))
            _screenMaterial.SetTexture("_BaseMap", _originalBaseMap);
        if (_screenMaterial.HasProperty("_MainTex"))
            _screenMaterial.SetTexture("_MainTex", _originalMainTexture);
        if (_screenMaterial.HasProperty("_EmissionMap"))
            _screenMaterial.SetTexture("_EmissionMap", _originalEmissionMap);
    }

    private static void ApplyTexture(Material material, Texture? texture)
    {
        // A null texture keeps whatever the screen currently shows.
        if (texture == null)
            return;

        if (material.HasProperty("_BaseMap"))
            material.SetTexture("_BaseMap", texture);
        if (material.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", texture);
        if (material.HasProperty("_EmissionMap"))
        {
            material.SetTexture("_EmissionMap", texture);
            // The emission keyword is enabled so the shader uses the emission map just assigned.
            material.EnableKeyword("_EMISSION");
        }
    }

    public void Dispose()
    {
        // Exit is called again after Stop so the TV view is left even when no game was active.
        Stop();
        _tvView.Exit();
    }
}
