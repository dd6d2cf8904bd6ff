// Stand-in for the game's input layer (Il2CppScheduleOne.GameInput): buttons read from the host's input state, typing flag, Exit.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public partial class GameInput : MonoBehaviour
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, Escape }
        public enum ExitType { Escape, RightClick }

        public static bool IsTyping;
        public int ExitCount;

        /// <summary>Clicks are the mouse buttons; other buttons come from StandInInput.Button(name).</summary>
        public static bool GetButton(ButtonCode buttonCode) => buttonCode switch
        {
            ButtonCode.PrimaryClick => Input.GetMouseButton(0),
            ButtonCode.SecondaryClick => Input.GetMouseButton(1),
            _ => StandInInput.Button(buttonCode.ToString()).Pressed,
        };

        /// <summary>The player backs out (Escape): counted; the game's screens react to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(ExitType type) => ExitCount++;
    }
}
