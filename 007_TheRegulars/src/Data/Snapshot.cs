using System;
using System.Collections.Generic;

namespace TheRegulars.Data
{
    /// <summary>Where the crews stand in the current save, as one immutable picture. -1 means unknown.</summary>
    public sealed class Snapshot
    {
        /// <summary>Before the engine is ready, or after it stopped.</summary>
        public static readonly Snapshot Empty = new Snapshot();

        public bool Ready;
        public bool IsHost;
        public int GameDay = -1;
        public int Rank = -1;
        public CrewPhase Phase = CrewPhase.Unknown;
        /// <summary>The crew coming or in town; null while none is.</summary>
        public string ActiveCrewId;
        /// <summary>Sleeps left in the current phase.</summary>
        public int SleepsLeft = -1;
        /// <summary>Chance that a crew is picked tonight (0..1), host only, while waiting.</summary>
        public float ChanceTonight = -1f;
        /// <summary>Sleeps until the nightly picks start (1 = tonight), host only, while waiting.</summary>
        public int SleepsUntilRolls = -1;
        /// <summary>Who may come next, with a weight each.</summary>
        public IReadOnlyList<(string Id, float Weight)> LikelyNext = Array.Empty<(string, float)>();
        /// <summary>What the crew in town buys today, and what is left of it.</summary>
        public int BudgetToday = -1;
        public int BudgetLeftToday = -1;
        /// <summary>Where the crew in town waits.</summary>
        public UnityEngine.Vector3? MeetPoint;
        public IReadOnlyList<string> WantedEffectIds = Array.Empty<string>();
        public IReadOnlyList<string> PausedFeatures = Array.Empty<string>();
        public IReadOnlyList<CrewHistory> History = Array.Empty<CrewHistory>();
    }

    /// <summary>One crew's visits in this save.</summary>
    public sealed class CrewHistory
    {
        public string CrewId;
        public int Visits;
        /// <summary>Nights since the crew last left; -1 when unknown.</summary>
        public int NightsSinceVisit = -1;
    }

    /// <summary>A completed deal with a crew.</summary>
    public sealed class DealInfo
    {
        public string CrewId;
        public long Cash;
        public int Units;
        /// <summary>The local player made the deal.</summary>
        public bool BySelf;
    }

    /// <summary>What an action did, in words for the player.</summary>
    public sealed class ActionResult
    {
        public bool Ok;
        public string Message;

        public static ActionResult Fail(string message) => new ActionResult { Ok = false, Message = message };
        public static ActionResult Success(string message) => new ActionResult { Ok = true, Message = message };
    }
}
