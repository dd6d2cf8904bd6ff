using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.SpecialCustomers.UI;
using Il2CppScheduleOne.UI;
using UnityEngine;
using TheRegulars.Data;

namespace TheRegulars.Engine
{
    // Shows what just changed. Every watchable transition is ENQUEUED when it is reported; the Tick
    // diffs the queue against the current snapshot and discards anything that didn't survive, so a
    // toast only ever describes what the HUD line also shows.
    //
    // Nothing is shown while the player sleeps, nor in the first 1.5s after waking.
    //
    // Dedupe is per KIND + CREW for the game day; repair and watchdog notices are always shown.
    internal static class Alerts
    {
        /// <summary>
        /// Repaired and Watchdog are the only kinds that skip the per-day dedupe in Show; the other
        /// four are shown at most once per crew per game day.
        /// </summary>
        private enum Kind { Coming, InTown, LastNight, Left, Repaired, Watchdog }

        private struct Item
        {
            public Kind Kind;
            public string Crew;   // canonical; null for Watchdog
            public long Cash;     // deltas only; 0 = unknown
        }

        /// <summary>
        /// Enqueue only adds while Engine.IsReady is true. Tick empties the whole queue in one go.
        /// </summary>
        private static readonly System.Collections.Generic.List<Item> Queue = new System.Collections.Generic.List<Item>();

        // "<kind>:<crew>" → the GAME day on which THIS SESSION showed it — never persisted.
        private static readonly System.Collections.Generic.Dictionary<string, int> ShownOnDay =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        // Presence bookkeeping — the transitions the group LISTENER reports. Pure mod bookkeeping:
        // the toast for the same event is decided by the snapshot diff in the Tick, never here.
        private static int _lastPhase = -1;
        private static string _lastCrew;

        /// <summary>
        /// Starting at -100 keeps the after-wake gate open until a real wake is seen: at now = 0,
        /// now - _wokeAt is 100, far past 1.5.
        /// </summary>
        private static float _wokeAt = -100f;
        private static bool _wasSleeping;
        /// <summary>
        /// Filled lazily by VanIcon and dropped on ResetForScene, so a new scene looks it up again.
        /// </summary>
        private static UnityEngine.Sprite _vanIcon;

        private const float AfterWakeSeconds = 1.5f;       // queued-before-sleep beats aren't worth the click
        private const float Duration = 5f;                 // all alerts share one floor

        internal static int QueuedCount { get { return Queue.Count; } }

        // Session boundary: forget everything so the next bind can't toast a predecessor's world.
        internal static void ResetForScene()
        {
            Queue.Clear();
            ShownOnDay.Clear();
            _lastPhase = -1;
            _lastCrew = null;
            _wasSleeping = false;
            _wokeAt = -100f;
            _vanIcon = null;
        }

        // Adopt the first snapshot built for a session WITHOUT toasting it: connecting to a group
        // already in town isn't news, and announcing every group already waiting at once is worse.
        internal static void Seed(Snapshot s)
        {
            _lastPhase = (int)s.Phase;
            _lastCrew = s.ActiveCrewId;
        }

        // ── Watched transitions (diffed against the next snapshot in the Tick) ─

        internal static void OnPhaseUpdated(string crew, int phase)
        {
            // "Coming" only when it is new: a different phase before, or a different crew.
            // An in-town update may be the last night; the Tick decides.
            if (phase == (int)CrewPhase.Coming &&
                (_lastPhase != (int)CrewPhase.Coming || !string.Equals(_lastCrew, crew, System.StringComparison.Ordinal)))
                Enqueue(Kind.Coming, crew);
            else if (phase == (int)CrewPhase.InTown)
                Enqueue(Kind.LastNight, crew);
            // Presence is updated only after the Coming decision, so the test above compares
            // against the previous report.
            _lastPhase = phase;
            // NotAvailable forgets the crew, so the next Coming report counts as new even when it
            // is for the same crew.
            _lastCrew = phase == (int)CrewPhase.NotAvailable ? null : crew;
        }

        internal static void OnGroupAdded(string crew)
        {
            Enqueue(Kind.InTown, crew);
            _lastPhase = (int)CrewPhase.InTown;
            _lastCrew = crew;
        }

        internal static void OnGroupRemoved(string crew, long cash)
        {
            Enqueue(Kind.Left, crew, cash);
            // A removal for some other crew leaves the tracked presence as it is.
            if (string.Equals(_lastCrew, crew, System.StringComparison.Ordinal))
            {
                _lastPhase = (int)CrewPhase.NotAvailable;
                _lastCrew = null;
            }
        }

        internal static void QueueRepair(string crew) { Enqueue(Kind.Repaired, crew); }
        internal static void QueueWatchdog() { Enqueue(Kind.Watchdog, null); }

        // ── Main-thread tick ──────────────────────────────────────

        internal static void Tick(float now)
        {
            bool sleeping = GameRefs.IsSleeping;
            // Falling edge only: remember the moment the player woke.
            if (_wasSleeping && !sleeping) _wokeAt = now;
            _wasSleeping = sleeping;

            // While asleep, just after waking, or during a pending post-sleep step, the queue is
            // kept rather than dropped, so those items wait for a later tick.
            if (Queue.Count == 0 || sleeping || SleepCycle.PostPending || now - _wokeAt < AfterWakeSeconds)
                return;

            // The settings check comes after the sleep gate, so items queued during sleep with
            // alerts off are cleared only once the gate opens.
            if (!Settings.Alerts)
            {
                Queue.Clear();   // off = off; don't let a burst of old events pop when it's switched on
                return;
            }

            // The batch is copied and the queue emptied first, so the loop runs over a fixed set
            // and the next tick starts empty.
            Item[] items = Queue.ToArray();
            Queue.Clear();

            Snapshot s = Crews.Now;
            // Only items earlier in this batch land here, so LastNight is held back only when its
            // InTown item came before it.
            System.Collections.Generic.HashSet<string> shownNow =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < items.Length; i++) Show(items[i], s, shownNow);
        }

        private static void Enqueue(Kind kind, string crew, long cash = 0)
        {
            if (!Engine.IsReady) return;
            Queue.Add(new Item { Kind = kind, Crew = crew, Cash = cash });
        }

        private static void Show(Item it, Snapshot s, System.Collections.Generic.HashSet<string> shownNow)
        {
            CrewInfo crew = Crews.Get(it.Crew);
            string name = crew != null ? crew.Name : null;
            string verb = crew != null ? CrewCatalog.Verb(GameRefs.Manager, crew.Id) : "are";
            // An item is "ours" only when the snapshot's active crew is this item's crew.
            bool ours = crew != null && string.Equals(s.ActiveCrewId, crew.Id, System.StringComparison.Ordinal);

            string headline, body;
            switch (it.Kind)
            {
                case Kind.Coming:
                    // Only news while that is STILL the HUD's story — by the time the player sees it,
                    // the crew may be here or the day may have rolled over.
                    if (crew == null || s.Phase != CrewPhase.Coming || !ours) return;
                    headline = name + " " + verb + " coming";
                    body = ArriveText(s.SleepsLeft) + BuysText(crew);
                    break;
                case Kind.InTown:
                    if (crew == null || s.Phase != CrewPhase.InTown || !ours) return;
                    headline = name + " " + verb + " in town";
                    body = InTownText(s, crew);
                    break;
                case Kind.LastNight:
                    // LastNight needs exactly one sleep left. Any other count means this is not
                    // the last night.
                    if (crew == null || s.Phase != CrewPhase.InTown || !ours || s.SleepsLeft != 1) return;
                    // The crew leaves when you next sleep; the in-town toast of the same batch says so already.
                    if (shownNow.Contains(Key(Kind.InTown, crew.Id))) return;
                    headline = "Last night for the " + name;
                    body = "They leave when you sleep";
                    break;
                case Kind.Left:
                    // && binds tighter than ||, so Left is held back only when this same crew is
                    // still in town, or when the crew is unknown.
                    if (crew == null || s.Phase == CrewPhase.InTown && ours) return;
                    headline = name + " left town";
                    // A cash value of 0 or below gives an empty body. 12500 shows as "You made
                    // $12,500 from them" in every culture.
                    body = it.Cash > 0 ? "You made $" + it.Cash.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " from them" : string.Empty;
                    break;
                case Kind.Repaired:
                    headline = "The Regulars fixed a visit";
                    body = crew != null ? "The game broke this visit. The " + name + " " + verb + " on the way." : "The game broke a special-customer visit. It's back on track.";
                    break;
                case Kind.Watchdog:
                    headline = "The game skipped special customers tonight";
                    body = "The Regulars caught it";
                    break;
                default: return;
            }

            // Items without a crew share the key "<kind>:-".
            string key = Key(it.Kind, crew != null ? crew.Id : "-");
            int day = s.GameDay;
            int prior;
            // The key repeats on a new game day, so the same event can show again the next day.
            if (it.Kind != Kind.Repaired && it.Kind != Kind.Watchdog && ShownOnDay.TryGetValue(key, out prior) && prior == day)
                return;
            // The key is recorded before the notification manager is looked up. If no manager is
            // found, that day's repeat is still suppressed.
            ShownOnDay[key] = day;
            shownNow.Add(key);

            NotificationsManager n = GameRefs.Notifications;
            if (n == null) return;
            // An item without a crew takes the icon of the snapshot's active crew.
            n.SendNotification(headline, body, Icon(crew != null ? crew.Id : s.ActiveCrewId), Duration, true);
        }

        private static string Key(Kind kind, string crewId) { return kind + ":" + crewId; }

        private static string ArriveText(int sleeps)
        {
            if (sleeps == 1) return "They arrive after your next sleep";
            // 3 gives "They arrive in 3 sleeps". 0 or a negative count falls through to the
            // generic line.
            if (sleeps > 1) return "They arrive in " + sleeps + " sleeps";
            return "They're on their way";
        }

        private static string BuysText(CrewInfo crew)
        {
            string list = Words.DrugList(crew.Drugs);
            // The leading " · " joins this onto ArriveText's sentence.
            return list.Length > 0 ? " · they buy " + list : string.Empty;
        }

        private static string InTownText(Snapshot s, CrewInfo crew)
        {
            // Today's budget wins when it is positive. Otherwise the per-day order for the rank is
            // used when rank ≥ 0, else -1, which means unknown and drops the "Up to" part.
            int orders = s.BudgetToday > 0 ? s.BudgetToday : (s.Rank >= 0 ? crew.OrderPerDay(s.Rank) : -1);
            int sleeps = s.SleepsLeft;
            if (orders <= 0)
                return sleeps == 1 ? "They leave when you sleep" : sleeps > 1 ? "For " + sleeps + " nights" : string.Empty;
            if (sleeps == 1) return "Up to " + orders + " today · they leave when you sleep";
            if (sleeps > 1) return "Up to " + orders + " a day for " + sleeps + " nights";
            return "Up to " + orders + " a day";
        }

        private static UnityEngine.Sprite Icon(string crewId)
        {
            UnityEngine.Sprite custom = null;
            try
            {
                System.Func<string, UnityEngine.Sprite> provider = Hooks.CrewIcon;
                if (provider != null && !string.IsNullOrEmpty(crewId)) custom = provider(crewId);
            }
            catch (System.Exception e) { Log.Error("Hooks.CrewIcon failed; using the game's icon.", e); }
            // A hook that throws, returns null, or returns a destroyed sprite falls back to the
            // game's van.
            return GameRefs.Alive(custom) ? custom : VanIcon();
        }

        // The van the popups use for themselves — grabbed off the game's own popup the first time a
        // session has one, then held.
        private static UnityEngine.Sprite VanIcon()
        {
            // A destroyed cached sprite is not reused. A fresh search runs instead.
            if (GameRefs.Alive(_vanIcon)) return _vanIcon;
            try
            {
                Il2CppReferenceArray<Object> popups = Resources.FindObjectsOfTypeAll(Il2CppType.Of<IncomingSpecialCustomerInfoPopup>());
                for (int i = 0; popups != null && i < popups.Length; i++)
                {
                    Object o = popups[i];
                    IncomingSpecialCustomerInfoPopup p = o != null ? o.TryCast<IncomingSpecialCustomerInfoPopup>() : null;
                    if (!GameRefs.Alive(p)) continue;
                    UnityEngine.UI.Image img = p._groupIconImage;
                    if (GameRefs.Alive(img) && GameRefs.Alive(img.sprite)) { _vanIcon = img.sprite; break; }
                }
            }
            catch { }
            // The result is null when no popup with a live sprite exists yet; the next call
            // searches again.
            return _vanIcon;
        }
    }
}
