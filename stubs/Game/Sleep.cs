// Stand-in for the game's day count and sleep (Il2CppScheduleOne.GameTime): elapsed days, the day pass, and the player's sleep.
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public partial class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays;
        public System.Action onDayPass;

        public void PassDay() { ElapsedDays++; onDayPass?.Invoke(); }
    }

    /// <summary>A sleep lasts one second of game time: OnSleepStart, the day pass halfway, then OnSleepEnd.</summary>
    public partial class SleepController : NetworkSingleton<SleepController>
    {
        public const float SleepSeconds = 1f;
        public Il2CppSystem.Action OnSleepStart;
        public Il2CppSystem.Action OnSleepEnd;
        private float _sleptFor;
        private bool _dayPassed;

        public bool IsSleepInProgress { get; private set; }

        public void StartSleep()
        {
            if (IsSleepInProgress) return;
            IsSleepInProgress = true;
            _sleptFor = 0f;
            _dayPassed = false;
            OnSleepStart?.Invoke();
        }

        private void Update()
        {
            if (!IsSleepInProgress) return;
            _sleptFor += Time.deltaTime;
            if (!_dayPassed && _sleptFor >= SleepSeconds / 2f)
            {
                _dayPassed = true;
                NetworkSingleton<TimeManager>.Instance?.PassDay();
            }
            if (_sleptFor < SleepSeconds) return;
            IsSleepInProgress = false;
            OnSleepEnd?.Invoke();
        }
    }
}
