// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event, GUIUtility): nothing is drawn;
// each OnGUI pass records what was drawn where (StandInGui.Drawn), lays GUILayout elements out in a simple flow, and
// answers buttons from the mouse events the host feeds it (StandInGui.Click / MouseClick).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum FocusType { Passive = 2, Keyboard = 1 }

    public partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; } = 1;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public EventType rawType { get; set; }
        public void Use() => type = EventType.Used;
    }

    public partial class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src?.text; image = src?.image; tooltip = src?.tooltip; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new("");
    }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; font = other.font; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
        }
        private static GUIStyleState Copy(GUIStyleState s) => new() { textColor = s.textColor, background = s.background };

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public Font font { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset overflow { get; set; } = new();
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;
        public static GUIStyle none => new();

        /// <summary>A plain text measure: about half the font size per character, one line per newline.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var text = StandInGui.Plain(content?.text ?? "");
            var lines = text.Split('\n');
            float fs = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * fs * 0.55f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            var size = CalcSize(content);
            if (!wordWrap || width <= 0 || size.x <= width) return size.y;
            return Mathf.Ceil(size.x / width) * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public static implicit operator GUIStyle(string name) => new() { name = name };
    }

    public partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new() { name = "box" };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new() { name = "toggle" };
        public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new() { name = "textfield" };
        public GUIStyle textArea { get; set; } = new() { name = "textarea" };
        public GUIStyle window { get; set; } = new() { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new() { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new() { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new() { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new() { name = "verticalsliderthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new() { name = "horizontalscrollbar" };
        public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
        public GUIStyle scrollView { get; set; } = new() { name = "scrollview" };
    }

    public sealed partial class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind; internal readonly float value;
        internal GUILayoutOption(Kind k, float v) { kind = k; value = v; }
    }

    /// <summary>The host side of the IMGUI stand-in: passes, queued mouse events, what was drawn.</summary>
    public static class StandInGui
    {
        public sealed class Item { public string Kind, Text; public Rect Rect; public override string ToString() => $"{Kind} '{Text}' {Rect}"; }

        /// <summary>What the last Repaint pass drew (screen rects).</summary>
        public static readonly List<Item> Drawn = new();
        private static readonly List<Item> Current = new();
        private static readonly Queue<(EventType type, Vector2 pos, int button, Vector2 delta)> MouseEvents = new();
        private static string _clickText;

        public static void Reset() { Drawn.Clear(); Current.Clear(); MouseEvents.Clear(); _clickText = null; GUI.ResetState(); }

        /// <summary>Queues a left click (down then up) at a screen position for the next frame's GUI passes.</summary>
        public static void MouseClick(Vector2 screenPosition)
        {
            MouseEvents.Enqueue((EventType.MouseDown, screenPosition, 0, Vector2.zero));
            MouseEvents.Enqueue((EventType.MouseUp, screenPosition, 0, Vector2.zero));
        }
        public static void MouseEvent(EventType type, Vector2 screenPosition, int button = 0, Vector2 delta = default) => MouseEvents.Enqueue((type, screenPosition, button, delta));

        /// <summary>Clicks the control drawn with this text in the next frame (found in that frame's layout pass).</summary>
        public static void Click(string text) => _clickText = text;

        public static bool WasDrawn(string fragment) => Drawn.Any(d => d.Text != null && d.Text.Contains(fragment));

        public static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "");

        internal static void Record(string kind, Rect localRect, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout) return;
            Current.Add(new Item { Kind = kind, Text = Plain(text), Rect = GUI.ToScreen(localRect) });
        }

        /// <summary>Runs the frame's GUI: a layout pass, the key and mouse event passes, then a repaint pass.</summary>
        public static void RunPasses(Action onGui)
        {
            Current.Clear();
            Pass(EventType.Layout, Vector2.zero, 0, KeyCode.None, Vector2.zero, onGui);
            var layout = Current.ToList();
            if (_clickText != null)
            {
                var target = layout.LastOrDefault(i => i.Text == _clickText) ?? layout.LastOrDefault(i => i.Text != null && i.Text.Contains(_clickText));
                _clickText = null;
                if (target != null) MouseClick(target.Rect.center);
            }
            foreach (var key in StandInInput.DownThisFrame) Pass(EventType.KeyDown, StandInInput.MousePosition, 0, key, Vector2.zero, onGui);
            while (MouseEvents.Count > 0)
            {
                var e = MouseEvents.Dequeue();
                Pass(e.type, e.pos, e.button, KeyCode.None, e.delta, onGui);
            }
            Current.Clear();
            Pass(EventType.Repaint, StandInInput.MousePosition, 0, KeyCode.None, Vector2.zero, onGui);
            Drawn.Clear();
            Drawn.AddRange(Current);
            Event.current = null;
        }

        private static void Pass(EventType type, Vector2 pos, int button, KeyCode key, Vector2 delta, Action onGui)
        {
            GUI.ResetState();
            GUI.ScreenMouse = pos;
            Event.current = new Event { type = type, rawType = type, mousePosition = pos, button = button, keyCode = key, delta = delta, character = key >= KeyCode.Space && key < KeyCode.Delete ? (char)key : '\0' };
            onGui();
        }
    }

    public static partial class GUI
    {

        public sealed class WindowFunction : Il2CppSystem.Delegate
        {
            public WindowFunction(Action<int> f) : base(f) { }
            public void Invoke(int id) => ((Action<int>)Managed)(id);
            public static implicit operator WindowFunction(Action<int> f) => f == null ? null : new WindowFunction(f);
        }

        public sealed class Scope : IDisposable { private readonly Action _end; internal Scope(Action end) { _end = end; } public void Dispose() => _end(); }

        private static readonly GUISkin DefaultSkin = new();
        public static GUISkin skin { get; set; } = DefaultSkin;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static Vector2 ScreenMouse;
        private static readonly Stack<Vector2> Offsets = new();
        private static Vector2 Offset => Offsets.Count == 0 ? Vector2.zero : Offsets.Peek();

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0;
            matrix = Matrix4x4.identity; skin = DefaultSkin; Offsets.Clear(); GUILayout.ResetLayout();
        }

        internal static void PushOffset(Vector2 o) => Offsets.Push(Offset + o);
        internal static void PopOffset() { if (Offsets.Count > 0) Offsets.Pop(); }

        /// <summary>Local GUI rect to screen rect (offsets of windows, groups, scroll views, then the matrix).</summary>
        internal static Rect ToScreen(Rect r)
        {
            var min = matrix.MultiplyPoint3x4(new Vector3(r.x + Offset.x, r.y + Offset.y, 0));
            var max = matrix.MultiplyPoint3x4(new Vector3(r.xMax + Offset.x, r.yMax + Offset.y, 0));
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        internal static Vector2 LocalMouse()
        {
            var p = matrix.inverse.MultiplyPoint3x4(new Vector3(ScreenMouse.x, ScreenMouse.y, 0));
            return new Vector2(p.x, p.y) - Offset;
        }

        internal static void SyncEventMouse() { if (Event.current != null) Event.current.mousePosition = LocalMouse(); }

        internal static bool Clicked(Rect r)
        {
            var e = Event.current;
            if (e == null || !enabled || e.type != EventType.MouseUp) return false;
            if (!r.Contains(LocalMouse())) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static void Label(Rect position, string text) => StandInGui.Record("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => StandInGui.Record("Label", position, text);
        public static void Label(Rect position, GUIContent content) => StandInGui.Record("Label", position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => StandInGui.Record("Label", position, content?.text);
        public static void Label(Rect position, Texture image) => StandInGui.Record("Image", position, image?.name);
        public static void Box(Rect position, string text) => StandInGui.Record("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => StandInGui.Record("Box", position, text);
        public static void Box(Rect position, GUIContent content) => StandInGui.Record("Box", position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => StandInGui.Record("Box", position, content?.text);
        public static void Box(Rect position, Texture image) => StandInGui.Record("Box", position, image?.name);
        public static bool Button(Rect position, string text) { StandInGui.Record("Button", position, text); return Clicked(position); }
        public static bool Button(Rect position, string text, GUIStyle style) { StandInGui.Record("Button", position, text); return Clicked(position); }
        public static bool Button(Rect position, GUIContent content) { StandInGui.Record("Button", position, content?.text); return Clicked(position); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { StandInGui.Record("Button", position, content?.text); return Clicked(position); }
        public static bool Button(Rect position, Texture image) { StandInGui.Record("Button", position, image?.name); return Clicked(position); }
        public static bool Button(Rect position, Texture image, GUIStyle style) { StandInGui.Record("Button", position, image?.name); return Clicked(position); }
        public static bool RepeatButton(Rect position, string text) => Button(position, text);
        public static bool Toggle(Rect position, bool value, string text) { StandInGui.Record("Toggle", position, text); return Clicked(position) ? !value : value; }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, text);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content?.text);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => Toggle(position, value, content?.text);
        public static string TextField(Rect position, string text) { StandInGui.Record("TextField", position, text); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => TextField(position, text);
        public static string TextArea(Rect position, string text) => TextField(position, text);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextField(position, text);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { StandInGui.Record("Slider", position, value.ToString()); return value; }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => HorizontalSlider(position, value, leftValue, rightValue);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        public static int Toolbar(Rect position, int selected, string[] texts) => SelectionGrid(position, selected, texts, texts.Length);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount)
        {
            int cols = Math.Max(1, xCount), rows = (texts.Length + cols - 1) / cols;
            float w = position.width / cols, h = position.height / Math.Max(1, rows);
            for (int i = 0; i < texts.Length; i++)
            {
                var r = new Rect(position.x + i % cols * w, position.y + i / cols * h, w, h);
                if (Button(r, texts[i])) selected = i;
            }
            return selected;
        }
        public static void DrawTexture(Rect position, Texture image) => StandInGui.Record("Texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            StandInGui.Record("Window", clientRect, text);
            _windowId = id; _windowMove = Vector2.zero;
            PushOffset(clientRect.position);
            SyncEventMouse();
            GUILayout.PushArea(new Rect(0, 0, clientRect.width, clientRect.height));
            try { func?.Invoke(id); }
            finally { GUILayout.PopArea(); PopOffset(); SyncEventMouse(); _windowId = -1; }
            clientRect.position += _windowMove;
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content?.text);
        public static void DragWindow() => Drag(new Rect(0, 0, 10000, 10000));
        public static void DragWindow(Rect position) => Drag(position);
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }

        public static void BeginGroup(Rect position) { PushOffset(position.position); SyncEventMouse(); }
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position);
        public static void EndGroup() { PopOffset(); SyncEventMouse(); }
        public static void BeginClip(Rect position) => BeginGroup(position);
        public static void EndClip() => EndGroup();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(LocalMouse()))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0, Mathf.Max(0, viewRect.height - position.height));
                e.Use();
            }
            PushOffset(position.position - scrollPosition);
            SyncEventMouse();
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect);
        public static void EndScrollView() { PopOffset(); SyncEventMouse(); }
        public static void EndScrollView(bool handleScrollWheel) => EndScrollView();

        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";
        public static void FocusControl(string name) { }
        public static void UnfocusWindow() { }
    }

    public static partial class GUIUtility
    {
        private static int _nextId = 1;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static int GetControlID(FocusType focus) => _nextId++;
        public static int GetControlID(int hint, FocusType focus) => _nextId++;
        public static int GetControlID(FocusType focus, Rect position) => _nextId++;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.ToScreen(new Rect(p, Vector2.zero)).position;
        public static Vector2 ScreenToGUIPoint(Vector2 p) { var m = GUI.matrix.inverse.MultiplyPoint3x4(p); return new Vector2(m.x, m.y); }
        public static void ExitGUI() { }
    }

    public static partial class GUILayout
    {
        private sealed class Group { public bool Horizontal; public Rect Area; public Vector2 Cursor; public float Cross; }
        private static readonly Stack<Group> Groups = new();

        internal static void ResetLayout() { Groups.Clear(); Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) }); }
        private static Group Top { get { if (Groups.Count == 0) ResetLayout(); return Groups.Peek(); } }

        internal static void PushArea(Rect r) => Groups.Push(new Group { Area = r, Cursor = r.position });
        internal static void PopArea() { if (Groups.Count > 1) Groups.Pop(); }

        /// <summary>Places the next element: its width and height from the options, else the requested size.</summary>
        internal static Rect Place(float w, float h, GUILayoutOption[] options)
        {
            var g = Top;
            bool expand = false;
            if (options != null)
                foreach (var o in options)
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width: w = o.value; break;
                        case GUILayoutOption.Kind.Height: h = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: w = Mathf.Max(w, o.value); break;
                        case GUILayoutOption.Kind.MaxWidth: w = Mathf.Min(w, o.value); break;
                        case GUILayoutOption.Kind.MinHeight: h = Mathf.Max(h, o.value); break;
                        case GUILayoutOption.Kind.MaxHeight: h = Mathf.Min(h, o.value); break;
                        case GUILayoutOption.Kind.ExpandWidth: expand = o.value > 0; break;
                    }
            if (expand || (!g.Horizontal && w <= 0)) w = Mathf.Max(w, g.Area.xMax - g.Cursor.x);
            var r = new Rect(g.Cursor.x, g.Cursor.y, w, h);
            if (g.Horizontal) { g.Cursor.x += w; g.Cross = Mathf.Max(g.Cross, h); }
            else { g.Cursor.y += h; g.Cross = Mathf.Max(g.Cross, w); }
            return r;
        }

        private static Rect Content(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var size = (style ?? GUI.skin.label).CalcSize(new GUIContent(text));
            return Place(size.x, Mathf.Max(size.y, 20f), options);
        }

        public static GUILayoutOption Width(float w) => new(GUILayoutOption.Kind.Width, w);
        public static GUILayoutOption Height(float h) => new(GUILayoutOption.Kind.Height, h);
        public static GUILayoutOption MinWidth(float w) => new(GUILayoutOption.Kind.MinWidth, w);
        public static GUILayoutOption MaxWidth(float w) => new(GUILayoutOption.Kind.MaxWidth, w);
        public static GUILayoutOption MinHeight(float h) => new(GUILayoutOption.Kind.MinHeight, h);
        public static GUILayoutOption MaxHeight(float h) => new(GUILayoutOption.Kind.MaxHeight, h);
        public static GUILayoutOption ExpandWidth(bool e) => new(GUILayoutOption.Kind.ExpandWidth, e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new(GUILayoutOption.Kind.ExpandHeight, e ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Content(text, null, options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Content(text, style, options), text, style);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content?.text, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Label(content?.text, style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Label(Place(64, 64, options), image);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Content(text, GUI.skin.box, options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Content(text, style, options), text, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Content(text, GUI.skin.button, options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Content(text, style, options), text, style);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content?.text, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Button(content?.text, style, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.Button(Place(32, 32, options), image);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => Button(text, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Content(text, GUI.skin.toggle, options), value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Content(text, style, options), value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content?.text, options);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Content(text, GUI.skin.textField, options), text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(Content(text, style, options), text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, options);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextField(text, options);
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => TextField(password, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.HorizontalSlider(Place(100, 20, options), value, leftValue, rightValue);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => HorizontalSlider(value, leftValue, rightValue, options);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Toolbar(Place(texts.Length * 80, 24, options), selected, texts);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => Toolbar(selected, texts, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
            => GUI.SelectionGrid(Place(Math.Max(1, xCount) * 80, (texts.Length + Math.Max(1, xCount) - 1) / Math.Max(1, xCount) * 24, options), selected, texts, xCount);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => SelectionGrid(selected, texts, xCount, options);

        public static void Space(float pixels) { var g = Top; if (g.Horizontal) g.Cursor.x += pixels; else g.Cursor.y += pixels; }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, options);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, options);
        public static void EndHorizontal() => EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void EndVertical() => EndGroup();

        private static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            var parent = Top;
            float width = parent.Horizontal ? 0 : parent.Area.xMax - parent.Cursor.x;
            if (options != null) foreach (var o in options) if (o.kind == GUILayoutOption.Kind.Width) width = o.value;
            Groups.Push(new Group { Horizontal = horizontal, Area = new Rect(parent.Cursor.x, parent.Cursor.y, width, 0), Cursor = parent.Cursor });
        }

        private static void EndGroup()
        {
            if (Groups.Count <= 1) return;
            var g = Groups.Pop();
            var size = g.Horizontal ? new Vector2(g.Cursor.x - g.Area.x, g.Cross) : new Vector2(Mathf.Max(g.Cross, g.Area.width), g.Cursor.y - g.Area.y);
            var parent = Top;
            if (parent.Horizontal) { parent.Cursor.x += size.x; parent.Cross = Mathf.Max(parent.Cross, size.y); }
            else { parent.Cursor.y += size.y; parent.Cross = Mathf.Max(parent.Cross, size.x); }
        }

        public static void BeginArea(Rect screenRect) { GUI.BeginGroup(screenRect); PushArea(new Rect(0, 0, screenRect.width, screenRect.height)); }
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect);
        public static void EndArea() { PopArea(); GUI.EndGroup(); }

        private static readonly Stack<Rect> ScrollViews = new();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var r = Place(0, 200, options);
            ScrollViews.Push(r);
            scrollPosition = GUI.BeginScrollView(r, scrollPosition, new Rect(0, 0, r.width, 100000));
            PushArea(new Rect(0, 0, r.width, 100000));
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() { PopArea(); if (ScrollViews.Count > 0) ScrollViews.Pop(); GUI.EndScrollView(); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text, style);
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GUILayout.Place(width, height, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
        public static Rect GetRect(float width, float height, GUIStyle style) => GUILayout.Place(width, height, null);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight) => GUILayout.Place(minWidth, minHeight, null);
        public static Rect GetRect(GUIContent content, GUIStyle style) { var s = style.CalcSize(content); return GUILayout.Place(s.x, s.y, null); }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { var s = style.CalcSize(content); return GUILayout.Place(s.x, s.y, options); }
        public static Rect GetLastRect() => new(0, 0, 1, 1);
    }

    public partial struct Rect
    {
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    public struct Matrix4x4
    {
        internal System.Numerics.Matrix4x4 M;
        private Matrix4x4(System.Numerics.Matrix4x4 m) { M = m; }
        public static Matrix4x4 identity => new(System.Numerics.Matrix4x4.Identity);
        public static Matrix4x4 zero => new(default);
        public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);
        public static Matrix4x4 Scale(Vector3 v) => TRS(Vector3.zero, Quaternion.identity, v);
        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
        /// <summary>Translation * rotation * scale (applied to a point: scale, then rotate, then translate).</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new(
            System.Numerics.Matrix4x4.CreateScale(s.x, s.y, s.z) *
            System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(q.x, q.y, q.z, q.w)) *
            System.Numerics.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z));
        public Matrix4x4 inverse => System.Numerics.Matrix4x4.Invert(M, out var inv) ? new Matrix4x4(inv) : identity;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.M * a.M);
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p);
        public Vector3 MultiplyPoint3x4(Vector3 p) { var v = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(p.x, p.y, p.z), M); return new Vector3(v.X, v.Y, v.Z); }
        public Vector3 MultiplyVector(Vector3 d) { var v = System.Numerics.Vector3.TransformNormal(new System.Numerics.Vector3(d.x, d.y, d.z), M); return new Vector3(v.X, v.Y, v.Z); }
        public bool isIdentity => M.IsIdentity;
    }
}
