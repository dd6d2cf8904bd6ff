/*
 * Turns controller and keyboard state into per-frame button edges and repeating menu-navigation
 * steps. TickState polls every gamepad listed by the Input System, or legacy joystick buttons when
 * none is listed, and compares the result with the previous poll. It stores rising-edge flags that
 * the Was…Pressed accessors return until the next TickState, so TickState should run once per
 * frame before those accessors are read. GetNavVertical and GetNavHorizontal each keep their own
 * repeat state: a new direction fires at once, then after an initial delay, then at a fixed
 * interval while held. The LB+RB+north combo records a time that ShouldSuppressPhoneOpen checks
 * against a short window, and Reset clears edge, combo and repeat state.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuadeMex
{
    /// <summary>
    /// Контроллер: D-pad, A/B/X/Y, LB/RB, Start; навигация стиком/D-pad с автоповтором.
    /// </summary>
    internal static class GamepadHelper
    {
        // ================= CONFIG =================
        private const float STICK_THRESHOLD = 0.55f;

        // ================= NAV REPEAT =================
        // stick repeat: 0.38s initial delay, then every 0.085s.
        private const float REPEAT_INITIAL_DELAY = 0.38f;
        /// <summary>
        /// The next repeat time is measured from the call that fired. A held direction first fires
        /// at t, then at t+0.38, then about every 0.085s (t+0.465, t+0.55, …). At frame times
        /// longer than 0.085s it fires on every call.
        /// </summary>
        private const float REPEAT_INTERVAL      = 0.085f;
        /// <summary>
        /// Vertical repeat state: when the next repeat may fire, the direction being held (+1, -1
        /// or 0), and whether a direction was held on the previous call.
        /// </summary>
        private static float _nextRepeatTime;
        private static int   _lastRepeatSign;
        private static bool  _wasStickActive;

        /// <summary>
        /// The same three values for the horizontal axis, kept apart so the two axes repeat
        /// independently.
        /// </summary>
        private static float _nextRepeatTimeH;
        private static int   _lastRepeatSignH;
        private static bool  _wasStickActiveH;

        /// <summary>
        /// Button states from the previous TickState, compared with the current poll to detect
        /// presses.
        /// </summary>
        private static bool _prevSouth, _prevEast, _prevNorth, _prevWest;
        private static bool _prevDpadUp, _prevDpadDown;
        private static bool _prevLB, _prevRB;

        /// <summary>
        /// Rising-edge flags: each is true only for the TickState in which its button went from
        /// released to pressed, and stays so until the next TickState.
        /// </summary>
        private static bool _wasSouthThisFrame;
        private static bool _wasEastThisFrame;
        private static bool _wasNorthThisFrame;
        private static bool _wasWestThisFrame;
        private static bool _wasLBThisFrame;
        private static bool _wasRBThisFrame;
        private static bool _wasToggleComboThisFrame; // LB+RB+Y (north)
        /// <summary>
        /// True when East or Start was newly pressed this poll.
        /// </summary>
        private static bool _wasCancelThisFrame;
        private static bool _wasStartThisFrame;

        private static bool _prevStart_Isolated;

        // phone-open suppression: after the LB+RB+Y combo, suppress phone for PHONE_SUPPRESS_DURATION.
        private const float PHONE_SUPPRESS_DURATION = 0.75f;
        /// <summary>
        /// Starting at -999 keeps ShouldSuppressPhoneOpen false until the first combo, because the
        /// current time minus -999 is far above 0.75.
        /// </summary>
        private static float _lastToggleComboTime = -999f;

        // ================= ЧТЕНИЕ СОСТОЯНИЯ =================

        public static bool IsLBPressed()
        {
            // Live held state of the left shoulder, not an edge. If any listed gamepad holds it,
            // this returns true. If at least one gamepad is listed and none holds it, this returns
            // false without consulting legacy input. Legacy JoystickButton4 is read only when the
            // list is null, empty or throws.
            try
            {
                var gps = Gamepad.all;
                if (gps != null)
                {
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        if (gp.leftShoulder.isPressed) return true;
                    }
                    if (gps.Count > 0) return false;
                }
            }
            catch { }
            try
            {
                // Bypass lifts the InputBlockGate checks for this read, so the patched
                // Input.GetKey reports the real key state.
                using (InputBlockGate.Bypass())
                    return Input.GetKey(KeyCode.JoystickButton4);
            }
            catch { return false; }
        }

        public static bool IsRBPressed()
        {
            // Same as IsLBPressed for the right shoulder, with legacy JoystickButton5 as the
            // fallback.
            try
            {
                var gps = Gamepad.all;
                if (gps != null)
                {
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        if (gp.rightShoulder.isPressed) return true;
                    }
                    if (gps.Count > 0) return false;
                }
            }
            catch { }
            try
            {
                using (InputBlockGate.Bypass())
                    return Input.GetKey(KeyCode.JoystickButton5);
            }
            catch { return false; }
        }

        /// <summary>
        /// These accessors only return flags computed by the latest TickState. Confirm and South
        /// return the same flag.
        /// </summary>
        public static bool WasToggleComboPressed() { return _wasToggleComboThisFrame; }
        public static bool WasConfirmPressed()     { return _wasSouthThisFrame; }
        public static bool WasCancelPressed()      { return _wasCancelThisFrame; }
        public static bool WasLBPressed()          { return _wasLBThisFrame; }
        public static bool WasRBPressed()          { return _wasRBThisFrame; }

        public static bool WasSouthPressed() { return _wasSouthThisFrame; }
        public static bool WasEastPressed()  { return _wasEastThisFrame; }
        public static bool WasNorthPressed() { return _wasNorthThisFrame; }

        // Навигация вертикаль: +1 вверх, -1 вниз.
        public static int GetNavVertical(float unscaledTime)
        {
            // Collects up/down from the d-pad axis, the d-pad buttons and the left stick of the
            // listed gamepads, then from arrow-key presses, and, with no gamepad, from the legacy
            // "Vertical" axis. It then runs the result through the repeat schedule; unscaledTime
            // is the clock that schedule is compared against.
            bool goUp = false, goDown = false;
            bool haveGamepad = false;

            try
            {
                var gps = Gamepad.all;
                if (gps != null && gps.Count > 0)
                {
                    haveGamepad = true;
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        try
                        {
                            float dy = 0f;
                            try { dy = gp.dpad.y.ReadValue(); } catch { }
                            if (dy > 0.5f) goUp = true;
                            if (dy < -0.5f) goDown = true;
                            try { if (gp.dpad.up.isPressed) goUp = true; } catch { }
                            try { if (gp.dpad.down.isPressed) goDown = true; } catch { }
                            float lsy = 0f;
                            try { lsy = gp.leftStick.y.ReadValue(); } catch { }
                            if (lsy > STICK_THRESHOLD) goUp = true;
                            if (lsy < -STICK_THRESHOLD) goDown = true;
                        }
                        catch { }
                        // Scanning stops at the first gamepad that gives a direction, so later
                        // pads are ignored for this call.
                        if (goUp || goDown) break;
                    }
                }
            }
            catch { }

            // Клавиатура: стрелки.
            try
            {
                // GetKeyDown is true only on the press frame. On the next frame dir becomes 0 and
                // the repeat state resets, so each arrow press gives exactly one step and a held
                // arrow does not auto-repeat.
                using (InputBlockGate.Bypass())
                {
                    if (Input.GetKeyDown(KeyCode.UpArrow)) goUp = true;
                    if (Input.GetKeyDown(KeyCode.DownArrow)) goDown = true;
                }
            }
            catch { }

            // The legacy axis is consulted only when Gamepad.all listed no gamepad or could not be
            // read.
            if (!haveGamepad)
            {
                try
                {
                    float ax = 0f;
                    try { ax = Input.GetAxisRaw("Vertical"); } catch { }
                    if (ax > 0.6f) goUp = true;
                    if (ax < -0.6f) goDown = true;
                }
                catch { }
            }

            // Up and down together cancel to 0, which also resets the repeat state below.
            int dir = 0;
            if (goUp && !goDown) dir = 1;
            else if (goDown && !goUp) dir = -1;

            if (dir == 0)
            {
                _wasStickActive  = false;
                _lastRepeatSign  = 0;
                return 0;
            }

            // Trace, up held from t=10.0: the call at 10.0 returns +1 and sets the next repeat to
            // 10.38. Calls before 10.38 return 0, then one returns +1 and moves the next repeat to
            // now+0.085. Switching to down returns -1 immediately and restarts the 0.38s delay.
            if (!_wasStickActive || dir != _lastRepeatSign)
            {
                _wasStickActive = true;
                _lastRepeatSign  = dir;
                _nextRepeatTime  = unscaledTime + REPEAT_INITIAL_DELAY;
                return dir;
            }

            if (unscaledTime >= _nextRepeatTime)
            {
                _nextRepeatTime = unscaledTime + REPEAT_INTERVAL;
                return dir;
            }

            return 0;
        }

        public static int GetNavHorizontal(float unscaledTime)
        {
            // Horizontal mirror of GetNavVertical: left is -1 and right is +1. It reads the d-pad
            // x axis, left/right d-pad buttons, left-stick x, arrow-key presses and, with no
            // gamepad, the legacy "Horizontal" axis, using the separate H repeat state.
            bool goLeft = false, goRight = false;
            bool haveGamepad = false;

            try
            {
                var gps = Gamepad.all;
                if (gps != null && gps.Count > 0)
                {
                    haveGamepad = true;
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        try
                        {
                            float dx = 0f;
                            try { dx = gp.dpad.x.ReadValue(); } catch { }
                            if (dx > 0.5f) goRight = true;
                            if (dx < -0.5f) goLeft = true;
                            try { if (gp.dpad.right.isPressed) goRight = true; } catch { }
                            try { if (gp.dpad.left.isPressed) goLeft = true; } catch { }
                            float lsx = 0f;
                            try { lsx = gp.leftStick.x.ReadValue(); } catch { }
                            if (lsx > STICK_THRESHOLD) goRight = true;
                            if (lsx < -STICK_THRESHOLD) goLeft = true;
                        }
                        catch { }
                        if (goLeft || goRight) break;
                    }
                }
            }
            catch { }

            try
            {
                using (InputBlockGate.Bypass())
                {
                    if (Input.GetKeyDown(KeyCode.LeftArrow)) goLeft = true;
                    if (Input.GetKeyDown(KeyCode.RightArrow)) goRight = true;
                }
            }
            catch { }

            if (!haveGamepad)
            {
                try
                {
                    float ax = 0f;
                    try { ax = Input.GetAxisRaw("Horizontal"); } catch { }
                    if (ax > 0.6f) goRight = true;
                    if (ax < -0.6f) goLeft = true;
                }
                catch { }
            }

            int dir = 0;
            // Left and right together give 0 and reset the horizontal repeat state.
            if (goLeft && !goRight) dir = -1;
            else if (goRight && !goLeft) dir = 1;

            if (dir == 0)
            {
                _wasStickActiveH = false;
                _lastRepeatSignH = 0;
                return 0;
            }

            if (!_wasStickActiveH || dir != _lastRepeatSignH)
            {
                _wasStickActiveH  = true;
                _lastRepeatSignH = dir;
                _nextRepeatTimeH = unscaledTime + REPEAT_INITIAL_DELAY;
                return dir;
            }

            if (unscaledTime >= _nextRepeatTimeH)
            {
                _nextRepeatTimeH = unscaledTime + REPEAT_INTERVAL;
                return dir;
            }

            return 0;
        }

        public static Vector2 GetNav2D(float unscaledTime)
        {
            // Both getters run on every call so each advances its own repeat schedule. The result
            // is (horizontal, vertical), and both parts can be nonzero for a diagonal.
            int v = GetNavVertical(unscaledTime);
            int h = GetNavHorizontal(unscaledTime);
            // v: +1 вверх, -1 вниз.
            if (v != 0) return new Vector2(h, v);
            return new Vector2(h, v);
        }

        public static void TickState()
        {
            // Call once per frame. A second call in the same frame would clear the edges the first
            // call set, because the previous states would already be true.
            bool curSouth = false, curEast = false, curNorth = false, curWest = false;
            bool curDpadUp = false, curDpadDown = false;
            bool curLB = false, curRB = false;
            bool curStart = false;
            bool haveGamepad = false;

            try
            {
                var gps = Gamepad.all;
                if (gps != null && gps.Count > 0)
                {
                    haveGamepad = true;
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        try { if (gp.buttonSouth.isPressed) curSouth = true; } catch { }
                        try { if (gp.buttonEast.isPressed) curEast = true; } catch { }
                        try { if (gp.buttonNorth.isPressed) curNorth = true; } catch { }
                        try { if (gp.buttonWest.isPressed) curWest = true; } catch { }
                        try { if (gp.dpad.up.isPressed) curDpadUp = true; } catch { }
                        try { if (gp.dpad.down.isPressed) curDpadDown = true; } catch { }
                        try { if (gp.leftShoulder.isPressed) curLB = true; } catch { }
                        try { if (gp.rightShoulder.isPressed) curRB = true; } catch { }
                        try { if (gp.startButton.isPressed) curStart = true; } catch { }
                    }
                }
            }
            catch { }

            // Legacy button mapping used only when no Input System gamepad is listed: 0 south, 1
            // east, 3 north, 2 west, 4/5 shoulders, 7 start.
            if (!haveGamepad)
            {
                try { curSouth = Input.GetKey(KeyCode.JoystickButton0); } catch { }
                try { curEast  = Input.GetKey(KeyCode.JoystickButton1); } catch { }
                try { curNorth = Input.GetKey(KeyCode.JoystickButton3); } catch { }
                try { curWest  = Input.GetKey(KeyCode.JoystickButton2); } catch { }
                try { curLB = Input.GetKey(KeyCode.JoystickButton4); } catch { }
                try { curRB = Input.GetKey(KeyCode.JoystickButton5); } catch { }
                try { curStart = Input.GetKey(KeyCode.JoystickButton7); } catch { }
            }

            _wasSouthThisFrame    = curSouth   && !_prevSouth;
            _wasEastThisFrame     = curEast    && !_prevEast;
            _wasNorthThisFrame    = curNorth   && !_prevNorth;
            _wasWestThisFrame     = curWest    && !_prevWest;
            _wasLBThisFrame       = curLB      && !_prevLB;
            _wasRBThisFrame       = curRB      && !_prevRB;
            _wasStartThisFrame    = curStart   && !_prevStart_Isolated;

            // The combo fires only in the poll where north goes down while both shoulders are
            // held. Pressing the shoulders after north is already down does not trigger it, and
            // the plain North edge is also set in that same poll.
            _wasToggleComboThisFrame = curLB && curRB && curNorth && !_prevNorth;
            if (_wasToggleComboThisFrame)
            {
                // If Time.unscaledTime throws, realtimeSinceStartup is stored instead.
                try { _lastToggleComboTime = Time.unscaledTime; } catch { _lastToggleComboTime = Time.realtimeSinceStartup; }
            }

            _wasCancelThisFrame = _wasEastThisFrame || _wasStartThisFrame;

            // The current states become the baseline for the next TickState's edge checks.
            _prevSouth           = curSouth;
            _prevEast            = curEast;
            _prevNorth           = curNorth;
            _prevWest            = curWest;
            _prevDpadUp          = curDpadUp;
            _prevDpadDown        = curDpadDown;
            _prevLB              = curLB;
            _prevRB              = curRB;
            _prevStart_Isolated  = curStart;
        }

        public static void Reset()
        {
            // Clearing the previous states to false means a button still held at Reset registers
            // as a new press on the next TickState. Clearing the repeat state makes the next
            // navigation direction fire immediately.
            _prevSouth = _prevEast = _prevNorth = _prevWest = false;
            _prevDpadUp = _prevDpadDown = false;
            _prevLB = _prevRB = false;
            _prevStart_Isolated = false;

            _wasSouthThisFrame = _wasEastThisFrame = _wasNorthThisFrame = _wasWestThisFrame = false;
            _wasLBThisFrame = _wasRBThisFrame = false;
            _wasToggleComboThisFrame = _wasCancelThisFrame = _wasStartThisFrame = false;
            _lastToggleComboTime = -999f;

            _nextRepeatTime = 0f;
            _lastRepeatSign = 0;
            _wasStickActive = false;

            _nextRepeatTimeH = 0f;
            _lastRepeatSignH = 0;
            _wasStickActiveH = false;
        }

        /// <summary>True if a gamepad combo was pressed within the suppression window.</summary>
        public static bool ShouldSuppressPhoneOpen()
        {
            try
            {
                // Example: a combo at unscaled time 20.0 makes this true until 20.75.
                return (Time.unscaledTime - _lastToggleComboTime) < PHONE_SUPPRESS_DURATION;
            }
            catch
            {
                try { return (Time.realtimeSinceStartup - _lastToggleComboTime) < PHONE_SUPPRESS_DURATION; }
                catch { return false; }
            }
        }

        /// <summary>Current right-stick value normalized [-1, 1] for map pan.</summary>
        public static Vector2 GetRightStick()
        {
            // Returns the right stick of the first non-null gamepad whose read does not throw,
            // ignoring any others. It returns zero when no gamepad yields a value.
            try
            {
                var gps = Gamepad.all;
                if (gps != null && gps.Count > 0)
                {
                    for (int i = 0; i < gps.Count; i++)
                    {
                        var gp = gps[i];
                        if (gp == null) continue;
                        try { return gp.rightStick.ReadValue(); } catch { }
                    }
                }
            }
            catch { }
            return Vector2.zero;
        }

        /// <summary>True if any gamepad is currently connected.</summary>
        public static bool IsAnyGamepadConnected()
        {
            // Checks the Input System list first, then legacy joystick names, where empty names
            // are not counted as connected.
            try
            {
                var gps = Gamepad.all;
                if (gps != null && gps.Count > 0) return true;
            }
            catch { }
            try
            {
                var names = Input.GetJoystickNames();
                if (names != null)
                    foreach (var n in names)
                        if (!string.IsNullOrEmpty(n)) return true;
            }
            catch { }
            return false;
        }
    }
}
