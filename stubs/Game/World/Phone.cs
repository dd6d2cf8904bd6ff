// Stand-in for the game's "Main" scene: the local player's phone with its home screen (AppIcons) and app canvas (AppsCanvas).
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildPhone()
        {
            var phone = Create<Phone>("Phone", Player.Local ? Player.Local.transform : null);
            var home = Create<HomeScreen>("HomeScreen", phone.transform);
            new GameObject("AppIcons", typeof(RectTransform)).transform.SetParent(home.transform, false);
            new GameObject("AppsCanvas", typeof(RectTransform)).transform.SetParent(phone.transform, false);
        }
    }
}
