// Stand-in for the game's properties (Il2CppScheduleOne.Property): the owned list and content culling.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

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
