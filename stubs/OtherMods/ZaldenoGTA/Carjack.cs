// Stand-in for another mod (assembly ZaldenoGTA): the stolen-car list ZaldenoGTA.Carjack._stolen that 002_TalmeMex reads by reflection.
using System.Collections.Generic;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;

[assembly: MelonInfo(typeof(ZaldenoGTA.Core), "ZaldenoGTA", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ZaldenoGTA
{
    public class Core : MelonMod { }

    public static class Carjack
    {
        private static List<LandVehicle> _stolen = new();
    }
}
