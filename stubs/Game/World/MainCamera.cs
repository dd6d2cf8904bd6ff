// Stand-in for the game's "Main" scene: the player camera is the main camera (Camera.main), at eye height.
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main", -90)]
        private static void BuildMainCamera()
        {
            var camera = PlayerCamera.Instance.gameObject;
            camera.AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        }
    }
}
