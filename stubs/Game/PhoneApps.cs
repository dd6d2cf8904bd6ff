// Stand-in for the phone's open app (Il2CppScheduleOne.UI.Phone.Phone): the app panel shown and closing it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone
    {
        /// <summary>The app panel shown on the phone, if any.</summary>
        public static GameObject ActiveApp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestCloseApp()
        {
            if (ActiveApp) ActiveApp.SetActive(false);
            ActiveApp = null;
        }
    }
}
