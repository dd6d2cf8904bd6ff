using UnityEngine;

namespace PoliceResponseOverhaul.Loadout;

// Counts lethal arms across one response unit so the mix stays believable.
public sealed class WeaponBudget
{
    public int Rifles;
    public int Shotguns;
    public readonly int MaxRifles;
    public readonly int MaxShotguns;

    public WeaponBudget(int maxRifles = 99, int maxShotguns = 99)
    {
        MaxRifles = maxRifles;
        MaxShotguns = maxShotguns;
    }

    public static WeaponBudget ForVehicle()
    {
        // One long arm and one shotgun per cruiser.
        return new WeaponBudget(1, 1);
    }

    public static WeaponBudget ForSwat(int crew)
    {
        // A crew of zero or less still allows one rifle and one shotgun.
        return new WeaponBudget(Mathf.Max(1, crew), Mathf.Max(1, crew));
    }

    /// <summary>
    /// Record does not enforce the caps; callers must check CanRifle and CanShotgun first.
    /// </summary>
    public bool CanRifle => Rifles < MaxRifles;
    public bool CanShotgun => Shotguns < MaxShotguns;

    public void Record(WeaponClass kind)
    {
        int value = (int)kind;
        // Rifles are counted by raw enum value; Shotgun and Smg both count against the shotgun
        // cap.
        if (value == 2 || value == 3 || value == 5 || value == 6) Rifles++;
        if (kind == WeaponClass.Shotgun || kind == WeaponClass.Smg) Shotguns++;
    }
}
