// Stand-in for Unity UI's scroll views, masks, size fitters, navigation, pointer state, the event system and TMP's input field: values held, no layout or drawing.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public partial class Selectable
    {
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>Pointer state as the event system sets it (tests press and hold through these).</summary>
        public bool isPointerDown { get; set; }
        public bool isPointerInside { get; set; }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; } = 0.2f;
        public float value { get; set; }
    }

    public partial class ScrollRect
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();
        public void StopMovement() => velocity = Vector2.zero;
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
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
    }
}

namespace Il2CppTMPro
{
    public partial class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (_text == value) return;
                _text = value;
                if (textComponent) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
        public UnityEngine.RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public UnityEngine.Color caretColor { get; set; }
        public UnityEngine.Color selectionColor { get; set; }
        public bool customCaretColor { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onSubmit { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();

        public void ActivateInputField()
        {
            isFocused = true;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
            onSelect.Invoke(text);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
            onDeselect.Invoke(text);
        }

        /// <summary>Enter pressed in the focused field (as the event system delivers it).</summary>
        public void Submit() { onSubmit.Invoke(text); DeactivateInputField(); }
    }
}

namespace UnityEngine.UI
{
    public partial class HorizontalOrVerticalLayoutGroup
    {
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
    }

    public partial class LayoutElement
    {
        public float minWidth { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }
}

namespace UnityEngine
{
    public partial class Canvas
    {
        public float referencePixelsPerUnit { get; set; } = 100f;
    }
}
