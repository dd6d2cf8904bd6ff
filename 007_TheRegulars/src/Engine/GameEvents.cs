using Il2CppScheduleOne.Events;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine;

/// <summary>
/// Connects to the game's own signals (sleep started and ended, special-customer phase and group
/// changes, deals completed, a player spawned).
///
/// All subscribing goes through here, so everything can be undone in one place before a scene
/// change. Undoing only detaches what we attached, and every step of it is guarded: the game
/// may have already destroyed those objects.
/// </summary>
internal static class GameEvents
{
    /// <summary>
    /// Kept as fields so each removal passes the same delegate objects that were added; a newly
    /// built delegate would not match anything in the game's lists.
    /// </summary>
    private static Il2CppSystem.Action? _sleepStart, _sleepEnd;
    private static Il2CppSystem.Action<string, SpecialCustomerPhase, int>? _phaseUpdated;
    private static Il2CppSystem.Action<string>? _groupAdded, _groupRemoved;
    private static BasicEvent<SpecialCustomerDealReceipt>? _dealCompleted;
    private static Il2CppSystem.Action<Player>? _playerSpawned;
    private static SleepController? _sleepTarget;
    private static SpecialCustomerManager? _managerTarget;
    private static bool _playerSubscribed;

    /// <summary>Last known state of the subscriptions (confirms the mod really got connected).</summary>
    internal static string Describe =>
        $"sleep={(_sleepTarget != null ? "yes" : "no")} manager={(_managerTarget != null ? "yes" : "no")} playerSpawned={(_playerSubscribed ? "yes" : "no")}";

    /// <summary>Create the listeners once, up front - undoing needs the same objects that were attached.</summary>
    private static void CreateDelegates()
    {
        // All seven are created together, so one non-null field means all are ready.
        if (_sleepStart != null) return;
        _sleepStart = new System.Action(Engine.HandleSleepStart);
        _sleepEnd = new System.Action(Engine.HandleSleepEnd);
        _phaseUpdated = new System.Action<string, SpecialCustomerPhase, int>(Engine.HandlePhaseUpdated);
        _groupAdded = new System.Action<string>(Engine.HandleGroupAdded);
        _groupRemoved = new System.Action<string>(Engine.HandleGroupRemoved);
        _dealCompleted = new System.Action<SpecialCustomerDealReceipt>(Engine.HandleDealCompleted);
        _playerSpawned = new System.Action<Player>(Engine.HandlePlayerSpawned);
    }

    /// <summary>Connect the per-scene manager's signals.</summary>
    internal static void SubscribeManager(SpecialCustomerManager mgr)
    {
        // A null manager leaves any current subscription in place.
        if (mgr == null) return;
        // Same still-connected manager, connect once. A different or dead one: detach from the old
        // one first, otherwise the old manager's signals keep calling into this copy.
        if (_managerTarget != null && GameRefs.Alive(_managerTarget) &&
            ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_managerTarget).Pointer ==
            ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)mgr).Pointer) return;
        // This also forgets a destroyed old target, so the new manager always gets attached.
        UnsubscribeManager();
        CreateDelegates();
        mgr.OnPhaseUpdated += _phaseUpdated;
        mgr.OnGroupAdded += _groupAdded;
        mgr.OnGroupRemoved += _groupRemoved;
        mgr.OnDealCompleted += _dealCompleted;
        _managerTarget = mgr;
    }

    /// <summary>Connect to the sleep controller's signals (again only if the controller changed).</summary>
    internal static void EnsureSleep()
    {
        var sc = GameRefs.Sleep; if (sc == null) return;
        if (_sleepTarget != null && GameRefs.Alive(_sleepTarget) &&
            ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_sleepTarget).Pointer ==
            ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)sc).Pointer) return;
        UnsubscribeSleep();
        CreateDelegates();
        // These are plain fields, not events, so adding means combining by hand. When nothing else
        // listens, ours becomes the only handler.
        sc.OnSleepStart = Combine(sc.OnSleepStart, _sleepStart);
        sc.OnSleepEnd = Combine(sc.OnSleepEnd, _sleepEnd);
        _sleepTarget = sc;
    }

    /// <summary>Connect to the world-wide player-spawned signal (only once until undone).</summary>
    internal static void SubscribePlayer()
    {
        if (_playerSubscribed) return;
        CreateDelegates();
        var cur = Player.onPlayerSpawned;
        // Combine returns a base Il2CppSystem.Delegate, which has to be cast back to
        // Action<Player> before it can be stored.
        Player.onPlayerSpawned = (Il2CppSystem.Delegate)cur == null
            ? _playerSpawned
            : ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)Il2CppSystem.Delegate.Combine(cur, _playerSpawned)).Cast<Il2CppSystem.Action<Player>>();
        // Set only after the assignment, so if it throws, the next call tries again.
        _playerSubscribed = true;
    }

    /// <summary>
    /// Detach from every game signal the mod attached. Run this *before* a scene change:
    /// the connected objects are often game-wide singletons that outlive the scene, so anything
    /// missed here keeps calling into this copy of the mod.
    /// </summary>
    internal static void UnsubscribeAll()
    {
        UnsubscribeManager();
        UnsubscribeSleep();
        UnsubscribePlayer();
    }

    private static void UnsubscribeManager()
    {
        var mgr = _managerTarget;
        // Cleared before the alive check, so a destroyed manager is dropped and never detached a
        // second time.
        _managerTarget = null;
        if (mgr == null || !GameRefs.Alive(mgr)) return;
        Try(() => mgr.OnPhaseUpdated -= _phaseUpdated);
        Try(() => mgr.OnGroupAdded -= _groupAdded);
        Try(() => mgr.OnGroupRemoved -= _groupRemoved);
        Try(() => mgr.OnDealCompleted -= _dealCompleted);
    }

    private static void UnsubscribeSleep()
    {
        var sc = _sleepTarget;
        _sleepTarget = null;
        if (sc == null || !GameRefs.Alive(sc)) return;
        Try(() => sc.OnSleepStart = Remove(sc.OnSleepStart, _sleepStart));
        Try(() => sc.OnSleepEnd = Remove(sc.OnSleepEnd, _sleepEnd));
    }

    private static void UnsubscribePlayer()
    {
        if (!_playerSubscribed) return;
        // Cleared before the attempt, so a removal that fails is logged once and not retried.
        _playerSubscribed = false;
        Try(() =>
        {
            var cur = Player.onPlayerSpawned;
            if ((Il2CppSystem.Delegate)cur == null) return;
            var r = Il2CppSystem.Delegate.Remove(cur, _playerSpawned);
            // Remove returns null when ours was the only handler; the signal then goes back to
            // null.
            Player.onPlayerSpawned = r == null ? null : r.Cast<Il2CppSystem.Action<Player>>();
        });
    }

    private static Il2CppSystem.Action Combine(Il2CppSystem.Action? current, Il2CppSystem.Action ours) =>
        (Il2CppSystem.Delegate?)current == null
            ? ours
            : ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)Il2CppSystem.Delegate.Combine(current, ours)).Cast<Il2CppSystem.Action>();

    private static Il2CppSystem.Action? Remove(Il2CppSystem.Action? current, Il2CppSystem.Action ours)
    {
        // Nothing attached means nothing to remove; the field stays null.
        if ((Il2CppSystem.Delegate?)current == null) return null;
        var r = Il2CppSystem.Delegate.Remove(current, ours);
        return r == null ? null : ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)r).Cast<Il2CppSystem.Action>();
    }

    /// <summary>
    /// Run the body, logging any failure instead of passing it on. Used for undoing subscriptions
    /// at scene end, where the objects being detached from may already be gone.
    /// </summary>
    private static void Try(System.Action body)
    {
        // Every exception is swallowed after logging, so one failed removal never stops the ones
        // after it.
        try { body(); }
        catch (System.Exception e) { Log.Error("Unsubscribing from a game event failed (harmless at scene end).", e); }
    }
}
