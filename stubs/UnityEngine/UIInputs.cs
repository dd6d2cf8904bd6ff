// Stand-in for Unity UI's legacy input field (UnityEngine.UI.InputField) and the event system's first-enabled current: values and events, no drawing.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public partial class EndEditEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int caretWidth { get; set; } = 1;
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; set; }
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                onValueChanged.Invoke(v);
            }
        }

        public void ForceLabelUpdate() { if (textComponent) textComponent.text = _text; }

        /// <summary>Typing ends (Enter or focus lost): the text is set and onEndEdit fires, as when a player types into the field.</summary>
        public void StandInType(string value) { text = value; isFocused = false; ForceLabelUpdate(); onEndEdit.Invoke(text); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        protected virtual void OnEnable() { if (!_current) _current = this; }
    }
}
