/*
 * Builds and keeps current the phone page for one crew, looked up by the id it was created with.
 * Build resolves the crew once, creates every section (header, visit card, drugs and bonus
 * effects, best matches, members, history, action buttons), keeps the widgets that change in
 * fields, and ends with Refresh. Refresh, which OnShow also calls, re-reads the current crew
 * snapshot and only changes visibility, texts, numbers and tints on those widgets, so the layout
 * is never rebuilt. If the id does not resolve, Build shows an error state and every later Refresh
 * returns at once. The buttons open confirm dialogs through the shell, and each confirmed action
 * calls CrewActions and reports the result as a toast.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using TheRegulars.Data;
using TheRegulars.Services;
using UnityEngine;
using UnityEngine.UI;

namespace TheRegulars.Phone
{
    /// <summary>
    /// One crew's detail card. <see cref="CrewsPage"/> pushes a new one each time a crew is opened.
    /// </summary>
    /// <remarks>
    /// The best-matches card shows the per-product effect-match prices from
    /// <see cref="Products.BestFor"/>. While the crew is in town the page offers "Show on map" and
    /// "Send them away"; otherwise "Call them in" (or "Bring them sooner" while it is coming).
    /// With no matching product an empty state is shown instead of the match rows.
    /// </remarks>
    internal sealed class CrewDetailPage : IAppPage
    {
        /// <summary>
        /// Fixes how many match rows BuildBestMatches creates and how many results
        /// RefreshBestMatches asks Products.BestFor for, so the two always agree.
        /// </summary>
        private const int MaxBestMatches = 3;

        /// <summary>
        /// The only input given at construction; the crew record, the title and every widget are
        /// derived from it.
        /// </summary>
        private readonly string _crewId;

        // The crew this instance was built for, resolved in Build from the id.
        private CrewInfo _crew;

        // Shell captured at Build.
        private AppShell _shell;

        // Header widgets.
        private PageKit.FaceSlot _headerFace;
        private Il2CppTMPro.TextMeshProUGUI _headerName;
        private Il2CppTMPro.TextMeshProUGUI _headerRole;
        private Chip _visitsChip;

        // Visit card.
        private RectTransform _visitCard;
        private RectTransform _budgetKnownGroup;
        private LiveNumber _budgetLeft;
        private LiveNumber _budgetTotal;
        private ProgressBar _budgetBar;
        private Il2CppTMPro.TextMeshProUGUI _budgetSyncingText;
        private Il2CppTMPro.TextMeshProUGUI _nightsLeftText;
        private Il2CppTMPro.TextMeshProUGUI _salesThisVisitText;

        // Buy card chips, kept per effect id so a refresh only re-tints instead of rebuilding.
        private List<(string Id, Chip Chip, Image Border)> _effectChips;

        // Best-match rows.
        private RectTransform _matchesHost;
        private MatchRow[] _matchesRows;
        private Il2CppTMPro.TextMeshProUGUI _matchesFootnote;
        private RectTransform _matchesEmpty;

        // Member roster: plain text rows (plus a face).
        private readonly List<PageKit.PersonFaceSlot> _memberFaces = new List<PageKit.PersonFaceSlot>();

        // History.
        private Il2CppTMPro.TextMeshProUGUI _visitsStat;
        private Il2CppTMPro.TextMeshProUGUI _lastVisitStat;
        private Il2CppTMPro.TextMeshProUGUI _totalStat;

        // Buttons. _actionButton reads "Call them in" or "Bring them sooner", decided in Refresh
        // from whether the crew is coming.
        private Button _mapButton;
        private Button _actionButton;
        private Button _sendAwayButton;
        private Il2CppTMPro.TextMeshProUGUI _actionHintText;

        /// <summary>
        /// Only stores the id, so creating the page does no lookup; an unknown id is handled later
        /// in Build.
        /// </summary>
        internal CrewDetailPage(string crewId)
        {
            _crewId = crewId;
        }

        /// <summary>
        /// Reads "Crew" before Build has run or when the id did not resolve to a crew.
        /// </summary>
        public string Title => _crew?.Name ?? "Crew";

        public void Build(RectTransform content, AppShell shell)
        {
            PageKit.EnsureLiveRefreshWired();
            _shell = shell;
            _crew = Crews.Get(_crewId);
            // On a failed lookup Build returns before any widget field is assigned; the null check
            // at the top of Refresh keeps later calls from touching those unset fields.
            if (_crew == null)
            {
                Ui.EmptyState(content, "alert", "This crew isn't available",
                              "Try opening it again from Crews.");
                return;
            }

            // The accent is computed here only for the initial build; Refresh computes it again on
            // every call.
            var accent = Theme.Accent(_crew.Color);
            BuildHeader(content, accent);
            BuildVisitCard(content, accent);
            BuildBuyAndEffects(content, accent);
            BuildBestMatches(content);
            BuildMembers(content, accent);
            BuildHistory(content);
            BuildButtons(content, accent);
            // Fills the fresh widgets with live state at once, so the page never shows the "0"
            // placeholders or the empty status texts that the build steps leave behind.
            Refresh();
        }

        public void OnShow() => Refresh();
        public void OnHide() { }

        public void Refresh()
        {
            // Covers the failed-lookup case from Build, where no widgets exist.
            if (_crew == null) return;

            Snapshot now = Crews.Now;
            // Counts as in town only when the phase is InTown and the active crew id matches this
            // crew without regard to case; if another crew is in town, this page stays in its
            // not-in-town state.
            bool inTown = now.Phase == CrewPhase.InTown &&
                          string.Equals(now.ActiveCrewId, _crew.Id, StringComparison.OrdinalIgnoreCase);

            (Color Solid, Color Soft, Color Border) accent = Theme.Accent(_crew.Color);
            _headerFace.Refresh(_crew.Leader?.NpcId, accent.Solid, _crew.Id);

            CrewHistory history = PageKit.FindHistory(now, _crew.Id);
            // The property pattern also covers a null history, so the chip is hidden both when
            // there is no record and when it has zero visits.
            Ui.SetActive(_visitsChip, history is { Visits: > 0 });
            if (history is { Visits: > 0 })
                _visitsChip.SetText(Fmt.Count(history.Visits, "visit"));

            RefreshVisitCard(now, inTown, accent);
            RefreshEffects();
            RefreshBestMatches();
            RefreshMemberFaces();
            RefreshHistory(now);
            RefreshButtons(inTown);
        }

        // -------- build ----------

        private void BuildHeader(Transform parent, (Color Solid, Color Soft, Color Border) accent)
        {
            RectTransform header = Ui.HStack(parent, 12, TextAnchor.MiddleLeft);
            header.name = "Header";
            // The leader's face at size 80; a null leader passes a null NpcId, and the crew id is
            // passed along with it.
            _headerFace = PageKit.FaceSlot.Build(header, _crew.Leader?.NpcId, _crew.Id, accent.Solid, 80);

            RectTransform text = Ui.VStack(header, 4);
            Ui.Fill(text);
            _headerName = Ui.Text(text, _crew.Leader?.FullName ?? _crew.Name, 18, Theme.Text, bold: true,
                                  align: Il2CppTMPro.TextAlignmentOptions.Left);
            // The leader is the contact the player actually deals with. A fixed line so it stays
            // correct as members come and go.
            _headerRole = Ui.Text(text, "Leader · deals with you", 13, Theme.Text2,
                                  align: Il2CppTMPro.TextAlignmentOptions.Left);

            // Starts empty and hidden; Refresh fills and shows it once the history has at least
            // one visit.
            _visitsChip = PageKit.SoloChip(text, string.Empty, Theme.Text2);
            Ui.SetActive(_visitsChip, false);
        }

        private void BuildVisitCard(Transform parent, (Color Solid, Color Soft, Color Border) accent)
        {
            _visitCard = Ui.CardFrame(parent, 16, 12);
            _visitCard.name = "VisitCard";

            // Known-state group: the left-of-total numbers and bar, shown once today's budget is
            // known (>= 0). Until then the syncing line is shown instead, since the bar would just
            // read "0 of 0", which can't be told apart from a real empty budget.
            _budgetKnownGroup = Ui.VStack(_visitCard, 6);
            RectTransform budgetTop = Ui.HStack(_budgetKnownGroup, 6, TextAnchor.MiddleLeft);
            Ui.Fill(Ui.Text(budgetTop, "Left to buy today", 13, Theme.Text2,
                            align: Il2CppTMPro.TextAlignmentOptions.Left));
            Il2CppTMPro.TextMeshProUGUI leftText = Ui.Text(budgetTop, "0", 15, Theme.Text, bold: true,
                                                    align: Il2CppTMPro.TextAlignmentOptions.Left);
            // Both budget numbers are shown as plain integers; their texts start at "0" until the
            // first Set.
            _budgetLeft = new LiveNumber(leftText, v => v.ToString());
            Ui.Text(budgetTop, " of ", 13, Theme.Text2, align: Il2CppTMPro.TextAlignmentOptions.Left);
            Il2CppTMPro.TextMeshProUGUI totalText = Ui.Text(budgetTop, "0", 15, Theme.Text, bold: true,
                                                     align: Il2CppTMPro.TextAlignmentOptions.Left);
            _budgetTotal = new LiveNumber(totalText, v => v.ToString());
            // The bar starts empty; RefreshVisitCard sets its fill and colour.
            _budgetBar = Ui.Progress(_budgetKnownGroup, 0f, accent.Solid, height: 6);

            _budgetSyncingText = Ui.Text(_visitCard, "Syncing today's numbers with the host...", 13,
                                         Theme.Text2, align: Il2CppTMPro.TextAlignmentOptions.Left);

            Ui.Wrap(Ui.Text(_visitCard,
                "Refills when you sleep · the last pack still pays in full", 12, Theme.Text3,
                align: Il2CppTMPro.TextAlignmentOptions.Left));

            _nightsLeftText = Ui.Text(_visitCard, string.Empty, 13, Theme.Text2,
                                     align: Il2CppTMPro.TextAlignmentOptions.Left);
            _salesThisVisitText = Ui.Text(_visitCard, string.Empty, 15, Theme.Text, bold: true,
                                         align: Il2CppTMPro.TextAlignmentOptions.Left);

            // The whole card stays hidden until Refresh finds this crew in town.
            Ui.SetActive(_visitCard, false);
        }

        private void RefreshVisitCard(Snapshot now, bool inTown, (Color Solid, Color Soft, Color Border) accent)
        {
            Ui.SetActive(_visitCard, inTown);
            // When not in town the card is hidden and nothing inside it is updated, so it keeps
            // its last values until the crew is in town again.
            if (!inTown) return;

            // A negative budget means today's number is not known yet; the known group and the
            // syncing line are toggled in opposite ways.
            bool known = now.BudgetToday >= 0;
            Ui.SetActive(_budgetKnownGroup, known);
            Ui.SetActive(_budgetSyncingText, !known);
            if (known)
            {
                int total = now.BudgetToday;
                // Keeps the shown amount within 0..total; with a total of 500, a left of 620 shows
                // as 500, -20 shows as 0, and 200 gives a bar fill of 200/500 = 0.4.
                int left = Mathf.Clamp(now.BudgetLeftToday, 0, total);
                _budgetLeft.Set(left);
                _budgetTotal.Set(total);
                // A total of 0 would divide by zero, so the bar is set to empty instead.
                _budgetBar.Set(total > 0 ? (float)left / total : 0f, color: accent.Solid);
            }

            _nightsLeftText.text = PageKit.NightsLeftLine(now.SleepsLeft);

            // The current visit record's cash, counted only while it belongs to this crew.
            long salesThis = History.Current != null &&
                             string.Equals(History.Current.CrewId, _crew.Id, StringComparison.OrdinalIgnoreCase)
                ? History.Current.Cash
                : 0;
            _salesThisVisitText.text = $"Your sales this visit · {Fmt.Money(salesThis)}";
        }

        private void BuildBuyAndEffects(Transform parent, (Color Solid, Color Soft, Color Border) accent)
        {
            RectTransform buy = Ui.Card(parent, "They buy");
            var drugNames = new List<string>(_crew.Drugs.Count);
            // Drug names come from PageKit in the crew's own order, one chip per drug.
            foreach (DrugKind kind in _crew.Drugs) drugNames.Add(PageKit.DrugName(kind));
            RectTransform buyRow = Ui.HStack(buy, 6, TextAnchor.MiddleLeft);
            foreach (string name in drugNames)
                Ui.Chip(buyRow, name, accent.Solid, false);

            Ui.SectionLabel(buy, "Bonus effects · +40% each");

            var names = new List<string>(_crew.Effects.Count);
            foreach (EffectInfo effect in _crew.Effects) names.Add(effect.Name);
            // Shell width minus the page and card insets on both sides.
            float wrapWidth = AppShell.Current != null ? AppShell.Current.Width - 32 - 32 : 328;
            List<(Chip Chip, Image Border)> built = PageKit.ChipWrap(buy, wrapWidth, names);

            // Re-pair each built chip with its EffectInfo, walking _crew.Effects in the SAME order
            // ChipWrap preserved (one chip per label, in label order), so a later Refresh can
            // drive tint off _crew.Effects[i].Id.
            _effectChips = new List<(string, Chip, Image)>(built.Count);
            // Bounded by both counts, so if fewer chips come back than there are effects, the
            // extra effects get no chip and are never tinted.
            for (int i = 0; i < built.Count && i < _crew.Effects.Count; i++)
                _effectChips.Add((_crew.Effects[i].Id, built[i].Chip, built[i].Border));
        }

        private void RefreshEffects()
        {
            // Nothing to tint until BuildBuyAndEffects has filled the list.
            if (_effectChips == null) return;
            // The effect ids Products reports as matched for this crew, compared without regard to
            // case so they line up with the stored chip ids.
            var shownByCrew = new HashSet<string>(Products.MatchingEffectIds(_crew.Id),
                                                 StringComparer.OrdinalIgnoreCase);
            var accent = Theme.Accent(_crew.Color);
            foreach ((string id, Chip chip, Image border) in _effectChips)
            {
                bool shown = shownByCrew.Contains(id);
                // The label is looked up again from the crew's effects on each refresh; an id not
                // found there falls back to Fmt.Humanize of the id.
                string label = FindEffect(id)?.Name ?? Fmt.Humanize(id);
                Color tint = shown ? accent.Solid : Theme.Text2;
                chip.Set(label, tint);
                // Only matched effects show a border; both the border and the chip text take the
                // accent when matched and Text2 otherwise.
                Ui.SetActive(border, shown);
                // The colour is written only while the border's Unity object still exists.
                if (!Ui.Dead(border)) border.color = tint;
            }
        }

        /// <summary>
        /// Linear search with a case-insensitive id compare; returns null when no effect has that
        /// id.
        /// </summary>
        private EffectInfo FindEffect(string id)
        {
            foreach (EffectInfo e in _crew.Effects)
            {
                if (string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) return e;
            }
            return null;
        }

        private void BuildBestMatches(Transform parent)
        {
            RectTransform host = Ui.Card(parent, "Your best matches");
            _matchesHost = Ui.VStack(host, 8);
            _matchesRows = new MatchRow[MaxBestMatches];
            // All rows are created once here and hidden or shown later, so a refresh never adds or
            // removes row objects.
            for (int i = 0; i < MaxBestMatches; i++)
                _matchesRows[i] = MatchRow.Build(_matchesHost);
            _matchesFootnote = Ui.Text(host, "Prices at standard quality", 11, Theme.Text3,
                                      align: Il2CppTMPro.TextAlignmentOptions.Left);
            // The empty state's hint lists the crew's drugs in lower case; it is shown only when
            // BestFor returns nothing.
            _matchesEmpty = Ui.EmptyState(host, "package", "No matching products yet",
                $"Discover a {PageKit.DrugListLower(_crew.Drugs)} product to sell to them.");
            // Set here so the card is correct as soon as it exists; Build's final Refresh runs it
            // again.
            RefreshBestMatches();
        }

        private void RefreshBestMatches()
        {
            // Asks for at most MaxBestMatches results; the rows follow the returned order.
            IReadOnlyList<ProductMatch> ranked = Products.BestFor(_crew.Id, MaxBestMatches);
            bool any = ranked.Count > 0;
            Ui.SetActive(_matchesHost, any);
            Ui.SetActive(_matchesFootnote, any);
            Ui.SetActive(_matchesEmpty, !any);
            // With 2 results, rows 0 and 1 are filled and shown and row 2 is hidden; the footnote
            // and the row host are hidden only when there are no results.
            for (int i = 0; i < _matchesRows.Length; i++)
            {
                bool show = i < ranked.Count;
                Ui.SetActive(_matchesRows[i].Root, show);
                // The denominator is the crew's full effect count, so a product matching 2 of its
                // 4 effects reads "2 of 4".
                if (show) _matchesRows[i].Set(ranked[i], _crew.Effects.Count);
            }
        }

        private void BuildMembers(Transform parent, (Color Solid, Color Soft, Color Border) accent)
        {
            RectTransform host = Ui.Card(parent, "The crew");
            RectTransform members = Ui.VStack(host, 8);
            // The leader goes first with a "Leader" role line; the other members get none, and a
            // null leader or member adds no row.
            AddMemberRow(members, _crew.Leader, accent, role: "Leader");
            foreach (MemberInfo member in _crew.Members)
                AddMemberRow(members, member, accent, null);
        }

        private void AddMemberRow(Transform parent, MemberInfo member, (Color Solid, Color Soft, Color Border) accent, string role)
        {
            if (member == null) return;
            RectTransform row = Ui.HStack(parent, 8, TextAnchor.MiddleLeft);
            row.name = "Member";
            PageKit.PersonFaceSlot face = PageKit.PersonFaceSlot.Build(row, member.NpcId, member.FullName,
                                                                      color: accent.Solid, size: 36);
            // Only the faces are kept, so RefreshMemberFaces can update them; the name texts stay
            // fixed after build.
            _memberFaces.Add(face);

            RectTransform words = Ui.VStack(row, 0);
            Ui.Fill(words);
            Ui.Text(words, member.FullName, 15, Theme.Text, align: Il2CppTMPro.TextAlignmentOptions.Left);
            if (!string.IsNullOrEmpty(role))
                Ui.Text(words, role, 13, Theme.Text2, align: Il2CppTMPro.TextAlignmentOptions.Left);
        }

        private void RefreshMemberFaces()
        {
            // Calls Refresh on each face, in the order the rows were added.
            for (int i = 0; i < _memberFaces.Count; i++) _memberFaces[i].Refresh();
        }

        private void BuildHistory(Transform parent)
        {
            RectTransform host = Ui.Card(parent, "History");
            _visitsStat = PageKit.StatRow(host, "Visits");
            _lastVisitStat = PageKit.StatRow(host, "Last visit");
            _totalStat = PageKit.StatRow(host, "Total earned (your sales)");
        }

        private void RefreshHistory(Snapshot now)
        {
            CrewHistory history = PageKit.FindHistory(now, _crew.Id);
            // Visit history is only known on the host.
            if (!now.IsHost)
            {
                _visitsStat.text = "—";
                _lastVisitStat.text = "Only your host can see their history.";
            }
            else if (history == null || history.Visits <= 0)
            {
                _visitsStat.text = "0";
                _lastVisitStat.text = "Never visited";
            }
            else
            {
                _visitsStat.text = history.Visits.ToString();
                // Zero nights reads "Last night"; any negative value is clamped to 0 before it
                // goes to Fmt.Count.
                _lastVisitStat.text = history.NightsSinceVisit == 0
                    ? "Last night"
                    : $"{Fmt.Count(Math.Max(0, history.NightsSinceVisit), "night")} ago";
            }
            // The earnings total is set whether or not this is the host, taken from History for
            // this crew.
            _totalStat.text = Fmt.Money(History.TotalFrom(_crew.Id));
        }

        private void BuildButtons(Transform parent, (Color Solid, Color Soft, Color Border) accent)
        {
            RectTransform row = Ui.HStack(parent, 8, TextAnchor.MiddleLeft);
            row.name = "Actions";
            _mapButton = Ui.Button(row, "Show on map", ButtonStyle.Secondary, OnShowOnMap, "map-pin");
            Ui.Size(_mapButton, flex: 1f);
            // The map and send-away buttons start hidden; RefreshButtons shows them only while the
            // crew is in town.
            Ui.SetActive(_mapButton, false);

            _actionButton = Ui.Button(row, "Call them in", ButtonStyle.Primary, OnActionButtonTapped, "phone-call");
            // Each of the three buttons has flex 1, so whichever ones are visible share the row
            // width.
            Ui.Size(_actionButton, flex: 1f);

            _sendAwayButton = Ui.Button(row, "Send them away", ButtonStyle.Secondary, OnSendThemAwayTapped, "x");
            Ui.Size(_sendAwayButton, flex: 1f);
            Ui.SetActive(_sendAwayButton, false);

            _actionHintText = Ui.Wrap(Ui.Text(parent, string.Empty, 13, Theme.Text2,
                                             align: Il2CppTMPro.TextAlignmentOptions.Left));
            _actionHintText.name = "ActionHint";
            // Hidden until RefreshButtons finds a disabled action that has a reason to show.
            Ui.SetActive(_actionHintText, false);
        }

        private void RefreshButtons(bool inTown)
        {
            Snapshot now = Crews.Now;
            bool isActive = string.Equals(now.ActiveCrewId, _crew.Id, StringComparison.OrdinalIgnoreCase);
            // Coming applies only when this crew is the active one and the phase is Coming; a
            // different crew coming leaves the label at "Call them in".
            bool coming = !inTown && now.Phase == CrewPhase.Coming && isActive;

            Ui.SetActive(_mapButton, inTown);
            Ui.SetActive(_sendAwayButton, inTown);
            // Calling in and bringing sooner share one action; only the label follows the state.
            Ui.SetActive(_actionButton, !inTown);
            // Set only while the button is visible, since it is hidden while in town.
            if (!inTown) Ui.SetButtonText(_actionButton, coming ? "Bring them sooner" : "Call them in");

            bool canAct;
            string reason;
            // A client always gets "Host only"; on the host the reason comes from CanSendAway
            // while in town, or CanCallIn for this crew otherwise.
            if (!now.IsHost)
            {
                canAct = false;
                reason = "Host only";
            }
            else if (inTown)
            {
                canAct = CrewActions.CanSendAway(out reason);
            }
            else
            {
                canAct = CrewActions.CanCallIn(_crew.Id, out reason);
            }
            // Only the visible action button is enabled or disabled; the map button is never
            // disabled here.
            Ui.SetInteractable(inTown ? _sendAwayButton : _actionButton, canAct, reason);

            // The hint line shows only when the action is blocked and a non-empty reason came
            // back.
            bool showHint = !canAct && !string.IsNullOrEmpty(reason);
            Ui.SetActive(_actionHintText, showHint);
            if (showHint) _actionHintText.text = reason;
        }

        // -------- actions ----------

        private void OnShowOnMap()
        {
            // Each handler runs its body through the shell's RunGuarded under its own tag; the
            // toast kind follows result.Ok.
            _shell.RunGuarded("crewdetail.markonmap", () =>
            {
                ActionResult result = CrewActions.MarkOnMap(_crew.Id);
                _shell.Toast(result.Message, result.Ok ? ToastKind.Ok : ToastKind.Bad);
            });
        }

        private void OnActionButtonTapped()
        {
            _shell.RunGuarded("crewdetail.callin.confirm", () =>
            {
                Snapshot now = Crews.Now;
                // The coming state is read again at tap time instead of relying on the button
                // label, so the dialog's title and confirm text match the state at that moment.
                bool coming = now.Phase == CrewPhase.Coming &&
                              string.Equals(now.ActiveCrewId, _crew.Id, StringComparison.OrdinalIgnoreCase);
                string title = coming ? $"Bring the {_crew.Name} sooner?" : $"Call the {_crew.Name} in?";
                string confirmLabel = coming ? "Bring them sooner" : "Call them in";
                // ConfirmCallIn runs only if the player picks the confirm label; Cancel does
                // nothing here.
                _shell.OpenConfirm(title, "They arrive after your next sleep.",
                                   confirmLabel, ConfirmCallIn, "Cancel");
            });
        }

        private void ConfirmCallIn()
        {
            _shell.RunGuarded("crewdetail.callin", () =>
            {
                // The same CallIn call serves both "Call them in" and "Bring them sooner".
                ActionResult result = CrewActions.CallIn(_crew.Id);
                _shell.Toast(result.Message, result.Ok ? ToastKind.Ok : ToastKind.Bad);
            });
        }

        private void OnSendThemAwayTapped()
        {
            _shell.RunGuarded("crewdetail.sendaway.confirm", () =>
            {
                _shell.OpenConfirm($"Send the {_crew.Name} away?",
                                   "They leave when you sleep. Anything you sell them today still counts.",
                                   "Send away", ConfirmSendAway, "Cancel");
            });
        }

        private void ConfirmSendAway()
        {
            _shell.RunGuarded("crewdetail.sendaway", () =>
            {
                // SendAway takes no crew id; the button that leads here is shown only while this
                // crew is the one in town.
                ActionResult result = CrewActions.SendAway();
                _shell.Toast(result.Message, result.Ok ? ToastKind.Ok : ToastKind.Bad);
            });
        }

        /// <summary>One best-match row: product name / real effect-match count / est price ×mult.</summary>
        private sealed class MatchRow
        {
            /// <summary>
            /// RefreshBestMatches shows or hides this root per row.
            /// </summary>
            internal readonly RectTransform Root;
            private readonly Il2CppTMPro.TextMeshProUGUI _name;
            private readonly Il2CppTMPro.TextMeshProUGUI _effects;
            private readonly Il2CppTMPro.TextMeshProUGUI _priceLine;

            private MatchRow(RectTransform root, Il2CppTMPro.TextMeshProUGUI name, Il2CppTMPro.TextMeshProUGUI effects,
                             Il2CppTMPro.TextMeshProUGUI priceLine)
            {
                Root = root;
                _name = name;
                _effects = effects;
                _priceLine = priceLine;
            }

            internal static MatchRow Build(Transform parent)
            {
                // A two-line column: the bold product name, then the effect count on the left and
                // the price on the right of a second row.
                RectTransform col = Ui.VStack(parent, 2);
                col.name = "Match";
                Il2CppTMPro.TextMeshProUGUI name = Ui.Text(col, string.Empty, 15, Theme.Text, bold: true,
                                                    align: Il2CppTMPro.TextAlignmentOptions.Left);
                RectTransform sub = Ui.HStack(col, 6, TextAnchor.MiddleLeft);
                sub.name = "Line2";
                Il2CppTMPro.TextMeshProUGUI effects = Ui.Text(sub, string.Empty, 13, Theme.Text2,
                                                       align: Il2CppTMPro.TextAlignmentOptions.Left);
                // The effect text fills the spare width, which keeps the price text at the right
                // edge of the row.
                Ui.Fill(effects);
                Il2CppTMPro.TextMeshProUGUI priceLine = Ui.Text(sub, string.Empty, 13, Theme.Text2,
                                                         align: Il2CppTMPro.TextAlignmentOptions.Right);
                return new MatchRow(col, name, effects, priceLine);
            }

            internal void Set(ProductMatch match, int effectTotal)
            {
                _name.text = match.Name;
                _effects.text = $"{match.Matches} of {effectTotal} bonus effects";
                // The multiplier comes first, then the estimated price per unit with a "~" in
                // front, as Fmt formats each.
                _priceLine.text = $"{Fmt.Times(match.Multiplier)} · ~{Fmt.Money(match.EstPricePerUnit)}/unit";
            }
        }
    }
}
