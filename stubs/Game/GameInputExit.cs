// Stand-in for the game's input layer (Il2CppScheduleOne.GameInput), the parts NetEye reaches: the typing flag and the instance Exit of the screens.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne
{
    public partial class GameInput
    {
        public enum ExitType { Escape, RightClick }

        /// <summary>Set while a text field has focus: game input stays off.</summary>
        public static bool IsTyping;
        public int ExitCount;

        /// <summary>The player backs out (Escape): counted, then Exited is raised as by the static Exit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(ExitType type) { ExitCount++; Exit(); }
    }
}
