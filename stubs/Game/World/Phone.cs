// Stand-in for the game's "Main" scene: the local player's phone, Player_Local/CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone,
// whose "phone" model holds the home screen (AppIcons) and the app canvas (AppsCanvas).
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildPhone()
        {
            var t = Player.Local.transform;
            foreach (var name in new[] { "CameraContainer", "Camera", "OverlayCamera" })
            {
                var child = new GameObject(name).transform;
                child.SetParent(t, false);
                t = child;
            }
            t.gameObject.AddComponent<Camera>();
            t.gameObject.AddComponent<UniversalAdditionalCameraData>().renderType = CameraRenderType.Overlay; // an overlay camera: not a base of its own
            var menu = Create<GameplayMenu>("GameplayMenu", t);
            var phone = Create<Phone>("Phone", menu.transform);
            var model = new GameObject("phone").transform;
            model.SetParent(phone.transform, false);
            var home = Create<HomeScreen>("HomeScreen", model);
            new GameObject("AppIcons", typeof(RectTransform)).transform.SetParent(home.transform, false);
            new GameObject("AppsCanvas", typeof(RectTransform)).transform.SetParent(model, false);
        }
    }
}
