/*
 * Puts the player into a viewing mode framed on one cabinet's screen, and later restores what it
 * changed. Enter saves the cursor state, hides the hotbar and closes and disables the phone. It
 * then deactivates the game's player input by reflection, freezes movement and jumping, and moves
 * the camera in front of or above the screen. Tick must run every frame while the mode is active,
 * because it reapplies the input and phone locks. Exit writes back each saved value, but only for
 * the captures that succeeded, then clears every reference so the next Enter starts fresh.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using ScheduleIArcade.Models;
using ScheduleIArcade.Utils;

namespace ScheduleIArcade.Services
{
    internal sealed class ArcadeTvViewService
    {
        /// <summary>
        /// Registered with the camera as an active UI element in LockMovementAndFrameCamera and
        /// removed by the same string in Exit, so the two must match.
        /// </summary>
        private const string CameraUiToken = "ScheduleIArcade.PlayingTv";
        /// <summary>
        /// Used both when the camera override starts and when it stops, so entry and exit blend
        /// over the same time.
        /// </summary>
        private const float CameraTransitionSeconds = 0.16f;

        private ArcadeCabinet _cabinet;
        private bool _active;
        private bool _movementCaptured;
        /// <summary>
        /// Only read by Exit when _movementCaptured is set, which is after
        /// LockMovementAndFrameCamera has overwritten both saved values.
        /// </summary>
        private bool _previousCanMove = true;
        private bool _previousCanJump = true;
        private CursorLockMode _previousCursorLockState;
        private bool _previousCursorVisible;
        private HUD _hud;
        private bool _hotbarWasVisible;
        private Phone _phone;
        /// <summary>
        /// Written back to the phone in Exit whenever a phone was found, so it holds the phone's
        /// state from before Enter.
        /// </summary>
        private bool _phoneWasOpenable = true;
        private object _playerInput;
        /// <summary>
        /// True only if the DeactivateInput call reported success; it gates both the per-frame
        /// re-deactivation in Tick and the ActivateInput call in Exit.
        /// </summary>
        private bool _playerInputPaused;
        public void Enter(ArcadeCabinet cabinet)
        {
            // A second Enter while active is ignored, so the saved state from the first entry is
            // not replaced by the already-locked values.
            if (_active || cabinet == null) return;

            _active = true;
            _cabinet = cabinet;
            // Saved before any step changes the cursor, so Exit can restore exactly what the
            // player had.
            _previousCursorLockState = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            // The steps run in order: phone and HUD, then input, then movement and camera. If one
            // throws, the later steps are skipped, but _active stays true so Exit still undoes
            // whatever was applied.
            try
            {
                CaptureAndLockPhoneAndHud();
                PauseNativePlayerActions();
                LockMovementAndFrameCamera(cabinet);
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                MelonLogger.Msg(cabinet.Id + " session entered native-style screen mode: camera framed, player/hotbar/phone controls locked.");
            }
            catch (Exception exception)
            {
                // The exception is logged and swallowed, and the session continues with whichever
                // locks were applied.
                MelonLogger.Warning("Arcade screen mode partially unavailable; keeping the playable session safe: " + exception.Message);
            }
        }

        public void Tick()
        {
            if (!_active) return;

            if (_playerInputPaused)
            {
                // Re-sent every frame so the player input stays off for the whole session.
                ReflectionUtil.TryInvoke(_playerInput, "DeactivateInput");
            }

            if (_phone != null)
            {
                // Each frame the phone's openable backing field is cleared again and an open phone
                // is shut.
                ReflectionUtil.TrySetMemberValue(_phone, "_isOpenable_k__BackingField", false);
                if (_phone.IsOpen) _phone.SetIsOpen(false);
            }
        }

        public void Exit()
        {
            // Runs if either flag is set. Both are cleared at the end, so a second Exit does
            // nothing.
            if (!_active && _cabinet == null) return;

            try
            {
                // Camera restoration has its own try block, so a failure here does not stop
                // movement, input, phone and cursor from being restored.
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    var camera = PlayerSingleton<PlayerCamera>.Instance;
                    camera.StopTransformOverride(CameraTransitionSeconds, true, true);
                    camera.StopFOVOverride(CameraTransitionSeconds);
                    camera.RemoveActiveUIElement(CameraUiToken);
                    camera.SetCanLook(true);
                    // The mouse is re-locked only if the cursor was locked before Enter.
                    if (_previousCursorLockState == CursorLockMode.Locked) camera.LockMouse(true);
                }
            }
            catch { }

            // Movement is restored only if it was captured, so CanMove and CanJump are not forced
            // to their defaults when no PlayerMovement existed at entry.
            if (_movementCaptured)
            {
                try
                {
                    if (PlayerSingleton<PlayerMovement>.InstanceExists)
                    {
                        var movement = PlayerSingleton<PlayerMovement>.Instance;
                        movement.CanMove = _previousCanMove;
                        movement.CanJump = _previousCanJump;
                    }
                }
                catch { }
            }

            if (_playerInputPaused)
            {
                ReflectionUtil.TryInvoke(_playerInput, "ActivateInput");
            }

            if (_phone != null) ReflectionUtil.TrySetMemberValue(_phone, "_isOpenable_k__BackingField", _phoneWasOpenable);
            // Sets the hotbar back to the visibility recorded at entry.
            if (_hud != null && _hud.HotbarContainer != null) _hud.HotbarContainer.gameObject.SetActive(_hotbarWasVisible);
            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;

            _cabinet = null;
            _active = false;
            _movementCaptured = false;
            _playerInputPaused = false;
            _playerInput = null;
            _hud = null;
            _phone = null;
        }

        /// <summary>
        /// Takes the first HUD and Phone found in the scene. It records whether the hotbar was
        /// visible and hides it, then records whether the phone could open, closes it, and clears
        /// its openable flag.
        /// </summary>
        private void CaptureAndLockPhoneAndHud()
        {
            _hud = UnityEngine.Object.FindObjectOfType<HUD>();
            if (_hud != null && _hud.HotbarContainer != null)
            {
                _hotbarWasVisible = _hud.HotbarContainer.gameObject.activeSelf;
                _hud.HotbarContainer.gameObject.SetActive(false);
            }

            _phone = UnityEngine.Object.FindObjectOfType<Phone>();
            if (_phone != null)
            {
                // Reads "isOpenable" with a fallback of true, but writes the backing field by its
                // own name.
                _phoneWasOpenable = ReflectionUtil.GetBool(_phone, "isOpenable", true);
                if (_phone.IsOpen) _phone.SetIsOpen(false);
                ReflectionUtil.TrySetMemberValue(_phone, "_isOpenable_k__BackingField", false);
            }
        }

        /// <summary>
        /// With no GameInput or PlayerInput present, _playerInput stays null and _playerInputPaused
        /// stays false, so Tick and Exit skip input handling.
        /// </summary>
        private void PauseNativePlayerActions()
        {
            var gameInput = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.GameInput>();
            if (gameInput == null || gameInput.PlayerInput == null) return;
            _playerInput = gameInput.PlayerInput;
            _playerInputPaused = ReflectionUtil.TryInvoke(_playerInput, "DeactivateInput");
        }

        /// <summary>
        /// Movement is locked whenever PlayerMovement exists, even if there is no camera to frame
        /// afterwards.
        /// </summary>
        private void LockMovementAndFrameCamera(ArcadeCabinet cabinet)
        {
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
            {
                var movement = PlayerSingleton<PlayerMovement>.Instance;
                _previousCanMove = movement.CanMove;
                _previousCanJump = movement.CanJump;
                movement.CanMove = false;
                movement.CanJump = false;
                _movementCaptured = true;
            }

            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;

            // The world-space centre of the screen renderer's bounds is the point the camera
            // targets.
            Vector3 center = cabinet.ScreenRenderer.bounds.center;
            Vector3 cameraPosition;
            Quaternion cameraRotation;
            float fov;

            if (cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase))
            {
                // Positioned above the simulated tabletop looking straight down.
                cameraPosition = center + Vector3.up * 1.28f;
                // The camera sits 1.28 units above the screen centre and looks down, with its top
                // edge toward the back of the table (the root's negative forward).
                cameraRotation = Quaternion.LookRotation(Vector3.down, -cabinet.Root.transform.forward);
                fov = 47f;
            }
            else
            {
                // For the TV the screen faces along its negative forward axis; every other cabinet
                // faces along positive forward.
                var outward = cabinet.Id.Equals("TV", StringComparison.OrdinalIgnoreCase)
                    ? -cabinet.ScreenRenderer.transform.forward
                    : cabinet.ScreenRenderer.transform.forward;
                outward.Normalize();
                // Normalizing a zero vector leaves it zero, so a degenerate screen transform falls
                // back to the root's forward axis.
                if (outward.sqrMagnitude < 0.01f) outward = cabinet.Root.transform.forward;
                // Example: centre (0, 1, 0) and outward (0, 0, 1) give a camera at (0, 1.04, 1.1),
                // looking back and slightly down at the screen.
                cameraPosition = center + outward * 1.1f + Vector3.up * 0.04f;
                cameraRotation = Quaternion.LookRotation(center - cameraPosition, Vector3.up);
                fov = 56f;
            }

            var camera = PlayerSingleton<PlayerCamera>.Instance;
            // Registers the UI token, disables look, applies the transform and FOV overrides, then
            // locks the mouse. Exit undoes each of these.
            camera.AddActiveUIElement(CameraUiToken);
            camera.SetCanLook(false);
            camera.OverrideTransform(cameraPosition, cameraRotation, CameraTransitionSeconds, false);
            camera.OverrideFOV(fov, CameraTransitionSeconds);
            camera.LockMouse(true);
        }
    }
}
