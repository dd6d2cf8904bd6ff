using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using MelonLoader.Utils;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Services
{
    /// <summary>
    /// Visit bookkeeping: the player's own deals with whichever crew is in town, grouped into
    /// visits and summed per crew. One JSON file per save, in the mod's saves folder.
    /// </summary>
    public static class History
    {
        /// <summary>
        /// Every change re-arms the timer to this many seconds, so a burst of deals is written
        /// once, this long after the last change.
        /// </summary>
        private const float DebounceSeconds = 2f;

        /// <summary>
        /// Document keeps its data in public fields, which System.Text.Json skips unless
        /// IncludeFields is set.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            IncludeFields = true,
        };

        private static Document _doc;
        private static string _saveKey;
        /// <summary>
        /// Any negative value means no write is pending and the timer is disarmed.
        /// </summary>
        private static float _dirtySecondsRemaining = -1f;
        /// <summary>
        /// Limits the unreadable-file warning to once per session; Stop resets it.
        /// </summary>
        private static bool _loggedCorrupt;
        private static object _tickToken;

        /// <summary>Raised after anything the phone should refresh changes.</summary>
        public static event System.Action Changed;

        /// <summary>Wires the subscriptions and starts the flush timer. Called from ServiceHost.Start.</summary>
        internal static void Start()
        {
            // These subscriptions are not guarded here, so a second call would add each handler
            // again; ServiceHost's _started flag prevents that.
            CrewEvents.Arrived += OnArrived;
            CrewEvents.Left += OnLeft;
            CrewEvents.Deal += OnDeal;
            CrewEvents.SceneReady += OnSceneReady;

            if (_tickToken == null)
            {
                // The flush timer counts unscaled time, so pending writes still land while the game is paused.
                try { _tickToken = MelonCoroutines.Start(TickLoop()); }
                catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: could not start the flush timer: " + ex.Message); }
            }
        }

        /// <summary>Unsubscribes, flushes anything pending, and stops the flush timer.</summary>
        internal static void Stop()
        {
            CrewEvents.Arrived -= OnArrived;
            CrewEvents.Left -= OnLeft;
            CrewEvents.Deal -= OnDeal;
            CrewEvents.SceneReady -= OnSceneReady;

            if (_tickToken != null)
            {
                try { MelonCoroutines.Stop(_tickToken); }
                catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: error stopping the flush timer: " + ex.Message); }
                _tickToken = null;
            }

            // Must run before _doc and _saveKey are cleared, because SafeFlush needs both and
            // would otherwise drop pending changes.
            SafeFlush();

            // Forget the loaded save so a later session starts clean against whatever file that save is.
            _doc = null;
            _saveKey = null;
            _loggedCorrupt = false;
            _dirtySecondsRemaining = -1f;
        }

        /// <summary>Completed visits, newest first. The currently-open visit is Current, not part of this.</summary>
        public static IReadOnlyList<VisitRecord> Visits
        {
            get
            {
                // The first read after Start may load the save file.
                try { EnsureLoaded(); return _doc.Visits; }
                catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History.Visits threw: " + ex.Message); return System.Array.Empty<VisitRecord>(); }
            }
        }

        /// <summary>The visit in progress, or null when nobody is open right now.</summary>
        public static VisitRecord Current
        {
            get
            {
                try { EnsureLoaded(); return _doc.Current; }
                catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History.Current threw: " + ex.Message); return null; }
            }
        }

        /// <summary>Total cash from past and current visits for one crew.</summary>
        public static long TotalFrom(string crewId)
        {
            try
            {
                EnsureLoaded();
                // Without this, a null id would match visits whose CrewId is also null.
                if (string.IsNullOrEmpty(crewId)) return 0L;

                long total = 0L;
                // Current is never inside Visits, since CloseCurrent moves it there and clears
                // Current, so nothing is counted twice.
                foreach (var v in _doc.Visits)
                    if (string.Equals(v.CrewId, crewId, System.StringComparison.OrdinalIgnoreCase)) total += v.Cash;
                if (_doc.Current != null && string.Equals(_doc.Current.CrewId, crewId, System.StringComparison.OrdinalIgnoreCase))
                    total += _doc.Current.Cash;
                return total;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[TheRegulars] History.TotalFrom threw: " + ex.Message);
                return 0L;
            }
        }

        /// <summary>Counts one repair for this save.</summary>
        public static void NoteRepair()
        {
            try
            {
                EnsureLoaded();
                // The counter lives in the per-save document, so a different save has its own
                // count.
                _doc.RepairsThisSave++;
                MarkDirty();
                RaiseChanged();
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History.NoteRepair threw: " + ex.Message); }
        }

        /// <summary>Repairs noted for this save.</summary>
        public static int RepairsThisSave
        {
            get
            {
                try { EnsureLoaded(); return _doc.RepairsThisSave; }
                catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History.RepairsThisSave threw: " + ex.Message); return 0; }
            }
        }

        // ---------------------------------------------------------------- // handlers //

        private static void OnArrived(string crewId)
        {
            try
            {
                if (string.IsNullOrEmpty(crewId)) return;
                EnsureLoaded();

                // A different crew arriving while a visit is open means its departure was missed,
                // so that visit closes with LeftDay -1.
                if (_doc.Current != null && !string.Equals(_doc.Current.CrewId, crewId, System.StringComparison.OrdinalIgnoreCase))
                    CloseCurrent(unknownLeftDay: true);

                // The same crew arriving again keeps the open visit rather than starting a second
                // one.
                if (_doc.Current == null)
                {
                    _doc.Current = new VisitRecord { CrewId = crewId, ArrivedDay = CurrentGameDay(), LeftDay = -1 };
                    MarkDirty();
                    RaiseChanged();
                }
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: Arrived handler threw: " + ex.Message); }
        }

        private static void OnLeft(string crewId)
        {
            try
            {
                EnsureLoaded();
                if (_doc.Current == null) return;
                // A null or empty id closes whatever visit is open; another crew's departure is
                // ignored.
                if (!string.IsNullOrEmpty(crewId) && !string.Equals(_doc.Current.CrewId, crewId, System.StringComparison.OrdinalIgnoreCase)) return;

                CloseCurrent(unknownLeftDay: false);
                MarkDirty();
                RaiseChanged();
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: Left handler threw: " + ex.Message); }
        }

        private static void OnDeal(DealInfo deal)
        {
            try
            {
                if (deal == null || !deal.BySelf) return;   // We only count our own sales - never NPC traffic.
                EnsureLoaded();

                // A sale with no open visit, for example when the arrival was missed, opens one
                // with ArrivedDay -1.
                if (_doc.Current == null)
                    _doc.Current = new VisitRecord { CrewId = deal.CrewId, ArrivedDay = -1, LeftDay = -1 };
                else if (!string.Equals(_doc.Current.CrewId, deal.CrewId, System.StringComparison.OrdinalIgnoreCase))
                    return;

                // Reached only for our own sales to the open visit's crew; sales to any other crew
                // return above without being counted.
                _doc.Current.Deals += 1;
                _doc.Current.Units += deal.Units;
                _doc.Current.Cash += deal.Cash;
                MarkDirty();
                RaiseChanged();
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: Deal handler threw: " + ex.Message); }
        }

        private static void OnSceneReady()
        {
            try
            {
                EnsureLoaded();
                Snapshot now = Crews.Now;
                // Only an in-town crew re-opens a visit on scene load; other phases leave the open
                // visit as it is.
                if (now == null || now.Phase != CrewPhase.InTown || string.IsNullOrEmpty(now.ActiveCrewId)) return;

                if (_doc.Current != null && !string.Equals(_doc.Current.CrewId, now.ActiveCrewId, System.StringComparison.OrdinalIgnoreCase))
                    CloseCurrent(unknownLeftDay: true);

                if (_doc.Current == null)
                {
                    _doc.Current = new VisitRecord { CrewId = now.ActiveCrewId, ArrivedDay = -1, LeftDay = -1 };
                    MarkDirty();
                    RaiseChanged();
                }
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: SceneReady handler threw: " + ex.Message); }
        }

        // ------------------------------------------------------ // grouping logic //

        private static void CloseCurrent(bool unknownLeftDay)
        {
            VisitRecord closing = _doc.Current;
            if (closing == null) return;

            // -1 is the same "unknown day" value used for ArrivedDay.
            closing.LeftDay = unknownLeftDay ? -1 : CurrentGameDay();
            // Inserting at the front is what keeps Visits newest first.
            _doc.Visits.Insert(0, closing);   // Newest first.
            _doc.Current = null;
        }

        /// <summary>The game's current day number, or -1 if the snapshot can't be read.</summary>
        private static int CurrentGameDay()
        {
            return Crews.Now?.GameDay ?? -1;
        }

        // ----------------------------------------------------- // persistence //

        public sealed class Document
        {
            public int Version = 1;
            public List<VisitRecord> Visits = new List<VisitRecord>();
            public VisitRecord Current = null;
            public int RepairsThisSave = 0;
        }

        private static void RaiseChanged()
        {
            // A subscriber's bad handler must never break the bookkeeping.
            try { Changed?.Invoke(); }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History.Changed handler threw: " + ex.Message); }
        }

        private static void MarkDirty()
        {
            // A change at 0 s and another at 1.5 s give a single write at 3.5 s.
            _dirtySecondsRemaining = DebounceSeconds;
        }

        private static IEnumerator TickLoop()
        {
            while (true)
            {
                // Waits one frame per pass.
                yield return null;
                if (_dirtySecondsRemaining < 0f) continue;   // Timer not armed.

                _dirtySecondsRemaining -= Time.unscaledDeltaTime;
                if (_dirtySecondsRemaining <= 0f)
                {
                    // Disarmed before writing; a failed write is logged and not retried until the
                    // next change re-arms the timer.
                    _dirtySecondsRemaining = -1f;
                    SafeFlush();
                }
            }
        }

        private static void SafeFlush()
        {
            // A blank document with no save key stays in memory only.
            if (_doc == null || string.IsNullOrEmpty(_saveKey)) return;

            try
            {
                Directory.CreateDirectory(SavesDir());
                string path = DocPath(_saveKey);
                string tmp = path + ".tmp";   // Write whole-file then swap, so a crash mid-write can't truncate the live file.

                string json = JsonSerializer.Serialize(_doc, JsonOptions);
                File.WriteAllText(tmp, json);
                // The temp file replaces the live file in a single move, and only after it has
                // been fully written.
                File.Move(tmp, path, overwrite: true);
            }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: write failed: " + ex.Message); }
        }

        private static void EnsureLoaded()
        {
            // Once loaded, the document stays bound to that save until Stop clears it, even when
            // it is the blank one made before any save was active.
            if (_doc != null) return;

            string key = null;
            try { key = ResolveSaveKey(); }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: could not resolve the active save: " + ex.Message); }

            if (string.IsNullOrEmpty(key))
            {
                // No active save right now - use a blank document that is never written to disk.
                _saveKey = null;
                _doc = new Document();
                return;
            }

            _saveKey = key;
            _doc = LoadOrCreate(key);
        }

        /// <summary>Builds a file-safe key from the last two segments of the active save's path; null if nothing is loaded yet.</summary>
        private static string ResolveSaveKey()
        {
            LoadManager load = Singleton<LoadManager>.Instance;
            // The second test catches a destroyed Unity object that is not null in C#.
            if (load == null || !load) return null;

            // Prefer the active save's path; fall back to the loaded game folder path when it isn't there.
            string path = null;
            SaveInfo info = load.ActiveSaveInfo;
            if (info != null) path = info.SavePath;
            if (string.IsNullOrEmpty(path)) path = load.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(path)) return null;

            // Trailing slashes would leave a blank last segment - trim and normalise first.
            var segments = path.Replace('\\', '/').TrimEnd('/').Split('/');
            string raw;
            // Two segments keep saves whose last folder has the same name apart; "x/Saves/Slot_2/"
            // gives "Saves_Slot_2".
            if (segments.Length >= 2) raw = segments[segments.Length - 2] + "_" + segments[segments.Length - 1];
            else if (segments.Length == 1) raw = segments[0];
            else raw = null;

            return string.IsNullOrEmpty(raw) ? null : SanitizeFileName(raw);
        }

        /// <summary>Replace every character that is invalid in a file name with an underscore.</summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(System.Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        private static string SavesDir()
        {
            return Path.Combine(MelonEnvironment.UserDataDirectory, "TheRegulars", "saves");
        }

        private static string DocPath(string key)
        {
            return Path.Combine(SavesDir(), key + ".json");
        }

        private static Document LoadOrCreate(string key)
        {
            string path;
            // On failure the key stays set, so later flushes still try to write to this path.
            try { Directory.CreateDirectory(SavesDir()); path = DocPath(key); }
            catch (System.Exception ex) { MelonLogger.Warning("[TheRegulars] History: could not prepare the saves folder: " + ex.Message); return new Document(); }

            // No file yet means a save this mod has not written before.
            if (!File.Exists(path))
                return new Document();

            try
            {
                string json = File.ReadAllText(path);
                Document doc = JsonSerializer.Deserialize<Document>(json, JsonOptions);
                // Deserialize returns null for a file holding JSON null, which is treated the same
                // as corrupt data.
                if (doc == null) throw new InvalidDataException("empty document");
                if (doc.Visits == null) doc.Visits = new List<VisitRecord>();   // A present file may still carry a null list.
                return doc;
            }
            catch (System.Exception ex)
            {
                if (!_loggedCorrupt)
                {
                    _loggedCorrupt = true;
                    MelonLogger.Warning(string.Format("[TheRegulars] History: save file for '{0}' was unreadable ({1}); backing it up as .bad and starting fresh.", key, ex.Message));
                }

                // Park the broken file so it can still be inspected.
                try
                {
                    string bad = path + ".bad";
                    // File.Move throws when the target exists, so an older .bad is deleted first
                    // and only the latest broken file is kept.
                    if (File.Exists(bad)) File.Delete(bad);
                    File.Move(path, bad);
                }
                catch (System.Exception moveEx)
                {
                    MelonLogger.Warning("[TheRegulars] History: could not back up the corrupt file: " + moveEx.Message);
                }
                // The broken file has been moved away, so the next flush writes a fresh file at
                // the same path.
                return new Document();
            }
        }
    }
}
