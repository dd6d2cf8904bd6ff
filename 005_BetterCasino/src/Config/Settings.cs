/*
 * Declares the mod's preferences in one MelonLoader category and relays every value change. Init
 * must run before any entry or the category is used, since all of them stay null until then. Each
 * entry is made through Create, which hooks its change notification so that a change raises
 * Changed with that entry and then requests a UI refresh from ModManagerBridge.
 */
using MelonLoader;

namespace BetterCasino.Config;

/// <summary>
/// The mod's preferences, kept by MelonLoader in UserData/MelonPreferences.cfg under [BetterCasino].
/// </summary>
public static class Settings
{
    /// <summary>
    /// Set by Init. Create depends on it, which is why Init makes the category before any entry.
    /// </summary>
    private static MelonPreferences_Category _category = null!;

    /// <summary>
    /// Raised with the entry whose value changed. Features compare it by reference.
    /// </summary>
    public static event Action<MelonPreferences_Entry>? Changed;

    /// <summary>
    /// Each entry takes its saved value when the config already holds one, else the default given
    /// in Init.
    /// </summary>
    public static MelonPreferences_Entry<bool> AlwaysOpen { get; private set; } = null!;
    public static MelonPreferences_Entry<bool> Safehouse { get; private set; } = null!;
    public static MelonPreferences_Entry<bool> SignChanger { get; private set; } = null!;
    public static MelonPreferences_Entry<string> SignText { get; private set; } = null!;
    public static MelonPreferences_Entry<bool> SlotMachines { get; private set; } = null!;
    public static MelonPreferences_Entry<bool> FreePlay { get; private set; } = null!;
    /// <summary>
    /// The slot, Blackjack and Ride the Bus limits are plain ints with no range attached here.
    /// Defaults are 1 to 100000 for slots and 10 to 50000 for both table games.
    /// </summary>
    public static MelonPreferences_Entry<int> SlotLowerLimit { get; private set; } = null!;
    public static MelonPreferences_Entry<int> SlotUpperLimit { get; private set; } = null!;
    public static MelonPreferences_Entry<bool> TableGames { get; private set; } = null!;
    public static MelonPreferences_Entry<int> BlackjackLowerLimit { get; private set; } = null!;
    public static MelonPreferences_Entry<int> BlackjackUpperLimit { get; private set; } = null!;
    public static MelonPreferences_Entry<int> RideTheBusLowerLimit { get; private set; } = null!;
    public static MelonPreferences_Entry<int> RideTheBusUpperLimit { get; private set; } = null!;

    /// <summary>
    /// Creates the entries, reading any saved values.
    /// </summary>
    public static void Init()
    {
        _category = MelonPreferences.CreateCategory("BetterCasino", "Better Casino");

        AlwaysOpen = Create("AlwaysOpen", true, "Always Open", "The casino stays open at every hour.");
        Safehouse = Create("Safehouse", true, "Safehouse", "Entering the casino clears the wanted level.");
        SignChanger = Create("SignChanger", true, "Sign Changer", "Replaces the opening-hours sign with the text below.");
        SignText = Create("SignText", "OPEN 24/7", "Sign Text", "Text shown on the casino sign.");
        SlotMachines = Create("SlotMachines", true, "Slot Machines", "Bet ladder between the slot limits, with short labels.");
        FreePlay = Create("FreePlay", false, "Free Play", "Adds a free bet to the slot machines.");
        SlotLowerLimit = Create("SlotLowerLimit", 1, "Slot Lower Limit", "Smallest slot bet.");
        SlotUpperLimit = Create("SlotUpperLimit", 100000, "Slot Upper Limit", "Largest slot bet.");
        TableGames = Create("TableGames", true, "Table Games", "Bet limits for Blackjack and Ride the Bus.");
        BlackjackLowerLimit = Create("BlackjackLowerLimit", 10, "Blackjack Lower Limit", "Smallest Blackjack bet.");
        BlackjackUpperLimit = Create("BlackjackUpperLimit", 50000, "Blackjack Upper Limit", "Largest Blackjack bet.");
        RideTheBusLowerLimit = Create("RideTheBusLowerLimit", 10, "Ride the Bus Lower Limit", "Smallest Ride the Bus bet.");
        RideTheBusUpperLimit = Create("RideTheBusUpperLimit", 50000, "Ride the Bus Upper Limit", "Largest Ride the Bus bet.");
    }

    /// <summary>
    /// Creates one entry under the category and subscribes to its change event. The handler ignores
    /// the old and new values and passes the entry itself, so listeners read the current value from
    /// it.
    /// </summary>
    private static MelonPreferences_Entry<T> Create<T>(string id, T defaultValue, string name, string description)
    {
        var entry = _category.CreateEntry(id, defaultValue, name, description);
        entry.OnEntryValueChanged.Subscribe((_, _) => OnChanged(entry));
        return entry;
    }

    private static void OnChanged(MelonPreferences_Entry entry)
    {
        // Listeners run before the UI refresh request, so the refresh comes after any state they
        // changed.
        Changed?.Invoke(entry);
        ModManagerBridge.RequestUIRefresh();
    }
}
