// Stand-in for Unity UI input fields, scroll views, masks, fitters, navigation and the event system's selection: values and events, no drawing.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public partial class Selectable
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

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

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value { get; set; }
        public float size { get; set; } = 1f;
    }

    public partial class ScrollRect : EventSystems.UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
    }

    public partial class Mask : EventSystems.UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public partial class HorizontalOrVerticalLayoutGroup
    {
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>Layout is not computed by the stand-in: nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        public static EventSystem current { get => _current ? _current : null; set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected virtual void OnEnable() { if (!_current) _current = this; }
    }
}
