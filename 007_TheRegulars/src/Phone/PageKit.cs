using System;
using System.Collections.Generic;
using Il2CppTMPro;
using TheRegulars.Data;
using TheRegulars.Services;
using UnityEngine;
using UnityEngine.UI;

namespace TheRegulars.Phone
{
    // Shared building blocks for the app pages: live refresh, the wording the player reads and
    // small UI helpers.
    internal static class PageKit
    {
        private static bool _wired;
        private static bool _sceneEndHooked;

        internal const string SyncNote = "Sleep once to sync with the host";
        internal const string HostOnlyHistoryNote = "Only your host can see their history.";
        internal const string SyncingCountdown = "Syncing...";
        private const string FeatureKeyFaces = "Faces";

        // Live refresh: any change to crew state, regular history or faces repaints the visible page
        // and keeps the header right. The handlers are removed again when the scene ends.
        internal static void EnsureLiveRefreshWired()
        {
            // This flag is separate from _wired so SceneEnded is subscribed only once for the
            // whole run. Each scene end unwires the live handlers, and the next call here wires
            // them again without stacking a second SceneEnded handler.
            if (!_sceneEndHooked)
            {
                _sceneEndHooked = true;
                CrewEvents.SceneEnded += OnSceneEnded;
            }

            // Pages may call this on every build. The guard keeps Changed and Updated from
            // collecting duplicate handlers, which would repaint the page once per duplicate.
            if (_wired)
            {
                return;
            }

            _wired = true;
            Crews.Changed += OnLiveChanged;
            History.Changed += OnLiveChanged;
            Faces.Updated += OnFaceUpdated;
            // Set the header now, because the chip would otherwise wait for the first state
            // change.
            UpdateInfoChip();
        }

        private static void OnLiveChanged()
        {
            UpdateInfoChip();
            // Current is null when no app page is open, and then only the header chip text is
            // computed.
            AppShell.Current?.RefreshNow();
        }

        private static void UpdateInfoChip()
        {
            AppShell.Current?.SetInfoChip(InfoChipText(Crews.Now));
        }

        private static void OnSceneEnded()
        {
            if (!_wired)
            {
                return;
            }

            // Clearing the flag lets the next EnsureLiveRefreshWired in a new scene subscribe
            // again.
            _wired = false;
            Crews.Changed -= OnLiveChanged;
            History.Changed -= OnLiveChanged;
            Faces.Updated -= OnFaceUpdated;
        }

        private static void OnFaceUpdated(string npcId)
        {
            // A face arrived late — repaint the current page so badges show the face instead of the
            // initials or the crew glyph.
            AppShell.Current?.RefreshNow();
        }

        // ----------------------------- words the player reads -------------------------------

        // Drug names as the player should see them.
        internal static string DrugName(DrugKind kind)
        {
            switch (kind)
            {
                case DrugKind.Weed: return "Weed";
                case DrugKind.Meth: return "Meth";
                case DrugKind.Cocaine: return "Cocaine";
                case DrugKind.Mdma: return "MDMA";
                case DrugKind.Shrooms: return "Shrooms";
                case DrugKind.Heroin: return "Heroin";
                // Enum values without a case here show their raw enum name.
                default: return kind.ToString(); // a drug the game adds after us
            }
        }

        // "MDMA, cocaine or meth" — sentence case for card lines and the home menu.
        internal static string DrugListSentence(IReadOnlyList<DrugKind> drugs)
        {
            string text = DrugListLower(drugs);
            // An empty list stays empty. Only the first character is raised, so "weed, meth or
            // MDMA" becomes "Weed, meth or MDMA", and a leading "MDMA" is unchanged.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        // "cocaine or MDMA" / "weed, meth or MDMA" — for use mid-sentence.
        internal static string DrugListLower(IReadOnlyList<DrugKind> drugs)
        {
            if (drugs == null || drugs.Count == 0)
            {
                return string.Empty;
            }

            if (drugs.Count == 1)
            {
                return LowerKeepAcronym(DrugName(drugs[0]));
            }

            var leading = new List<string>(drugs.Count - 1);
            for (int i = 0; i < drugs.Count - 1; i++)
            {
                leading.Add(LowerKeepAcronym(DrugName(drugs[i])));
            }

            return string.Join(", ", leading) + " or " + LowerKeepAcronym(DrugName(drugs[drugs.Count - 1]));
        }

        // "MDMA" stays capitalised; every other drug reads lowercase mid-sentence ("cocaine, MDMA").
        private static string LowerKeepAcronym(string word)
        {
            // This matches the exact wording DrugName returns for Mdma. Renaming that label means
            // changing this check too. Fallback names from ToString are lowercased like the rest.
            return word == "MDMA" ? word : word.ToLowerInvariant();
        }

        // The game's rank enum raw names, in order, humanised for display.
        private static readonly string[] RankRawNames =
        {
            "Street_Rat", "Hoodlum", "Peddler", "Hustler", "Bagman", "Enforcer",
            "Shot_Caller", "Block_Boss", "Underlord", "Baron", "Kingpin",
        };

        // Player-facing names for feature keys. The bool marks a label that reads as plural
        // ("Map pins are paused"), so a single paused feature still takes "are".
        private static readonly Dictionary<string, (string Label, bool Note)> FeatureLabels =
            new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
            {
                { "FixFirstVisit", ("The first-visit fix", false) },
                { "SleepWatchdog", ("The sleep watchdog", false) },
                { "LateJoinSync", ("Syncing late joiners", false) },
                { "CoopMapPins", ("Map pins", true) },
                { "Alerts", ("Alerts", true) },
                { "Tunables", ("Timing and order settings", true) },
                { "Steering", ("Crew skipping", false) },
                { "CallIn", ("Call-ins", true) },
                { "MarkOnMap", ("Show on map", false) },
                { "Snapshot", ("Crew status", false) },
                { "Engine", ("Everything", true) },
                { "DebugDump", ("The debug dump", false) },
                { FeatureKeyFaces, ("Faces", true) },
            };

        internal static string RankName(int rank)
        {
            // The index must follow the game's rank enum order. Any value outside the table,
            // including one the header chip lets through above 10, reads "Unknown rank".
            return rank >= 0 && rank < RankRawNames.Length
                ? Fmt.Humanize(RankRawNames[rank])
                : "Unknown rank";
        }

        // The header chip: "Day 12 · Hoodlum"; plain "Day 12" when our rank number is unusable.
        internal static string InfoChipText(Snapshot s)
        {
            // A negative day means the snapshot hasn't loaded yet.
            if (s == null || s.GameDay < 0)
            {
                return "Loading...";
            }

            string text = "Day " + s.GameDay;
            return s.Rank < 0 ? text : text + " · " + RankName(s.Rank);
        }

        // Hero line, when the starting crew comes back: the wait is sleeps.
        internal static string HeroComingCountdown(int sleepsLeft)
        {
            if (sleepsLeft < 0)
            {
                return SyncingCountdown;
            }

            // Negative means the count isn't known yet. Exactly 1 reads as tonight's sleep.
            return sleepsLeft == 1 ? "Tonight's sleep" : Fmt.Count(sleepsLeft, "more sleep");
        }

        // Hero line, while the crew is in town: the wait is nights.
        internal static string HeroInTownCountdown(int nightsLeft)
        {
            if (nightsLeft < 0)
            {
                return SyncingCountdown;
            }

            // Negative means the count isn't known yet. Exactly 1 reads as the last night.
            return nightsLeft == 1 ? "Last night" : Fmt.Count(nightsLeft, "more night");
        }

        // Hero line, quiet phase: the new crew lands in one sleep or more.
        internal static string HeroQuietCountdown(int sleepsUntilRolls)
        {
            // Zero and negative values also read "tonight". This line has no syncing state, unlike
            // the other countdowns.
            return sleepsUntilRolls > 1 ? "in " + Fmt.Count(sleepsUntilRolls, "sleep") : "tonight";
        }

        // Crews page (Nights clock), while someone's in town.
        internal static string NightsLeftLine(int nightsLeft)
        {
            if (nightsLeft < 0)
            {
                return "Still syncing how many nights are left";
            }

            return nightsLeft == 1 ? "Last night: they leave when you sleep" : Fmt.Count(nightsLeft, "night") + " left";
        }

        // Calendar (Sleeps clock), between crews.
        internal static string CalendarQuietLine(Snapshot s)
        {
            // Assumes a non-null snapshot. The chance is clamped to 0..1 before the percent is
            // taken, so 0.42 shows 42% and 1.3 shows 100%. Any value other than 1, zero included,
            // uses the "Picks start" wording.
            return s.SleepsUntilRolls == 1
                ? "Tonight: " + Mathf.RoundToInt(Mathf.Clamp01(s.ChanceTonight) * 100f) + "% chance a crew is picked"
                : "Picks start in " + Fmt.Count(s.SleepsUntilRolls, "sleep");
        }

        // Label and value for the orders-per-day stat; `exact` when the number is known,
        // else an estimate at the player's rank.
        internal static (string Label, string Value) OrderPerDayStat(int perDay, bool exact)
        {
            return exact
                ? ("Up to", perDay + " a day")
                : ("About", perDay + " a day at your rank");
        }

        // "The first-visit fix and Alerts are paused after an error" / "…is paused…" — null when nothing's paused.
        internal static string PausedFeaturesMessage(IReadOnlyList<string> paused)
        {
            if (paused == null || paused.Count == 0)
            {
                return null;
            }

            var names = new List<string>(paused.Count);
            // The label's plural flag counts only when exactly one feature is paused, because two
            // or more always take "are". For example, ["Alerts"] gives "Alerts are paused…" and
            // ["Steering"] gives "Crew skipping is paused…". A single key missing from
            // FeatureLabels is humanised and reads "is".
            bool singleIsNote = false;
            for (int i = 0; i < paused.Count; i++)
            {
                if (FeatureLabels.TryGetValue(paused[i], out (string Label, bool Note) known))
                {
                    names.Add(known.Label);
                    if (paused.Count == 1)
                    {
                        singleIsNote = known.Note;
                    }
                }
                else
                {
                    names.Add(Fmt.Humanize(paused[i]));
                }
            }

            // Two or more names always take "are". A single name takes "are" only when its label
            // is marked plural.
            bool plural = paused.Count > 1 || singleIsNote;
            return JoinWithAnd(names) + (plural ? " are" : " is") + " paused after an error — details in MelonLoader/Latest.log";
        }

        // "A and B" / "A, B and C".
        private static string JoinWithAnd(List<string> items)
        {
            if (items.Count == 0)
            {
                return string.Empty;
            }

            if (items.Count == 1)
            {
                return items[0];
            }

            if (items.Count == 2)
            {
                return items[0] + " and " + items[1];
            }

            // Example: ["A", "B", "C"] gives "A, B and C", with no comma before "and".
            return string.Join(", ", items.GetRange(0, items.Count - 1)) + " and " + items[items.Count - 1];
        }

        // ----------------------------- crews & history ---------------------------------

        // A crew's history row, or null when it has none.
        internal static CrewHistory FindHistory(Snapshot s, string crewId)
        {
            if (s?.History == null || string.IsNullOrEmpty(crewId))
            {
                return null;
            }

            IReadOnlyList<CrewHistory> rows = s.History;
            for (int i = 0; i < rows.Count; i++)
            {
                CrewHistory row = rows[i];
                // Matching ignores case, rows that are null are skipped, and the first match wins.
                if (row != null && string.Equals(row.CrewId, crewId, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }

            return null;
        }

        // "Last in town last night" / "Last in town 2 nights ago" / "Never visited".
        internal static string LastVisitLine(CrewHistory h)
        {
            // Zero visits or a negative night count both read as never visited. A count of 0 means
            // the visit was last night.
            if (h == null || h.Visits <= 0 || h.NightsSinceVisit < 0)
            {
                return "Never visited";
            }

            return h.NightsSinceVisit == 0
                ? "Last in town last night"
                : "Last in town " + Fmt.Count(h.NightsSinceVisit, "night") + " ago";
        }

        // Row caption and colour for a crew that isn't the focus: a warning when you can't make what
        // they buy, the host-only note for clients, else the last visit.
        internal static (string Text, Color Color) OtherCrewRowStatus(Snapshot s, CrewInfo crew)
        {
            if (!Products.CanServe(crew.Id))
            {
                return ("You can't make what they buy yet", Theme.Warn);
            }

            if (!s.IsHost)
            {
                return (HostOnlyHistoryNote, Theme.Text2);
            }

            return (LastVisitLine(FindHistory(s, crew.Id)), Theme.Text2);
        }

        // Crews-page row caption and colour: the active crew's state wins where it's known, then
        // the host-only note for clients, then the last visit.
        internal static (string Text, Color Color) CrewRowStatus(Snapshot s, CrewInfo crew)
        {
            // The can't-serve warning outranks everything, including the active crew being in town
            // now.
            if (!Products.CanServe(crew.Id))
            {
                return ("You can't make what they buy yet", Theme.Warn);
            }

            // An empty active id never matches, so a crew with an empty Id can't pass as active.
            bool isActive = !string.IsNullOrEmpty(s.ActiveCrewId)
                && string.Equals(crew.Id, s.ActiveCrewId, StringComparison.OrdinalIgnoreCase);
            if (isActive && s.Phase == CrewPhase.InTown)
            {
                return ("In town now", Theme.Accent(crew.Color).Item1);
            }

            if (isActive && s.Phase == CrewPhase.Coming)
            {
                // Same thresholds as HeroComingCountdown, lowercased to sit mid-sentence.
                string wait = s.SleepsLeft < 0 ? "syncing..." : s.SleepsLeft == 1 ? "tonight's sleep" : "in " + Fmt.Count(s.SleepsLeft, "sleep");
                return ("Coming — arrive after " + wait, Theme.Accent(crew.Color).Item1);
            }

            if (!s.IsHost)
            {
                return (HostOnlyHistoryNote, Theme.Text2);
            }

            return (LastVisitLine(FindHistory(s, crew.Id)), Theme.Text2);
        }

        // The crew the Crews page leads with: the one in town, or the one coming. Null otherwise.
        internal static string HeroCrewId(Snapshot s)
        {
            if (s.Phase == CrewPhase.InTown && !string.IsNullOrEmpty(s.ActiveCrewId))
            {
                return s.ActiveCrewId;
            }

            if (s.Phase == CrewPhase.Coming && !string.IsNullOrEmpty(s.ActiveCrewId))
            {
                return s.ActiveCrewId;
            }

            // Only the host gets the LikelyNext guess, and only while drinking in. The first entry
            // is taken.
            if (s.IsHost && s.Phase == CrewPhase.DrinkingIn && s.LikelyNext.Count > 0)
            {
                return s.LikelyNext[0].Item1; // a hint, not a commitment
            }

            return null;
        }

        internal static string CrewGlyph(string crewId)
        {
            // The match is exact and case-sensitive. Every other id, null included, gets the van
            // glyph.
            switch (crewId)
            {
                case "bikers": return "motorbike";
                case "businessmen": return "briefcase";
                case "hippies": return "leaf";
                case "partybus": return "bus";
                default: return "van";
            }
        }

        // ----------------------------- small node helpers ------------------------------

        // Centre a RectTransform inside its parent.
        private static void Center(RectTransform rt)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
        }

        // "label ........ value": a horizontal stack with the label tinted and a right-aligned value.
        // Returns the value text — the caller keeps it to repaint in place.
        internal static TextMeshProUGUI StatRow(Transform parent, string label)
        {
            RectTransform row = Ui.HStack(parent, 8f, TextAnchor.MiddleLeft);
            row.name = "StatRow";
            // Filling lets the label take the leftover width, which pushes the value to the right
            // edge.
            Ui.Fill(Ui.Text(row, label, 13f, Theme.Text2)); // label claims the leftover width
            return Ui.Text(row, string.Empty, 15f, Theme.Text, bold: true, align: TextAlignmentOptions.Right);
        }

        // A single chip in its own holder row.
        internal static Chip SoloChip(Transform parent, string text, Color color)
        {
            RectTransform holder = Ui.HStack(parent, spacing: 0f);
            holder.name = "ChipHolder";
            return Ui.Chip(holder, text, color);
        }

        // Several chips, wrapped onto rows no wider than maxWidth instead of clipped. Each chip
        // carries a hidden check icon the caller can show.
        internal static List<(Chip Chip, Image Check)> ChipWrap(Transform parent, float maxWidth, IReadOnlyList<string> items)
        {
            RectTransform column = Ui.VStack(parent, spacing: 6f);
            column.name = "ChipWrap";

            var result = new List<(Chip, Image)>(items.Count);
            // The column is still added when there are no items. The caller gets an empty list.
            if (items.Count == 0)
            {
                return result;
            }

            const float spacing = 8f;
            const float padX = 10f;
            // Room for the check icon is reserved even while the icon is hidden, so showing a
            // check later doesn't push a row past maxWidth.
            const float iconRoom = 18f;

            // Chip widths are measured with a hidden text probe, destroyed once the rows are built.
            TextMeshProUGUI probe = Ui.Text(column, string.Empty, 12f, Theme.Text, bold: true);
            // The probe is inactive so it never shows or takes space in the column's layout while
            // it measures.
            probe.gameObject.SetActive(false);

            RectTransform row = null;
            float rowWidth = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                float size = probe.GetPreferredValues(items[i]).x;
                float chipWidth = size + (padX * 2f) + iconRoom;
                // The first chip always opens a row, so a chip wider than maxWidth sits alone on
                // its own row instead of looping. Example: text 60 wide gives a chip of 60 + 20 +
                // 18 = 98. With maxWidth 200, a second 98-wide chip needs 98 + 8 + 98 = 204, so it
                // starts a new row.
                bool startsRow = row == null || rowWidth + spacing + chipWidth > maxWidth;
                if (startsRow)
                {
                    row = Ui.HStack(column, spacing);
                    rowWidth = 0f;
                }
                else
                {
                    rowWidth += spacing;
                }

                Chip chip = Ui.Chip(row, items[i], Theme.Text2);
                Image check = Ui.Icon(chip.Root, "check", 12f, Theme.Text2);
                // As the first sibling, the check sits ahead of the chip's text.
                check.rectTransform.SetAsFirstSibling();
                Ui.SetActive(check, false);
                result.Add((chip, check));
                rowWidth += chipWidth;
            }

            // Object.Destroy runs at the end of the frame. The probe is already inactive, so it
            // never shows in between.
            UnityEngine.Object.Destroy(probe.gameObject);
            return result;
        }

        // ----------------------------- faces -------------------------------------------

        // A crew badge: the face in a coloured ring when one is known, else the crew's glyph.
        // Refresh repaints in place, so a face that arrives late lands in the same slot.
        internal sealed class FaceSlot
        {
            internal readonly FaceCircleControl Circle;
            private readonly Image _glyph;
            private string _npcId;
            private string _crewId;
            private Color _color;

            internal RectTransform Root
            {
                get { return Circle.Root; }
            }

            private FaceSlot(FaceCircleControl circle, Image glyph, string npcId, string crewId, Color color)
            {
                Circle = circle;
                _glyph = glyph;
                _npcId = npcId;
                _crewId = crewId;
                _color = color;
            }

            internal static FaceSlot Build(Transform parent, string npcId, string crewId, Color color, float size)
            {
                Sprite face = Faces.Get(npcId);
                FaceCircleControl circle = Ui.FaceCircle(parent, face, color, size);
                // The glyph is sized from the badge: size 40 gives a 22-unit icon.
                Image glyph = Ui.Icon(circle.Root, CrewGlyph(crewId), Mathf.Round(size * 0.55f), color);
                Center(glyph.rectTransform);
                // The glyph shows only while no face is known.
                glyph.gameObject.SetActive(face == null);
                return new FaceSlot(circle, glyph, npcId, crewId, color);
            }

            internal void Refresh(string npcId, Color color, string crewId)
            {
                _npcId = npcId;
                // The glyph sprite is reset only when the crew id really changes, compared
                // ordinally.
                if (!string.Equals(crewId, _crewId, StringComparison.Ordinal))
                {
                    _crewId = crewId;
                    // Ui.Dead is checked before touching the glyph, so the ring still updates when
                    // the glyph reports as gone.
                    if (!Ui.Dead(_glyph))
                    {
                        Ui.SetIcon(_glyph, CrewGlyph(crewId));
                    }
                }

                if (_color != color)
                {
                    _color = color;
                    Circle.SetRing(color);
                    if (!Ui.Dead(_glyph))
                    {
                        _glyph.color = color;
                    }
                }

                // The face is read again on every refresh, so a face that arrived since the build
                // replaces the glyph.
                Sprite face = Faces.Get(_npcId);
                Circle.SetFace(face);
                Ui.SetActive(_glyph, face == null);
            }
        }

        // A person badge: the face in a coloured ring when one is known, else their initials.
        internal sealed class PersonFaceSlot
        {
            internal readonly FaceCircleControl Circle;
            private readonly TextMeshProUGUI _initials;
            /// <summary>
            /// The id is fixed at build time. Refresh only picks up a face that arrives later for
            /// the same person.
            /// </summary>
            private readonly string _npcId;

            internal RectTransform Root
            {
                get { return Circle.Root; }
            }

            private PersonFaceSlot(FaceCircleControl circle, TextMeshProUGUI initials, string npcId)
            {
                Circle = circle;
                _initials = initials;
                _npcId = npcId;
            }

            internal static PersonFaceSlot Build(Transform parent, string npcId, string fullName, Color color, float size)
            {
                Sprite face = Faces.Get(npcId);
                FaceCircleControl circle = Ui.FaceCircle(parent, face, color, size);
                // Initials scale with the badge: size 40 gives 13.6, rounded to 14.
                TextMeshProUGUI initials = Ui.Text(circle.Root, Fmt.Initials(fullName), Mathf.Round(size * 0.34f), color, bold: true, align: TextAlignmentOptions.Center);
                Center(initials.rectTransform);
                initials.gameObject.SetActive(face == null);
                return new PersonFaceSlot(circle, initials, npcId);
            }

            internal void Refresh()
            {
                Sprite face = Faces.Get(_npcId);
                Circle.SetFace(face);
                Ui.SetActive(_initials, face == null);
            }
        }
    }
}
