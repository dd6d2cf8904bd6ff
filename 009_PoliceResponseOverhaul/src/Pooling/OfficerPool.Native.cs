using Il2CppScheduleOne.Police;
using PoliceResponseOverhaul.Helpers;

namespace PoliceResponseOverhaul.Pooling;

public static partial class OfficerPool
{
    /// <summary>The officer's native pointer; false for a null, destroyed or collected wrapper.</summary>
    public static bool TryNative(PoliceOfficer? officer, out nint ptr)
    {
        ptr = 0;
        if (!Utils.Alive(officer)) return false;
        ptr = officer!.Pointer;
        return ptr != 0;
    }
}
