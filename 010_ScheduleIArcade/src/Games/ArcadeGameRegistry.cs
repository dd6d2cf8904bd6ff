using System;
using System.Collections.Generic;

namespace ScheduleIArcade.Games;

/// <summary>Game factories by id; each session gets a fresh game.</summary>
internal sealed class ArcadeGameRegistry
{
    private readonly Dictionary<string, Func<IArcadeGame>> _factories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A later registration under the same id replaces the earlier one.</summary>
    public void Register(string id, Func<IArcadeGame> factory) => _factories[id] = factory;

    public bool TryCreate(string id, out IArcadeGame? game)
    {
        game = null;
        if (string.IsNullOrEmpty(id) || !_factories.TryGetValue(id, out var factory)) return false;
        game = factory();
        return game != null;
    }
}
