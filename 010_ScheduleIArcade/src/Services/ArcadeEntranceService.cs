/*
 * Watches for the player using the game's Arcade door and offers an "Enter Arcade" choice. The
 * door can be detected through a door interaction, a generic interactable start, a door knocker or
 * the NPC summon menu opening. The choice is either a row cloned into the open summon menu or,
 * after a short wait, an IMGUI card. The Notify methods are called from hooks into the game and
 * only set flags and unscaled-time deadlines; Tick must run every frame and OnGUI every GUI pass
 * to act on them. Entering records an exterior return point, teleports to the location service's
 * spawn marker and sets IsInsideArcade, after which Tick closes stray summon menus and catches
 * falls below the floor. Exiting teleports back, clears that state and re-enables the door through
 * reflection, restoring any cursor and movement state saved for the card.
 */
using MelonLoader;
using ScheduleIArcade.Configuration;
using ScheduleIArcade.Utils;
using S1API.Entities;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ScheduleIArcade.Services;

/// <summary>
/// Hooks vanilla Schedule I's Arcade door, knocker and NPC summon menu,
/// then transplants the player after acceptance.
/// </summary>
internal sealed class ArcadeEntranceService : System.IDisposable
{
    /// <summary>
    /// Seconds after a door signal that Tick keeps trying to inject into the summon menu before it
    /// shows the IMGUI card instead.
    /// </summary>
    private const float QuickChoiceDelaySeconds = 0.75f;
    /// <summary>
    /// Door and knocker signals within this many seconds of the last accepted one do not restart
    /// the wait. It is also the length of the window after an exit during which all door signals
    /// are ignored.
    /// </summary>
    private const float DoorSignalDebounceSeconds = 0.2f;
    /// <summary>
    /// One second is added to this to form the window after entering in which a late-opening summon
    /// menu is closed; entering at time 100 gives a window up to 109.
    /// </summary>
    private const float VanillaSummonDurationSeconds = 8f;

    private readonly ArcadeLocationService _location;
    private readonly ArcadePreferences _preferences;
    /// <summary>
    /// Bound once by TryAcceptArcadeDoor; a different door is rejected afterwards until Dispose.
    /// </summary>
    private MonoBehaviour _arcadeDoor;
    /// <summary>
    /// Used to match knockers and as the last exit fallback; it can be set from an interactable or
    /// knocker while _arcadeDoor is still null.
    /// </summary>
    private Transform _arcadeDoorTransform;
    private MonoBehaviour _npcSummonMenu;
    /// <summary>
    /// The injected menu row; non-null means injection is already done for the currently open menu.
    /// </summary>
    private GameObject _nativeEntryClone;
    /// <summary>
    /// Unscaled time at which a pending door signal gives up on the summon menu and shows the card.
    /// </summary>
    private float _pendingUntil;
    /// <summary>
    /// Until this unscaled time, Tick and all door signals do nothing; set only on exit.
    /// </summary>
    private float _suppressDoorUntil;
    /// <summary>
    /// Until this unscaled time, a summon menu that opens with no pending door signal is closed at
    /// once.
    /// </summary>
    private float _suppressLateVanillaMenuUntil;
    /// <summary>
    /// Starting far in the past makes the first signal always pass the debounce check.
    /// </summary>
    private float _lastDoorSignalTime = -999f;
    /// <summary>
    /// Set by a door signal; tells Tick to keep trying to inject until _pendingUntil.
    /// </summary>
    private bool _awaitingDoorMenu;
    private bool _fallbackChoiceVisible;
    /// <summary>
    /// Stops ResolveNpcSummonMenu repeating the singleton lookup every frame; a new door signal
    /// clears it so one retry happens.
    /// </summary>
    private bool _npcMenuLookupAttempted;
    /// <summary>
    /// True between CaptureFallbackUiInput and HideFallbackChoice; guards against capturing twice
    /// and overwriting the saved cursor state.
    /// </summary>
    private bool _fallbackInputCaptured;
    /// <summary>
    /// Only set when PlayerMovement existed at capture, so a restore never writes the defaults
    /// below over the real flags.
    /// </summary>
    private bool _fallbackMovementStateCaptured;
    private bool _previousCursorVisible;
    private bool _previousCanMove = true;
    private bool _previousCanJump = true;
    private CursorLockMode _previousCursorLockState = CursorLockMode.Locked;
    /// <summary>
    /// Player position when the door was first used; repeated signals keep it because
    /// CaptureExteriorReturnPosition never overwrites it, and exit clears it.
    /// </summary>
    private Vector3? _outsideReturnPosition;
    /// <summary>
    /// Throttles the floor check; zero makes the next inside Tick run it at once.
    /// </summary>
    private float _nextInsideSafetyCheck;

    public ArcadeEntranceService(ArcadeLocationService location, ArcadePreferences preferences)
    {
        _location = location;
        _preferences = preferences;
    }

    /// <summary>
    /// True from a successful EnterArcade until CompleteExit or Dispose.
    /// </summary>
    public bool IsInsideArcade { get; private set; }

    public void Initialize()
    {
        // One early lookup; if the singleton does not exist yet, no further lookup happens until a
        // door signal clears the flag or the menu reports itself opening.
        ResolveNpcSummonMenu();
        MelonLogger.Msg("Arcade entrance service ready. Waiting for the game's real door interaction event.");
    }

    public void Tick()
    {
        // Runs first so a row left in a menu that closed elsewhere is destroyed; a later injection
        // in this frame then builds a fresh one.
        CleanupNativeEntryIfMenuClosed();

        if (IsInsideArcade)
        {
            // Inside, any summon menu that opens, such as the delayed answer to the knock, is
            // closed and its injected row removed.
            if (IsNpcSummonMenuOpen())
            {
                CloseNativeNpcMenu();
                DestroyNativeEntry();
            }

            EnsureInsideArcadeSafePosition();
            return;
        }

        // Right after an exit nothing outside is processed.
        if (Time.unscaledTime < _suppressDoorUntil)
        {
            return;
        }

        // A signal at t=10 first tries injection each frame; if the menu has not opened by 10.75
        // the wait ends and the card is shown.
        if (_awaitingDoorMenu)
        {
            if (TryInjectNativeEnterChoice())
            {
                _awaitingDoorMenu = false;
                _fallbackChoiceVisible = false;
            }
            else if (Time.unscaledTime >= _pendingUntil)
            {
                _awaitingDoorMenu = false;
                ShowFallbackChoice();
            }
        }

        // If the menu opens after the card is already up, the choice moves into the menu.
        // HideFallbackChoice(false) only removes this code's UI element from the camera and leaves
        // cursor and movement flags as they are.
        if (_fallbackChoiceVisible && IsNpcSummonMenuOpen() && TryInjectNativeEnterChoice())
        {
            HideFallbackChoice(false);
        }

        // While the card is up, the mouse is freed again every frame. Return, keypad Enter or E
        // enter the arcade, and Escape cancels.
        if (_fallbackChoiceVisible)
        {
            EnsureFallbackMouseFree();
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) ||
                UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) ||
                UnityEngine.Input.GetKeyDown(KeyCode.E))
            {
                EnterArcade();
            }
            else if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                CancelFallbackChoice();
            }
        }
    }

    /// <summary>
    /// Entry point for the game's normal StaticDoor.PlayerInteract override.
    /// This is not an IMGUI substitute: it is called by Schedule I's RaycastInterface.
    /// </summary>
    internal void NotifyVanillaStaticDoorInteracted(MonoBehaviour door, string source = "StaticDoor.Interacted")
    {
        // Ignored while inside or during the short window after an exit.
        if (door == null || IsInsideArcade || Time.unscaledTime < _suppressDoorUntil)
        {
            return;
        }

        // Only the bound Arcade door passes, or the first door recognised as the Arcade when none
        // is bound yet.
        if (!TryAcceptArcadeDoor(door))
        {
            return;
        }

        // A second signal within 0.2 s only logs. For example, signals at 10.0 and 10.1 reset the
        // wait once.
        if (Time.unscaledTime - _lastDoorSignalTime > DoorSignalDebounceSeconds)
        {
            _lastDoorSignalTime = Time.unscaledTime;
            // Cleared so a menu opened by this knock counts as a fresh response, not a leftover
            // from an earlier entry.
            _suppressLateVanillaMenuUntil = 0f;
            CaptureExteriorReturnPosition();
            HideFallbackChoice(restoreGameplay: false);
            _awaitingDoorMenu = true;
            _pendingUntil = Time.unscaledTime + QuickChoiceDelaySeconds;
            // Clearing the flag lets ResolveNpcSummonMenu retry the singleton lookup once.
            _npcMenuLookupAttempted = false;
            ResolveNpcSummonMenu();

            // If the menu is already open, the row is injected now and Tick has nothing left to
            // wait for.
            if (TryInjectNativeEnterChoice())
            {
                _awaitingDoorMenu = false;
            }
        }

        MelonLogger.Msg("Vanilla Arcade door signal (" + source + ") detected; Enter Arcade will be available after a short delay if the NPC menu does not open first.");
    }

    /// <summary>
    /// Fallback signal from Schedule I's normal InteractableObject.StartInteract.
    /// Covers builds where StaticDoor.PlayerInteract is already consumed.
    /// </summary>
    internal void NotifyVanillaInteractableStarted(MonoBehaviour interactable)
    {
        if (interactable == null || IsInsideArcade || Time.unscaledTime < _suppressDoorUntil)
        {
            return;
        }

        // Searches this object and up to five parents for a StaticDoor; if one is found, the call
        // goes through the door path with its binding and debounce.
        MonoBehaviour relatedDoor = FindRelatedStaticDoor(interactable);
        if (relatedDoor != null)
        {
            NotifyVanillaStaticDoorInteracted(relatedDoor, "InteractableObject.StartInteract");
            return;
        }

        // Otherwise the hierarchy path must contain "arcade" in any case.
        string path = BuildHierarchyPath(interactable.transform);
        if (!ContainsArcade(path))
        {
            return;
        }

        // Binds only the transform, so _arcadeDoor stays null and a real door can still be bound
        // later by TryAcceptArcadeDoor.
        if (_arcadeDoorTransform == null)
        {
            _arcadeDoorTransform = interactable.transform;
            MelonLogger.Msg("Bound Arcade entrance from InteractableObject path='" + path + "'.");
        }

        // Unlike the door and knocker paths, there is no debounce here, so each call restarts the
        // wait deadline.
        _suppressLateVanillaMenuUntil = 0f;
        CaptureExteriorReturnPosition();
        HideFallbackChoice(restoreGameplay: false);
        _awaitingDoorMenu = true;
        _pendingUntil = Time.unscaledTime + QuickChoiceDelaySeconds;
    }

    /// <summary>
    /// Called from the native NPCSummonMenu.Open patch. This is the grounded
    /// version of interception: we reuse the vanilla menu UI and callbacks.
    /// </summary>
    internal void NotifyNpcSummonMenuOpened(MonoBehaviour menu)
    {
        if (menu == null)
        {
            return;
        }

        // Caching the instance lets later open checks skip the singleton lookup.
        _npcSummonMenu = menu;
        _npcMenuLookupAttempted = true;

        // Closes the menu while inside, or when it opens with no pending signal inside the
        // post-entry window. Entering at 100 and the knock's menu opening at 105 closes it.
        if (IsInsideArcade || (!_awaitingDoorMenu && Time.unscaledTime < _suppressLateVanillaMenuUntil))
        {
            CloseNativeNpcMenu();
            DestroyNativeEntry();

            if (_preferences.DebugLogs)
            {
                MelonLogger.Msg("Closed delayed vanilla NPC summon menu from the previous Arcade knock.");
            }

            return;
        }

        // Injecting here puts the row in as soon as the menu opens; the card is hidden if it was
        // already up.
        if (_awaitingDoorMenu && TryInjectNativeEnterChoice())
        {
            _awaitingDoorMenu = false;
            HideFallbackChoice(restoreGameplay: false);
        }
    }

    internal void NotifyVanillaDoorKnockerUsed(MonoBehaviour knocker)
    {
        if (knocker == null || IsInsideArcade || Time.unscaledTime < _suppressDoorUntil)
        {
            return;
        }

        string path = BuildHierarchyPath(knocker.transform);
        // Once a door transform is known, only knockers that are it, its parent or its child
        // count. Otherwise the path must contain "arcade" and the knocker itself becomes the bound
        // transform.
        if (_arcadeDoorTransform != null)
        {
            if (!IsSameOrRelatedTransform(knocker.transform, _arcadeDoorTransform))
            {
                return;
            }
        }
        else if (!ContainsArcade(path))
        {
            return;
        }
        else
        {
            _arcadeDoorTransform = knocker.transform;
            MelonLogger.Msg("Bound Arcade entrance from DoorKnocker path='" + path + "'.");
        }

        // Shares _lastDoorSignalTime with the door path, so a knock and a door interaction within
        // 0.2 s start only one wait. Injection is left to Tick.
        if (Time.unscaledTime - _lastDoorSignalTime <= DoorSignalDebounceSeconds)
        {
            return;
        }

        _lastDoorSignalTime = Time.unscaledTime;
        _suppressLateVanillaMenuUntil = 0f;
        CaptureExteriorReturnPosition();
        HideFallbackChoice(restoreGameplay: false);
        _awaitingDoorMenu = true;
        _pendingUntil = Time.unscaledTime + QuickChoiceDelaySeconds;
        MelonLogger.Msg("Arcade DoorKnocker signal detected; preparing fast Enter Arcade choice.");
    }

    public void OnGUI()
    {
        // Draws nothing when the card is hidden or the player is already inside.
        if (!_fallbackChoiceVisible || IsInsideArcade)
        {
            return;
        }

        // Frees the mouse again on every GUI pass so the card stays clickable.
        EnsureFallbackMouseFree();

        ArcadePromptUi.Choice choice = ArcadePromptUi.DrawChoiceCard(
            "ARCADE ENTRANCE",
            "ENTER THE ARCADE?",
            "Open the custom arcade interior through this door.",
            "ENTER ARCADE",
            "CANCEL",
            new Color(0.15f, 0.78f, 1f, 1f));

        // The card returns Primary or Secondary only on the pass where a button was clicked.
        if (choice == ArcadePromptUi.Choice.Primary)
        {
            EnterArcade();
        }
        else if (choice == ArcadePromptUi.Choice.Secondary)
        {
            CancelFallbackChoice();
        }
    }

    public bool EnterArcade()
    {
        // Returns true with no side effects when already inside.
        if (IsInsideArcade)
        {
            return true;
        }

        Player localPlayer = Player.Local;
        if (localPlayer == null || _location.SpawnMarker == null)
        {
            MelonLogger.Warning("Cannot enter custom arcade: player or ARCADE_SPAWN marker is unavailable.");
            return false;
        }

        // Records a return point if no door signal did, for example when this is called directly.
        CaptureExteriorReturnPosition();
        // PrepareForEntry gets the recorded exterior point, or the current position if none could
        // be recorded; the marker is checked again after preparation.
        if (!_location.PrepareForEntry(_outsideReturnPosition ?? localPlayer.Position) || _location.SpawnMarker == null)
        {
            MelonLogger.Warning("Cannot enter custom arcade: failed to prepare a safe interior spawn.");
            return false;
        }

        // Starts the window in which the knock's delayed summon menu is closed on arrival.
        _suppressLateVanillaMenuUntil = Time.unscaledTime + VanillaSummonDurationSeconds + 1f;
        CloseNativeNpcMenu();
        // Restores cursor, look and movement saved when the card was shown, before the teleport.
        HideFallbackChoice(restoreGameplay: true);
        _awaitingDoorMenu = false;
        DestroyNativeEntry();

        Vector3 interiorFootPosition = _location.SpawnMarker.position;
        TeleportPlayerWithController(localPlayer, interiorFootPosition, "enter arcade");

        IsInsideArcade = true;
        // Zero makes the first inside Tick run the floor check immediately.
        _nextInsideSafetyCheck = 0f;
        MelonLogger.Msg($"Entered the custom arcade through the real interior door spawn {interiorFootPosition}.");
        return true;
    }

    public bool ExitArcade()
    {
        if (!IsInsideArcade)
        {
            return false;
        }

        Player localPlayer = Player.Local;
        if (localPlayer == null)
        {
            return false;
        }

        Vector3 destination;
        // Destination order: the recorded exterior point, then the door's AccessPoint, then 1.2
        // units in front of the bound door transform. With none of these it returns false and
        // stays inside.
        if (_outsideReturnPosition.HasValue)
        {
            destination = _outsideReturnPosition.Value;
        }
        else if (TryGetDoorAccessPoint(out Vector3 doorAccessPoint))
        {
            destination = doorAccessPoint;
        }
        else if (_arcadeDoorTransform != null)
        {
            destination = _arcadeDoorTransform.position + _arcadeDoorTransform.forward * 1.2f;
        }
        else
        {
            MelonLogger.Warning("Cannot leave custom arcade: exterior return point is unavailable.");
            return false;
        }

        return CompleteExit(destination, "Exited the custom arcade and re-armed the vanilla Arcade door for another knock.");
    }

    /// <summary>
    /// Ignores any recorded return point, though CompleteExit still clears it.
    /// </summary>
    public bool ExitArcadeToWestSide()
    {
        // Fixed exterior approach point for the Arcade compound's west side.
        return CompleteExit(
            new Vector3(-53.65f, -3.00f, 146.10f),
            "Exited the custom arcade through the rear door to the west side of the building.",
            facingYaw: -90f);
    }

    /// <summary>
    /// Shared exit path. It returns false with no change when not inside or when there is no local
    /// player.
    /// </summary>
    private bool CompleteExit(Vector3 destination, string logMessage, float? facingYaw = null)
    {
        if (!IsInsideArcade)
        {
            return false;
        }

        Player localPlayer = Player.Local;
        if (localPlayer == null)
        {
            return false;
        }

        // Menu, injected row and card are cleared before the teleport so no choice stays open
        // outside.
        CloseNativeNpcMenu();
        DestroyNativeEntry();
        HideFallbackChoice(restoreGameplay: true);
        _awaitingDoorMenu = false;

        TeleportPlayerWithController(localPlayer, destination, "exit arcade");
        if (facingYaw.HasValue)
        {
            FacePlayer(facingYaw.Value);
        }
        // Pushes the teleport and camera changes to the physics scene before the state flips.
        Physics.SyncTransforms();

        IsInsideArcade = false;
        _outsideReturnPosition = null;
        // Resetting the debounce time and blocking signals for 0.2 s means the first door signal
        // after that window starts a fresh wait.
        _lastDoorSignalTime = -999f;
        _suppressDoorUntil = Time.unscaledTime + DoorSignalDebounceSeconds;
        RearmExteriorDoorInteraction();

        MelonLogger.Msg(logMessage);
        return true;
    }

    /// <summary>
    /// Sets only yaw on the main camera, with pitch and roll zeroed; any failure is swallowed.
    /// </summary>
    private static void FacePlayer(float yaw)
    {
        try
        {
            Camera camera = Camera.main;
            if (camera != null)
            {
                camera.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
        catch
        {
        }
    }

    private void RearmExteriorDoorInteraction()
    {
        // Nothing to re-arm when only a transform was bound.
        if (_arcadeDoor == null)
        {
            return;
        }

        try
        {
            // The door's Usable and CanKnock members are set to true through reflection.
            ReflectionUtil.TrySetMemberValue(_arcadeDoor, "Usable", true);
            ReflectionUtil.TrySetMemberValue(_arcadeDoor, "CanKnock", true);
            object intObj = ReflectionUtil.GetMemberValue(_arcadeDoor, "IntObj");
            // Passes 0 as the underlying value of the enum parameter of SetInteractableState.
            ReflectionUtil.TryInvokeWithDefaultEnumValue(intObj, "SetInteractableState", 0);
        }
        catch (System.Exception ex)
        {
            if (_preferences.DebugLogs)
            {
                MelonLogger.Warning("Could not explicitly re-arm Arcade StaticDoor state: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The first match binds the door for the life of this instance. A door is accepted when its
    /// Building's BuildingName equals "Arcade" ignoring case, or its hierarchy path contains
    /// "arcade".
    /// </summary>
    private bool TryAcceptArcadeDoor(MonoBehaviour door)
    {
        if (_arcadeDoor == door)
        {
            return true;
        }

        if (_arcadeDoor != null)
        {
            return false;
        }

        string building = ReflectionUtil.GetString(ReflectionUtil.GetMemberValue(door, "Building"), "BuildingName");
        string path = BuildHierarchyPath(door.transform);
        if (!string.Equals(building, "Arcade", System.StringComparison.OrdinalIgnoreCase) && !ContainsArcade(path))
        {
            return false;
        }

        _arcadeDoor = door;
        _arcadeDoorTransform = door.transform;
        MelonLogger.Msg($"Bound vanilla Arcade entrance: building='{building}' path='{path}'.");
        return true;
    }

    private static MonoBehaviour FindRelatedStaticDoor(MonoBehaviour interactable)
    {
        Transform current = interactable.transform;
        // Checks depths 0 to 5, nearest first, and returns the first component whose type name
        // ends in ".StaticDoor" or ".DealerStaticDoor".
        for (int depth = 0; current != null && depth < 6; depth++, current = current.parent)
        {
            foreach (MonoBehaviour behaviour in current.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }

                string typeName = behaviour.GetType().FullName ?? behaviour.GetType().Name;
                if (typeName.EndsWith(".StaticDoor", System.StringComparison.Ordinal) ||
                    typeName.EndsWith(".DealerStaticDoor", System.StringComparison.Ordinal))
                {
                    return behaviour;
                }
            }
        }

        return null;
    }

    private static bool ContainsArcade(string value)
    {
        // Case-insensitive substring test; null or empty gives false.
        return !string.IsNullOrEmpty(value) &&
               value.IndexOf("arcade", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsSameOrRelatedTransform(Transform a, Transform b)
    {
        // True when either transform is the other or an ancestor of it.
        return a == b || a.IsChildOf(b) || b.IsChildOf(a);
    }

    private void ShowFallbackChoice()
    {
        // Does nothing if the card is already visible, so input is captured at most once.
        if (_fallbackChoiceVisible)
        {
            return;
        }

        _fallbackChoiceVisible = true;
        CaptureFallbackUiInput();
        MelonLogger.Msg("Showing fast mouse-selectable Enter Arcade choice while vanilla NPC response may continue in the background.");
    }

    private void HideFallbackChoice(bool restoreGameplay)
    {
        _fallbackChoiceVisible = false;
        // With no capture there is nothing to undo beyond hiding the card.
        if (!_fallbackInputCaptured)
        {
            return;
        }

        _fallbackInputCaptured = false;
        // True restores everything saved at capture. False only removes the UI element and forgets
        // the movement capture, so the saved movement flags are no longer restored.
        if (restoreGameplay)
        {
            RestoreGameplayInput();
            return;
        }

        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists)
            {
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance
                    .RemoveActiveUIElement("ScheduleIArcade.EnterArcade");
            }
        }
        catch
        {
        }

        _fallbackMovementStateCaptured = false;
    }

    private void CancelFallbackChoice()
    {
        HideFallbackChoice(restoreGameplay: true);
        _awaitingDoorMenu = false;
    }

    private void CaptureFallbackUiInput()
    {
        if (_fallbackInputCaptured)
        {
            return;
        }

        // Cursor state is saved before anything changes it, so RestoreGameplayInput can put it
        // back.
        _fallbackInputCaptured = true;
        _previousCursorLockState = Cursor.lockState;
        _previousCursorVisible = Cursor.visible;

        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.InstanceExists)
            {
                var movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                _previousCanMove = movement.CanMove;
                _previousCanJump = movement.CanJump;
                // Movement and jumping are disabled while the card is up; the previous values are
                // kept for restore.
                movement.CanMove = false;
                movement.CanJump = false;
                _fallbackMovementStateCaptured = true;
            }
        }
        catch (System.Exception ex)
        {
            if (_preferences.DebugLogs)
            {
                MelonLogger.Warning("Could not temporarily lock player movement for Arcade choice: " + ex.Message);
            }
        }

        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists)
            {
                var camera = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                // This name is registered with the camera and later removed by the same string in
                // HideFallbackChoice and RestoreGameplayInput.
                camera.AddActiveUIElement("ScheduleIArcade.EnterArcade");
                camera.SetCanLook(false);
                camera.FreeMouse(true);
            }
        }
        catch (System.Exception ex)
        {
            if (_preferences.DebugLogs)
            {
                MelonLogger.Warning("Could not register/free camera for Arcade choice: " + ex.Message);
            }
        }

        EnsureFallbackMouseFree();
    }

    /// <summary>
    /// Frees the mouse both through the game camera and through Unity's Cursor directly.
    /// </summary>
    private static void EnsureFallbackMouseFree()
    {
        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists)
            {
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.FreeMouse(true);
            }
        }
        catch
        {
        }

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void RestoreGameplayInput()
    {
        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists)
            {
                var camera = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                camera.RemoveActiveUIElement("ScheduleIArcade.EnterArcade");
                camera.SetCanLook(true);
                // Re-locks through the camera only when the cursor was locked before capture.
                if (_previousCursorLockState == CursorLockMode.Locked)
                {
                    camera.LockMouse(true);
                }
            }
        }
        catch
        {
        }

        if (_fallbackMovementStateCaptured)
        {
            try
            {
                if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.InstanceExists)
                {
                    var movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                    movement.CanMove = _previousCanMove;
                    movement.CanJump = _previousCanJump;
                }
            }
            catch
            {
            }

            _fallbackMovementStateCaptured = false;
        }

        // Unity's cursor is restored last so it ends in the saved state.
        Cursor.lockState = _previousCursorLockState;
        Cursor.visible = _previousCursorVisible;
    }

    private void EnsureInsideArcadeSafePosition()
    {
        // Runs at most every 0.05 s and only when a spawn marker exists.
        if (Time.unscaledTime < _nextInsideSafetyCheck || _location.SpawnMarker == null)
        {
            return;
        }

        _nextInsideSafetyCheck = Time.unscaledTime + 0.05f;
        Player localPlayer = Player.Local;
        if (localPlayer == null)
        {
            return;
        }

        Vector3 interiorFootPosition = _location.SpawnMarker.position;
        // Only recover genuine freefall; normal floor height must never cause this corrective teleport.
        if (localPlayer.Position.y < interiorFootPosition.y - 2.25f)
        {
            TeleportPlayerWithController(localPlayer, interiorFootPosition, "arcade floor safety");
            MelonLogger.Warning("Arcade floor safety caught a genuine fall below the room and returned the player to the entrance floor.");
        }
    }

    /// <summary>
    /// Teleports through the game's own movement component when available,
    /// falling back to setting the player position directly.
    /// </summary>
    private void TeleportPlayerWithController(Player player, Vector3 footPosition, string reason)
    {
        try
        {
            if (Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.InstanceExists)
            {
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance
                    .Teleport(footPosition, true);
                // Pushes the new position to the physics scene before returning.
                Physics.SyncTransforms();
                return;
            }
        }
        catch (System.Exception ex)
        {
            if (_preferences.DebugLogs)
            {
                MelonLogger.Warning("Native PlayerMovement.Teleport failed during " + reason + ": " + ex.Message);
            }
        }

        // The fallback places the player 0.95 units above the foot point; a foot y of 10 gives
        // 10.95.
        player.Position = footPosition + Vector3.up * 0.95f;
        Physics.SyncTransforms();
    }

    private void CaptureExteriorReturnPosition()
    {
        // Only the first capture counts until exit clears it; the player's position is preferred
        // over the door's access point.
        if (_outsideReturnPosition.HasValue)
        {
            return;
        }

        Player localPlayer = Player.Local;
        if (localPlayer != null)
        {
            _outsideReturnPosition = localPlayer.Position;
        }
        else if (TryGetDoorAccessPoint(out Vector3 doorAccessPoint))
        {
            _outsideReturnPosition = doorAccessPoint;
        }
    }

    private bool TryGetDoorAccessPoint(out Vector3 position)
    {
        position = default;
        // Returns false when no door is bound or its AccessPoint member is not a Transform.
        if (_arcadeDoor == null)
        {
            return false;
        }

        Transform accessPoint = ReflectionUtil.GetMemberValue(_arcadeDoor, "AccessPoint") as Transform;
        if (accessPoint == null)
        {
            return false;
        }

        position = accessPoint.position;
        return true;
    }

    private void ResolveNpcSummonMenu()
    {
        // At most one singleton lookup until _npcMenuLookupAttempted is cleared.
        if (_npcSummonMenu != null || _npcMenuLookupAttempted)
        {
            return;
        }

        _npcMenuLookupAttempted = true;

        try
        {
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NPCSummonMenu>.InstanceExists)
            {
                _npcSummonMenu = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NPCSummonMenu>.Instance;
                if (_npcSummonMenu != null && _preferences.DebugLogs)
                {
                    MelonLogger.Msg("Resolved vanilla NPCSummonMenu from Schedule I singleton cache.");
                }
            }
        }
        catch (System.Exception ex)
        {
            if (_preferences.DebugLogs)
            {
                MelonLogger.Warning("NPCSummonMenu singleton lookup failed: " + ex.Message);
            }
        }
    }

    private bool IsNpcSummonMenuOpen()
    {
        ResolveNpcSummonMenu();
        if (_npcSummonMenu == null)
        {
            return false;
        }

        // Treated as open when its IsOpen member is true, or else when its Canvas is enabled and
        // active in the hierarchy.
        if (ReflectionUtil.GetBool(_npcSummonMenu, "IsOpen", false))
        {
            return true;
        }

        if (ReflectionUtil.GetMemberValue(_npcSummonMenu, "Canvas") is Canvas canvas)
        {
            return canvas.enabled && canvas.gameObject.activeInHierarchy;
        }

        return false;
    }

    private bool TryInjectNativeEnterChoice()
    {
        if (!IsNpcSummonMenuOpen() || _npcSummonMenu == null)
        {
            return false;
        }

        // An existing row counts as success, so repeated calls while the menu is open add no
        // duplicates.
        if (_nativeEntryClone != null)
        {
            return true;
        }

        if (ReflectionUtil.GetMemberValue(_npcSummonMenu, "EntryContainer") is not RectTransform entryContainer)
        {
            return false;
        }

        // The first Button found under EntryContainer, including inactive ones, gives the row to
        // copy.
        Button[] sourceButtons = entryContainer.GetComponentsInChildren<Button>(true);
        if (sourceButtons.Length == 0)
        {
            return false;
        }

        GameObject sourceRoot = FindTopLevelEntryRoot(sourceButtons[0].transform, entryContainer);
        if (sourceRoot == null)
        {
            return false;
        }

        // The copy is placed last in the container and forced active.
        _nativeEntryClone = Object.Instantiate(sourceRoot, entryContainer, false);
        _nativeEntryClone.name = "ScheduleIArcade_EnterArcadeEntry";
        _nativeEntryClone.transform.SetAsLastSibling();
        _nativeEntryClone.SetActive(true);

        Button clone = _nativeEntryClone.GetComponentInChildren<Button>(true);
        if (clone == null)
        {
            DestroyNativeEntry();
            return false;
        }

        clone.interactable = true;
        // A fresh event discards listeners copied from the source row, so clicking only enters the
        // arcade.
        clone.onClick = new Button.ButtonClickedEvent();
        clone.onClick.AddListener(new System.Action(OnNativeEnterClicked));
        SetEntryText(_nativeEntryClone, "Enter Arcade");
        MelonLogger.Msg("Injected 'Enter Arcade' into the vanilla NPC summon menu.");
        return true;
    }

    private void OnNativeEnterClicked()
    {
        // Closes the vanilla menu before teleporting.
        CloseNativeNpcMenu();
        EnterArcade();
    }

    private void CloseNativeNpcMenu()
    {
        if (_npcSummonMenu != null)
        {
            ReflectionUtil.TryInvoke(_npcSummonMenu, "Close");
        }
    }

    private static GameObject FindTopLevelEntryRoot(Transform buttonTransform, Transform entryContainer)
    {
        Transform current = buttonTransform;
        // Climbs to the container's direct child; returns null if the button is not under the
        // container.
        while (current.parent != null && current.parent != entryContainer)
        {
            current = current.parent;
        }

        return current.parent == entryContainer ? current.gameObject : null;
    }

    private static void SetEntryText(GameObject root, string text)
    {
        // Sets every text component in the copy, including inactive ones. UnityEngine.UI.Text is
        // set directly; TextMeshPro components are matched by type name and set through a writable
        // "text" property, with errors swallowed.
        foreach (Component component in root.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                continue;
            }

            if (component is Text unityText)
            {
                unityText.text = text;
                continue;
            }

            string typeName = component.GetType().FullName ?? component.GetType().Name;
            if (typeName.IndexOf("TMPro", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("TextMesh", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    PropertyInfo prop = component.GetType().GetProperty("text");
                    if (prop != null && prop.CanWrite)
                    {
                        prop.SetValue(component, text);
                    }
                }
                catch
                {
                }
            }
        }
    }

    private void CleanupNativeEntryIfMenuClosed()
    {
        // A row is destroyed as soon as its menu is no longer seen as open.
        if (_nativeEntryClone != null && !IsNpcSummonMenuOpen())
        {
            DestroyNativeEntry();
        }
    }

    private void DestroyNativeEntry()
    {
        if (_nativeEntryClone == null)
        {
            return;
        }

        // Clearing the field lets the next injection build a new row.
        Object.Destroy(_nativeEntryClone);
        _nativeEntryClone = null;
    }

    private static string BuildHierarchyPath(Transform transform)
    {
        // Joins names from the root down with '/', at most 32 levels; for example
        // "Map/Arcade/Door".
        Stack<string> names = new Stack<string>();
        Transform current = transform;
        int guard = 0;
        while (current != null && guard++ < 32)
        {
            names.Push(current.name);
            current = current.parent;
        }

        return string.Join("/", names);
    }

    public void Dispose()
    {
        // Restores input, clears all bindings and timers, and marks the player as outside.
        DestroyNativeEntry();
        HideFallbackChoice(restoreGameplay: true);
        _awaitingDoorMenu = false;
        IsInsideArcade = false;
        _outsideReturnPosition = null;
        _arcadeDoor = null;
        _arcadeDoorTransform = null;
        _npcSummonMenu = null;
        _npcMenuLookupAttempted = false;
        _lastDoorSignalTime = -999f;
        _suppressLateVanillaMenuUntil = 0f;
    }
}
