/*
 * Repairs a save whose recorded group id matches a roster group only when case is ignored.
 * TryRepair returns false when the id is empty, matches exactly or matches nothing. Otherwise it
 * rewrites data.GroupId to the roster's exact id, or to an allowed crew's id when steering rejects
 * this crew. It then refreshes desired effects, redoes the warning setup or the missing arrival
 * that the phase calls for, and queues a repair alert. ranArrival reports whether RunArrivalPhase
 * was called.
 */
using System;
using TheRegulars.Data;
using Il2CppScheduleOne.SpecialCustomers;
using UnityEngine;

namespace TheRegulars.Engine;

internal static class FirstVisitFix
{
    internal static bool TryRepair(SpecialCustomerManager mgr, SpecialCustomerSaveData data, out bool ranArrival)
    {
        ranArrival = false;
        string recorded = data.GroupId;
        if (string.IsNullOrEmpty(recorded))
        {
            return false;
        }
        if (GameRefs.GroupExact(mgr, recorded) != null)
        {
            return false;
        }
        var byCase = GameRefs.GroupIgnoreCase(mgr, recorded);
        if (byCase == null)
        {
            return false;
        }
        string roster = byCase.GroupId;
        string bare = CrewCatalog.Canonical(roster);
        if (Steering.ShouldSteerAway(bare))
        {
            string allowed = Steering.BestAllowed(data, bare);
            if (!string.IsNullOrEmpty(allowed))
            {
                // The allowed crew's own roster id, the exact match the game will need
                var resolved = GameRefs.GroupIgnoreCase(mgr, allowed);
                if (resolved != null)
                {
                    roster = resolved.GroupId;
                }
            }
        }
        // The chosen roster id must already be lowercase. For example, "Ridgeline" differs from
        // "ridgeline", so the repair is skipped with one warning per id.
        if (!string.Equals(roster, roster.ToLowerInvariant(), StringComparison.Ordinal))
        {
            Log.WarnOnce("repair-upper-" + roster, "Group asset id \"" + roster + "\" is not lowercase; repair skipped.");
            return false;
        }
        data.GroupId = roster;
        mgr.UpdateDesiredEffects();
        var phase = data.Phase;
        if (phase == SpecialCustomerPhase.InWarning)
        {
            Tunables.OnBecameComing(data);
            NotifyEcho.Send(mgr, roster, 1, data.DaysLeftInPhase);
        }
        // The transition flag is cleared before the arrival check, so a repaired save is not left
        // mid-transition.
        mgr._inPhaseTransition = false;
        if (phase == SpecialCustomerPhase.AtLocation && GameRefs.Camp(mgr) == null)
        {
            // At the location but without a camp: the arrival never ran
            mgr.RunArrivalPhase();
            ranArrival = true;
            Tunables.OnArrived(data);
            NotifyEcho.Send(mgr, roster, 2, data.DaysLeftInPhase);
        }
        Log.Info("Fixed a special-customer visit the game broke (was \"" + recorded + "\").");
        // A failing hook is only logged; the repair alert and the true result still follow.
        try
        {
            var hooks = Hooks.NoteRepair;
            if (hooks != null)
            {
                hooks();
            }
        }
        catch (Exception e)
        {
            Log.Error("Hooks.NoteRepair failed.", e);
        }
        Alerts.QueueRepair(roster);
        return true;
    }
}
