using UnityEngine;

namespace ScheduleIArcade.Models;

/// <summary>One playable machine found in the room: its root, its screen and the game it runs.</summary>
internal sealed class ArcadeCabinet
{
    public ArcadeCabinet(string id, GameObject root, Renderer screen, string gameId)
    {
        Id = id;
        Root = root;
        ScreenRenderer = screen;
        GameId = gameId;
    }

    public string Id { get; }
    public string GameId { get; }
    public GameObject Root { get; }
    public Renderer ScreenRenderer { get; }
    public bool IsOccupied { get; set; }
}
