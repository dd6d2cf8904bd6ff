// ═══════════════════════════════════════════════════════════════════════════════
// NativeScreenBlocker — Native input blocking via UIScreenManager
// ═══════════════════════════════════════════════════════════════════════════════

using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using Il2CppScheduleOne;

namespace QuadeMex
{
    /// <summary>
    /// Adds a dummy screen to UIScreenManager to block native game input.
    /// </summary>
    public static class NativeScreenBlocker
    {
        /// <summary>
        /// The wrapper is reused across Register and Unregister. A zero Pointer means the native
        /// object is gone even though this managed reference is still set.
        /// </summary>
        private static UIScreen? _fakeScreen;
        /// <summary>
        /// This stays true when Unregister cannot reach the manager, so a later Unregister call
        /// retries the removal.
        /// </summary>
        private static bool _isRegistered;

        public static bool IsRegistered => _isRegistered;

        /// <summary>
        /// Register the fake screen — native game input is blocked after this.
        /// Safe to call multiple times (no-ops if already registered).
        /// </summary>
        public static void Register()
        {
            if (_isRegistered) return;
            try
            {
                var manager = UIScreenManager.Instance;
                if (manager == null)
                {
                    Main.LogWarning("[NativeScreenBlocker] UIScreenManager.Instance == null");
                    return;
                }

                // Create a minimal dummy screen only once; it is never destroyed.
                if (_fakeScreen == null || _fakeScreen.Pointer == IntPtr.Zero)
                {
                    // DontDestroyOnLoad keeps the screen alive across scene loads, so one instance
                    // serves every session.
                    var go = new GameObject("LORVOZA_FakeUIScreen");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // The object stays inactive and the three flags are cleared, so the screen
                    // enters the stack only through the AddScreen call below.
                    go.SetActive(false);

                    _fakeScreen = go.AddComponent<UIScreen>();
                    _fakeScreen.addScreenOnStart = false;
                    _fakeScreen.addScreenOnEnable = false;
                    _fakeScreen.removeScreenOnDisable = false;
                }

                // If AddScreen throws, _isRegistered stays false and the next Register tries
                // again.
                manager.AddScreen(_fakeScreen);
                _isRegistered = true;

                // Diagnostics
                Main.DebugLog($"[NativeScreenBlocker] HasActiveScreen after Add: {manager.HasActiveScreen}");
                Main.DebugLog($"[NativeScreenBlocker] IsScreenInStack: {manager.IsScreenInStack(_fakeScreen)}");
                Main.DebugLog("[NativeScreenBlocker] Registered — input blocked natively");
            }
            catch (Exception ex)
            {
                Main.LogError($"[NativeScreenBlocker] Register failed: {ex}");
            }
        }

        /// <summary>
        /// Unregister the fake screen — native input resumes.
        /// Safe to call multiple times (no-ops if not registered).
        /// </summary>
        public static void Unregister()
        {
            if (!_isRegistered) return;
            try
            {
                var manager = UIScreenManager.Instance;
                // If manager is null, defer - _isRegistered stays true so a later call retries.
                if (manager == null)
                {
                    Main.LogWarning("[NativeScreenBlocker] Unregister: UIScreenManager.Instance == null — deferred, will retry");
                    return;
                }
                // If the fake screen was destroyed, mark as unregistered so the
                // next Register() call recreates it cleanly.
                if (_fakeScreen == null || _fakeScreen.Pointer == IntPtr.Zero)
                {
                    Main.LogWarning("[NativeScreenBlocker] Unregister: fake screen destroyed — recreating on next Register");
                    _isRegistered = false;
                    return;
                }

                // Something else may already have popped the screen. Either way the flag is
                // cleared below.
                if (manager.IsScreenInStack(_fakeScreen))
                {
                    manager.RemoveScreen(_fakeScreen);
                    Main.DebugLog("[NativeScreenBlocker] Unregistered — input restored");
                }
                else
                {
                    Main.DebugLog("[NativeScreenBlocker] Screen not in stack — already removed");
                }
                _isRegistered = false;
            }
            catch (Exception ex)
            {
                Main.LogError($"[NativeScreenBlocker] Unregister failed: {ex}");
                // The flag is cleared even on failure, so the next Register runs AddScreen again
                // instead of returning early.
                _isRegistered = false;
            }
        }
    }
}
