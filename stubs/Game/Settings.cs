// Stand-in for the game's settings screen (categories with a tab toggle and a panel each) and its rows: SettingsToggle/Slider/
// Dropdown over the game's UIToggle and UIPopupSelector controls, UIOption, and the popup's ContextMenuOption.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.MainMenu
{
    public partial class SettingsScreen
    {
        public partial class SettingsCategory
        {
            public Toggle Toggle;
            public GameObject Panel;
        }

        public Il2CppReferenceArray<SettingsCategory> Categories = new SettingsCategory[0];

        /// <summary>Shows one category's panel, hides the others and sets the tab toggles to match.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowCategory(int index)
        {
            for (int i = 0; i < Categories.Length; i++)
            {
                Categories[i].Panel?.SetActive(i == index);
                Categories[i].Toggle?.SetIsOnWithoutNotify(i == index);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Settings
{
    public partial class SettingsToggle : MonoBehaviour { public UIToggle uiToggle; }
    public partial class SettingsSlider : MonoBehaviour { public Slider slider; public TextMeshProUGUI valueLabel; }
    public partial class SettingsDropdown : MonoBehaviour { public UIPopupSelector selector; }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's on/off switch: a click on its button flips it and reports the new state.</summary>
    public partial class UIToggle : MonoBehaviour
    {
        public bool State;
        public UnityEvent<bool> OnChanged = new();

        private void Awake() => GetComponent<Button>()?.onClick.AddListener(new System.Action(() => { State = !State; OnChanged.Invoke(State); }));
        public void SetStateWithoutNotify(bool state) => State = state;
    }

    public partial class UIPopupScreen_ContextMenu : MonoBehaviour
    {
        public partial class ContextMenuOption : Il2CppSystem.Object
        {
            public int optionID;
            public string optionLabel;
            public Il2CppSystem.Action action;
            public ContextMenuOption(int id, string label, Il2CppSystem.Action action) { optionID = id; optionLabel = label; this.action = action; }
        }
    }

    /// <summary>The game's option selector: a popup of options, the chosen one reported through OnChanged.</summary>
    public partial class UIPopupSelector : MonoBehaviour
    {
        public UIPopupScreen_ContextMenu.ContextMenuOption[] Options = new UIPopupScreen_ContextMenu.ContextMenuOption[0];
        public int CurrentIndex;
        public UnityEvent<UIPopupScreen_ContextMenu.ContextMenuOption> OnChanged = new();

        public void SetOptions(Il2CppReferenceArray<UIPopupScreen_ContextMenu.ContextMenuOption> options, int selectedIndex)
        {
            Options = options;
            CurrentIndex = selectedIndex;
        }

        public void SetCurrentOptionWithoutNotify(int index) => CurrentIndex = index;

        /// <summary>A pick in the popup, as the player makes it: the option's action runs and OnChanged reports it.</summary>
        public void Pick(int index)
        {
            CurrentIndex = index;
            Options[index].action?.Invoke();
            OnChanged.Invoke(Options[index]);
        }
    }

    public partial class UIOption : MonoBehaviour { public string optionName; }
}
