// Stand-in for the game's clock (Il2CppScheduleOne.GameTime.TimeManager): the time of day as hhmm.
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    public partial class TimeManager : MonoBehaviour
    {
        public static TimeManager Instance { get; private set; }
        public int CurrentTime = 1200;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
