using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Where the crew in town stands, per save folder: who, how long they were set up to stay, how
    /// many sleeps are left, when the visit began and whether they were sent away. Kept in a file
    /// in the mod's user data folder so stay lengths survive a reload.
    /// </summary>
    internal static class VisitLedger
    {
        // Nights a crew still has left after being sent away.
        public const int SentAwayDays = 1;

        /// <summary>Crew, length, nights left and the arrival day of the visit.</summary>
        internal sealed class Record
        {
            public string CrewId;

            /// <summary>The crew was sent away and leave after the next sleep.</summary>
            public bool SentAway;

            /// <summary>Nights this visit has been in town; negative if unknown.</summary>
            public int NightsStayed => StayPlan > 0 && NightsLeft >= 0 && NightsLeft <= StayPlan
                ? StayPlan - NightsLeft
                : -1;

            public override string ToString()
            {
                return CrewId + " plan=" + StayPlan + " left=" + NightsLeft
                    + " arrivedDay=" + ArrivedDay + " sentAway=" + SentAway;
            }

            /// <summary>
            /// Start at -1, so a record built without these fields reads as unknown.
            /// </summary>
            public int StayPlan = UnknownStayPlan;
            public int NightsLeft = UnknownNightsLeft;
            public int ArrivedDay = UnknownArrivedDay;
        }

        // Unknown values.
        public const int UnknownStayPlan = -1;
        public const int UnknownNightsLeft = -1;
        public const int UnknownArrivedDay = -1;

        /// <summary>What the current folder's record says about the crew in town, if anything.</summary>
        public static Record Current
        {
            get
            {
                string key = Key();
                if (key == null)
                {
                    return null;
                }

                EnsureLoaded();
                // One record per save folder. Folder keys compare ignoring letter case.
                return Records.TryGetValue(key, out var r) ? r : null;
            }
        }

        /// <summary>
        /// Store this folder's record; an empty crew removes it instead. The file is written only
        /// when something changed, so callers may call it freely.
        /// </summary>
        public static void Set(string crewId, int stayPlan, int nightsLeft, int arrivedDay, bool sentAway = false)
        {
            string key = Key();
            if (key == null)
            {
                return;
            }

            EnsureLoaded();
            bool changed;
            if (string.IsNullOrEmpty(crewId))
            {
                // True only if a record existed, so removing a missing record writes nothing.
                changed = Records.Remove(key);
            }
            else
            {
                Records.TryGetValue(key, out var r);
                // Compared field by field, so repeated identical calls do not rewrite the file.
                changed = r == null || r.CrewId != crewId || r.StayPlan != stayPlan || r.NightsLeft != nightsLeft
                    || r.ArrivedDay != arrivedDay || r.SentAway != sentAway;
                if (changed)
                {
                    // A fresh Record replaces the stored one. A Record obtained from Current
                    // earlier is not updated.
                    Records[key] = new Record { CrewId = crewId, StayPlan = stayPlan, NightsLeft = nightsLeft, ArrivedDay = arrivedDay, SentAway = sentAway };
                }
            }

            if (changed)
            {
                Write();
            }
        }

        /// <summary>Mark the crew as sent away: they leave after the next sleep.</summary>
        public static void MarkSentAway(string crewId)
        {
            if (string.IsNullOrEmpty(crewId))
            {
                return;
            }

            var record = Current;
            // The same crew, in any letter case, keeps its plan and arrival day. A record for
            // another crew gets unknowns instead.
            bool same = record != null && string.Equals(record.CrewId, crewId, StringComparison.OrdinalIgnoreCase);
            int stayPlan = same ? record.StayPlan : UnknownStayPlan;
            int arrivedDay = same ? record.ArrivedDay : UnknownArrivedDay;
            Set(crewId, stayPlan, SentAwayDays, arrivedDay, true);
        }

        // The loaded save folder without trailing separators; tabs are replaced so disk lines stay parseable.
        private static string Key()
        {
            string folder = GameRefs.LoadedSaveFolder;
            // Null when no save folder is loaded. Current then returns null and Set does nothing.
            return string.IsNullOrWhiteSpace(folder)
                ? null
                : folder.Trim().TrimEnd('/', '\\').Replace('\t', ' ');
        }

        private static readonly Dictionary<string, Record> Records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;

        private static string FilePath =>
            Path.Combine(MelonEnvironment.UserDataDirectory, "TheRegulars", "engine-visits.tsv");

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // Set before reading, so a missing or unreadable file is not tried again. The ledger
            // starts empty instead.
            _loaded = true;
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    return;
                }

                foreach (var line in File.ReadAllLines(path))
                {
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }

                    var cols = line.Split('\t');
                    // Lines with fewer than five columns or a non-numeric count are skipped. A
                    // missing sixth column means not sent away, and a later line for the same
                    // folder wins.
                    if (cols.Length >= 5
                        && int.TryParse(cols[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int plan)
                        && int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int left)
                        && int.TryParse(cols[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int arrived))
                    {
                        bool sentAway = cols.Length >= 6 && cols[5] == "1";
                        Records[cols[0]] = new Record { CrewId = cols[1], StayPlan = plan, NightsLeft = left, ArrivedDay = arrived, SentAway = sentAway };
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not read " + FilePath + "; stay lengths restart after a reload.", e);
            }
        }

        private static void Write()
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                var sb = new StringBuilder();
                // The column order here must match what EnsureLoaded reads back.
                sb.Append("# The Regulars: stay plan of the crew in town, per save folder (save\tcrew\tplan\tleft\tarrivedDay\tsentAway)\n");
                foreach (var kv in Records)
                {
                    var r = kv.Value;
                    sb.Append(kv.Key).Append('\t')
                      .Append(r.CrewId).Append('\t')
                      .Append(r.StayPlan.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.NightsLeft.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.ArrivedDay.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.SentAway ? '1' : '0')
                      .Append('\n');
                }

                // Written to a temporary file and moved over, so a failed write leaves the
                // previous file whole.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                File.Move(tmp, path, true);
            }
            catch (Exception e)
            {
                Log.Error("Could not write " + FilePath + ".", e);
            }
        }
    }
}
