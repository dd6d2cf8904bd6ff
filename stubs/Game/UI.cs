// Stand-in for the game's screens: black overlay, pause menu, settings screen and window, and the load manager.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    public partial class BlackOverlay : Singleton<BlackOverlay>
    {
        public bool isShown;
        public void Open(float fadeTime = 0.5f, Action onComplete = null) { isShown = true; onComplete?.Invoke(); }
        public void Close(float fadeTime = 0.5f, Action onComplete = null) { isShown = false; onComplete?.Invoke(); }
    }

    public partial class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused;
        public void Pause() { IsPaused = true; }
        public void Resume() { IsPaused = false; }
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public partial class SettingsScreen : MonoBehaviour
    {
        public Button ApplyDisplayButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }
}

namespace Il2CppScheduleOne.UI.Settings
{
    public partial class GameSettingsWindow : MonoBehaviour
    {
        public GameObject Blocker;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public partial class LoadManager : PersistentSingleton<LoadManager>
    {
        public bool IsGameLoaded;
    }
}
