// Stand-in world for the game's map regions: Downtown along the delivery street, Uptown around the police station and
// the arcade, Suburbs around the bungalow; every position lies in the nearest one.
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildMapRegions()
        {
            Single<Map>("Map").Regions = new[]
            {
                new MapRegionData { Name = "Downtown", Centre = new Vector3(50f, 0f, 0f) },
                new MapRegionData { Name = "Uptown", Centre = new Vector3(0f, 0f, 180f) },
                new MapRegionData { Name = "Suburbs", Centre = new Vector3(100f, 0f, -60f) },
            };
        }
    }
}
