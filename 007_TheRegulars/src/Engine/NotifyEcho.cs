using System.Collections.Generic;
using Il2CppScheduleOne.SpecialCustomers;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Phase notifies the mod sends through the game's own notify. Each one is remembered until it comes back, so the
    /// engine can tell its own echoes from the game's notifies (which the sleep watchdog counts).
    /// </summary>
    internal static class NotifyEcho
    {
        /// <summary>An echo that has not come back after this long never will.</summary>
        private const float ExpirySeconds = 10f;

        private struct Sent
        {
            public string GroupId;
            public int Phase;
            public int Days;
            public float At;
        }

        private static readonly List<Sent> Pending = new List<Sent>();

        internal static int PendingCount => Pending.Count;

        internal static void Clear() => Pending.Clear();

        /// <summary>Tells every player the phase, the crew and the sleeps left.</summary>
        internal static void Send(SpecialCustomerManager mgr, string groupId, int phase, int days)
        {
            if (mgr == null) return;
            Prune();
            var sent = new Sent { GroupId = groupId ?? string.Empty, Phase = phase, Days = days, At = Now() };
            // Remembered before the call: on the host the echo comes back during it.
            Pending.Add(sent);
            try { mgr.NotifyPhase(sent.GroupId, (SpecialCustomerPhase)phase, days); }
            catch
            {
                Pending.Remove(sent);
                throw;
            }
        }

        /// <summary>True (and forgotten) when this notify is the echo of one the mod sent.</summary>
        internal static bool Consume(string groupId, int phase, int days)
        {
            Prune();
            string id = groupId ?? string.Empty;
            for (int i = 0; i < Pending.Count; i++)
            {
                var s = Pending[i];
                if (s.Phase == phase && s.Days == days && string.Equals(s.GroupId, id, System.StringComparison.Ordinal))
                {
                    Pending.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private static void Prune()
        {
            float now = Now();
            Pending.RemoveAll(s => now - s.At > ExpirySeconds);
        }

        private static float Now()
        {
            try { return UnityEngine.Time.realtimeSinceStartup; } catch { return 0f; }
        }
    }
}
