// Stand-in for the game's map (Il2CppScheduleOne.Map.Map): its regions, the region a position lies in, and each region's data.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Downtown, Uptown, Suburbs }

    public class MapRegionData
    {
        public string Name { get; set; }
        /// <summary>A position lies in the region whose centre is nearest, so the regions cover the whole map.</summary>
        public Vector3 Centre;
    }

    public partial class Map : Singleton<Map>
    {
        /// <summary>The data of each region, indexed by its EMapRegion value.</summary>
        public MapRegionData[] Regions = { };

        public EMapRegion GetRegionFromPosition(Vector3 position)
        {
            int nearest = 0;
            for (int i = 1; i < Regions.Length; i++)
                if (Vector3.Distance(Regions[i].Centre, position) < Vector3.Distance(Regions[nearest].Centre, position)) nearest = i;
            return (EMapRegion)nearest;
        }

        public MapRegionData GetRegionData(EMapRegion region) => Regions[(int)region];
    }
}
