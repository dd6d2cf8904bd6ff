/*
 * Builds a phone calendar page with three parts: the next crew visit, the crews likely to come
 * next with their odds, and a list of this save's past visits. Build creates the timeline card,
 * the stacks and the empty state. Build must run before Refresh, because Refresh fills in the
 * fields that Build sets. Refresh then reads Crews.Now and History.Visits, and it runs again each
 * time the page is shown. Rows for likely crews and for past visits are destroyed and rebuilt only
 * when their count changes. Otherwise the existing rows get their text and faces updated in place.
 */
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using TheRegulars.Data;
using TheRegulars.Services;
using static TheRegulars.Phone.Ui;

namespace TheRegulars.Phone;

/// <summary>
/// "When is anyone here?" A timeline of the next crew visit, the likely next crews with
/// their odds, and the past visits of this save.
/// </summary>
internal sealed class CalendarPage : IAppPage
{
    public string Title => "Calendar";

    public void Build(RectTransform content, AppShell shell)
    {
        PageKit.EnsureLiveRefreshWired();

        _timelineCard = CardFrame(content, 16, 12f);
        _timelineCard.name = "Timeline";
        _mainLine = new LiveText(Wrap(Text(_timelineCard, string.Empty, 16f, Theme.Text, true)));
        _likelyHost = VStack(_timelineCard, 6f);

        SectionLabel(content, "Past visits");
        _visitsHost = VStack(content, 12f);
        _visitsHost.name = "PastVisits";
        _visitsEmpty = EmptyState(content, "calendar", "No visits yet",
            "Your first crew visit will show up here.");

        Refresh();
    }

    public void OnShow() => Refresh();
    public void OnHide() { }

    public void Refresh()
    {
        Snapshot snap = Crews.Now;
        RefreshTimeline(snap);
        RefreshPastVisits();
    }

    private void RefreshTimeline(Snapshot s)
    {
        // An Unknown phase shows the sync prompt and hides the likely-crews list.
        if (s.Phase == CrewPhase.Unknown)
        {
            _mainLine.Set("Sleep once to sync with the host", bold: true);
            SetLikelyCount(0);
            return;
        }

        switch (s.Phase)
        {
            case CrewPhase.Quiet:
                // A quiet phase shows the odds only when IsHost is true and SleepsUntilRolls is
                // not negative. Otherwise it falls back to the sync prompt.
                if (!s.IsHost || s.SleepsUntilRolls < 0)
                {
                    _mainLine.Set("Sleep once to sync with the host", bold: true);
                    SetLikelyCount(0);
                    return;
                }
                _mainLine.Set(PageKit.CalendarQuietLine(s), bold: true);
                RefreshLikelyNext(s);
                return;

            case CrewPhase.Coming:
                // A negative SleepsLeft falls back to the sync prompt. Otherwise a SleepsLeft of 2
                // gives "Arrive in " plus Fmt.Count(2, "sleep").
                _mainLine.Set(s.SleepsLeft < 0
                    ? "Sleep once to sync with the host"
                    : "Arrive in " + Fmt.Count(s.SleepsLeft, "sleep"), bold: true);
                SetLikelyCount(0);
                return;

            case CrewPhase.InTown:
                _mainLine.Set(s.SleepsLeft < 0
                    ? "Sleep once to sync with the host"
                    : "Leave in " + Fmt.Count(s.SleepsLeft, "night"), bold: true);
                SetLikelyCount(0);
                return;

            default:
                _mainLine.Set("Sleep once to sync with the host", bold: true);
                SetLikelyCount(0);
                return;
        }
    }

    private void RefreshLikelyNext(Snapshot s)
    {
        var likely = s.LikelyNext;
        SetLikelyCount(likely.Count);
        for (int i = 0; i < likely.Count; i++)
        {
            (string id, float prob) = likely[i];
            // When Crews.Get finds no crew for the id, the humanized id is shown instead.
            string name = Crews.Get(id)?.Name ?? Fmt.Humanize(id);
            // The odds are clamped to 0–1 before scaling, so 0.456 shows as 46% and 1.3 shows as
            // 100%.
            _likelyRows[i].text = name + " — " + Mathf.RoundToInt(Mathf.Clamp01(prob) * 100f) + "%";
        }
    }

    private readonly List<TextMeshProUGUI> _likelyRows = new();
    /// <summary>
    /// Starts at -1 so that the first call rebuilds the rows, even for a count of zero.
    /// </summary>
    private int _lastLikelyCount = -1;

    /// <summary>
    /// Recreates the rows only when the count differs from the last call. The host stays hidden
    /// while the count is zero.
    /// </summary>
    private void SetLikelyCount(int count)
    {
        if (count != _lastLikelyCount)
        {
            _lastLikelyCount = count;
            foreach (TextMeshProUGUI row in _likelyRows)
            {
                // Rows whose objects were already destroyed are skipped rather than destroyed
                // again.
                if (!Dead(row)) UnityEngine.Object.Destroy(row.gameObject);
            }
            _likelyRows.Clear();
            for (int i = 0; i < count; i++)
                _likelyRows.Add(Text(_likelyHost, string.Empty, 13f, Theme.Text2));
        }
        SetActive(_likelyHost, count > 0);
    }

    private void RefreshPastVisits()
    {
        var visits = History.Visits;

        SetActive(_visitsEmpty, visits.Count == 0);
        SetActive(_visitsHost, visits.Count > 0);

        // The rows are rebuilt only when the number of visits changes. With an unchanged count,
        // only the loop below refreshes the existing rows.
        if (visits.Count != _lastVisitCount)
        {
            _lastVisitCount = visits.Count;
            RebuildVisitRows(visits);
        }

        // Bounded by both lists, so a mismatch between records and rows can never index past
        // either one.
        for (int i = 0; i < visits.Count && i < _visitRows.Count; i++)
        {
            VisitRecord v = visits[i];
            VisitRow row = _visitRows[i];
            CrewInfo crew = Crews.Get(v.CrewId);
            // Uses the crew's own accent colour, or the default accent when the crew id is not
            // known.
            Color c = crew != null ? Theme.Accent(crew.Color).Solid : Theme.DefaultAccent.Solid;

            row.Face.Refresh(crew?.Leader?.NpcId, c, v.CrewId);
            row.Days.text = DaySpan(v.ArrivedDay, v.LeftDay);
            row.Deals.text = Fmt.Count(v.Deals, "deal") + " · " + Fmt.Money(v.Cash);
        }
    }

    private static string DaySpan(int arrived, int left)
    {
        // Either day may be negative. For example, (3, 5) gives "Day 3–5", (3, -1) gives "Since
        // day 3", and (-1, -1) gives "A past visit".
        if (arrived >= 0 && left >= 0) return "Day " + arrived + "–" + left;
        if (arrived >= 0) return "Since day " + arrived;
        if (left >= 0) return "Through day " + left;
        return "A past visit";
    }

    private void RebuildVisitRows(IReadOnlyList<VisitRecord> visits)
    {
        foreach (VisitRow r in _visitRows)
        {
            if (!Dead(r.Root)) UnityEngine.Object.Destroy(r.Root.gameObject);
        }
        _visitRows.Clear();

        // Creates one row per visit. The crew name is written once here, while the day and deal
        // texts start empty for RefreshPastVisits to fill. The face starts with the default accent
        // until it is refreshed with the crew's colour.
        for (int i = 0; i < visits.Count; i++)
        {
            VisitRecord v = visits[i];
            CrewInfo crew = Crews.Get(v.CrewId);

            RectTransform row = HStack(_visitsHost, 12f, TextAnchor.MiddleLeft);
            row.name = "Visit";
            Pad(row, 14, 14, 10, 10);
            Img(row, Theme.Card, Sprites.Rounded(16));
            AddOutline(row, 16, Theme.Border);

            var r = new VisitRow
            {
                Root = row,
                Face = PageKit.FaceSlot.Build(row, crew?.Leader?.NpcId, v.CrewId,
                    Theme.DefaultAccent.Solid, 36f),
            };

            RectTransform titles = VStack(row, 2f);
            Fill(titles);
            Text(titles, crew?.Name ?? Fmt.Humanize(v.CrewId), 15f, Theme.Text, true);
            r.Days = Text(titles, string.Empty, 13f, Theme.Text2);

            r.Deals = Text(row, string.Empty, 13f, Theme.Text2, false,
                TextAlignmentOptions.Right);

            _visitRows.Add(r);
        }
    }

    /// <summary>
    /// Keeps references to the parts of a row that change, so they can be updated without
    /// rebuilding the row.
    /// </summary>
    private sealed class VisitRow
    {
        internal RectTransform Root;
        internal PageKit.FaceSlot Face;
        internal TextMeshProUGUI Days;
        internal TextMeshProUGUI Deals;
    }

    private RectTransform _timelineCard;
    private LiveText _mainLine;
    private RectTransform _likelyHost;

    private RectTransform _visitsHost;
    private RectTransform _visitsEmpty;
    private readonly List<VisitRow> _visitRows = new();
    /// <summary>
    /// Starts at -1 so that the first refresh always builds the visit rows.
    /// </summary>
    private int _lastVisitCount = -1;
}
