// Stand-in for the K9 Patrol mod: a K9 unit pairs an officer with a dog; the manager lists the units.
using System.Collections.Generic;
using Il2CppScheduleOne.Police;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(K9_Patrol.K9PatrolMod), "K9 Patrol", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace K9_Patrol
{
    public class K9PatrolMod : MelonMod
    {
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) => Source.Managers.K9Manager.Clear();
    }
}

namespace K9_Patrol.Source.Managers
{
    public static class K9Manager
    {
        private static readonly List<Controllers.K9UnitController> _units = new();

        public static void Clear() => _units.Clear();

        public static bool IsOfficerAssigned(PoliceOfficer officer) => _units.Exists(u => u != null && u.Officer == officer);
    }
}

namespace K9_Patrol.Source.Controllers
{
    public class K9UnitController : MonoBehaviour
    {
        public PoliceOfficer Officer;
        public GameObject Dog;

        /// <summary>Pairs the officer with a new dog at their side.</summary>
        public void Initialize(PoliceOfficer officer)
        {
            Officer = officer;
            Dog = new GameObject("K9 Dog");
            Dog.transform.position = officer.transform.position + officer.transform.right;
            Dog.AddComponent<NPCs.K9NPC>();
        }
    }
}

namespace K9_Patrol.Source.NPCs
{
    public class K9NPC : MonoBehaviour { }
}
