namespace PoliceResponseOverhaul
{
    /// <summary>Heat tier by wanted stars: (HeatTier)stars for 0..6. Medium, Dangerous, Critical and Wanted name the same tiers as other code reads them.</summary>
    public enum HeatTier
    {
        Calm = 0,
        Wanted = 1,
        Medium = 2,
        Siege = 3,
        Dangerous = 3,
        Raid = 4,
        Critical = 4,
        CityHunt = 5,
        Manhunt = 6,
    }

    /// <summary>A player's wanted phase: not wanted, police searching, or police in sight and chasing.</summary>
    public enum WantedPhase { Clear = 0, Searching = 1, Chasing = 2 }

    /// <summary>How a response wave behaves: its crew, vehicles and lethality.</summary>
    public enum ResponsePersonality
    {
        Standard, FootSweep, Tactical, Swarm, Aggressive, AllHands, Panic, Understaffed, Relentless,
        K9Unit, RifleTeam, ShotgunTeam, SpecialResponse, Juggernaut, Armored, Riot, Swat,
    }

    /// <summary>An officer's kind: health multiplier and weapon odds.</summary>
    public enum OfficerArchetype { Rookie, Veteran, Enforcer, Marksman, Elite }

    /// <summary>The weapon mix of a response squad.</summary>
    public enum LoadoutTheme { Mixed, Rifles, Shotguns }

    /// <summary>Weapon classes; 2, 3, 5 and 6 are the rifle-class weapons.</summary>
    public enum WeaponClass { Pistol = 0, Shotgun = 1, Rifle = 2, Sniper = 3, Smg = 4, Heavy = 5, Explosive = 6 }
}
