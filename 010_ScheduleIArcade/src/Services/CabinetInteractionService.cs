/*
 * Each frame, works out which registered cabinet the player is aiming at and starts a session when
 * E is pressed. Tick raycasts from the main camera and maps the hit through the registry. If that
 * finds nothing, it picks the cabinet whose standing focus point lies nearest the view direction.
 * OnGUI reads what Tick left. During a session it shows the active game's controls. Otherwise it
 * shows the aimed cabinet's name and price line, or a failure message held for 2.8 seconds after a
 * start fails. The injected predicate gates both aiming and drawing.
 */
using System;
using MelonLoader;
using UnityEngine;
using ScheduleIArcade.Models;
using ScheduleIArcade.Utils;

namespace ScheduleIArcade.Services
{
    internal sealed class CabinetInteractionService
    {
        private readonly CabinetRegistryService _registry;
        private readonly ArcadeSessionService _session;
        private readonly Func<bool> _canInteract;
        private ArcadeCabinet _lookedAt;
        /// <summary>
        /// The failure text, the cabinet ID it belongs to, and the unscaled time it expires
        /// together control the red start-failure prompt.
        /// </summary>
        private string _startFeedback = string.Empty;
        private string _startFeedbackCabinetId = string.Empty;
        private float _startFeedbackUntil;

        /// <summary>
        /// True while the player is aiming at an arcade cabinet.
        /// </summary>
        public bool IsLookingAtCabinet => _lookedAt != null;

        public CabinetInteractionService(CabinetRegistryService registry, ArcadeSessionService session, Func<bool> canInteract)
        {
            _registry = registry;
            _session = session;
            _canInteract = canInteract;
        }

        public void Tick()
        {
            // Cleared first, so no stale target survives a frame where interaction is blocked or a
            // session is running.
            _lookedAt = null;
            if (!_canInteract() || _session.IsPlaying) return;

            var camera = Camera.main;
            if (camera == null) return;

            // The mask skips layer 2, Unity's Ignore Raycast layer. Triggers are included so the
            // trigger hotspots added by the registry can be hit.
            if (Physics.Raycast(
                    new Ray(camera.transform.position, camera.transform.forward),
                    out RaycastHit hit,
                    Constants.InteractionDistance,
                    ~(1 << 2),
                    QueryTriggerInteraction.Collide))
            {
                // Resolve climbs the hit object's parents and returns null when none is a
                // registered cabinet root.
                _lookedAt = _registry.Resolve(hit.collider);
            }

            // Cabinets are solid, so the first hit can be the casing, countertop, marquee,
            // or floor instead of the screen. Fall back to the standing aim direction.
            if (_lookedAt == null) _lookedAt = ResolveStandingAim(camera);

            if (_lookedAt != null && Input.GetKeyDown(KeyCode.E))
            {
                if (_session.Start(_lookedAt))
                {
                    _startFeedback = string.Empty;
                    _startFeedbackCabinetId = string.Empty;
                    _startFeedbackUntil = 0f;
                }
                else
                {
                    // Uses the session's own failure text, or a generic message if that is blank.
                    // The text is tied to this cabinet's ID and uses unscaled time, so it is
                    // unaffected by Time.timeScale.
                    _startFeedback = string.IsNullOrWhiteSpace(_session.LastStartFailure) ? "MACHINE COULD NOT START — NO CHARGE" : _session.LastStartFailure;
                    _startFeedbackCabinetId = _lookedAt.Id;
                    _startFeedbackUntil = Time.unscaledTime + 2.8f;
                }
            }
        }

        /// <summary>
        /// Accepts only cabinets whose direction from the camera has a cosine above 0.955 with the
        /// view, about 17 degrees. Because best rises with each match, the most aligned one wins.
        /// Example: a focus 2 units ahead and 0.5 sideways gives 2 / 2.06 ≈ 0.970, so it qualifies.
        /// </summary>
        private ArcadeCabinet ResolveStandingAim(Camera camera)
        {
            ArcadeCabinet candidate = null;
            const float requiredDot = 0.955f;
            float best = requiredDot;

            foreach (var cabinet in _registry.Cabinets)
            {
                if (!cabinet.Root.activeInHierarchy) continue;
                var to = CabinetRegistryService.GetStandingInteractionFocus(cabinet) - camera.transform.position;
                float distance = to.magnitude;
                // Focus points closer than 0.05 are skipped to avoid dividing by a near-zero
                // distance; ones beyond the interaction distance are out of reach.
                if (distance < 0.05f || distance > Constants.InteractionDistance) continue;
                float dot = Vector3.Dot(camera.transform.forward.normalized, to / distance);
                if (dot <= best) continue;
                candidate = cabinet;
                best = dot;
            }
            return candidate;
        }

        public void OnGUI()
        {
            if (!_canInteract()) return;

            if (_session.IsPlaying)
            {
                string title = GetDisplayName(_session.ActiveCabinet);
                string controls = _session.ActiveCabinet?.Id.Equals("TV", StringComparison.OrdinalIgnoreCase) == true
                    ? "ARROWS PLAY  •  TAB MENU  •  ESC EXIT"
                    : _session.ActiveCabinet?.GameId.Equals("doom1", StringComparison.OrdinalIgnoreCase) == true
                      || _session.ActiveCabinet?.GameId.Equals("doom2", StringComparison.OrdinalIgnoreCase) == true
                        ? "WASD / ARROWS PLAY  •  ESC EXIT"
                        : _session.ActiveCabinet?.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase) == true
                          ? "LEFT / RIGHT FLIPPERS  •  SPACE LAUNCH  •  ESC EXIT"
                          : _session.ActiveCabinet?.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase) == true
                            ? "ARROWS MOVE  •  TAB PAUSE  •  ESC EXIT"
                            : "ARROWS PLAY  •  ESC EXIT";

                ArcadePromptUi.DrawCard(title, controls,
                    "Arcade session active — player controls and hotbar are locked.",
                    52f, new Color(0.10f, 0.88f, 1f, 1f));
                return;
            }

            if (_lookedAt == null) return;

            // Feedback shows only until it expires and only while the player looks at the cabinet
            // that failed.
            bool showStartFeedback = Time.unscaledTime < _startFeedbackUntil && _lookedAt.Id.Equals(_startFeedbackCabinetId, StringComparison.OrdinalIgnoreCase);
            string line = showStartFeedback
                ? _startFeedback
                : _lookedAt.IsOccupied ? "MACHINE IN USE" : "PRESS [E]  PLAY  •  $10 CASH";
            string detail = showStartFeedback
                ? "A game only charges when its session starts successfully."
                : _lookedAt.IsOccupied ? "Wait for the current player to finish." : GetGameDescription(_lookedAt) + "  •  [F] picks it up to move it.";

            // Red marks a failed start, yellow the PACMAN table, and cyan everything else.
            ArcadePromptUi.DrawCard(GetDisplayName(_lookedAt), line, detail, 224f,
                showStartFeedback ? new Color(1f, 0.28f, 0.22f, 1f) : _lookedAt.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase) ? new Color(1f, 0.80f, 0.12f, 1f) : new Color(0.10f, 0.88f, 1f, 1f));
        }

        private static string GetGameDescription(ArcadeCabinet cabinet)
        {
            // The TV is matched by ID before any game ID, and PACMAN after the game-ID checks.
            if (cabinet.Id.Equals("TV", StringComparison.OrdinalIgnoreCase)) return "Pong + Snake";
            if (cabinet.GameId.Equals("doom1", StringComparison.OrdinalIgnoreCase)) return "Doom I";
            if (cabinet.GameId.Equals("doom2", StringComparison.OrdinalIgnoreCase)) return "Doom II";
            if (cabinet.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase)) return "Space Cadet pinball";
            if (cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase)) return "Pac-Man";
            return "Arcade demo";
        }

        private static string GetDisplayName(ArcadeCabinet cabinet)
        {
            if (cabinet == null) return "ARCADE SESSION";
            if (cabinet.Id.Equals("TV", StringComparison.OrdinalIgnoreCase)) return "ARCADE TV";
            if (cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase)) return "PAC-MAN COCKTAIL TABLE";
            if (cabinet.GameId.Equals("doom1", StringComparison.OrdinalIgnoreCase)) return "DOOM I CABINET";
            if (cabinet.GameId.Equals("doom2", StringComparison.OrdinalIgnoreCase)) return "DOOM II CABINET";
            if (cabinet.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase)) return "SPACE CADET PINBALL";
            // Reached only when no earlier ID or game-ID test matched.
            return cabinet.Id == "01" ? "STAND-UP ARCADE 1" : cabinet.Id == "02" ? "STAND-UP ARCADE 2" : "ARCADE MACHINE";
        }
    }
}
