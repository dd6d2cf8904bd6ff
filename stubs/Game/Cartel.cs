// Stand-in for the cartel's goons (Il2CppScheduleOne.Cartel) and police radio chatter (Il2CppScheduleOne.VoiceOver).
using System.Linq;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Cartel
{
    public partial class CartelGoon : NPC
    {
        public GoonPool Pool;
        public bool IsSpawned => gameObject.activeSelf;
        public void Despawn() => Pool.ReturnToPool(this);
    }

    /// <summary>Goons wait inactive in the pool; spawning places and activates them.</summary>
    public partial class GoonPool : MonoBehaviour
    {
        public CartelGoon[] Goons = new CartelGoon[0];

        public CartelGoon SpawnGoon(Vector3 spawnPoint)
        {
            var goon = Goons.FirstOrDefault(g => g != null && !g.gameObject.activeSelf);
            if (goon == null) return null;
            goon.Pool = this;
            goon.transform.position = spawnPoint;
            goon.gameObject.SetActive(true);
            return goon;
        }

        public Il2CppSystem.Collections.Generic.List<CartelGoon> SpawnMultipleGoons(Vector3 spawnPoint, int quantity, bool asGroup = true)
        {
            var list = new Il2CppSystem.Collections.Generic.List<CartelGoon>();
            for (int i = 0; i < quantity; i++)
            {
                var goon = SpawnGoon(spawnPoint);
                if (goon == null) break;
                list.Add(goon);
            }
            return list;
        }

        public void ReturnToPool(CartelGoon goon) => goon.gameObject.SetActive(false);

        public NPCEnterableBuilding GetNearestExitBuilding(Vector3 pos) =>
            FindObjectsOfType<NPCEnterableBuilding>().Where(b => !(b is PoliceStation)).OrderBy(b => Vector3.Distance(b.transform.position, pos)).FirstOrDefault();
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public partial class PoliceChatterVO : MonoBehaviour
    {
        public int Played;
        public void PlayChatter() => Played++;
    }
}
