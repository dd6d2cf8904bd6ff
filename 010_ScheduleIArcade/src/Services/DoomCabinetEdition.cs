namespace ScheduleIArcade.Services;

/// <summary>
/// Which Doom the cabinet runs. Callers spell the two values three ways (Doom1/DoomI/DoomOne and
/// Doom2/DoomII/DoomTwo); the aliases share one value.
/// </summary>
internal enum DoomCabinetEdition
{
    Doom1 = 1,
    DoomI = Doom1,
    DoomOne = Doom1,
    Doom2 = 2,
    DoomII = Doom2,
    DoomTwo = Doom2
}
