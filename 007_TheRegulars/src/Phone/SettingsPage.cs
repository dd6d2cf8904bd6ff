/*
 * Builds the settings screen as a stack of cards whose switches and steppers read from and write
 * to Settings, and every write goes through the shell's RunGuarded under a per-control key. Each
 * control registers a resync action that copies its current value back into the widget on Refresh.
 * Controls that move the rotation join a host-only list and are greyed out as "Host only" for
 * non-hosts. Build must run first: it stores the shell that every callback uses, then refreshes
 * once. The crew card rebuilds its rows when the number of crews changes, and first removes the
 * old rows' entries from the shared lists.
 */
using System;
using System.Collections.Generic;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Phone;

/// <summary>
/// The app's own toggles and timings, backed by <see cref="Settings"/>. Per-crew skips live here too.
///
/// Most of these move the whole save's rotation, so co-op clients can read them but only the host writes.
/// </summary>
internal sealed class SettingsPage : IAppPage
{
    private AppShell _shell;

    /// <summary>
    /// Controls made read-only for non-hosts. The crew rows add and remove their switches here on
    /// each rebuild.
    /// </summary>
    private readonly List<IControl> _hostOnlyControls = new();
    /// <summary>
    /// One action per control that copies the current Settings value into the widget, run in order
    /// on every Refresh.
    /// </summary>
    private readonly List<Action> _resync = new();

    public string Title => "Settings";

    public void Build(RectTransform content, AppShell shell)
    {
        PageKit.EnsureLiveRefreshWired();

        // Stored before any card is built, because every control callback goes through _shell when
        // it fires.
        _shell = shell;

        BuildFixesCard(content);
        BuildTimingCard(content);
        BuildOrdersCard(content);
        BuildCrewsCard(content);
        BuildCallInsCard(content);
        BuildResetButton(content);
        BuildAboutCard(content);

        // On this first call _lastKnownHost is null, so the host-only state is painted whichever
        // side the player is on.
        Refresh();
    }

    public void OnShow() => Refresh();

    public void OnHide()
    {
    }

    public void Refresh()
    {
        // Reading every value again brings the widgets in line with changes made elsewhere, such
        // as the reset below.
        for (int i = 0; i < _resync.Count; i++) _resync[i]();
        RefreshCrewsCard();

        // Only paint the read-only state on a host change. Calling SetInteractable every second would yank a control
        // back to the "Host only" hint while the host was actually looking at it.
        bool host = Crews.Now.IsHost;
        if (_lastKnownHost != host)
        {
            _lastKnownHost = host;
            for (int i = 0; i < _hostOnlyControls.Count; i++) Ui.SetInteractable(_hostOnlyControls[i], host, "Host only");
        }
    }

    /// <summary>
    /// Null until the first Refresh and again after a crew rebuild, which forces the next Refresh
    /// to repaint every host-only control.
    /// </summary>
    private bool? _lastKnownHost;

    // ---------------------------------------------------------------------
    // Cards
    // ---------------------------------------------------------------------

    private void BuildFixesCard(Transform parent)
    {
        var card = Ui.Card(parent, "Fixes");
        BuildSwitch(card, "Fix the first visit", "Repairs the visit the game sometimes breaks on a new save.",
            () => Settings.FixFirstVisit, v => Settings.FixFirstVisit = v, true, "settings.fixfirstvisit");
        BuildSwitch(card, "Sleep watchdog", "Keeps things moving if the game skips a night.",
            () => Settings.SleepWatchdog, v => Settings.SleepWatchdog = v, true, "settings.sleepwatchdog");
        BuildSwitch(card, "Sync late joiners", "Tells players who join late where things stand.",
            () => Settings.LateJoinSync, v => Settings.LateJoinSync = v, true, "settings.latejoinsync");
        // Map pins and alerts pass hostOnly false, so they stay editable for clients but still get
        // a resync action.
        BuildSwitch(card, "Map pin for co-op players", "Shows the crew's camp on your map when you aren't the host.",
            () => Settings.CoopMapPins, v => Settings.CoopMapPins = v, false, "settings.coopmappins");
        BuildSwitch(card, "Alerts", "Notifications when a crew is coming, arrives, has its last night, or leaves.",
            () => Settings.Alerts, v => Settings.Alerts = v, false, "settings.alerts");
    }

    private void BuildTimingCard(Transform parent)
    {
        var card = Ui.Card(parent, "Timing");

        // Each tap moves by one within 0 to 14. The label shows "Game 7" for 0 and the number
        // otherwise, so 3 shows "3". The value is cast to int before it is saved.
        BuildStepper(card, "First visit delay", "Sleeps before the first crew can be picked on a new save.",
            () => Settings.FirstVisitDelay, 0f, 14f, (v, dir) => Mathf.Clamp(v + dir, 0f, 14f),
            v => (int)v > 0 ? ((int)v).ToString() : "Game 7",
            v => Settings.FirstVisitDelay = (int)v, "settings.firstvisitdelay");

        BuildStepper(card, "Nights between visits", "Sleeps after a crew leaves before the next pick.",
            () => Settings.NightsBetweenVisits, 0f, 14f, (v, dir) => Mathf.Clamp(v + dir, 0f, 14f),
            v => (int)v > 0 ? ((int)v).ToString() : "Game 4–8",
            v => Settings.NightsBetweenVisits = (int)v, "settings.nightsbetween");

        BuildSwitch(card, "Skip the luck roll",
            "After the wait, the game only has a 25% chance each night to pick a crew. " +
            "Turn this on and one comes the first night.",
            () => Settings.GuaranteedWhenDue, v => Settings.GuaranteedWhenDue = v, true, "settings.guaranteedwhendue");

        BuildStepper(card, "Warning nights", "Sleeps between \"coming to town\" and arrival.",
            () => Settings.WarningNights, 0f, 7f, (v, dir) => Mathf.Clamp(v + dir, 0f, 7f),
            v => (int)v > 0 ? ((int)v).ToString() : "Game 3",
            v => Settings.WarningNights = (int)v, "settings.warningnights");

        BuildStepper(card, "Stay nights", "Nights a crew stays in town.",
            () => Settings.StayNights, 0f, 7f, (v, dir) => Mathf.Clamp(v + dir, 0f, 7f),
            v => (int)v > 0 ? ((int)v).ToString() : "Game 3",
            v => Settings.StayNights = (int)v, "settings.staynights");
    }

    private void BuildOrdersCard(Transform parent)
    {
        var card = Ui.Card(parent, "Orders");
        // Steps of 25 clamped to 50 to 300. From 275, one step up gives 300 and a further step
        // stays at 300. The label shows the whole number with a percent sign, such as "150%".
        BuildStepper(card, "Order size", "How much crews buy per day, in percent of the game's amount.",
            () => Settings.OrderSizePercent, 50f, 300f,
            (v, dir) => Mathf.Clamp(v + dir * 25f, 50f, 300f),
            v => $"{(int)v}%",
            v => Settings.OrderSizePercent = (int)v, "settings.ordersize");
    }

    private void BuildCrewsCard(Transform parent)
    {
        var card = Ui.Card(parent, "Crews");
        Ui.Wrap(Ui.Text(card, "Turn off a crew to stop the game from picking them.", 12f, Theme.Text3));
        _crewsHost = Ui.VStack(card, 6);

        BuildSwitch(card, "Only crews I can serve", "Skip crews whose drugs you can't make yet.",
            () => Settings.OnlyServableCrews, v => Settings.OnlyServableCrews = v, true, "settings.onlyservable");

        RefreshCrewsCard();
    }

    private RectTransform _crewsHost;
    /// <summary>
    /// Starts at -1 so the first call always builds the rows, even when there are zero crews.
    /// </summary>
    private int _lastCrewCount = -1;
    private readonly List<PageKit.FaceSlot> _crewFaces = new();
    /// <summary>
    /// The crew switches and their resync actions, so a rebuild can drop the old ones from the
    /// shared lists.
    /// </summary>
    private readonly List<IControl> _crewSwitches = new();
    private readonly List<Action> _crewResync = new();

    private void RefreshCrewsCard()
    {
        var all = Crews.All;
        // Only a change in the count triggers a rebuild. Otherwise the existing rows are kept and
        // their faces refreshed in place by index.
        if (all.Count != _lastCrewCount)
        {
            _lastCrewCount = all.Count;
            RebuildCrewsCard(all);
        }
        // Bounded by both lists, so a face list shorter than the crew list is never over-indexed.
        // The leader's NPC id is null when a crew has no leader.
        for (int i = 0; i < all.Count && i < _crewFaces.Count; i++)
        {
            var crew = all[i];
            _crewFaces[i].Refresh(crew.Leader?.NpcId, Theme.Accent(crew.Color).Item1, crew.Id);
        }
    }

    private void RebuildCrewsCard(IReadOnlyList<CrewInfo> all)
    {
        for (int i = _crewsHost.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_crewsHost.GetChild(i).gameObject);
        _crewFaces.Clear();
        // Old switches and resync actions are removed by reference, so Refresh no longer repaints
        // or resyncs rows that are being destroyed.
        for (int i = 0; i < _crewSwitches.Count; i++) _hostOnlyControls.Remove(_crewSwitches[i]);
        for (int i = 0; i < _crewResync.Count; i++) _resync.Remove(_crewResync[i]);
        _crewSwitches.Clear();
        _crewResync.Clear();
        // New rows need the read-only state painted at the next refresh.
        _lastKnownHost = null;

        for (int i = 0; i < all.Count; i++)
        {
            var crew = all[i];
            var row = Ui.HStack(_crewsHost, 8f, TextAnchor.MiddleLeft);
            row.name = "CrewSkipRow";

            _crewFaces.Add(PageKit.FaceSlot.Build(row, crew.Leader?.NpcId, crew.Id, Theme.Accent(crew.Color).Item1, 32f));
            Ui.Fill(Ui.Text(row, crew.Name, 15f, Theme.Text));

            // Copied to a local so each row's closures keep their own crew id.
            string crewId = crew.Id;
            // The switch shows on for a crew that is not skipped, so the stored flag is the
            // inverse: turning it off calls SetCrewSkipped(id, true).
            var sw = Ui.Switch(row, !Settings.IsCrewSkipped(crewId), v => _shell.RunGuarded("settings.crewskip", () => Settings.SetCrewSkipped(crewId, !v)));
            _hostOnlyControls.Add(sw);
            _crewSwitches.Add(sw);
            // The same delegate goes into both lists: _resync runs it, and _crewResync remembers
            // it so the next rebuild can remove it.
            Action resync = () => sw.Set(!Settings.IsCrewSkipped(crewId));
            _resync.Add(resync);
            _crewResync.Add(resync);
        }
    }

    private void BuildCallInsCard(Transform parent)
    {
        var card = Ui.Card(parent, "Call-ins");
        BuildSwitch(card, "Call-ins and send-aways",
            "Turns on \"Call them in\" and \"Send them away\" in the app.",
            () => Settings.AllowCallIn, v => Settings.AllowCallIn = v, true, "settings.allowcallin");
    }

    private void BuildResetButton(Transform parent)
    {
        var button = Ui.Button(parent, "Reset gameplay settings", ButtonStyle.Danger, OnResetTapped);
        Ui.Size(button, -1f, -1f, 1f, -1f);
        // Wrapped in an IControl only so the button can join the host-only list and be greyed out
        // for clients.
        _hostOnlyControls.Add(new ButtonControl(button));
    }

    private void OnResetTapped()
    {
        // Opening the confirm dialog is guarded under its own key. The reset runs only after
        // "Reset" is tapped, under a separate key, and is followed by a success toast.
        _shell.RunGuarded("settings.reset.confirm", () => _shell.OpenConfirm(
            "Reset gameplay settings?",
            "Timing, order size and crew skips go back to how the game plays by default. " +
            "Fixes, alerts and call-ins stay as they are.",
            "Reset", () =>
            {
                _shell.RunGuarded("settings.reset", Settings.ResetToGame);
                _shell.Toast("Gameplay settings reset", ToastKind.Success);
            }, "Cancel", danger: true));
    }

    private void BuildAboutCard(Transform parent)
    {
        var card = Ui.Card(parent, "The Regulars");
        Ui.Text(card, "Version 1.0.0", 13f, Theme.Text2);
        Ui.Text(card, "Built for Schedule I 0.4.7f6", 13f, Theme.Text2);
        Ui.Wrap(Ui.Text(card, "Credits: S1API phone code (MIT) by Jordan Vale and Casey Brook", 13f, Theme.Text2));
    }

    // ---------------------------------------------------------------------
    // Controls
    // ---------------------------------------------------------------------

    private void BuildSwitch(Transform parent, string label, string hint, Func<bool> get, Action<bool> set, bool hostOnly, string key)
    {
        var row = Ui.SettingRow(parent, label, hint);
        // The value is read once here. Later outside changes reach the widget only through the
        // resync action added below.
        var sw = Ui.Switch(row, get(), v => _shell.RunGuarded(key, () => set(v)));
        if (hostOnly) _hostOnlyControls.Add(sw);
        _resync.Add(() => sw.Set(get()));
    }

    private void BuildStepper(Transform parent, string label, string hint, Func<int> get,
        float min, float max, Func<float, int, float> next, Func<float, string> format, Action<float> onChanged, string key)
    {
        var row = Ui.SettingRow(parent, label, hint);
        var stepper = Ui.Stepper(row, get(), min, max, next, format, v => _shell.RunGuarded(key, () => onChanged(v)));
        // Unlike BuildSwitch there is no host-only flag, so every stepper is read-only for
        // non-hosts.
        _hostOnlyControls.Add(stepper);
        _resync.Add(() => stepper.Set(get()));
    }

    private sealed class ButtonControl : IControl
    {
        public RectTransform Root { get; }
        /// <summary>
        /// Keeps only the button's RectTransform as Root, which is all the host-only list needs.
        /// </summary>
        internal ButtonControl(UnityEngine.UI.Button button) => Root = button.GetComponent<RectTransform>();
    }
}
