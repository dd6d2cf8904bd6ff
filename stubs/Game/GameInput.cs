// Stand-in for the game's input layer (Il2CppScheduleOne.GameInput) and interactable objects: buttons read from the host's input state.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne
{
    public partial class GameInput : MonoBehaviour
    {
        public enum ButtonCode { SecondaryClick, Interact, Reload, Escape, Back, PrimaryClick, TertiaryClick, Jump, Crouch, Sprint, Submit, ScrollWheel, InventoryLeft, InventoryRight }

        /// <summary>Raised when the player backs out of a screen (Escape).</summary>
        public static event Action Exited;

        /// <summary>The button of that name in the host's input state (StandInInput.Button), or pressed through its input handler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButtonDown(ButtonCode buttonCode) => StandInInput.Button(buttonCode.ToString()).Down || _pressed.Contains(buttonCode);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButton(ButtonCode buttonCode) => StandInInput.Button(buttonCode.ToString()).Pressed || _pressed.Contains(buttonCode);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Exit() => Exited?.Invoke();

        /// <summary>The Escape handler of the input layer: backs out of the open screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(ExitAction action) => Exit();
    }

    /// <summary>One back-out request; a screen that handles it marks it used.</summary>
    public partial class ExitAction
    {
        public bool Used;
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject : MonoBehaviour
    {
        public UnityEvent onInteractStart = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void StartInteract() => onInteractStart.Invoke();
    }
}
