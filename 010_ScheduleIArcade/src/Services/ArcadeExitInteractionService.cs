/*
 * Lets the player leave the arcade on foot by looking at one of two exit markers and pressing E,
 * and shows a matching prompt card. Tick runs each frame: it clears the chosen target, then picks
 * a new one from the markers the location service supplies. OnGUI only reads that target, so its
 * prompt follows whatever Tick last decided. Both do nothing outside the arcade or while a cabinet
 * session is playing.
 */
using MelonLoader;
using UnityEngine;
using S1API.Entities;
using ScheduleIArcade.Utils;

namespace ScheduleIArcade.Services;

internal sealed class ArcadeExitInteractionService
{
    /// <summary>
    /// The exit the player is aiming at in the current frame; None suppresses both the key press
    /// and the prompt.
    /// </summary>
    private enum ExitTarget
    {
        None,
        Entrance,
        BackDoor
    }

    private readonly ArcadeLocationService _location;
    private readonly ArcadeEntranceService _entrance;
    private readonly ArcadeSessionService _session;

    private ExitTarget _target;

    public ArcadeExitInteractionService(
        ArcadeLocationService location,
        ArcadeEntranceService entrance,
        ArcadeSessionService session)
    {
        _location = location;
        _entrance = entrance;
        _session = session;
    }

    public void Tick()
    {
        _target = ExitTarget.None;

        if (!_entrance.IsInsideArcade || _session.IsPlaying)
            return;

        var player = Player.Local;
        if (player == null)
            return;

        // The rear door is tested first with a fixed 1.55 reach, so when both markers pass the
        // check the back door wins.
        if (IsLookingAt(_location.BackExitMarker, player, 1.55f))
            _target = ExitTarget.BackDoor;
        else if (IsLookingAt(_location.ExitMarker, player, Constants.ExitInteractionDistance))
            _target = ExitTarget.Entrance;

        // The target is set before the key check so OnGUI can show the prompt on frames without a
        // press.
        if (!Input.GetKeyDown(KeyCode.E))
            return;

        if (_target == ExitTarget.BackDoor)
        {
            _entrance.ExitArcadeToWestSide();
            return;
        }

        if (_target == ExitTarget.Entrance)
            _entrance.ExitArcade();
    }

    public void OnGUI()
    {
        if (_target == ExitTarget.None ||
            !_entrance.IsInsideArcade ||
            _session.IsPlaying)
        {
            return;
        }

        var backDoor = _target == ExitTarget.BackDoor;
        ArcadePromptUi.DrawCard(
            backDoor ? "WEST SIDE DOOR" : "ARCADE EXIT",
            backDoor ? "PRESS [E]  EXIT TO WEST SIDE" : "PRESS [E]  RETURN OUTSIDE",
            backDoor
                ? "Exit through the rear arcade door."
                : "Return through the arcade entrance.",
            132,
            new Color(0.95f, 0.35f, 0.38f)
        );
    }

    private static bool IsLookingAt(
        Transform marker,
        Player player,
        float maximumDistance)
    {
        if (marker == null)
            return false;

        var camera = Camera.main;
        if (camera == null)
            return false;

        // Distance is measured on the horizontal plane only, so a marker above or below the player
        // still counts; a reach of 1.55 allows a squared distance up to about 2.40.
        var flatDistance = marker.position - player.Position;
        flatDistance.y = 0f;
        if (flatDistance.sqrMagnitude > maximumDistance * maximumDistance)
            return false;

        // The aim test uses the camera rather than the player body, and a marker at the camera
        // position is rejected so a near-zero vector is never normalized.
        var toMarker = marker.position - camera.transform.position;
        if (toMarker.sqrMagnitude < 0.0001f)
            return false;

        var dot = Vector3.Dot(
            camera.transform.forward.normalized,
            toMarker.normalized
        );
        return dot >= 0.978f; // About 12 degrees.
    }
}
