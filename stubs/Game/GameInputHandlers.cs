// Stand-in for more of the game's input layer (GameInput's axes and input handlers), its UI screen stack, the interaction angle limit and the lobby.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public partial class GameInput
    {
        public static bool IsTyping;
        public static Vector2 MotionAxis;
        public static Vector2 CameraAxis;
        private static readonly HashSet<ButtonCode> _pressed = new();

        /// <summary>Axes from the legacy input; buttons pressed by the handlers last until the next update.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            _pressed.Clear();
            MotionAxis = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
            CameraAxis = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            if (Input.GetKeyDown(KeyCode.Escape)) Exit(new ExitAction());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButtonUp(ButtonCode buttonCode) => StandInInput.Button(buttonCode.ToString()).Up;

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPrimaryClick() => _pressed.Add(ButtonCode.PrimaryClick);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSecondaryClick() => _pressed.Add(ButtonCode.SecondaryClick);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTertiaryClick() => _pressed.Add(ButtonCode.TertiaryClick);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnJump() => _pressed.Add(ButtonCode.Jump);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnCrouch() => _pressed.Add(ButtonCode.Crouch);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSprint() => _pressed.Add(ButtonCode.Sprint);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnInteract() => _pressed.Add(ButtonCode.Interact);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnReload() => _pressed.Add(ButtonCode.Reload);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSubmit() => _pressed.Add(ButtonCode.Submit);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnScrollWheel() => _pressed.Add(ButtonCode.ScrollWheel);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnInventoryLeft() => _pressed.Add(ButtonCode.InventoryLeft);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnInventoryRight() => _pressed.Add(ButtonCode.InventoryRight);
    }

    public partial class UIScreen : MonoBehaviour
    {
        public bool addScreenOnStart = true;
        public bool addScreenOnEnable;
        public bool removeScreenOnDisable = true;
    }

    /// <summary>The stack of open UI screens; while one is open the game treats input as taken.</summary>
    public partial class UIScreenManager : Singleton<UIScreenManager>
    {
        private readonly List<UIScreen> _stack = new();
        public bool HasActiveScreen => _stack.Count > 0;
        public void AddScreen(UIScreen screen) { if (!_stack.Contains(screen)) _stack.Add(screen); }
        public void RemoveScreen(UIScreen screen) => _stack.Remove(screen);
        public bool IsScreenInStack(UIScreen screen) => _stack.Contains(screen);
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject
    {
        public float MaxInteractionAngle = 90f;

        /// <summary>True when the source lies within the interaction angle in front of the object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckAngleLimit(Vector3 interactionSource)
            => Vector3.Angle(transform.forward, interactionSource - transform.position) <= MaxInteractionAngle;
    }
}

namespace Il2CppScheduleOne.Networking
{
    public partial class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby;
        public bool IsHost;
    }
}
