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
    /// The Crews tab: one row per known crew (<see cref="Crews.All"/>) with its leader's face, its
    /// name and a live-tinted status line. Tapping a row pushes a fresh <see cref="CrewDetailPage"/>
    /// for that crew. Live via <see cref="PageKit.EnsureLiveRefreshWired"/> so a crew changing state
    /// while the page is open updates in place rather than going stale.
    /// </summary>
    /// <remarks>
    /// Rows rebuild only when the crew count changes; otherwise only each row's face and status
    /// are refreshed.
    /// </remarks>
    internal sealed class CrewsPage : IAppPage
    {
        private sealed class Row
        {
            internal RectTransform Root;
            internal string CrewId;
            internal PageKit.FaceSlot Face;
            internal Il2CppTMPro.TextMeshProUGUI Name;
            internal Il2CppTMPro.TextMeshProUGUI Status;
        }

        private readonly List<Row> _rows = new List<Row>();
        private AppShell _shell;
        private RectTransform _host;
        private RectTransform _emptyState;
        /// <summary>
        /// Starting at -1 means the first Refresh always rebuilds, even when there are no crews,
        /// because 0 differs from -1.
        /// </summary>
        private int _lastCount = -1;

        public string Title => "Crews";

        public void Build(RectTransform content, AppShell shell)
        {
            PageKit.EnsureLiveRefreshWired();
            _shell = shell;
            _host = Ui.VStack(content, 12);
            _host.name = "CrewRows";
            _emptyState = Ui.EmptyState(content, "users", "No crews yet", "The game hasn't loaded them in yet.");
            Refresh();
        }

        public void OnShow() => Refresh();
        public void OnHide() { }

        public void Refresh()
        {
            IReadOnlyList<CrewInfo> all = Crews.All;
            Ui.SetActive(_emptyState, all.Count == 0);
            Ui.SetActive(_host, all.Count > 0);
            // Rows are rebuilt only when the count changes. Otherwise each row re-resolves its
            // crew by id below, so status and face stay current without touching the layout.
            if (all.Count != _lastCount)
            {
                _lastCount = all.Count;
                Rebuild(all);
            }

            Snapshot now = Crews.Now;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                CrewInfo crew = Crews.Get(row.CrewId);
                // A row whose crew no longer resolves keeps its last face and status instead of
                // throwing.
                if (crew == null) continue;
                (Color Solid, Color Soft, Color Border) accent = Theme.Accent(crew.Color);
                row.Face.Refresh(crew.Leader?.NpcId, accent.Solid, crew.Id);
                (string line, Color tint) = PageKit.CrewRowStatus(now, crew);
                row.Status.text = line;
                row.Status.color = tint;
            }
        }

        private void Rebuild(IReadOnlyList<CrewInfo> all)
        {
            foreach (Row old in _rows)
                if (!Ui.Dead(old.Root)) UnityEngine.Object.Destroy(old.Root.gameObject);
            _rows.Clear();

            for (int i = 0; i < all.Count; i++)
            {
                CrewInfo crew = all[i];
                // The lambda captures the id rather than the crew object, so the detail page
                // resolves the crew afresh when the row is tapped.
                string crewId = crew.Id;
                RectTransform row = Ui.Row(_host, () =>
                {
                    _shell.RunGuarded("crews.opencrew", () => _shell.Push(new CrewDetailPage(crewId)));
                }, 56f, where: "crews.row");
                // Root is the row's parent, so Rebuild destroys the whole row object and not just
                // the inner part that Ui.Row returns.
                var wiring = new Row
                {
                    Root = (RectTransform)row.parent,
                    CrewId = crewId,
                    Face = PageKit.FaceSlot.Build(row, crew.Leader?.NpcId, crewId, Theme.Accent(crew.Color).Solid, 44)
                };

                RectTransform labels = Ui.VStack(row, 2);
                Ui.Fill(labels);
                wiring.Name = Ui.Text(labels, crew.Name, 15, Theme.Text, bold: true, align: Il2CppTMPro.TextAlignmentOptions.Left);
                wiring.Status = Ui.Text(labels, string.Empty, 13, Theme.Text2, align: Il2CppTMPro.TextAlignmentOptions.Left);

                _rows.Add(wiring);
            }
        }
    }
}
