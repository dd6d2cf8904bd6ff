/*
 * Builds the phone's overview page once and then refreshes it from a crew snapshot. Build creates
 * the widgets and keeps references to them in fields, then calls Refresh, which OnShow also calls.
 * Refresh reads Crews.Now once and passes that snapshot to the banner, hero and crew-row updaters.
 * These updaters change only text, colors, visibility and the stored hero button action. Build
 * must run before any refresh, because the refresh methods use the fields that Build fills.
 */
using System;
using System.Collections.Generic;
using TheRegulars.Data;
using TheRegulars.Services;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace TheRegulars.Phone
{
    /// <summary>
    /// Overview. Hero card for the next-or-current crew, two-up inset row, CTA button,
    /// plus one tappable row per crew. The crew rows rebuild only when the crew count
    /// actually changes.
    /// </summary>
    internal sealed class OverviewPage : IAppPage
    {
        AppShell _shell;

        RectTransform _bannerRow;
        TextMeshProUGUI _bannerText;
        Image _bannerIcon;
        /// <summary>
        /// Set when the reader taps the close button, and cleared whenever a different message is
        /// shown.
        /// </summary>
        bool _bannerDismissed;
        /// <summary>
        /// Text of the message the banner currently holds, compared ordinally to detect a new
        /// message.
        /// </summary>
        string _bannerShownFor;

        // Hero card.
        RectTransform _heroFaceHost;
        PageKit.FaceSlot _heroFace;
        Chip _heroStatusChip;
        TextMeshProUGUI _heroName;
        TextMeshProUGUI _heroSub;
        LiveText _heroCountdownLabel;
        LiveText _heroCountdownBig;
        TextMeshProUGUI _heroChanceSuffix;
        TextMeshProUGUI _insetBuyCaption, _insetBuyValue;
        TextMeshProUGUI _insetDayCaption, _insetDayValue;
        RectTransform _insetRow;
        Button _heroButton;
        /// <summary>
        /// Starts as a no-op, so a tap before the first refresh does nothing; RefreshHero replaces
        /// it on every run.
        /// </summary>
        Action _heroAction = () => { };

        // One row per crew, keyed by id.
        readonly Dictionary<string, CrewRowUi> _otherRows =
            new Dictionary<string, CrewRowUi>(StringComparer.Ordinal);
        RectTransform _otherRowsHost;
        RectTransform _otherRowsLabel;
        /// <summary>
        /// Starts at -1, so the first refresh always rebuilds the rows, even when there are zero
        /// crews (0 != -1).
        /// </summary>
        int _lastCrewCount = -1;

        /// <summary>
        /// Widget references for one crew row; Root is the object that is hidden for the hero crew
        /// and destroyed on rebuild.
        /// </summary>
        sealed class CrewRowUi
        {
            internal RectTransform Root;
            internal PageKit.FaceSlot Face;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Status;
        }

        public string Title => "Overview";

        /// <summary>
        /// Children are added to content in call order: banner, hero card, section label, then the
        /// crew row host.
        /// </summary>
        public void Build(RectTransform content, AppShell shell)
        {
            PageKit.EnsureLiveRefreshWired();
            _shell = shell;

            BuildBanner(content);
            BuildHero(content);
            _otherRowsLabel = Ui.SectionLabel(content, "All crews");
            _otherRowsHost = Ui.VStack(content, 12f, 0, 0, 0, 0);
            _otherRowsHost.name = "OtherCrews";

            Refresh();
        }

        public void OnShow() => Refresh();
        public void OnHide() { }

        public void Refresh()
        {
            // One snapshot feeds all three sections, so they never disagree within a single
            // refresh.
            Snapshot s = Crews.Now;
            RefreshBanner(s);
            RefreshHero(s);
            RefreshOtherCrews(s);
        }

        // === Paused-feature banner ================================================

        void BuildBanner(Transform parent)
        {
            _bannerRow = Ui.HStack(parent, 10f, TextAnchor.MiddleLeft);
            _bannerRow.name = "Banner";
            Ui.Pad(_bannerRow, 14, 10, 10, 10);
            Ui.Img(_bannerRow, Theme.Card2, Sprites.Rounded(16), true);
            Ui.AddOutline(_bannerRow, 16, Theme.Border);

            _bannerIcon = Ui.Icon(_bannerRow, "info", 16f, Theme.Text2);
            _bannerText = Ui.Wrap(Ui.Text(_bannerRow, string.Empty, 13f, Theme.Text2));
            Ui.Fill(_bannerText);
            Ui.IconButton(_bannerRow, "x", () => _shell.RunGuarded(
                "overview.dismissbanner", DismissBanner), Theme.Text3, 26f);
            Ui.SetActive(_bannerRow, false);
        }

        void DismissBanner()
        {
            _bannerDismissed = true;
            Ui.SetActive(_bannerRow, false);
        }

        /// <summary>
        /// A paused-features message takes precedence and is drawn as an alert. The repair notice
        /// is used only when there is none and RepairsThisSave is positive; for example, 3 repairs
        /// gives "The game broke " + Fmt.Count(3, "visit") + "; The Regulars fixed them." with a
        /// check icon in the default accent.
        /// </summary>
        void RefreshBanner(Snapshot s)
        {
            string message = PageKit.PausedFeaturesMessage(s.PausedFeatures);
            bool alert = message != null;
            if (message == null && History.RepairsThisSave > 0)
            {
                message = History.RepairsThisSave == 1
                    ? "The game broke a visit; The Regulars fixed it."
                    : "The game broke " + Fmt.Count(History.RepairsThisSave, "visit") + "; The Regulars fixed them.";
            }

            if (message == null)
            {
                Ui.SetActive(_bannerRow, false);
                // Forgetting the shown text means the same message appearing again later counts as
                // new and is shown even if it was dismissed before.
                _bannerShownFor = null;
                return;
            }

            // Reshow the banner when the message changes, even if the reader dismissed
            // the last one, so a fresh failure is never silently hidden.
            if (!string.Equals(message, _bannerShownFor, StringComparison.Ordinal))
            {
                _bannerShownFor = message;
                _bannerDismissed = false;
                _bannerText.text = message;
                Ui.SetIcon(_bannerIcon, alert ? "alert" : "check");
                Color tint = alert ? Theme.Warn : Theme.DefaultAccent.Item1;
                _bannerIcon.color = tint;
            }

            // When the message is unchanged, an earlier dismissal stays in force across refreshes.
            Ui.SetActive(_bannerRow, !_bannerDismissed);
        }

        // === Hero card ============================================================

        void BuildHero(Transform parent)
        {
            RectTransform hero = Ui.CardFrame(parent, 16, 12f);
            hero.name = "Hero";

            _heroFaceHost = Ui.HStack(hero, 12f, TextAnchor.MiddleLeft);
            _heroFace = PageKit.FaceSlot.Build(_heroFaceHost, null, "van",
                Theme.DefaultAccent.Item1, 72f);

            RectTransform textStack = Ui.VStack(_heroFaceHost, 4f, 0, 0, 0, 0);
            Ui.Fill(textStack);
            _heroStatusChip = PageKit.SoloChip(textStack, "Quiet", Theme.Text2);
            _heroName = Ui.Text(textStack, "Next crew unknown",
                18f, Theme.Text, bold: true);
            _heroSub = Ui.Wrap(Ui.Text(textStack, string.Empty, 13f, Theme.Text2));

            RectTransform countdown = Ui.VStack(hero, 2f, 0, 0, 0, 0);
            countdown.name = "Countdown";
            _heroCountdownLabel = new LiveText(Ui.Text(countdown, string.Empty,
                13f, Theme.Text2, bold: true));
            RectTransform bigRow = Ui.HStack(countdown, 8f, TextAnchor.MiddleLeft);
            var big = Ui.Text(bigRow, string.Empty, 34f, Theme.DefaultAccent.Item1, bold: true);
            _heroCountdownBig = new LiveText(big);
            _heroChanceSuffix = Ui.Text(bigRow, string.Empty, 15f,
                Theme.Text2);

            // The inset is a tinted card, so the two stats read as one block apart
            // from the countdown above.
            _insetRow = Ui.HStack(hero, 16f, TextAnchor.MiddleLeft);
            _insetRow.name = "Inset";
            Ui.Img(_insetRow, Theme.Card2, Sprites.Rounded(12), false);
            Ui.Pad(_insetRow, 14, 14,
                10, 10);
            BuildInsetStat(_insetRow, out _insetBuyCaption, out _insetBuyValue);
            Ui.Wrap(_insetBuyValue);
            BuildInsetStat(_insetRow, out _insetDayCaption, out _insetDayValue);
            Ui.Wrap(_insetDayValue);

            _heroButton = Ui.Button(hero, "See crews", ButtonStyle.Primary,
                () => _shell.RunGuarded("overview.heroaction", _heroAction));
            // Fill across the card.
            Ui.Size(_heroButton, flexibleWidth: 1f);
        }

        static void BuildInsetStat(Transform parent, out TextMeshProUGUI caption, out TextMeshProUGUI value)
        {
            RectTransform stack = Ui.VStack(parent, 2f, 0, 0, 0, 0);
            Ui.Fill(stack);
            caption = Ui.Text(stack, string.Empty, 13f, Theme.Text2);
            // Bold to match the rows.
            value = Ui.Text(stack, string.Empty, 15f, Theme.Text, bold: true);
        }

        /// <summary>
        /// The hero crew comes from PageKit.HeroCrewId. The snapshot's phase applies only when that
        /// id equals ActiveCrewId, ignoring case; otherwise the phase falls back to
        /// default(CrewPhase).
        /// </summary>
        void RefreshHero(Snapshot s)
        {
            string heroId = PageKit.HeroCrewId(s);
            CrewPhase phase = string.Equals(heroId, s.ActiveCrewId, StringComparison.OrdinalIgnoreCase)
                ? s.Phase : default(CrewPhase);
            bool hasHero = heroId != null;
            CrewInfo hero = hasHero ? Crews.Get(heroId) : null;
            // An id with no crew record from Crews.Get is treated the same as having no hero at
            // all.
            hasHero &= hero != null;
            (Color fill, _, _) = hasHero ? Theme.Accent(hero.Color) : Theme.DefaultAccent;
            _heroFace.Refresh(hasHero ? hero.Leader?.NpcId : null, fill, hasHero ? hero.Id : null);

            if (!hasHero)
            {
                _heroStatusChip.Set("Quiet", Theme.Text2);
                _heroName.text = "Next crew unknown";
                // The fallback line differs for the host and for other players.
                _heroSub.text = s.IsHost ? "Nothing is scheduled right now" : "Sleep once to sync with the host";
                _heroCountdownLabel.Set(string.Empty);
                _heroCountdownBig.Set(string.Empty);
                _heroChanceSuffix.text = string.Empty;
                Ui.SetActive(_insetRow, false);
                Ui.SetButtonText(_heroButton, "See crews");
                _heroAction = () => _shell.SelectTab(TabId.Crews);
                return;
            }

            Ui.SetActive(_insetRow, true);
            _heroName.text = hero.Name;
            // Uses the leader's full name, or the crew name when there is no leader. For example,
            // leader "Sam" and 3 members gives "Sam and " + Fmt.Count(3, "other").
            _heroSub.text = (hero.Leader?.FullName ?? hero.Name) + " and " + Fmt.Count(hero.Members.Count, "other");
            _insetBuyCaption.text = "They buy";
            _insetBuyValue.text = PageKit.DrugListSentence(hero.Drugs);

            switch (phase)
            {
                case CrewPhase.Coming:
                {
                    _heroStatusChip.Set("Coming to town", fill);
                    // A negative SleepsLeft swaps the "Arrive after" label for a plain "Coming to
                    // town".
                    _heroCountdownLabel.Set(s.SleepsLeft >= 0
                        ? "Arrive after" : "Coming to town");
                    _heroCountdownBig.Set(PageKit.HeroComingCountdown(s.SleepsLeft), isBig: true);
                    _heroChanceSuffix.text = string.Empty;
                    (string cap, string val) = PageKit.OrderPerDayStat(
                        hero.OrderPerDay(Math.Max(0, s.Rank)), false);
                    _insetDayCaption.text = cap;
                    _insetDayValue.text = val;
                    Ui.SetButtonText(_heroButton, "Get ready");
                    // The lambda captures this refresh's hero, so a tap opens that crew's detail
                    // page until the next refresh replaces the action.
                    _heroAction = () => _shell.Push(new CrewDetailPage(hero.Id));
                    break;
                }
                case CrewPhase.InTown:
                {
                    _heroStatusChip.Set("In town", fill);
                    _heroCountdownLabel.Set("In town");
                    _heroCountdownBig.Set(PageKit.HeroInTownCountdown(s.SleepsLeft), isBig: true);
                    _heroChanceSuffix.text = string.Empty;
                    (string cap, string val) = PageKit.OrderPerDayStat(
                        s.BudgetToday >= 0 ? s.BudgetToday : hero.OrderPerDay(Math.Max(0, s.Rank)),
                        s.BudgetToday >= 0);
                    _insetDayCaption.text = cap;
                    _insetDayValue.text = val;
                    Ui.SetButtonText(_heroButton, "Show on map");
                    _heroAction = () => RunMarkOnMap(hero.Id);
                    break;
                }
                default:
                {
                    _heroStatusChip.Set("Quiet", Theme.Text2);
                    _heroCountdownLabel.Set("Next crew picked");
                    _heroCountdownBig.Set(PageKit.HeroQuietCountdown(s.SleepsUntilRolls), isBig: true);
                    // The suffix appears only when rolls are one sleep away and the chance is
                    // non-negative; for example, 0.42 becomes "(42% chance)".
                    _heroChanceSuffix.text = s.SleepsUntilRolls == 1 && s.ChanceTonight >= 0f
                        ? "(" + Mathf.RoundToInt(s.ChanceTonight * 100f).ToString() + "% chance)" : string.Empty;
                    (string cap, string val) = PageKit.OrderPerDayStat(
                        hero.OrderPerDay(Math.Max(0, s.Rank)), false);
                    _insetDayCaption.text = cap;
                    _insetDayValue.text = val;
                    Ui.SetButtonText(_heroButton, "See crews");
                    _heroAction = () => _shell.SelectTab(TabId.Crews);
                    break;
                }
            }
        }

        // Route through here so the result shows as a toast.
        void RunMarkOnMap(string crewId)
        {
            _shell.RunGuarded("overview.markonmap", () =>
            {
                ActionResult r = CrewActions.MarkOnMap(crewId);
                _shell.Toast(r.Message, r.Ok ? ToastKind.Good : ToastKind.Warn);
            });
        }

        // === One tappable row per crew ============================================

        void RefreshOtherCrews(Snapshot s)
        {
            // The hero crew's row is hidden rather than removed. The section label is shown only
            // if at least one other row stays visible.
            var all = Crews.All;
            string heroId = PageKit.HeroCrewId(s);

            // Rows are rebuilt only when the crew count changes. Otherwise the existing rows are
            // updated in place by id.
            if (all.Count != _lastCrewCount)
            {
                _lastCrewCount = all.Count;
                RebuildOtherCrewRows(all);
            }

            bool anyOther = false;
            for (int i = 0; i < all.Count; i++)
            {
                CrewInfo c = all[i];
                bool isHero = string.Equals(c.Id, heroId, StringComparison.OrdinalIgnoreCase);

                // A crew with no row in the dictionary is skipped for this refresh.
                if (!_otherRows.TryGetValue(c.Id, out CrewRowUi ui)) continue;
                Ui.SetActive(ui.Root, !isHero);
                if (isHero) continue;
                anyOther = true;

                (Color fill, _, _) = Theme.Accent(c.Color);
                ui.Face.Refresh(c.Leader?.NpcId, fill, c.Id);
                ui.Name.text = c.Name;
                (string statusText, Color statusTint) = PageKit.OtherCrewRowStatus(s, c);
                ui.Status.text = statusText;
                ui.Status.color = statusTint;
            }

            Ui.SetActive(_otherRowsLabel, anyOther);
        }

        /// <summary>
        /// Rows whose roots are already dead are skipped when destroying. New rows are then created
        /// in list order and keyed by crew id.
        /// </summary>
        void RebuildOtherCrewRows(IReadOnlyList<CrewInfo> all)
        {
            // Destroy by hand so the old rows don't linger as layout children.
            foreach (var old in _otherRows.Values)
            {
                if (!Ui.Dead(old.Root))
                    UnityEngine.Object.Destroy(old.Root.gameObject);
            }
            _otherRows.Clear();

            for (int i = 0; i < all.Count; i++)
            {
                CrewInfo c = all[i];
                RectTransform frame = Ui.Row(_otherRowsHost,
                    MakeRowClick(c.Id), 56f, where: "overview.row");
                // Ui.Row returns the inner frame, so its parent is stored as the root to hide and
                // destroy the whole row.
                var ui = new CrewRowUi { Root = (RectTransform)frame.parent };

                (Color fill, _, _) = Theme.Accent(c.Color);
                ui.Face = PageKit.FaceSlot.Build(frame, c.Leader?.NpcId, c.Id, fill, 40f);

                RectTransform texts = Ui.VStack(frame, 2f, 0, 0, 0, 0);
                Ui.Fill(texts);
                ui.Name = Ui.Text(texts, c.Name, 15f,
                    Theme.Text, bold: true);
                ui.Status = Ui.Text(texts, string.Empty, 13f, Theme.Text2);
                _otherRows[c.Id] = ui;
            }
        }

        /// <summary>
        /// Each row's handler binds its own crew id and opens that crew's detail page through
        /// RunGuarded.
        /// </summary>
        Action MakeRowClick(string crewId) => () =>
            _shell.RunGuarded("overview.opencrew", () => _shell.Push(new CrewDetailPage(crewId)));
    }
}
