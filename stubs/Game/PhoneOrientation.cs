// Stand-in for the game's phone orientation, home screen and app canvas (Il2CppScheduleOne.UI.Phone): the horizontal slot, open flags and canvases.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone
    {
        public bool isHorizontal;
        public Transform orientation_Vertical;
        public Transform orientation_Horizontal;

        /// <summary>Turns the phone sideways (or back): the phone takes the rotation of the matching slot.</summary>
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
