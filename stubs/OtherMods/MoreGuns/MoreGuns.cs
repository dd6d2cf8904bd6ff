// Stand-in for the More Guns mod: its weapon catalog, filled when the mod initialises and emptied when it unloads.
using System.Collections.Generic;
using MelonLoader;

[assembly: MelonInfo(typeof(MoreGuns.MoreGunsMod), "More Guns", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace MoreGuns
{
    public class MoreGunsMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            foreach (var id in new[] { "ak47", "minigun", "smg", "sniper", "rpg" })
            {
                var weapon = new Guns.WeaponBase { ID = id };
                Guns.WeaponBase.allWeapons.Add(weapon);
                Guns.WeaponBase.weaponsByName[id] = weapon;
            }
            Guns.WeaponBase.AllWeaponsLoaded = true;
        }

        public override void OnDeinitializeMelon()
        {
            Guns.WeaponBase.allWeapons.Clear();
            Guns.WeaponBase.weaponsByName.Clear();
            Guns.WeaponBase.AllWeaponsLoaded = false;
        }
    }
}

namespace MoreGuns.Guns
{
    public class WeaponBase
    {
        public static readonly List<WeaponBase> allWeapons = new();
        public static readonly Dictionary<string, WeaponBase> weaponsByName = new();
        public static bool AllWeaponsLoaded;
        public string ID;
    }
}
