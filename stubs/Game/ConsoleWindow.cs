// Stand-in for the game console's window (Il2CppScheduleOne.Console as a component): its container is shown while the
// console is open; the console closes it on its first frame.
using UnityEngine;

namespace Il2CppScheduleOne
{
    public partial class Console
    {
        public GameObject container;

        private void Start() { if (container) container.SetActive(false); }
    }
}
