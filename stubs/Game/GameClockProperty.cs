// Stand-in for the game's clock and properties (Il2CppScheduleOne.GameTime.TimeManager, Il2CppScheduleOne.Property).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>The days since the start (the clock, CurrentTime as hhmm, is in GameTime.cs).</summary>
    public partial class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays;
    }
}

namespace Il2CppScheduleOne.Property
{
    /// <summary>A property the player may own; its contents are culled while the player is away.</summary>
    public partial class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();
        public bool ContentCulled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContentCulled(bool culled) => ContentCulled = culled;
    }
}
