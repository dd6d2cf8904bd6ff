/*
 * Runs the host-side crew actions and map marking, each public entry wrapping a private Core
 * method in Guard.Run with a fallback failure result. Each Can…Core check returns false with a
 * player-facing reason. The matching action re-runs that check before it touches the
 * SpecialCustomerManager save data. Successful call-in and send-away log, call Engine.MarkDirty
 * and return a success message; send-away also marks the visit ledger and echoes the new day count
 * to coop clients. Map marking differs by role: the host only confirms a camp exists, while a
 * client asks CoopMapPins.Ensure for a local pin.
 */
using Il2CppScheduleOne.SpecialCustomers;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Engine
{
    // Call-in / Send-away, each run behind its own Guard so a failure here pauses only these actions.
    internal static class CrewActionsBackend
    {
        // Bringing a crew in sooner through SpecialCustomerManager.QueueCustomerGroup. Calling the
        // crew that is already coming brings them in earlier; any other crew is refused while one
        // is coming or in town.
        internal static ActionResult CallIn(string crewId)
        {
            return Guard.Run("CallIn",
                () => CallInCore(crewId),
                ActionResult.Fail("Call-ins are paused after an error"));
        }

        internal static bool CanCallIn(string crewId, out string reason)
        {
            // localReason is written inside the lambda; if Guard.Run returns its false fallback
            // without the core check having set it, it stays null and the paused message is
            // reported instead.
            string localReason = null;
            bool can = Guard.Run("CallIn",
                () => CanCallInCore(crewId, out localReason),
                false);
            reason = can ? null : localReason ?? "Call-ins are paused after an error";
            return can;
        }

        // Ending a visit: the crew in town is set to leave after the next sleep.
        internal static ActionResult SendAway()
        {
            return Guard.Run("CallIn", SendAwayCore, ActionResult.Fail("Send away is paused after an error"));
        }

        internal static bool CanSendAway(out string reason)
        {
            string localReason = null;
            bool can = Guard.Run("CallIn", () => CanSendAwayCore(out localReason), false);
            reason = can ? null : localReason ?? "Send away is paused after an error";
            return can;
        }

        // Both client and host can do this: the host already has the camp pin, clients get a local one.
        internal static ActionResult MarkOnMap(string crewId)
        {
            return Guard.Run("MarkOnMap",
                () => MarkOnMapCore(crewId),
                ActionResult.Fail("Map pins are paused after an error"));
        }

        // ----------------------------------------------------------------------------

        private static bool CanCallInCore(string crewId, out string reason)
        {
            reason = null;
            // Checks stop at the first failure, so only one reason is returned; readiness, host
            // role, the setting and a known crew are checked before sleep state and phase.
            if (!Engine.IsReady) { reason = "The game isn't ready yet"; return false; }
            if (!GameRefs.IsServer) { reason = "Only the host can call a crew in"; return false; }
            if (!Settings.AllowCallIn) { reason = "Call-ins are turned off in settings"; return false; }
            CrewInfo crew = Crews.Get(crewId);
            if (crew == null) { reason = "That crew doesn't exist"; return false; }
            if (!GameRefs.DefinitelyAwake || SleepCycle.InSleep) { reason = "Wait until you're awake"; return false; }
            Snapshot now = Crews.Now;
            // An in-town crew blocks every call-in, including a re-call of that same crew; e.g.
            // with the crew in town, calling them in again returns the "Send them away first"
            // reason.
            if (now.Phase == CrewPhase.InTown)
            {
                reason = "One crew at a time — the " + ActiveCrewName(now) + " " + ActiveCrewVerb(now) +
                         " in town. Send them away first.";
                return false;
            }
            if (now.Phase == CrewPhase.Coming)
            {
                // Re-calling the crew that's already due brings them in earlier — allowed, as long as
                // they don't already arrive after the next sleep.
                if (!string.Equals(now.ActiveCrewId, crew.Id, System.StringComparison.OrdinalIgnoreCase))
                {
                    reason = "One crew at a time — the " + ActiveCrewName(now) + " " + ActiveCrewVerb(now) +
                             " already on their way.";
                    return false;
                }
                // SleepsLeft of 1 is already "arrive after the next sleep", the same state a
                // successful call-in reports, so calling again would change nothing.
                if (now.SleepsLeft == 1) { reason = "They already arrive when you sleep"; return false; }
            }
            return true;
        }

        private static ActionResult CallInCore(string crewId)
        {
            string reason;
            // Re-checked here because CallIn is public and can run without a prior CanCallIn, or
            // after state changed since that answer.
            if (!CanCallInCore(crewId, out reason)) return ActionResult.Fail(reason);
            CrewInfo crew = Crews.Get(crewId);

            SpecialCustomerManager mgr = GameRefs.Manager;
            SpecialCustomerSaveData data = GameRefs.Data(mgr);
            if (mgr == null || data == null || crew == null) return ActionResult.Fail("The game isn't ready yet");

            // Decided before QueueCustomerGroup, since that call can move data to Coming for this
            // crew and would hide whether they were already due.
            bool earlier = data.Phase == SpecialCustomerPhase.Coming &&
                           string.Equals(data.GroupId, crew.Id, System.StringComparison.OrdinalIgnoreCase);
            // Passes the lowercased id; the comparisons around it ignore case, so the game's own
            // GroupId casing still matches the catalog's lowercased Id.
            mgr.QueueCustomerGroup(crew.Id.ToLowerInvariant());
            // Only report success when the game actually has this crew coming now.
            if (data.Phase != SpecialCustomerPhase.Coming || !string.Equals(data.GroupId, crew.Id, System.StringComparison.OrdinalIgnoreCase))
                return ActionResult.Fail("The game didn't accept the call-in");
            string verb = CrewCatalog.Verb(mgr, crew.Id);
            Log.Info((earlier ? "Brought the " : "Called in the ") + crew.Name + " sooner (they arrive after the next sleep).");
            Engine.MarkDirty();
            return ActionResult.Success(earlier
                ? "The " + crew.Name + " " + verb + " coming sooner. They arrive after your next sleep."
                : "Called in. The " + crew.Name + " " + verb + " coming after your next sleep.");
        }

        private static bool CanSendAwayCore(out string reason)
        {
            reason = null;
            if (!Engine.IsReady) { reason = "The game isn't ready yet"; return false; }
            if (!GameRefs.IsServer) { reason = "Only the host can send a crew away"; return false; }
            if (!Settings.AllowCallIn) { reason = "Call-ins are turned off in settings"; return false; }
            if (!GameRefs.DefinitelyAwake || SleepCycle.InSleep) { reason = "Wait until you're awake"; return false; }
            Snapshot now = Crews.Now;
            if (now.Phase != CrewPhase.InTown) { reason = "Nobody is in town"; return false; }
            if (now.SleepsLeft == 1) { reason = "They already leave when you sleep"; return false; }
            return true;
        }

        private static ActionResult SendAwayCore()
        {
            string reason;
            if (!CanSendAwayCore(out reason)) return ActionResult.Fail(reason);

            SpecialCustomerManager mgr = GameRefs.Manager;
            SpecialCustomerSaveData data = GameRefs.Data(mgr);
            if (mgr == null || data == null) return ActionResult.Fail("The game isn't ready yet");
            if (data.Phase != SpecialCustomerPhase.Active) return ActionResult.Fail("Nobody is in town");

            string activeCrew = CrewCatalog.Canonical(data.GroupId);
            CrewInfo crew = Crews.Get(activeCrew);
            string crewName = crew != null ? crew.Name : activeCrew;
            string verb = CrewCatalog.Verb(mgr, activeCrew);
            // Grammar follows Verb: a singular group ("is") gets "leaves", a plural one "leave",
            // giving e.g. "The X leave when you sleep".
            string action = verb == "is" ? "leaves" : "leave";
            // Only the remaining-days count changes; the phase stays Active, so the crew is still
            // in town until the game ends that phase.
            data.DaysLeftInPhase = 1;
            // Mark the crew first, so the game's own removal reads as a send-away.
            VisitLedger.MarkSentAway(activeCrew);
            // Tell coop clients the crew now has one day left.
            NotifyEcho.Send(mgr, activeCrew, (int)SpecialCustomerPhase.Active, 1);
            Log.Info("Sent the " + crewName + " away (they leave after your next sleep).");
            Engine.MarkDirty();
            return ActionResult.Success("The " + crewName + " " + action + " when you sleep.");
        }

        private static string ActiveCrewName(Snapshot now)
        {
            CrewInfo crew = Crews.Get(now.ActiveCrewId);
            // With no known active crew the text reads "the crew are …", since Verb also falls
            // back to "are" for a group it can't find.
            return crew == null ? "crew" : crew.Name;
        }

        private static string ActiveCrewVerb(Snapshot now)
        {
            return CrewCatalog.Verb(GameRefs.Manager, now.ActiveCrewId);
        }

        private static ActionResult MarkOnMapCore(string crewId)
        {
            Snapshot now = Crews.Now;
            CrewInfo crew = Crews.Get(crewId);
            // Only the crew currently in town can be marked; any other crew, or any crew while
            // nobody is in town, fails.
            if (crew == null || now.Phase != CrewPhase.InTown || !string.Equals(now.ActiveCrewId, crew.Id, System.StringComparison.Ordinal))
                return ActionResult.Fail("They're not in town");

            if (GameRefs.IsServer)
            {
                // The host already has the game's own camp pin, so nothing is created here;
                // success only means a camp exists.
                if (GameRefs.Camp(GameRefs.Manager) == null) return ActionResult.Fail("Their camp isn't set up yet");
                return ActionResult.Success("Marked on your map");
            }

            // Ensure keeps the pin on the current camp or draws a new one, and returns false while
            // the manager, camp, prefab, group or leader location is not available yet.
            if (!CoopMapPins.Ensure(crew.Id)) return ActionResult.Fail("Their camp isn't here yet. Try again in a moment.");
            return ActionResult.Success("Marked on your map");
        }
    }
}
