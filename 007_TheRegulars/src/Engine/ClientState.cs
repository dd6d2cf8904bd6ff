using TheRegulars.Data;

namespace TheRegulars.Engine
{
    // A coop client's only inputs into CrewPresence: the group packets the host sends. Plain statics,
    // nothing that touches the runtime, so the cap / two-phase / toast logic runs the SAME way
    // host-side and here. Days is a LOCAL count (no counter travels with a packet): every snapshot
    // rebuild counts down from one grant up to cap, so the "pull it forward" stages can only ever see
    // the group shorter than the truth.
    internal static class ClientState
    {
        /// <summary>
        /// -1 means nothing has been heard from the host yet. Reset returns all three fields to
        /// this state.
        /// </summary>
        internal static int Phase = -1;           // TheRegulars.Data.CrewPhase values
        internal static string Crew;
        internal static int Days = -1;

        internal static void Reset() { Phase = -1; Crew = null; Days = -1; }

        // A full phase from the host (RegularsPhase / the reconciliation safety net): the grant
        // travels with it, the way the legacy per-group ints always did.
        internal static void OnPhaseUpdated(string crew, int phase, int days)
        {
            Phase = phase;
            // Phase 0 is the "none" state that OnGroupRemoved also sets. Phase 0 or an empty id
            // both clear the crew.
            Crew = phase == 0 || string.IsNullOrEmpty(crew) ? null : crew;
            Days = days;
        }

        internal static void OnGroupAdded(string crew)
        {
            // Already InTown for this group (coop listener echoing the echo): keep the day we hold.
            if (Phase == (int)CrewPhase.InTown && string.Equals(Crew, crew, System.StringComparison.Ordinal)) return;
            Phase = (int)CrewPhase.InTown;
            Crew = crew;
            // An add carries no grant, so Days is unknown (-1) until a phase packet brings one.
            Days = -1;
        }

        internal static void OnGroupRemoved(string crew)
        {
            // A removal naming another crew is ignored. With no crew held, any removal resets.
            if (Crew != null && !string.Equals(Crew, crew, System.StringComparison.Ordinal)) return;
            Phase = 0;
            Crew = null;
            Days = -1;
        }

        internal static string Describe
        {
            get { return "phase=" + Phase + " crew=" + (Crew ?? "-") + " days=" + Days; }
        }
    }
}
