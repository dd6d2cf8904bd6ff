// Stand-in for the game's phone apps and orientation (Il2CppScheduleOne.UI.Phone): the foreground app, closing it, the horizontal slot, the home screen and app canvas.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone
    {
        /// <summary>The app in the foreground (its panel), or null on the home screen.</summary>
        public static GameObject ActiveApp;
        public bool isHorizontal;
        public Transform orientation_Vertical;
        public Transform orientation_Horizontal;

        /// <summary>Closes the foreground app (Back / right click on the phone): the phone goes back to its home screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestCloseApp()
        {
            if (ActiveApp) ActiveApp.SetActive(false);
            ActiveApp = null;
            if (PlayerSingleton<HomeScreen>.InstanceExists) PlayerSingleton<HomeScreen>.Instance.SetIsOpen(true);
        }

        /// <summary>Turns the phone sideways (or back): the model takes the rotation of the matching slot.</summary>
        public void SetIsHorizontal(bool h)
        {
            isHorizontal = h;
            var slot = h ? orientation_Horizontal : orientation_Vertical;
            if (slot) transform.localRotation = slot.localRotation;
        }
    }

    public partial class HomeScreen
    {
        public bool isOpen = true;

        public void SetIsOpen(bool o)
        {
            isOpen = o;
            var c = GetComponent<Canvas>();
            if (c) c.enabled = o;
        }
    }

    public partial class AppsCanvas : PlayerSingleton<AppsCanvas>
    {
        public bool isOpen;

        public void SetIsOpen(bool o)
        {
            isOpen = o;
            var c = GetComponent<Canvas>();
            if (c) c.enabled = o;
        }
    }
}
