// Stand-in for S1API's input helpers (another mod, namespace S1API.Input): game buttons read through the game's GameInput.
using System;
using Il2CppScheduleOne;

namespace S1API.Input
{
    public enum ButtonCode { Interact, Reload, Escape, Back }

    public static class Controls
    {
        public static bool GetButtonDown(ButtonCode code) =>
            GameInput.GetButtonDown((GameInput.ButtonCode)Enum.Parse(typeof(GameInput.ButtonCode), code.ToString()));
    }
}
