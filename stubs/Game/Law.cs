// Stand-in for the game's law (Il2CppScheduleOne.Law): patrol instances and settings, the law manager, curfew.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace Il2CppScheduleOne.Law
{
    /// <summary>A foot patrol the law settings run on a route.</summary>
    public partial class PatrolInstance : Il2CppSystem.Object
    {
        public FootPatrolRoute Route;
        public PatrolGroup ActiveGroup;
        public int MinMembers = 1;
        public int MaxMembers = 2;

        public PatrolInstance() { }
        public PatrolInstance(FootPatrolRoute route) { Route = route; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPatrol()
        {
            if (LawManager.Instance == null) return;
            ActiveGroup = LawManager.Instance.StartFootpatrol(Route, Random.Range(MinMembers, MaxMembers + 1));
        }
    }

    /// <summary>The law activity of the current time: its foot patrols.</summary>
    public partial class LawActivitySettings : Il2CppSystem.Object
    {
        public PatrolInstance[] Patrols = new PatrolInstance[0];

        /// <summary>Starts every patrol that has no group out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Evaluate()
        {
            foreach (var patrol in Patrols)
                if (patrol != null && (patrol.ActiveGroup == null || patrol.ActiveGroup.Members.Count == 0)) patrol.StartPatrol();
        }
    }

    /// <summary>Runs the law settings each in-game hour and staffs foot patrols from the stations.</summary>
    public partial class LawManager : Singleton<LawManager>
    {
        public LawActivitySettings Settings = new();
        private int _lastHour = -1;

        private void Update()
        {
            var tm = GameTime.TimeManager.Instance;
            int hour = tm != null ? tm.CurrentTime / 100 : 0;
            if (hour == _lastHour) return;
            _lastHour = hour;
            Settings?.Evaluate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PatrolGroup StartFootpatrol(FootPatrolRoute route, int requestedMembers)
        {
            var group = new PatrolGroup(route);
            var station = Map.PoliceStation.GetClosestPoliceStation(route.transform.position);
            for (int i = 0; i < requestedMembers && station != null; i++)
            {
                var officer = station.PullOfficer();
                if (officer == null) break;
                officer.StartFootPatrol(group, true);
            }
            return group;
        }
    }

    public partial class CurfewManager : NetworkSingleton<CurfewManager>
    {
        public bool IsCurfewEnabled;
        public void SetCurfewModeEnabled(bool enabled) => IsCurfewEnabled = enabled;
    }
}
