/*
 * Builds the cabinet list from a room hierarchy and maps colliders back to cabinets. Scan walks
 * every transform under the room, inactive ones included, and accepts names starting with
 * "ARCADE_CABINET_" or "Pinball Machine 1" to "4". Each match is paired with a screen renderer,
 * given a game ID from its suffix, and fitted with a trigger box at its interaction focus. Resolve
 * climbs a collider's parents until it reaches a registered root. GetStandingInteractionFocus is
 * shared with the aim fallback, so the hotspot and the aim target use the same point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using ScheduleIArcade.Models;

namespace ScheduleIArcade.Services
{
    internal sealed class CabinetRegistryService
    {
        private readonly List<ArcadeCabinet> _cabinets = new List<ArcadeCabinet>();

        /// <summary>
        /// Returns a new array each call, so callers cannot change the registry's list.
        /// </summary>
        public ArcadeCabinet[] Cabinets => _cabinets.ToArray();

        public void Scan(GameObject room)
        {
            // Each scan replaces the previous registration entirely.
            _cabinets.Clear();

            foreach (var transform in room.GetComponentsInChildren<Transform>(true))
            {
                bool isPinball = TryGetPinballSuffix(transform.name, out string suffix);
                if (!isPinball && !transform.name.StartsWith("ARCADE_CABINET_", StringComparison.OrdinalIgnoreCase)) continue;

                // Example: "ARCADE_CABINET_01" gives suffix "01", which maps to "doom1" below.
                if (!isPinball) suffix = transform.name.Substring("ARCADE_CABINET_".Length);
                var screen = FindScreen(transform, suffix);
                if (screen == null)
                {
                    MelonLogger.Warning("Cabinet '" + transform.name + "' has no matching screen marker.");
                    continue;
                }

                // Pinball machines all map to one game. Other suffixes map by exact name, and any
                // unknown suffix falls back to "test_pattern".
                string gameId = isPinball
                    ? "space_cadet_pinball"
                    : suffix.Equals("TV", StringComparison.OrdinalIgnoreCase)
                        ? "arcade_tv"
                        : suffix.Equals("PACMAN", StringComparison.OrdinalIgnoreCase)
                            ? "pacman"
                            : suffix.Equals("01", StringComparison.OrdinalIgnoreCase)
                                ? "doom1"
                                : suffix.Equals("02", StringComparison.OrdinalIgnoreCase)
                                    ? "doom2"
                                    : "test_pattern";
                var cabinet = new ArcadeCabinet(suffix, transform.gameObject, screen, gameId);
                CreateStandingInteractionHotspot(cabinet);
                _cabinets.Add(cabinet);
                MelonLogger.Msg($"Registered arcade cabinet {suffix} -> {gameId}.");
            }

            MelonLogger.Msg($"Arcade cabinet scan complete: {_cabinets.Count} cabinet(s).");
        }

        public ArcadeCabinet Resolve(Collider collider)
        {
            var current = collider.transform;
            // Each level is checked against every registered root, and the walk ends at the scene
            // root with null.
            while (current != null)
            {
                var cabinet = _cabinets.FirstOrDefault(c => c.Root.transform == current);
                if (cabinet != null) return cabinet;
                current = current.parent;
            }
            return null;
        }

        /// <summary>
        /// Point players should look at for machines that are taller than most stand-up
        /// cabinets. This only changes interaction/aim; rendering and gameplay scale remain
        /// anchored to the authored cabinet and screen.
        /// </summary>
        public static Vector3 GetStandingInteractionFocus(ArcadeCabinet cabinet)
        {
            var focus = cabinet.ScreenRenderer.bounds.center;
            // Pinball raises the focus 0.46 above the screen centre and PACMAN 0.34; other
            // cabinets use the centre itself.
            if (cabinet.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase)) focus.y += 0.46f;
            else if (cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase)) focus.y += 0.34f;
            return focus;
        }

        private static void CreateStandingInteractionHotspot(ArcadeCabinet cabinet)
        {
            // The hotspot is parented first, then placed in world space at the focus with
            // world-identity rotation, so its box stays axis-aligned.
            var hotspot = new GameObject("__ArcadeInteraction_" + cabinet.Id);
            hotspot.transform.SetParent(cabinet.Root.transform, false);
            hotspot.transform.position = GetStandingInteractionFocus(cabinet);
            hotspot.transform.rotation = Quaternion.identity;
            hotspot.transform.localScale = Vector3.one;

            Vector3 size;
            if (cabinet.GameId.Equals("space_cadet_pinball", StringComparison.OrdinalIgnoreCase)) size = new Vector3(1.2f, 0.72f, 1.16f);
            else if (cabinet.Id.Equals("PACMAN", StringComparison.OrdinalIgnoreCase)) size = new Vector3(1.45f, 0.62f, 1.2f);
            else if (cabinet.Id.Equals("TV", StringComparison.OrdinalIgnoreCase)) size = new Vector3(1.72f, 1.02f, 0.55f);
            else size = new Vector3(0.92f, 0.70f, 0.78f);
            var collider = hotspot.AddComponent<BoxCollider>();
            collider.size = size;
            // As a trigger it does not block the player, yet the interaction raycast still hits it
            // because that cast includes triggers.
            collider.isTrigger = true;
        }

        /// <summary>
        /// Returns the first renderer, in GetComponentsInChildren order, whose name starts with
        /// "ARCADE_SCREEN_", whether or not its suffix matches. Returns null when there is none.
        /// </summary>
        private static Renderer FindScreen(Transform cabinetRoot, string suffix)
        {
            string exactScreen = "ARCADE_SCREEN_" + suffix;
            foreach (var renderer in cabinetRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.name.Equals(exactScreen, StringComparison.OrdinalIgnoreCase)) return renderer;
                if (renderer.name.StartsWith("ARCADE_SCREEN_", StringComparison.OrdinalIgnoreCase)) return renderer;
            }
            return null;
        }

        /// <summary>
        /// Example: "Pinball Machine 3" yields "PINBALL03". "Pinball Machine 5" or a non-numeric
        /// tail returns false with an empty suffix.
        /// </summary>
        private static bool TryGetPinballSuffix(string name, out string suffix)
        {
            suffix = string.Empty;
            const string prefix = "Pinball Machine ";
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (!int.TryParse(name.Substring(prefix.Length), out int number) || number < 1 || number > 4) return false;
            suffix = "PINBALL" + number.ToString("00");
            return true;
        }
    }
}
