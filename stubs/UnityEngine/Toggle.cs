// Stand-in for UnityEngine.UI.Toggle and ScrollRect, TextMeshPro's TMP_Dropdown and UnityEvent persistent-call states: values and change events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Toggle : Selectable
    {
        public partial class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public partial class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract partial class UnityEventBase
    {
        /// <summary>
        /// Ignored in this stub, whereas Unity switches the persistent listener at that index to
        /// the given state.
        /// </summary>
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
    }
}

namespace Il2CppTMPro
{
    public partial class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public partial class DropdownEvent : UnityEvent<int> { }
        public partial class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        private int _value;
        public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public int value
        {
            get => _value;
            // Unlike TMP_Dropdown, setting the value here does not refresh captionText; that waits
            // for RefreshShownValue.
            set { var before = _value; SetValueWithoutNotify(value); if (_value != before) onValueChanged.Invoke(_value); }
        }
        public void SetValueWithoutNotify(int input) => _value = System.Math.Clamp(input, 0, System.Math.Max(0, options.Count - 1));
        public void ClearOptions() { options.Clear(); _value = 0; }
        public void AddOptions(Il2CppSystem.Collections.Generic.List<string> options) { foreach (var o in options) this.options.Add(new OptionData(o)); }
        public void RefreshShownValue() { if (captionText != null && _value < options.Count) captionText.text = options[_value].text; }
    }
}
