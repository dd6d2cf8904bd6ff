// Stand-in for the player's look and movement locks (PlayerCamera UI elements and mouse, PlayerMovement.CanMove).
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
    }

    public partial class PlayerCamera
    {
        public readonly List<string> activeUIElements = new();
        public bool CanLook = true;

        public void AddActiveUIElement(string name) { if (!activeUIElements.Contains(name)) activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void SetCanLook(bool c) => CanLook = c;
        public void LockMouse(bool setCursorVisibleFalse = true) { Cursor.lockState = CursorLockMode.Locked; if (setCursorVisibleFalse) Cursor.visible = false; }
        public void FreeMouse(bool setCursorVisibleTrue = true) { Cursor.lockState = CursorLockMode.None; if (setCursorVisibleTrue) Cursor.visible = true; }
    }
}
