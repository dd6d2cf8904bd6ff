// Stand-in for the local player's movement, camera UI/look/mouse state, input actions and HUD hotbar.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
        public bool CanJump = true;

        /// <summary>Puts the player (the object this component sits on) at the position.</summary>
        public void Teleport(Vector3 position, bool resetVelocity = true) => transform.position = position;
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

namespace UnityEngine.InputSystem
{
    public partial class PlayerInput : Behaviour
    {
        public bool inputIsActive { get; private set; } = true;
        /// <summary>
        /// In this stub, ActivateInput and DeactivateInput only flip the inputIsActive flag, which
        /// starts true. Unity's PlayerInput instead enables or disables its current action map, so
        /// that map's actions stop firing, and its inputIsActive reports that state.
        /// </summary>
        public void ActivateInput() => inputIsActive = true;
        public void DeactivateInput() => inputIsActive = false;
    }
}

namespace Il2CppScheduleOne
{
    public partial class GameInput
    {
        public UnityEngine.InputSystem.PlayerInput PlayerInput;
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class HUD : Singleton<HUD>
    {
        public RectTransform HotbarContainer;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone
    {
        public bool _isOpenable_k__BackingField = true;
        public bool isOpenable => _isOpenable_k__BackingField;
    }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>The game's storage namespace, imported by the arcade's TV view.</summary>
    public partial class StorageEntity : UnityEngine.MonoBehaviour { }
}
