// Stand-in for the local player and its camera (Il2CppScheduleOne.PlayerScripts).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Avatar.Player;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; set; }
        public PlayerAppearance CurrentAppearance;
        public PlayerClothing Clothing;
        public bool IsVisible = true;
        public bool IsLocalPlayer;

        private void Awake()
        {
            Clothing ??= gameObject.AddComponent<PlayerClothing>();
            if (IsLocalPlayer || Local == null) Local = this;
        }

        private void OnDestroy() { if (Local == this) Local = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppearance_Server(PlayerAppearance appearance) { CurrentAppearance = appearance; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool vis, bool network = false) { IsVisible = vis; }
    }

    public partial class PlayerClothing : MonoBehaviour
    {
        public int RefreshCount;
        public void RefreshAppearance() { RefreshCount++; }
    }

    public partial class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public bool FOVOverridden;
        public bool TransformOverridden;
        public float OverriddenFOV;

        public void OverrideFOV(float fov, float lerpTime) { FOVOverridden = true; OverriddenFOV = fov; }
        public void StopFOVOverride(float lerpTime) { FOVOverridden = false; }
        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false) { TransformOverridden = true; }
        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool reenableLook = true) { TransformOverridden = false; }
    }
}
