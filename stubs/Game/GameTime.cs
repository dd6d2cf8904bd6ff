// Stand-in for the game's clock (Il2CppScheduleOne.GameTime.TimeManager): the time of day as hhmm.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public partial class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 1200;
    }
}
