/*
 * Central decision point for the input-blocking Harmony patches. ShouldBlock, ShouldBlockGameplay
 * and ShouldBlockClickOverUI decide whether input is hidden from the game while the mod UI is
 * open. Each is cached per Time.frameCount, so the many patched input calls in one frame share one
 * evaluation. Bypass opens a per-thread, depth-counted scope in which every gate except
 * ShouldBlockAllRaycasters returns false, letting the mod read real input through the patched
 * methods. NotifyUnblocked and ForceReleaseAllStuck start a short window, in frames and in real
 * time, during which ShouldSuppressHeld reports true after blocking ends. The forced variant also
 * keeps it true until no physical button is held.
 */
using System;
using UnityEngine;

namespace QuadeMex
{
    /// <summary>
    /// Decides when game input is blocked while the mod UI is open.
    /// </summary>
    internal static class InputBlockGate
    {
        /// <summary>
        /// ThreadStatic gives each thread its own depth, so a Bypass on one thread does not open
        /// the gates for another.
        /// </summary>
        [ThreadStatic]
        private static int _bypassDepth;

        /// <summary>
        /// Dispose acts only once per handle, and the &gt;0 guard keeps the depth from going
        /// negative.
        /// </summary>
        private sealed class BypassHandle : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                if (_bypassDepth > 0) _bypassDepth--;
            }
        }

        /// <summary>
        /// Must be paired with using or Dispose. A handle never disposed leaves the depth raised
        /// and the gates open on this thread.
        /// </summary>
        public static IDisposable Bypass()
        {
            _bypassDepth++;
            return new BypassHandle();
        }

        /// <summary>
        /// Per-gate frame/result caches. A frame of -1 never matches a real frameCount, so the
        /// first read after start or InvalidateCache recomputes.
        /// </summary>
        private static int _lastShouldBlockFrame = -1;
        private static bool _lastShouldBlockResult;
        private static int _lastShouldBlockGameplayFrame = -1;
        private static bool _lastShouldBlockGameplayResult;
        private static int _lastOverUIClickFrame = -1;
        private static bool _lastOverUIClickResult;

        public static bool ShouldBlock
        {
            get
            {
                // The bypass, setting and UI-closed checks return false without touching the
                // cache. Only an open UI reaches the per-frame mouse-over evaluation.
                if (_bypassDepth > 0) return false;
                if (!Main.BlockInputWhenOpen) return false;
                if (!UIManager.IsUIOpen) return false;

                int frame = Time.frameCount;
                if (frame == _lastShouldBlockFrame)
                    return _lastShouldBlockResult;

                // The mouse-over state is refreshed, then read, at most once per frame for this
                // gate.
                UIManager.RefreshMouseOverWindow();
                _lastShouldBlockResult = UIManager.IsMouseOverWindow;
                _lastShouldBlockFrame = frame;
                return _lastShouldBlockResult;
            }
        }

        public static bool ShouldBlockGameplay
        {
            get
            {
                if (_bypassDepth > 0) return false;

                int frame = Time.frameCount;
                if (frame == _lastShouldBlockGameplayFrame)
                    return _lastShouldBlockGameplayResult;

                // The location picker blocks gameplay even when BlockInputWhenOpen is off.
                // Otherwise blocking follows whether the UI is open.
                if (LocationPickerUI.IsBlockingInput)
                {
                    _lastShouldBlockGameplayResult = true;
                    _lastShouldBlockGameplayFrame = frame;
                    return true;
                }

                if (!Main.BlockInputWhenOpen)
                {
                    _lastShouldBlockGameplayResult = false;
                    _lastShouldBlockGameplayFrame = frame;
                    return false;
                }

                _lastShouldBlockGameplayResult = UIManager.IsUIOpen;
                _lastShouldBlockGameplayFrame = frame;
                return _lastShouldBlockGameplayResult;
            }
        }

        public static bool ShouldBlockAllRaycasters
        {
            // Not cached and not affected by Bypass.
            get { return LocationPickerUI.IsActive; }
        }

        public static bool ShouldBlockClickOverUI
        {
            get
            {
                // Same as ShouldBlock but ignores BlockInputWhenOpen and keeps its own cache, so
                // mouse clicks over a mod window are hidden whenever the UI is open.
                if (_bypassDepth > 0) return false;
                if (!UIManager.IsUIOpen) return false;

                int frame = Time.frameCount;
                if (frame == _lastOverUIClickFrame)
                    return _lastOverUIClickResult;

                UIManager.RefreshMouseOverWindow();
                _lastOverUIClickResult = UIManager.IsMouseOverWindow;
                _lastOverUIClickFrame = frame;
                return _lastOverUIClickResult;
            }
        }

        private static bool IsAnyMouseButtonPhysicallyDown()
        {
            // The legacy read runs under Bypass so the GetMouseButton patch reports real state.
            // Bypass also makes ShouldSuppressHeld return false at once, which avoids recursion
            // back into this check. The method also counts any keyboard key held via the Input
            // System.
            using (InputBlockGate.Bypass())
            {
                try
                {
                    if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
                        return true;
                }
                catch { }
            }
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed))
                    return true;
            }
            catch { }
            try
            {
                var k = UnityEngine.InputSystem.Keyboard.current;
                if (k != null && k.anyKey.isPressed) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when any face button, shoulder or trigger of any listed gamepad is pressed.
        /// </summary>
        private static bool IsAnyGamepadButtonPhysicallyDown()
        {
            try
            {
                var gps = UnityEngine.InputSystem.Gamepad.all;
                if (gps == null) return false;
                for (int i = 0; i < gps.Count; i++)
                {
                    var g = gps[i];
                    if (g == null) continue;
                    try
                    {
                        if (g.buttonSouth.isPressed || g.buttonEast.isPressed ||
                            g.buttonNorth.isPressed || g.buttonWest.isPressed) return true;
                    }
                    catch { }
                    try
                    {
                        if (g.leftShoulder.isPressed || g.rightShoulder.isPressed) return true;
                    }
                    catch { }
                    try
                    {
                        if (g.leftTrigger.isPressed || g.rightTrigger.isPressed) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Two deadlines; the suppression window stays open while either has not yet passed.
        /// </summary>
        private static int _suppressHeldUntilFrame = -1;
        private static float _suppressHeldUntilRealtime = -1f;

        public static void NotifyUnblocked(int frames = 12)
        {
            // Deadlines only ever extend. Example: frames=12 at frame 1000 and realtime 50.0 gives
            // frame 1012 and realtime 50.0+max(0.15, 0.264)=50.264. frames≤0 still gives 1 frame
            // and 0.15s.
            int until = Time.frameCount + Mathf.Max(1, frames);
            if (until > _suppressHeldUntilFrame) _suppressHeldUntilFrame = until;
            float until2 = Time.realtimeSinceStartup + Mathf.Max(0.15f, frames * 0.022f);
            if (until2 > _suppressHeldUntilRealtime) _suppressHeldUntilRealtime = until2;
        }

        private static bool _forceReleaseUntilRealUp;

        public static void ForceReleaseAllStuck(int frames = 12)
        {
            NotifyUnblocked(frames);
            // Besides the window, this sets the hold-until-release flag, clears IMGUI hot and
            // keyboard control, and consumes the current IMGUI event.
            _forceReleaseUntilRealUp = true;
            try { GUIUtility.hotControl = 0; } catch { }
            try { GUIUtility.keyboardControl = 0; } catch { }
            try { if (Event.current != null) Event.current.Use(); } catch { }
        }

        public static bool ShouldSuppressHeld
        {
            get
            {
                // Under Bypass this returns false before the release flag is examined or cleared.
                if (_bypassDepth > 0) return false;
                bool inWindow = Time.frameCount <= _suppressHeldUntilFrame
                             || Time.realtimeSinceStartup <= _suppressHeldUntilRealtime;
                if (_forceReleaseUntilRealUp)
                {
                    bool realAnyHeld = false;
                    try
                    {
                        realAnyHeld = IsAnyMouseButtonPhysicallyDown() || IsAnyGamepadButtonPhysicallyDown();
                    }
                    catch { }
                    if (!realAnyHeld)
                    {
                        // As a last check, legacy Input.anyKey is read under Bypass.
                        using (Bypass()) { try { realAnyHeld = Input.anyKey; } catch { } }
                    }
                    // The flag stays set while anything is held and clears on the first read with
                    // nothing held, after which only the window decides.
                    if (realAnyHeld) return true;
                    _forceReleaseUntilRealUp = false;
                }
                return inWindow;
            }
        }

        public static void InvalidateCache()
        {
            // Makes the next read of the three cached gates recompute even within the same frame.
            // ShouldSuppressHeld has no cache.
            _lastShouldBlockFrame = -1;
            _lastShouldBlockGameplayFrame = -1;
            _lastOverUIClickFrame = -1;
        }

        public static bool IsNavigationKey(KeyCode key)
        {
            // Keys that the GetKey and GetKeyDown patches let through while the UI is open.
            return key == KeyCode.UpArrow
                || key == KeyCode.DownArrow
                || key == KeyCode.LeftArrow
                || key == KeyCode.RightArrow
                || key == KeyCode.Return
                || key == KeyCode.KeypadEnter
                || key == KeyCode.Escape
                || key == KeyCode.Tab
                || key == KeyCode.Backspace
                || key == KeyCode.Delete
                || key == KeyCode.Home
                || key == KeyCode.End
                || key == KeyCode.PageUp
                || key == KeyCode.PageDown;
        }

        public static bool AllPatchesConfirmedOk { get; private set; } = false;
        public static bool InputSystemPatchesConfirmedOk { get; private set; } = false;
    }
}
