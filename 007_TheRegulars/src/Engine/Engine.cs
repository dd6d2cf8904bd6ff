/*
 * Runs the mod's lifecycle as a state machine that Update polls once per frame. Start resets
 * per-scene state and waits for the special-customer manager, giving up after 30 seconds. It then
 * waits until the game is loaded, groups exist and, on the host, save data exists, and after that
 * OnReady builds the crew catalog and the snapshot. In Ready, TickReady runs host-only sleep,
 * watchdog and late-join work or guest map pins, rebuilds the snapshot when dirty or every half
 * second, and ticks alerts. The Handle* callbacks turn game events into canonical crew ids, update
 * ClientState and raise CrewEvents, and the deal and removal handlers also share a per-visit cash
 * tally.
 */
using System;
using TheRegulars;
using TheRegulars.Data;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.SpecialCustomers;
using UnityEngine;

namespace TheRegulars.Engine;

public static class Engine
{
    /// <summary>
    /// How long, in real seconds after Start, the manager may take to appear before the engine goes
    /// back to Stopped.
    /// </summary>
    private const float ManagerTimeoutSeconds = 30f;
    private const float PollSeconds = 0.25f;
    /// <summary>
    /// Longest gap between snapshot rebuilds while Ready, even when nothing marked the state dirty.
    /// </summary>
    private const float PeriodicSnapshotSeconds = 0.5f;

    /// <summary>
    /// Runs forward Stopped, WaitingForManager, WaitingForGame, Ready. StopCore or the manager
    /// timeout returns it to Stopped.
    /// </summary>
    private enum State
    {
        Stopped,
        WaitingForManager,
        WaitingForGame,
        Ready
    }

    private static State _state = State.Stopped;
    private static float _startedAt;
    private static float _nextPoll;
    private static float _nextPeriodic;
    private static float _nextSleepCheck;
    /// <summary>
    /// Set by MarkDirty and the event handlers so that the next ready tick rebuilds the snapshot.
    /// It stays set while a steering stash is active.
    /// </summary>
    private static bool _dirty = false;
    /// <summary>
    /// Keeps OnSettingsChanged subscribed only once across restarts. StopCore never removes it, so
    /// the handler itself ignores calls unless the engine is Ready.
    /// </summary>
    private static bool _settingsHooked = false;
    // The crew of the current visit and the cash the local player took from it
    private static string _visitCrew;
    /// <summary>
    /// Added to only by HandleDealCompleted, for the local player's deals with _visitCrew. It is
    /// zeroed when a crew arrives and when that crew leaves.
    /// </summary>
    private static long _visitCash = 0;

    public static bool IsReady
    {
        get
        {
            return _state == State.Ready;
        }
    }

    internal static string StateName
    {
        get
        {
            return _state.ToString();
        }
    }

    /// <summary>
    /// Calling Start while not Stopped first tears the previous run down through StopCore, then
    /// resets per-scene state and begins polling for the manager.
    /// </summary>
    public static void Start()
    {
        Guard.Run("Engine", delegate
        {
            if (_state != State.Stopped)
            {
                StopCore();
            }
            ResetForScene();
            _state = State.WaitingForManager;
            // _startedAt is the baseline for the manager timeout. Setting _nextPoll to 0 makes the
            // first Update poll at once.
            _startedAt = Now();
            _nextPoll = 0f;
            if (!_settingsHooked)
            {
                Settings.Changed += OnSettingsChanged;
                _settingsHooked = true;
            }
            Log.Info("The Regulars 1.0.0: Main scene loaded, waiting for the game.");
        });
    }

    /// <summary>
    /// Does nothing when already Stopped. Errors from the teardown are logged, not rethrown.
    /// </summary>
    public static void Stop()
    {
        if (_state == State.Stopped)
        {
            return;
        }
        try
        {
            StopCore();
        }
        catch (Exception e)
        {
            Log.Error("Stopping the engine hit an error.", e);
        }
    }

    public static void Update()
    {
        // The debug key is checked before the state test, so F10 works even while the engine is
        // Stopped.
        CheckDebugKey();
        if (_state == State.Stopped)
        {
            return;
        }
        Guard.Run("Engine", UpdateCore);
        // While a steering stash is active and the Engine guard reports paused, the stash is
        // released here instead of waiting for HandleSleepEnd.
        if (Steering.StashActive && Guard.IsPaused("Engine"))
        {
            SleepCycle.ReleaseStash();
        }
    }

    internal static void MarkDirty()
    {
        _dirty = true;
    }

    private static void UpdateCore()
    {
        float now = Now();
        switch (_state)
        {
            case State.WaitingForManager:
            {
                // Polling is throttled: _nextPoll moves PollSeconds ahead, so the manager is
                // looked up at most four times a second.
                if (now < _nextPoll)
                {
                    return;
                }
                _nextPoll = now + PollSeconds;
                var mgr = GameRefs.Manager;
                if (mgr != null)
                {
                    // The manager and player events and the sleep hook are set up as soon as the
                    // manager exists, before the game is fully loaded.
                    GameEvents.SubscribeManager(mgr);
                    GameEvents.SubscribePlayer();
                    GameEvents.EnsureSleep();
                    _state = State.WaitingForGame;
                }
                else if (now - _startedAt > ManagerTimeoutSeconds)
                {
                    Log.Warn("The special-customer manager did not appear within 30 s; The Regulars stays idle this session.");
                    _state = State.Stopped;
                }
                return;
            }
            case State.WaitingForGame:
            {
                if (now < _nextPoll)
                {
                    return;
                }
                _nextPoll = now + PollSeconds;
                var mgr = GameRefs.Manager;
                if (mgr == null)
                {
                    return;
                }
                GameEvents.SubscribeManager(mgr);
                GameEvents.EnsureSleep();
                // Readiness needs a loaded game and at least one group. Only the host also waits
                // for save data, because a guest's readiness never depends on it.
                if (!GameRefs.IsGameLoaded || GameRefs.Groups(mgr).Count == 0)
                {
                    return;
                }
                if (GameRefs.IsServer && GameRefs.Data(mgr) == null)
                {
                    return;
                }
                OnReady(mgr);
                return;
            }
            case State.Ready:
            {
                TickReady(now);
                return;
            }
        }
    }

    /// <summary>
    /// Ready is set first, so IsReady is already true when RebuildSnapshot passes it to
    /// SnapshotBuilder.Build. On the host, steering repair and first-visit settings are applied
    /// before the first snapshot that Alerts.Seed reads. Stay settings come after it, which is why
    /// the snapshot is rebuilt a second time before Crews.RaiseChanged.
    /// </summary>
    private static void OnReady(Il2CppScheduleOne.SpecialCustomers.SpecialCustomerManager mgr)
    {
        _state = State.Ready;
        bool server = GameRefs.IsServer;
        // data is null on a guest, so every save-data step below runs only on the host.
        var data = server ? GameRefs.Data(mgr) : null;
        Guard.Run("Tunables", delegate { Tunables.ApplyOrderSize(mgr, false); });
        int crews = CrewCatalog.Rebuild(mgr);
        if (data != null)
        {
            Guard.Run("Steering", delegate { Steering.HealLeaked(data); });
            Guard.Run("Tunables", delegate { Tunables.ApplyFirstVisitOnLoad(data); });
        }
        RebuildSnapshot(false);
        Alerts.Seed(Crews.Now);
        CrewEvents.RaiseSceneReady();
        if (data != null)
        {
            Guard.Run("Tunables", delegate { Tunables.ApplyStayOnLoad(data); });
            // The watchdog baseline is captured only when the game reports the player as
            // definitely awake.
            if (GameRefs.DefinitelyAwake)
            {
                SleepWatchdog.CaptureAwake(data);
            }
        }
        RebuildSnapshot(false);
        Crews.RaiseChanged();
        var now = Crews.Now;
        Log.Info("Ready as " + (server ? "host" : "guest") + ": " + crews + " crews, day "
            + now.GameDay + ", " + now.Phase + (now.ActiveCrewId != null ? " (" + now.ActiveCrewId + ")" : string.Empty)
            + (now.SleepsLeft >= 0 ? ", " + Words.Count(now.SleepsLeft, "sleep") + " left" : string.Empty) + ".");
    }

    private static void TickReady(float now)
    {
        var mgr = GameRefs.Manager;
        if (mgr == null)
        {
            return;
        }
        // The sleep hook is re-ensured at most once per real second.
        if (now >= _nextSleepCheck)
        {
            _nextSleepCheck = now + 1f;
            GameEvents.EnsureSleep();
        }
        if (GameRefs.IsServer)
        {
            SleepCycle.Tick();
            var data = GameRefs.Data(mgr);
            // On the host, the watchdog baseline is refreshed every tick while awake and outside a
            // sleep cycle.
            if (data != null && !SleepCycle.InSleep && GameRefs.DefinitelyAwake)
            {
                SleepWatchdog.CaptureAwake(data);
            }
            Guard.Run("LateJoinSync", delegate { LateJoinSync.Tick(mgr); });
        }
        else
        {
            Guard.Run("CoopMapPins", CoopMapPins.Tick);
        }
        // The rebuild runs with raiseIfChanged, so listeners hear of it only when
        // SnapshotBuilder.Same finds a difference.
        if (_dirty || now >= _nextPeriodic)
        {
            _nextPeriodic = now + PeriodicSnapshotSeconds;
            RebuildSnapshot(true);
        }
        Guard.Run("Alerts", delegate { Alerts.Tick(now); });
    }

    private static void StopCore()
    {
        // Whether the engine had reached Ready is read before the state changes, so the
        // scene-ended and changed events fire only for a run that became Ready.
        bool ready = _state == State.Ready;
        _state = State.Stopped;
        SleepCycle.Stop();
        Guard.Run("Tunables", Tunables.RestoreOrderSize);
        GameEvents.UnsubscribeAll();
        CoopMapPins.Remove();
        if (ready)
        {
            CrewEvents.RaiseSceneEnded();
        }
        ResetForScene();
        // Listeners see an empty crew list and Snapshot.Empty after a stop, not stale data from
        // the scene that ended.
        Crews.SetAll(Array.Empty<CrewInfo>());
        Crews.SetNow(Snapshot.Empty);
        if (ready)
        {
            Crews.RaiseChanged();
        }
        Settings.Flush();
        Log.Info("Stopped.");
    }

    /// <summary>
    /// Called from both Start and StopCore. It clears the engine's own fields and every subsystem's
    /// per-scene state.
    /// </summary>
    private static void ResetForScene()
    {
        _dirty = false;
        _nextPeriodic = 0f;
        _nextSleepCheck = 0f;
        _visitCrew = null;
        _visitCash = 0;
        SleepCycle.ResetForScene();
        SleepWatchdog.ResetForScene();
        Steering.ResetForScene();
        Tunables.ResetForScene();
        LateJoinSync.ResetForScene();
        Alerts.ResetForScene();
        ClientState.Reset();
        NotifyEcho.Clear();
        NextPick.ResetForScene();
        SnapshotBuilder.ResetForScene();
    }

    private static void RebuildSnapshot(bool raiseIfChanged)
    {
        // While a steering stash is active, the rebuild is deferred by leaving _dirty set, and the
        // first tick after release performs it.
        if (Steering.StashActive)
        {
            _dirty = true;
            return;
        }
        Guard.Run("Snapshot", delegate
        {
            // _dirty is cleared before building, so a MarkDirty that arrives during the build
            // still forces another rebuild.
            _dirty = false;
            var next = SnapshotBuilder.Build(IsReady);
            var old = Crews.Now;
            Crews.SetNow(next);
            // OnReady passes false here and raises Changed itself once both of its rebuilds are
            // done.
            if (raiseIfChanged && !SnapshotBuilder.Same(old, next))
            {
                Crews.RaiseChanged();
            }
        });
    }

    /// <summary>
    /// Only the host drives SleepCycle, but both host and guest mark the snapshot dirty.
    /// </summary>
    internal static void HandleSleepStart()
    {
        Guard.Run("Engine", delegate
        {
            if (_state != State.Ready)
            {
                return;
            }
            if (GameRefs.IsServer)
            {
                var mgr = GameRefs.Manager;
                if (mgr != null)
                {
                    SleepCycle.OnSleepStart(mgr);
                }
            }
            _dirty = true;
        });
    }

    internal static void HandleSleepEnd()
    {
        // A stash is released even before Ready and outside the Engine guard, so waking always
        // frees it.
        if (Steering.StashActive)
        {
            SleepCycle.ReleaseStash();
        }
        Guard.Run("Engine", delegate
        {
            if (_state != State.Ready)
            {
                return;
            }
            if (GameRefs.IsServer)
            {
                var mgr = GameRefs.Manager;
                if (mgr != null)
                {
                    SleepCycle.OnSleepEnd(mgr);
                }
            }
            _dirty = true;
        });
    }

    internal static void HandlePhaseUpdated(string groupId, SpecialCustomerPhase phase, int days)
    {
        Guard.Run("Engine", delegate
        {
            // Only the ClientState update below and the host's echo check run before Ready. The
            // guest cache therefore follows phase notifies from the start.
            string id = CrewCatalog.Canonical(groupId);
            int p = (int)phase;
            ClientState.OnPhaseUpdated(id, p, days);
            bool server = GameRefs.IsServer;
            // On the host, a notify that NotifyEcho.Consume does not match is counted as the
            // game's own for the watchdog. Notifies the mod sent through NotifyEcho.Send are
            // consumed here instead. The raw group id is passed, not the canonical one.
            if (server && !NotifyEcho.Consume(groupId, p, days))
            {
                SleepWatchdog.NoteGameNotify();
            }
            if (_state != State.Ready)
            {
                return;
            }
            Guard.Run("Alerts", delegate { Alerts.OnPhaseUpdated(id, p); });
            RebuildSnapshot(true);
            // The event's day count is used by default. On the host it is replaced by the save's
            // DaysLeftInPhase when the save's phase and canonical group match this event.
            int daysLeft = days;
            if (server)
            {
                var data = GameRefs.Data(GameRefs.Manager);
                if (data != null && (int)data.Phase == p
                    && string.Equals(CrewCatalog.Canonical(data.GroupId), id, StringComparison.Ordinal))
                {
                    daysLeft = data.DaysLeftInPhase;
                }
            }
            // Phase values 0 to 2 cast straight to CrewPhase, and anything else becomes -1. For
            // example, p = 1 gives (CrewPhase)1, and p = 5 gives (CrewPhase)-1.
            CrewEvents.RaisePhaseChanged(id, (CrewPhase)(p >= 0 && p <= 2 ? p : -1), daysLeft);
        });
    }

    internal static void HandleGroupAdded(string groupId)
    {
        Guard.Run("Engine", delegate
        {
            string id = CrewCatalog.Canonical(groupId);
            ClientState.OnGroupAdded(id);
            Guard.Run("CoopMapPins", delegate { CoopMapPins.OnGroupAdded(groupId); });
            // A new visit's tally starts even before Ready, so deals are counted from arrival.
            _visitCrew = id;
            _visitCash = 0;
            if (_state != State.Ready)
            {
                return;
            }
            Guard.Run("Alerts", delegate { Alerts.OnGroupAdded(id); });
            RebuildSnapshot(true);
            CrewEvents.RaiseArrived(id);
        });
    }

    internal static void HandleGroupRemoved(string groupId)
    {
        Guard.Run("Engine", delegate
        {
            string id = CrewCatalog.Canonical(groupId);
            ClientState.OnGroupRemoved(id);
            Guard.Run("CoopMapPins", CoopMapPins.OnGroupRemoved);
            if (_state == State.Ready)
            {
                // The cash is read before the tally is cleared below, so Alerts gets this visit's
                // total.
                long cash = VisitCash(id);
                Guard.Run("Alerts", delegate { Alerts.OnGroupRemoved(id, cash); });
                RebuildSnapshot(true);
                CrewEvents.RaiseLeft(id);
            }
            // The tally is cleared only when the removed crew is the one being tallied.
            if (string.Equals(_visitCrew, id, StringComparison.Ordinal))
            {
                _visitCrew = null;
                _visitCash = 0;
            }
        });
    }

    internal static void HandleDealCompleted(SpecialCustomerDealReceipt receipt)
    {
        Guard.Run("Engine", delegate
        {
            if (_state != State.Ready || receipt == null)
            {
                return;
            }
            var deal = ToDeal(receipt);
            // Only deals the local player sold, to the crew currently tallied, add to the visit
            // cash.
            if (deal.BySelf && string.Equals(deal.CrewId, _visitCrew, StringComparison.Ordinal))
            {
                _visitCash += deal.Cash;
            }
            RebuildSnapshot(true);
            CrewEvents.RaiseDeal(deal);
        });
    }

    internal static void HandlePlayerSpawned(Player player)
    {
        Guard.Run("LateJoinSync", delegate
        {
            if (_state == State.Ready)
            {
                LateJoinSync.OnPlayerSpawned(player);
            }
        });
    }

    /// <summary>
    /// The crew id comes from the leader's customer data. When the leader or that data is not
    /// alive, it falls back to the snapshot's active crew. Units is the sum of GetTotalAmount over
    /// the non-null items, for example 3 + 2 = 5.
    /// </summary>
    private static DealInfo ToDeal(SpecialCustomerDealReceipt receipt)
    {
        var deal = new DealInfo();
        var leader = receipt.Leader;
        var crew = GameRefs.Alive(leader) ? leader.CustomerData : null;
        deal.CrewId = GameRefs.Alive(crew) ? CrewCatalog.Canonical(crew.GroupId) : Crews.Now.ActiveCrewId;
        deal.Cash = receipt.GetTotalPayment();
        var seller = receipt.Seller;
        deal.BySelf = GameRefs.Alive(seller) && seller.IsLocalPlayer;
        int units = 0;
        var items = receipt.Items;
        if (items != null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null)
                {
                    units += item.GetTotalAmount();
                }
            }
        }
        deal.Units = units;
        return deal;
    }

    // --- Hooks and services ---------------------------------------

    private static long VisitCash(string crew)
    {
        // A hook result of 0 or more wins. A missing hook, a negative result or an exception falls
        // back to this session's tally, and a crew that is not being tallied gives 0.
        try
        {
            var visitCash = Hooks.VisitCash;
            long hooked = visitCash != null ? visitCash(crew) : -1L;
            if (hooked >= 0L)
            {
                return hooked;
            }
        }
        catch (Exception e)
        {
            Log.Error("Hooks.VisitCash failed; using this session's tally.", e);
        }
        // This session's tally for the current visit
        return string.Equals(_visitCrew, crew, StringComparison.Ordinal) ? _visitCash : 0L;
    }

    // --- Settings and debug key ------------------------------------

    private static void OnSettingsChanged()
    {
        Guard.Run("Engine", delegate
        {
            // Settings changes are ignored until Ready. Changes made earlier are picked up by
            // OnReady.
            if (_state != State.Ready)
            {
                return;
            }
            var mgr = GameRefs.Manager;
            if (mgr == null)
            {
                return;
            }
            if (GameRefs.IsServer)
            {
                Guard.Run("Tunables", delegate { Tunables.ApplyOrderSize(mgr, true); });
                var data = GameRefs.Data(mgr);
                // The first-visit setting is followed only while awake and outside a sleep cycle.
                // When it changes the save, an echo notify with an empty group id and phase 0 is
                // sent.
                if (data != null && GameRefs.DefinitelyAwake && !SleepCycle.InSleep)
                {
                    Guard.Run("Tunables", delegate
                    {
                        if (Tunables.FollowFirstVisitSetting(data))
                        {
                            NotifyEcho.Send(mgr, string.Empty, 0, data.DaysLeftInPhase);
                        }
                    });
                }
            }
            else
            {
                Guard.Run("CoopMapPins", delegate
                {
                    // A guest removes its map pin when pins are turned off, or ensures it for the
                    // active crew while one is in town.
                    if (!Settings.CoopMapPins)
                    {
                        CoopMapPins.Remove();
                    }
                    else if (Crews.Now.Phase == CrewPhase.InTown)
                    {
                        CoopMapPins.Ensure(Crews.Now.ActiveCrewId);
                    }
                });
            }
            // The crew catalog is rebuilt on both host and guest, and Changed is raised even if
            // the snapshot compares the same.
            CrewCatalog.Rebuild(mgr);
            RebuildSnapshot(true);
            Crews.RaiseChanged();
        });
    }

    private static void CheckDebugKey()
    {
        // Any exception while reading input is swallowed, so the debug key can never break Update.
        try
        {
            if (Settings.DebugKey && Input.GetKeyDown(KeyCode.F10) && !GameRefs.IsTyping)
            {
                DebugDump();
            }
        }
        catch
        {
        }
    }

    public static void DebugDump()
    {
        Guard.Run("DebugDump", delegate
        {
            Log.Info(DebugReport.Build());
        });
    }

    private static float Now()
    {
        try
        {
            // Real time since startup, unaffected by the game's time scale. If reading it throws,
            // 0 is returned.
            return Time.realtimeSinceStartup;
        }
        catch
        {
            return 0f;
        }
    }
}
