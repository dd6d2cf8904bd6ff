using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace NetEye
{
    internal sealed partial class NetEyeCamera
    {
        // The local player's body sits on the Invisible layer (the first-person view hides it), and
        // feeds cull that layer. For one feed render the body's objects move to the Default layer so
        // the player shows on the camera; RestoreLocalAvatar puts them back after the render.
        private static void ShowLocalAvatarFor(Camera cam)
        {
            if (_avatarSwapped.Count > 0) RestoreLocalAvatar();
            int inv = LayerInvisible;
            if (cam == null || inv < 0) return;
            Player local = Player.Local;
            if (local == null) return;
            Transform root = local.Avatar != null ? local.Avatar.transform : local.transform;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                GameObject go = t.gameObject;
                if (go.layer != inv) continue;
                go.layer = 0;
                _avatarSwapped.Add(go);
            }
        }
    }
}
