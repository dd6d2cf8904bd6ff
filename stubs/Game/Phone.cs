// Stand-in for the game's phone (Il2CppScheduleOne.UI.Phone): opens and closes, holds the home screen and the app panels.
using System;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
        public Action onPhoneOpened;
        public Action onPhoneClosed;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetIsOpen(bool o)
        {
            if (IsOpen == o) return;
            IsOpen = o;
            (o ? onPhoneOpened : onPhoneClosed)?.Invoke();
        }
    }

    /// <summary>The phone's home screen; app icons sit under its child "AppIcons".</summary>
    public partial class HomeScreen : PlayerSingleton<HomeScreen> { }
}
