// Stand-in for the player's phone (Il2CppScheduleOne.UI.Phone.Phone): open/closed and the open app.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
        /// <summary>The app panel shown on the phone, if any.</summary>
        public GameObject ActiveApp;

        public void SetIsOpen(bool open) => IsOpen = open;
        public void RequestCloseApp()
        {
            if (ActiveApp) ActiveApp.SetActive(false);
            ActiveApp = null;
        }
    }
}
