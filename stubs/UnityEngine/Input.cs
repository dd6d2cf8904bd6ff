// Stand-in for Unity's legacy Input (KeyCode, mouse, axes, buttons) and the Input System (Keyboard, Mouse, Gamepad),
// both read from one input state that the host and the tests drive through StandInInput.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40,
        RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        Joystick1Button0 = 350, Joystick8Button19 = 509,
    }

    /// <summary>A button's state with the frame it last changed (a press between frames counts for the next frame).</summary>
    public sealed class StandInButtonState
    {
        public bool Pressed { get; private set; }
        private int _changedFrame = -10;
        public void Set(bool pressed)
        {
            if (pressed == Pressed) return;
            Pressed = pressed;
            _changedFrame = Time.frameCount + 1;
        }
        public bool Down => Pressed && _changedFrame == Time.frameCount;
        public bool Up => !Pressed && _changedFrame == Time.frameCount;
    }

    /// <summary>The input state behind the stand-in: keys, mouse, axes, named buttons and gamepads.</summary>
    public static class StandInInput
    {
        private static readonly Dictionary<KeyCode, StandInButtonState> Keys = new();
        public static readonly Dictionary<string, float> Axes = new();
        public static readonly Dictionary<string, StandInButtonState> Buttons = new();
        public static Vector3 MousePosition;
        public static Vector2 MouseScroll;
        public static Vector2 MouseDelta;
        public static string TypedText = "";

        public static StandInButtonState Key(KeyCode key)
        {
            if (!Keys.TryGetValue(key, out var s)) Keys[key] = s = new StandInButtonState();
            return s;
        }
        public static void Press(KeyCode key) => Key(key).Set(true);
        public static void Release(KeyCode key) => Key(key).Set(false);
        public static IEnumerable<KeyCode> DownThisFrame => Keys.Where(k => k.Value.Down).Select(k => k.Key).ToArray();
        public static bool AnyPressed => Keys.Values.Any(k => k.Pressed);
        public static bool AnyDown => Keys.Values.Any(k => k.Down);
        public static StandInButtonState Button(string name)
        {
            if (!Buttons.TryGetValue(name, out var s)) Buttons[name] = s = new StandInButtonState();
            return s;
        }

        public static void Reset()
        {
            Keys.Clear(); Axes.Clear(); Buttons.Clear();
            MousePosition = Vector3.zero; MouseScroll = Vector2.zero; MouseDelta = Vector2.zero; TypedText = "";
            InputSystem.Gamepad.AllPads.Clear();
        }
    }

    public static partial class Input
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key) => StandInInput.Key(key).Pressed;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key) => StandInInput.Key(key).Down;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key) => StandInInput.Key(key).Up;
        /// <summary>
        /// An unknown name gives false in this stub, unlike Unity, which throws. Names are matched
        /// to KeyCode member names ignoring case, so "LeftShift" works here but Unity's own key
        /// name "left shift" gives false.
        /// </summary>
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyUp(k);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// An unknown button name gives false here and starts being tracked, unlike Unity, which
        /// throws for a button that is not set up.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButton(string buttonName) => StandInInput.Button(buttonName).Pressed;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButtonDown(string buttonName) => StandInInput.Button(buttonName).Down;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetButtonUp(string buttonName) => StandInInput.Button(buttonName).Up;
        /// <summary>
        /// The stored value is returned as it is: there is no smoothing, unlike Unity, and an
        /// unknown axis gives 0 instead of throwing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static float GetAxis(string axisName) => StandInInput.Axes.TryGetValue(axisName, out var v) ? v : 0f;
        /// <summary>
        /// Unlike Unity, which passes analog values through unsmoothed, any value here is rounded
        /// away from zero to a whole number: 0.3 gives 1, and -0.3 gives -1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static float GetAxisRaw(string axisName) => StandInInput.Axes.TryGetValue(axisName, out var v) ? Mathf.Sign(v) * Mathf.Ceil(Mathf.Abs(v)) : 0f;
        /// <summary>
        /// Every connected pad is reported as "Gamepad" here, not by its device name as in Unity.
        /// </summary>
        public static string[] GetJoystickNames() => InputSystem.Gamepad.AllPads.Select(p => "Gamepad").ToArray();
        public static Vector3 mousePosition => StandInInput.MousePosition;
        public static Vector2 mouseScrollDelta => StandInInput.MouseScroll;
        public static bool anyKey => StandInInput.AnyPressed;
        public static bool anyKeyDown => StandInInput.AnyDown;
        public static string inputString => StandInInput.TypedText;
        public static bool mousePresent => true;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public partial class InputControl
    {
        public string name { get; internal set; }
    }

    public partial class ButtonControl : InputControl
    {
        internal readonly StandInButtonState State;
        internal ButtonControl(StandInButtonState state) { State = state; }
        public bool isPressed => State.Pressed;
        public bool wasPressedThisFrame => State.Down;
        public bool wasReleasedThisFrame => State.Up;
        public float ReadValue() => State.Pressed ? 1f : 0f;
        /// <summary>Stand-in: presses or releases this control.</summary>
        public void SetPressed(bool pressed) => State.Set(pressed);
    }

    public partial class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, StandInButtonState state) : base(state) { keyCode = key; name = key.ToString(); }
        public Key keyCode { get; }
    }

    public partial class AxisControl : InputControl
    {
        public float Value;
        public float ReadValue() => Value;
    }

    public partial class Vector2Control : InputControl
    {
        public readonly AxisControl x = new(), y = new();
        public Vector2 ReadValue() => new(x.Value, y.Value);
        /// <summary>Stand-in: sets the value.</summary>
        public void Set(Vector2 v) { x.Value = v.x; y.Value = v.y; }
    }

    public partial class StickControl : Vector2Control { }

    public partial class DpadControl : Vector2Control
    {
        public readonly ButtonControl up = new(new StandInButtonState()), down = new(new StandInButtonState()), left = new(new StandInButtonState()), right = new(new StandInButtonState());
        public new Vector2 ReadValue() => new((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0));
    }

    public partial class InputDevice : InputControl
    {
        public bool added => true;
        public int deviceId { get; internal set; }
    }

    public partial class Keyboard : InputDevice
    {
        private static readonly Keyboard Instance = new();
        public static Keyboard current => Instance;

        private static KeyCode ToKeyCode(Key key) => key switch
        {
            Key.Enter => KeyCode.Return, Key.NumpadEnter => KeyCode.KeypadEnter, Key.Backquote => KeyCode.BackQuote,
            Key.LeftCtrl => KeyCode.LeftControl, Key.RightCtrl => KeyCode.RightControl,
            Key.LeftMeta => KeyCode.LeftCommand, Key.RightMeta => KeyCode.RightCommand, Key.ContextMenu => KeyCode.Menu,
            Key.NumLock => KeyCode.Numlock, Key.PrintScreen => KeyCode.Print,
            >= Key.Digit1 and <= Key.Digit9 => KeyCode.Alpha1 + (key - Key.Digit1),
            Key.Digit0 => KeyCode.Alpha0,
            >= Key.Numpad0 and <= Key.Numpad9 => KeyCode.Keypad0 + (key - Key.Numpad0),
            Key.NumpadDivide => KeyCode.KeypadDivide, Key.NumpadMultiply => KeyCode.KeypadMultiply, Key.NumpadPlus => KeyCode.KeypadPlus,
            Key.NumpadMinus => KeyCode.KeypadMinus, Key.NumpadPeriod => KeyCode.KeypadPeriod, Key.NumpadEquals => KeyCode.KeypadEquals,
            _ => Enum.TryParse(key.ToString(), out KeyCode k) ? k : KeyCode.None,
        };

        /// <summary>
        /// A new KeyControl is built on each access, so two reads of the same key are different
        /// objects, unlike Unity, which returns one control per key.
        /// </summary>
        public KeyControl this[Key key] => new(key, StandInInput.Key(ToKeyCode(key)));
        /// <summary>
        /// The control is built fresh from a new state. Set(true) stamps the change for the next
        /// frame, so on a freshly fetched control wasPressedThisFrame is false even on the frame a
        /// key goes down, unlike in Unity.
        /// </summary>
        public ButtonControl anyKey { get { var s = new StandInButtonState(); s.Set(StandInInput.AnyPressed); return new ButtonControl(s); } }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
    }

    public partial class Mouse : InputDevice
    {
        private static readonly Mouse Instance = new();
        public static Mouse current => Instance;
        public ButtonControl leftButton => new(StandInInput.Key(KeyCode.Mouse0));
        public ButtonControl rightButton => new(StandInInput.Key(KeyCode.Mouse1));
        public ButtonControl middleButton => new(StandInInput.Key(KeyCode.Mouse2));
        /// <summary>
        /// Position, scroll and delta each return a new snapshot taken at the time of the read, not
        /// a live control as in Unity.
        /// </summary>
        public Vector2Control position { get { var c = new Vector2Control(); c.Set(StandInInput.MousePosition); return c; } }
        public Vector2Control scroll { get { var c = new Vector2Control(); c.Set(StandInInput.MouseScroll); return c; } }
        public Vector2Control delta { get { var c = new Vector2Control(); c.Set(StandInInput.MouseDelta); return c; } }
    }

    public partial class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> AllPads = new();
        public static Utilities.ReadOnlyArray<Gamepad> all => new(AllPads.ToArray());
        /// <summary>
        /// Gives the first connected pad, or null when there is none. Unity instead gives the
        /// gamepad that was most recently used or added.
        /// </summary>
        public static Gamepad current => AllPads.FirstOrDefault();

        /// <summary>Stand-in: plugs a gamepad in.</summary>
        public static Gamepad Connect() { var g = new Gamepad { deviceId = AllPads.Count + 1, name = "Gamepad" }; AllPads.Add(g); return g; }

        private static ButtonControl B() => new(new StandInButtonState());
        public readonly ButtonControl buttonSouth = B(), buttonEast = B(), buttonWest = B(), buttonNorth = B();
        public readonly ButtonControl leftShoulder = B(), rightShoulder = B(), leftTrigger = B(), rightTrigger = B();
        public readonly ButtonControl startButton = B(), selectButton = B(), leftStickButton = B(), rightStickButton = B();
        public readonly DpadControl dpad = new();
        public readonly StickControl leftStick = new(), rightStick = new();
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// This is a class here, while Unity's ReadOnlyArray is a struct, so a default value of this
    /// type is null instead of empty.
    /// </summary>
    public sealed class ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public ReadOnlyArray(T[] items) { _items = items ?? Array.Empty<T>(); }
        public int Count => _items?.Length ?? 0;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public T[] ToArray() => (T[])(_items ?? Array.Empty<T>()).Clone();
    }
}
