/*
 * Registers the mod's MelonLoader preference categories and typed entries, keeps them in public
 * static fields for the rest of the mod to read, and then persists them. Initialize has to run
 * first: until it does, every field is null. It creates the categories, then the entries, and then
 * rewrites some stored values that exactly match older defaults to the current defaults. The final
 * save writes those rewritten values back to the preferences file.
 */
using MelonLoader;

namespace PoliceResponseOverhaul.Config;

/// <summary>
/// Only Initialize fills these fields, and the class keeps no other state. An entry's current value
/// is read through its Value property, so a change made at runtime is seen by the next read.
/// </summary>
public static class ModConfig
{
    /// <summary>
    /// Each category's first CreateCategory argument is the section identifier in the preferences
    /// file, and the second is the display name. Renaming an identifier starts a fresh section, so
    /// values saved under the old one are no longer loaded.
    /// </summary>
    public static MelonPreferences_Category General;
    public static MelonPreferences_Category Ambient;
    public static MelonPreferences_Category Heat;
    public static MelonPreferences_Category Response;
    public static MelonPreferences_Category Loadout;
    public static MelonPreferences_Category Armor;
    public static MelonPreferences_Category Cartel;
    public static MelonPreferences_Category World;
    public static MelonPreferences_Category Tactics;

    /// <summary>
    /// The entry identifier string, not the field name, is the key in the file. This field is
    /// stored under "SteamLobbySync".
    /// </summary>
    public static MelonPreferences_Entry<bool> Enabled;
    public static MelonPreferences_Entry<bool> DebugLogging;
    public static MelonPreferences_Entry<bool> F6WaypointHelper;
    public static MelonPreferences_Entry<bool> SteamLobbySyncEnabled;

    /// <summary>
    /// Ambient patrol toggles and squad sizes. Nothing here checks that VanillaMinMembers is at
    /// most VanillaMaxMembers, or that either value is positive.
    /// </summary>
    public static MelonPreferences_Entry<bool> ExtraFootPatrols;
    public static MelonPreferences_Entry<bool> ExtraVehiclePatrols;
    public static MelonPreferences_Entry<bool> ExtraSentries;
    public static MelonPreferences_Entry<bool> ExtraCheckpointStaffing;
    public static MelonPreferences_Entry<bool> CloneVanillaFootPatrols;
    public static MelonPreferences_Entry<bool> AmbientMoreGuns;
    public static MelonPreferences_Entry<int> VanillaMinMembers;
    public static MelonPreferences_Entry<int> VanillaMaxMembers;
    public static MelonPreferences_Entry<int> HeatMaxMembers;
    public static MelonPreferences_Entry<bool> ScaleLawIntensity;

    /// <summary>
    /// Wanted-level tuning. The decay step and surge window are in seconds; the surge death count
    /// and daily cap are whole counts.
    /// </summary>
    public static MelonPreferences_Entry<float> HeatDecayStepSeconds;
    public static MelonPreferences_Entry<int> KillStreakSurgeDeaths;
    public static MelonPreferences_Entry<float> KillStreakSurgeWindowSeconds;
    public static MelonPreferences_Entry<int> DailyKillCap;
    public static MelonPreferences_Entry<bool> ResetStreakOnDeath;
    public static MelonPreferences_Entry<bool> PersistDailyKillsUntilRollover;
    public static MelonPreferences_Entry<bool> JuggernautsEnabled;

    /// <summary>
    /// Response-wave tuning. The two chance entries are fractions from 0 to 1 by their defaults,
    /// but this class does not clamp them.
    /// </summary>
    public static MelonPreferences_Entry<int> DeathsPerVehicleResponse;
    public static MelonPreferences_Entry<int> MaxPatrolsPerResponse;
    public static MelonPreferences_Entry<int> MaxPendingVehicleResponses;
    public static MelonPreferences_Entry<int> OfficersPerCruiser;
    public static MelonPreferences_Entry<float> PatrolStaggerMinSeconds;
    public static MelonPreferences_Entry<float> PatrolStaggerMaxSeconds;
    public static MelonPreferences_Entry<float> DelayedWaveChance;
    public static MelonPreferences_Entry<float> LateCalmWaveChance;
    public static MelonPreferences_Entry<int> MaxConcurrentResponseCars;
    public static MelonPreferences_Entry<float> WaveGapSeconds;
    public static MelonPreferences_Entry<int> ReserveOfficers;

    /// <summary>
    /// Weapon roll chances are stored as fractions. The entry descriptions give the roll order:
    /// rifle, then sniper, then shotgun, then SMG.
    /// </summary>
    public static MelonPreferences_Entry<float> RifleChanceNormal;
    public static MelonPreferences_Entry<float> RifleChanceTactical;
    public static MelonPreferences_Entry<float> SniperChanceNormal;
    public static MelonPreferences_Entry<float> SniperChanceTactical;
    public static MelonPreferences_Entry<float> MinigunChanceElite;
    public static MelonPreferences_Entry<float> MinigunChancePanic;
    public static MelonPreferences_Entry<float> EliteOfficerChance;
    /// <summary>
    /// Weapon id strings are stored as typed and are not checked here against any item list.
    /// </summary>
    public static MelonPreferences_Entry<string> VanillaPistolId;
    public static MelonPreferences_Entry<string> VanillaShotgunId;
    public static MelonPreferences_Entry<float> ShotgunChanceNormal;
    public static MelonPreferences_Entry<float> ShotgunChanceEnforcer;
    public static MelonPreferences_Entry<float> SmgChanceNormal;
    public static MelonPreferences_Entry<float> SmgChanceEnforcer;
    public static MelonPreferences_Entry<string> RifleIds;
    public static MelonPreferences_Entry<string> HeavyIds;
    public static MelonPreferences_Entry<string> SmgIds;
    public static MelonPreferences_Entry<string> SniperIds;
    public static MelonPreferences_Entry<string> RpgIds;

    /// <summary>
    /// ArmorPrice and ArmorDamageMultiplier are floats with defaults of 12500 and 0.5. No range
    /// check happens here.
    /// </summary>
    public static MelonPreferences_Entry<bool> ArmorEnabled;
    public static MelonPreferences_Entry<string> ArmorItemId;
    public static MelonPreferences_Entry<string> ArmorItemName;
    public static MelonPreferences_Entry<float> ArmorPrice;
    public static MelonPreferences_Entry<float> ArmorDamageMultiplier;
    public static MelonPreferences_Entry<string> ArmorShopName;
    public static MelonPreferences_Entry<string> OfficerArmorClothingId;

    /// <summary>
    /// Cartel escalation settings. FinalResponseInterval and FinalResponseTiers are plain integers
    /// with defaults of 10 and 5.
    /// </summary>
    public static MelonPreferences_Entry<bool> FinalResponseEnabled;
    public static MelonPreferences_Entry<int> FinalResponseInterval;
    public static MelonPreferences_Entry<int> FinalResponseTiers;
    public static MelonPreferences_Entry<bool> CartelInfluenceBump;

    /// <summary>
    /// On/off switches for world behaviour, plus one fractional chance, K9FootChance.
    /// </summary>
    public static MelonPreferences_Entry<bool> CivilianRadio;
    public static MelonPreferences_Entry<bool> BodySearchScaling;
    public static MelonPreferences_Entry<bool> LethalOnPanic;
    public static MelonPreferences_Entry<bool> PoliceChatter;
    public static MelonPreferences_Entry<bool> HardCurfewOnPanic;
    public static MelonPreferences_Entry<bool> HeatHud;
    public static MelonPreferences_Entry<bool> StuckRecovery;
    public static MelonPreferences_Entry<bool> K9Enabled;
    public static MelonPreferences_Entry<float> K9FootChance;

    /// <summary>
    /// Distances in this group are in meters, following the entry descriptions.
    /// </summary>
    public static MelonPreferences_Entry<float> CuffRange;
    public static MelonPreferences_Entry<float> HoldGroundMin;
    public static MelonPreferences_Entry<float> IdealRangePistol;
    public static MelonPreferences_Entry<float> IdealRangeSmg;
    public static MelonPreferences_Entry<float> IdealRangeShotgun;
    public static MelonPreferences_Entry<float> IdealRangeRifle;
    public static MelonPreferences_Entry<float> IdealRangeSniper;
    public static MelonPreferences_Entry<float> IdealRangeHeavy;
    public static MelonPreferences_Entry<float> IdealRangeExplosive;

    /// <summary>
    /// Per-weapon-class upper shoot ranges, one for each of the seven classes used by the
    /// IdealRange group.
    /// </summary>
    public static MelonPreferences_Entry<float> MaxUsePistol;
    public static MelonPreferences_Entry<float> MaxUseSmg;
    public static MelonPreferences_Entry<float> MaxUseShotgun;
    public static MelonPreferences_Entry<float> MaxUseRifle;
    public static MelonPreferences_Entry<float> MaxUseSniper;
    public static MelonPreferences_Entry<float> MaxUseHeavy;
    public static MelonPreferences_Entry<float> MaxUseExplosive;

    /// <summary>
    /// Per-weapon-class lower shoot ranges. With the defaults, each minimum is below its class's
    /// maximum (pistol 0.8 to 14, sniper 3 to 28), but nothing here enforces that.
    /// </summary>
    public static MelonPreferences_Entry<float> MinUsePistol;
    public static MelonPreferences_Entry<float> MinUseSmg;
    public static MelonPreferences_Entry<float> MinUseShotgun;
    public static MelonPreferences_Entry<float> MinUseRifle;
    public static MelonPreferences_Entry<float> MinUseSniper;
    public static MelonPreferences_Entry<float> MinUseHeavy;
    public static MelonPreferences_Entry<float> MinUseExplosive;

    /// <summary>
    /// Per-weapon-class minimum seconds between shots. For example, 0.22 for an SMG allows at most
    /// about 4.5 shots per second.
    /// </summary>
    public static MelonPreferences_Entry<float> ShotIntervalPistol;
    public static MelonPreferences_Entry<float> ShotIntervalSmg;
    public static MelonPreferences_Entry<float> ShotIntervalShotgun;
    public static MelonPreferences_Entry<float> ShotIntervalRifle;
    public static MelonPreferences_Entry<float> ShotIntervalSniper;
    public static MelonPreferences_Entry<float> ShotIntervalHeavy;
    public static MelonPreferences_Entry<float> ShotIntervalExplosive;

    /// <summary>
    /// The defaults give a local-alert radius that runs from 80 to 120 m. Nothing here enforces
    /// that the minimum stays at or below the maximum.
    /// </summary>
    public static MelonPreferences_Entry<float> LocalAlertMinRadius;
    public static MelonPreferences_Entry<float> LocalAlertMaxRadius;
    public static MelonPreferences_Entry<int> LocalAlertMaxCops;

    public static void Initialize()
    {
        // Categories must exist before any entry is created on them, because every CreateEntry
        // below is called on one of these objects.
        General = MelonPreferences.CreateCategory("PoliceResponseOverhaul_General", "Police Response Overhaul - General");
        Ambient = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Ambient", "Police Response Overhaul - Ambient");
        Heat = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Heat", "Police Response Overhaul - Wanted Level");
        Response = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Response", "Police Response Overhaul - Response");
        Loadout = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Loadout", "Police Response Overhaul - Loadout");
        Armor = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Armor", "Police Response Overhaul - Armor");
        Cartel = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Cartel", "Police Response Overhaul - Cartel");
        World = MelonPreferences.CreateCategory("PoliceResponseOverhaul_World", "Police Response Overhaul - World");
        Tactics = MelonPreferences.CreateCategory("PoliceResponseOverhaul_Tactics", "Police Response Overhaul - Combat Tactics");

        // CreateEntry uses the second argument only when the preferences file has no stored value
        // for that key. If a value is already saved, the entry loads it instead, which is why the
        // ReplaceIf migrations below are needed.
        Enabled = General.CreateEntry("Enabled", true);
        DebugLogging = General.CreateEntry("DebugLogging", false);
        F6WaypointHelper = General.CreateEntry("F6WaypointHelper", true);
        // The description text is written into the preferences file next to the value. It
        // documents the setting but does not affect behaviour.
        SteamLobbySyncEnabled = General.CreateEntry(
            "SteamLobbySync", true,
            description: "If SteamNetworkLib is installed, publish each player's wanted stars to the Steam lobby. Each client draws their own stars. Lobby keys only — does not pump P2P (safe with K9 Patrol).");

        ExtraFootPatrols = Ambient.CreateEntry("ExtraFootPatrols", true);
        ExtraVehiclePatrols = Ambient.CreateEntry("ExtraVehiclePatrols", true);
        ExtraSentries = Ambient.CreateEntry("ExtraSentries", true);
        ExtraCheckpointStaffing = Ambient.CreateEntry("ExtraCheckpointStaffing", false);
        CloneVanillaFootPatrols = Ambient.CreateEntry("CloneVanillaFootPatrols", true);
        AmbientMoreGuns = Ambient.CreateEntry(
            "AmbientMoreGuns", true,
            description: "Let cloned / street foot patrols roll More Guns weapons (AK, SMG, sniper, etc.) instead of only vanilla pistols/shotguns. Needs More Guns installed.");
        // Defaults of 1, 2 and 3. HeatMaxMembers defaults higher than VanillaMaxMembers, but the
        // code does not require that ordering.
        VanillaMinMembers = Ambient.CreateEntry("VanillaMinMembers", 1);
        VanillaMaxMembers = Ambient.CreateEntry("VanillaMaxMembers", 2);
        HeatMaxMembers = Ambient.CreateEntry("HeatMaxMembers", 3);
        ScaleLawIntensity = Ambient.CreateEntry("ScaleLawIntensity", true);

        HeatDecayStepSeconds = Heat.CreateEntry("HeatDecayStepSeconds", 45f);
        KillStreakSurgeDeaths = Heat.CreateEntry("KillStreakSurgeDeaths", 2);
        KillStreakSurgeWindowSeconds = Heat.CreateEntry("KillStreakSurgeWindowSeconds", 30f);
        DailyKillCap = Heat.CreateEntry("DailyKillCap", 50);
        ResetStreakOnDeath = Heat.CreateEntry("ResetStreakOnDeath", true);
        PersistDailyKillsUntilRollover = Heat.CreateEntry("PersistDailyKillsUntilRollover", true);
        JuggernautsEnabled = Heat.CreateEntry(
            "JuggernautsEnabled", true,
            description: "Allow a 6th gold star after a serious 5★ fight. 6★ sends a squad of 4: minigun juggernauts replace rifle escorts as you kill them (1+3, then 2+2, 3+1, then 4). At four juggernauts, one carries an RPG. Juggernauts toss smoke.");

        DeathsPerVehicleResponse = Response.CreateEntry("DeathsPerVehicleResponse", 1);
        MaxPatrolsPerResponse = Response.CreateEntry("MaxPatrolsPerResponse", 6);
        MaxPendingVehicleResponses = Response.CreateEntry("MaxPendingVehicleResponses", 6);
        OfficersPerCruiser = Response.CreateEntry("OfficersPerCruiser", 2);
        // Defaults of 0.15 s and 0.7 s. Nothing here checks that the minimum is at most the
        // maximum.
        PatrolStaggerMinSeconds = Response.CreateEntry("PatrolStaggerMinSeconds", 0.15f);
        PatrolStaggerMaxSeconds = Response.CreateEntry("PatrolStaggerMaxSeconds", 0.7f);
        DelayedWaveChance = Response.CreateEntry(
            "DelayedWaveChance", 0.65f,
            description: "Chance a kill also queues a follow-up wave. Applies from 1★.");
        // This must follow CreateEntry; otherwise ReplaceIf sees a null entry and quietly does
        // nothing. A saved 0.55 becomes 0.65, and any other saved value, such as 0.4, is kept.
        ReplaceIf(DelayedWaveChance, 0.55f, 0.65f);
        LateCalmWaveChance = Response.CreateEntry("LateCalmWaveChance", 0.22f);
        // The description gives a range of 1 to 3, but the entry is not clamped here. A stored 0
        // or 10 loads unchanged.
        MaxConcurrentResponseCars = Response.CreateEntry(
            "MaxConcurrentResponseCars", 2,
            description: "Cap on response cars in the street at once (1-3).");
        WaveGapSeconds = Response.CreateEntry(
            "WaveGapSeconds", 12f,
            description: "Base seconds between backup waves. Higher stars cut this further (down to ~3.5s at 5★).");
        // Two separate old defaults both map to 12. The two calls can run in either order, because
        // 12 matches neither 45 nor 18. A saved 45 or 18 becomes 12, while a saved 30 stays 30.
        ReplaceIf(WaveGapSeconds, 45f, 12f);
        ReplaceIf(WaveGapSeconds, 18f, 12f);
        // Default of 8. This is an int entry, so the float-only ReplaceIf cannot migrate it.
        ReserveOfficers = Response.CreateEntry("ReserveOfficers", 8);

        RifleChanceNormal = Loadout.CreateEntry(
            "RifleChanceNormal", 0.38f,
            description: "Chance a mixed-crew officer gets a rifle. Needs More Guns. Dedicated rifle SWAT teams ignore this.");
        RifleChanceTactical = Loadout.CreateEntry(
            "RifleChanceTactical", 0.55f,
            description: "Rifle chance on tactical / panic mixed waves. Dedicated rifle teams ignore this.");
        SniperChanceNormal = Loadout.CreateEntry(
            "SniperChanceNormal", 0.38f,
            description: "Chance a mixed-crew officer gets a sniper after the rifle roll fails. Needs More Guns.");
        SniperChanceTactical = Loadout.CreateEntry(
            "SniperChanceTactical", 0.55f,
            description: "Sniper chance on tactical / panic mixed waves. Needs More Guns.");
        // These three chances carry no description and have no migration.
        MinigunChanceElite = Loadout.CreateEntry("MinigunChanceElite", 0.15f);
        MinigunChancePanic = Loadout.CreateEntry("MinigunChancePanic", 0.08f);
        EliteOfficerChance = Loadout.CreateEntry("EliteOfficerChance", 0.08f);
        // The default pistol id is "m1911". Unlike the chance entries, string ids are never
        // rewritten on load.
        VanillaPistolId = Loadout.CreateEntry("VanillaPistolId", "m1911");
        VanillaShotgunId = Loadout.CreateEntry(
            "VanillaShotgunId", "PumpShotgun",
            description: "Vanilla pump shotgun avatar id (Avatar/Equippables/PumpShotgun).");
        ShotgunChanceNormal = Loadout.CreateEntry(
            "ShotgunChanceNormal", 0.38f,
            description: "Chance a mixed-crew officer gets a shotgun after rifle/sniper rolls fail.");
        ShotgunChanceEnforcer = Loadout.CreateEntry(
            "ShotgunChanceEnforcer", 0.58f,
            description: "Shotgun chance for Enforcer archetypes on mixed crews. Shotgun SWAT teams ignore this.");
        SmgChanceNormal = Loadout.CreateEntry(
            "SmgChanceNormal", 0.38f,
            description: "Chance a mixed-crew officer gets an SMG after shotgun roll fails. Needs More Guns.");
        SmgChanceEnforcer = Loadout.CreateEntry(
            "SmgChanceEnforcer", 0.58f,
            description: "SMG chance for Enforcer archetypes on mixed crews. Needs More Guns.");
        // The call sits after all six chance entries it touches have been created. Moved above
        // them, every ReplaceIf would see null and skip its migration without any error. The id
        // entries created below are not part of it.
        MigrateOldLoadoutDefaults();
        // Single-id defaults, even though the entry names are plural. This class does not parse
        // these strings any further.
        RifleIds = Loadout.CreateEntry("RifleIds", "ak47");
        HeavyIds = Loadout.CreateEntry("HeavyIds", "minigun");
        SmgIds = Loadout.CreateEntry(
            "SmgIds", "smg",
            description: "More Guns SMG id for mixed crews and shotgun-style rush teams.");
        SniperIds = Loadout.CreateEntry(
            "SniperIds", "sniper",
            description: "More Guns sniper id for mixed crews and marksman / rifle teams.");
        RpgIds = Loadout.CreateEntry(
            "RpgIds", "rpg",
            description: "More Guns RPG id. One juggernaut gets this when the squad reaches four.");

        // Armor settings, including the shop and item names, are stored as given. They are not
        // checked against the game here.
        ArmorEnabled = Armor.CreateEntry("ArmorEnabled", true);
        ArmorItemId = Armor.CreateEntry("ArmorItemId", "pro_bodyarmor");
        ArmorItemName = Armor.CreateEntry("ArmorItemName", "Body Armor");
        ArmorPrice = Armor.CreateEntry("ArmorPrice", 12500f);
        ArmorDamageMultiplier = Armor.CreateEntry("ArmorDamageMultiplier", 0.5f);
        ArmorShopName = Armor.CreateEntry("ArmorShopName", "Thrifty Threads");
        // The description names "vest" as the fallback id. That fallback is not applied in this
        // class.
        OfficerArmorClothingId = Armor.CreateEntry(
            "OfficerArmorClothingId", "tacticalvest",
            description: "Vanilla clothing id worn by armored police (Thrifty Threads Tactical Vest). Fallback is vest.");

        // Defaults turn the final response on with an interval of 10 and 5 tiers.
        // CartelInfluenceBump is off by default.
        FinalResponseEnabled = Cartel.CreateEntry("FinalResponseEnabled", true);
        FinalResponseInterval = Cartel.CreateEntry("FinalResponseInterval", 10);
        FinalResponseTiers = Cartel.CreateEntry("FinalResponseTiers", 5);
        CartelInfluenceBump = Cartel.CreateEntry("CartelInfluenceBump", false);

        // Of these switches, only HardCurfewOnPanic defaults to off.
        CivilianRadio = World.CreateEntry("CivilianRadio", true);
        BodySearchScaling = World.CreateEntry("BodySearchScaling", true);
        LethalOnPanic = World.CreateEntry("LethalOnPanic", true);
        PoliceChatter = World.CreateEntry("PoliceChatter", true);
        HardCurfewOnPanic = World.CreateEntry("HardCurfewOnPanic", false);
        HeatHud = World.CreateEntry(
            "HeatHud", true,
            description: "Draw GTA-style wanted stars in the top-right for the local player. Solid white while you are being chased, flashing while cops search, hidden when you are no longer wanted.");
        StuckRecovery = World.CreateEntry("StuckRecovery", true);
        K9Enabled = World.CreateEntry(
            "K9Enabled", true,
            description: "If K9 Patrol is installed, attach dogs to K9 and some foot response officers. Does nothing without that mod.");
        K9FootChance = World.CreateEntry(
            "K9FootChance", 0.6f,
            description: "Chance each foot response officer gets a K9. Already-paired patrol dogs are kept. A K9 in a car takes a seat and stays inside.");

        // Default of 2.75 m. HoldGroundMin defaults to 2.2 m, which is below every IdealRange
        // default, the smallest of which is 3.5 m.
        CuffRange = Tactics.CreateEntry(
            "CuffRange", 2.75f,
            description: "Meters — any pursuing officer this close builds arrest progress (vanilla default).");
        HoldGroundMin = Tactics.CreateEntry(
            "HoldGroundMin", 2.2f,
            description: "When the player closes inside IdealRange, cops hold at least this far instead of running away.");
        IdealRangePistol = Tactics.CreateEntry(
            "IdealRangePistol", 3.5f,
            description: "Preferred stand-off distance (m) with a pistol.");
        // Only the pistol entry carries a description. The rest of the group share its meaning and
        // differ only by weapon class.
        IdealRangeSmg = Tactics.CreateEntry("IdealRangeSmg", 4f);
        IdealRangeShotgun = Tactics.CreateEntry("IdealRangeShotgun", 3.5f);
        IdealRangeRifle = Tactics.CreateEntry("IdealRangeRifle", 5.5f);
        IdealRangeSniper = Tactics.CreateEntry("IdealRangeSniper", 7.5f);
        IdealRangeHeavy = Tactics.CreateEntry("IdealRangeHeavy", 5.5f);
        IdealRangeExplosive = Tactics.CreateEntry("IdealRangeExplosive", 6.5f);

        // Default of 14 m, which is the longest pistol shot range the settings allow before
        // remapping.
        MaxUsePistol = Tactics.CreateEntry(
            "MaxUsePistol", 14f,
            description: "Max AI shoot range (m) for pistols when remapped guns are too low.");
        MaxUseSmg = Tactics.CreateEntry("MaxUseSmg", 15f);
        MaxUseShotgun = Tactics.CreateEntry("MaxUseShotgun", 12f);
        MaxUseRifle = Tactics.CreateEntry("MaxUseRifle", 22f);
        MaxUseSniper = Tactics.CreateEntry("MaxUseSniper", 28f);
        MaxUseHeavy = Tactics.CreateEntry("MaxUseHeavy", 20f);
        MaxUseExplosive = Tactics.CreateEntry("MaxUseExplosive", 26f);

        // The description applies to the whole MinUse group. The lower bounds run from 0.8 m for
        // pistols to 4 m for explosives.
        MinUsePistol = Tactics.CreateEntry("MinUsePistol", 0.8f, description: "Min AI shoot range (m).");
        MinUseSmg = Tactics.CreateEntry("MinUseSmg", 1.2f);
        MinUseShotgun = Tactics.CreateEntry("MinUseShotgun", 1f);
        MinUseRifle = Tactics.CreateEntry("MinUseRifle", 1.5f);
        MinUseSniper = Tactics.CreateEntry("MinUseSniper", 3f);
        MinUseHeavy = Tactics.CreateEntry("MinUseHeavy", 2f);
        MinUseExplosive = Tactics.CreateEntry("MinUseExplosive", 4f);

        // Defaults run from 0.22 s (SMG) to 1.35 s (explosive). A value of 0 would impose no gap
        // between shots.
        ShotIntervalPistol = Tactics.CreateEntry("ShotIntervalPistol", 0.32f, description: "Minimum seconds between shots for police pistols.");
        ShotIntervalSmg = Tactics.CreateEntry("ShotIntervalSmg", 0.22f);
        ShotIntervalShotgun = Tactics.CreateEntry("ShotIntervalShotgun", 0.55f);
        ShotIntervalRifle = Tactics.CreateEntry("ShotIntervalRifle", 0.62f);
        ShotIntervalSniper = Tactics.CreateEntry("ShotIntervalSniper", 0.95f);
        ShotIntervalHeavy = Tactics.CreateEntry("ShotIntervalHeavy", 0.38f);
        ShotIntervalExplosive = Tactics.CreateEntry("ShotIntervalExplosive", 1.35f);

        // Per the description, the radius grows from this value at low stars toward
        // LocalAlertMaxRadius at high stars. That interpolation is not done in this class.
        LocalAlertMinRadius = Tactics.CreateEntry(
            "LocalAlertMinRadius", 80f,
            description: "Meters — ambient street cops start getting drafted into the chase within this radius at low stars.");
        LocalAlertMaxRadius = Tactics.CreateEntry(
            "LocalAlertMaxRadius", 120f,
            description: "Meters — max radius for ambient local alerts at high stars. Response cars still handle longer range.");
        // Default of 2. The description says this cap applies to drafted street cops only, not to
        // response car waves.
        LocalAlertMaxCops = Tactics.CreateEntry(
            "LocalAlertMaxCops", 2,
            description: "Max ambient street cops pulled into a chase at once (does not block response car waves).");

        // Writes every category to disk, including values changed by ReplaceIf. After that, the
        // stored value no longer equals the old default, so the same migration does not fire
        // again. A value that is later set back to an old default by hand is rewritten again on
        // the next launch.
        MelonPreferences.Save();
    }

    /// <summary>
    /// Each line pairs an earlier default with the current one for a single entry.
    /// RifleChanceNormal and RifleChanceTactical each have two earlier defaults, and both map to
    /// the same new value. For example, a saved RifleChanceNormal of 0.6 or 0.18 becomes 0.38,
    /// while 0.5 is kept.
    /// </summary>
    private static void MigrateOldLoadoutDefaults()
    {
        ReplaceIf(RifleChanceNormal, 0.6f, 0.38f);
        ReplaceIf(RifleChanceNormal, 0.18f, 0.38f);
        ReplaceIf(RifleChanceTactical, 1f, 0.55f);
        ReplaceIf(RifleChanceTactical, 0.35f, 0.55f);
        ReplaceIf(ShotgunChanceNormal, 0.55f, 0.38f);
        ReplaceIf(ShotgunChanceEnforcer, 0.8f, 0.58f);
    }

    /// <summary>
    /// Swaps a stored float for a new value only when it equals the old default within 0.0001. Any
    /// other value is left untouched, so a user's own setting survives. The method works only on
    /// float entries.
    /// </summary>
    private static void ReplaceIf(MelonPreferences_Entry<float> entry, float oldDefault, float next)
    {
        // The entry is null if this is called before its CreateEntry has run. In that case the
        // method returns without making a change.
        if (entry == null) return;
        var v = entry.Value;
        // The comparison uses an exclusive window of plus or minus 0.0001 rather than ==, because
        // a float read back from the file may differ slightly from the literal. For example, with
        // 0.6 as the old default, a stored 0.60000002 matches, while 0.6002 and 0.61 do not.
        if (v > oldDefault - 0.0001f && v < oldDefault + 0.0001f)
            entry.Value = next;
    }
}
