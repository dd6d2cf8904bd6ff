using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>A game a cabinet runs: it draws into ScreenTexture, which the session puts on the cabinet screen.</summary>
internal interface IArcadeGame
{
    string Id { get; }
    string DisplayName { get; }
    Texture ScreenTexture { get; }
    void Initialize();
    void Start();
    void Tick(float deltaTime);
    void Stop();
    void Dispose();
}
