using System.Collections.Generic;

namespace TheRegulars.Data
{
    /// <summary>Where a crew's visit stands; the values are the game's own phase numbers, -1 when not known yet.</summary>
    public enum CrewPhase
    {
        Unknown = -1,
        /// <summary>No crew is coming: waiting for the next pick.</summary>
        NotAvailable = 0,
        Quiet = 0,
        DrinkingIn = 0,
        Coming = 1,
        InTown = 2,
    }

    /// <summary>The drugs a crew buys, numbered as the game numbers its drug types.</summary>
    public enum DrugKind { Weed = 0, Meth = 1, Cocaine = 2, Mdma = 3, Shrooms = 4, Heroin = 5 }

    /// <summary>A crew as the game defines it. Read-only.</summary>
    public sealed class CrewInfo
    {
        public string Id;
        public string Name;
        public UnityEngine.Color Color;
        public int BaseBuy;
        public int BuyPerRank;
        public int MaxBuy;
        public MemberInfo Leader;
        public IReadOnlyList<MemberInfo> Members = System.Array.Empty<MemberInfo>();
        public IReadOnlyList<DrugKind> Drugs = System.Array.Empty<DrugKind>();
        public IReadOnlyList<EffectInfo> Effects = System.Array.Empty<EffectInfo>();

        /// <summary>What the crew buys a day at the given rank (a negative rank counts as 0), capped at its maximum.</summary>
        public int OrderPerDay(int rank) => System.Math.Min(System.Math.Max(0, rank) * BuyPerRank + BaseBuy, MaxBuy);
    }
}
