/*
 * Builds a multi-line text report of the mod's state and returns it for logging. Build reads the
 * snapshot from Crews.Now, the crew list from Crews.All, engine and game references, the save data
 * reached through GameRefs.Manager, and Settings. It appends them section by section to one
 * StringBuilder and ends with a closing rule line. Small helpers do the formatting: Line writes an
 * indented "name: value" row in invariant culture, and Pct, Vec and Hex turn fractions, positions
 * and colors into short text. Empty collections print "-" (PausedFeatures prints "none"), so every
 * row still shows a value.
 */
using System.Text;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Engine;

internal static class DebugReport
{
    /// <summary>
    /// Only reads state; Engine.DebugDump passes the result to Log.Info. The save-data rows appear
    /// only when GameRefs.Data returns non-null, and the live-manager rows only when
    /// GameRefs.Manager is non-null, so the report gets shorter before the game is ready.
    /// </summary>
    internal static string Build()
    {
        StringBuilder sb = new StringBuilder();
        // Crews.Now is read once here, and every snapshot row and the rank check in the crew loop
        // use this one local.
        var now = Crews.Now;
        sb.Append("===== The Regulars debug dump (F10) =====\n");
        sb.Append("Snapshot\n");
        Line(sb, "Ready", now.Ready);
        Line(sb, "IsHost", now.IsHost);
        Line(sb, "GameDay", now.GameDay);
        Line(sb, "Rank", now.Rank);
        Line(sb, "Phase", now.Phase);
        Line(sb, "ActiveCrewId", now.ActiveCrewId ?? "-");
        Line(sb, "SleepsLeft", now.SleepsLeft);
        // A negative chance prints as "-1" rather than going through Pct. Otherwise a fraction of
        // 0.42 prints as "42%".
        Line(sb, "ChanceTonight", now.ChanceTonight < 0f ? "-1" : Pct(now.ChanceTonight));
        Line(sb, "SleepsUntilRolls", now.SleepsUntilRolls);
        // Each LikelyNext entry is a pair of crew id and fraction, printed as "id 42%" and joined
        // with commas.
        Line(sb, "LikelyNext", now.LikelyNext.Count == 0 ? "-"
            : string.Join(", ", System.Linq.Enumerable.Select(now.LikelyNext, x => x.Item1 + " " + Pct(x.Item2))));
        Line(sb, "BudgetLeftToday / BudgetToday", now.BudgetLeftToday + " / " + now.BudgetToday);
        Line(sb, "MeetPoint", now.MeetPoint.HasValue ? Vec(now.MeetPoint.Value) : "-");
        Line(sb, "WantedEffectIds", now.WantedEffectIds.Count == 0 ? "-" : string.Join(", ", now.WantedEffectIds));
        Line(sb, "PausedFeatures", now.PausedFeatures.Count == 0 ? "none" : string.Join(", ", now.PausedFeatures));
        // When History is empty, the header gets ": -" on the same line. Otherwise each entry
        // follows on its own line with a four-space indent.
        sb.Append("  History").Append(now.History.Count == 0 ? ": -\n" : "\n");
        foreach (var h in now.History)
        {
            sb.Append("    ").Append(h.CrewId).Append(": visits=").Append(h.Visits)
              .Append(" nightsSinceVisit=").Append(h.NightsSinceVisit).Append('\n');
        }

        sb.Append("Crews (").Append(Crews.All.Count).Append(")\n");
        foreach (var crew in Crews.All)
        {
            sb.Append("  ").Append(crew.Id).Append(" \"").Append(crew.Name)
              .Append("\" color=#").Append(Hex(crew.Color))
              .Append(" buy base=").Append(crew.BaseBuy)
              .Append(" perRank=").Append(crew.BuyPerRank)
              .Append(" max=").Append(crew.MaxBuy);
            // The per-day order at the current rank is printed only for a non-negative rank, so
            // OrderPerDay is never called with a negative one.
            if (now.Rank >= 0)
            {
                sb.Append(" (today at your rank: ").Append(crew.OrderPerDay(now.Rank)).Append(')');
            }
            sb.Append('\n');
            // A null leader prints "-" instead of a name and NPC id.
            sb.Append("    leader: ").Append(crew.Leader != null ? crew.Leader.FullName + " (" + crew.Leader.NpcId + ")" : "-").Append('\n');
            sb.Append("    members (").Append(crew.Members.Count).Append("): ")
              .Append(string.Join(", ", System.Linq.Enumerable.Select(crew.Members, (MemberInfo m) => m.FullName + " (" + m.NpcId + ")"))).Append('\n');
            sb.Append("    drugs: ").Append(string.Join(", ", crew.Drugs)).Append('\n');
            sb.Append("    effects: ")
              .Append(string.Join(", ", System.Linq.Enumerable.Select(crew.Effects, e => e.Name + " [" + e.Id + ", tier " + e.Tier + "]")))
              .Append('\n');
        }

        sb.Append("Engine\n");
        Line(sb, "State", Engine.StateName);
        Line(sb, "Subscriptions", GameEvents.Describe);
        Line(sb, "Server / sleeping / game loaded", GameRefs.IsServer + " / " + GameRefs.IsSleeping + " / " + GameRefs.IsGameLoaded);
        Line(sb, "Save folder", GameRefs.LoadedSaveFolder ?? "-");
        Line(sb, "Seed", GameRefs.Seed);

        var mgr = GameRefs.Manager;
        var data = GameRefs.Data(mgr);
        // Save-data section, read straight from the manager's data, compared with the snapshot
        // rows above.
        if (data != null)
        {
            Line(sb, "Save state (_currentData)", PhaseState.Of(data) + " budget=" + data.RunningBudget);
            sb.Append("  GroupData\n");
            foreach (var g in GameRefs.GroupData(data))
            {
                sb.Append("    \"").Append(g.GroupId).Append("\": daysSinceLastVisit=")
                  .Append(g.DaySinceLastVisit).Append(" visits=").Append(g.VisitCount).Append('\n');
            }
            Line(sb, "Saved desired effects", string.Join(", ", GameRefs.SavedDesiredEffectIds(data)));
            Line(sb, "_inPhaseTransition / _forceGroupCleanUp", mgr._inPhaseTransition + " / " + mgr._forceGroupCleanUp);
            // The game's own next-pick order for this save, followed by the NextPick.LastMethod
            // value in brackets.
            Line(sb, "Game pick order (shuffle + absence)", string.Join(", ", NextPick.GameOrder(data))
                + "  [" + NextPick.LastMethod + "]");
        }
        if (mgr != null)
        {
            var group = GameRefs.CurrentGroup(mgr);
            Line(sb, "Crew in town (CurrentGroupData)", group != null ? group.GroupId : "-");
            Line(sb, "Camp", GameRefs.Camp(mgr) != null ? "present" : "-");
            Line(sb, "Live desired effects", string.Join(", ", GameRefs.CurrentDesiredEffectIds(mgr)));
        }
        Line(sb, "Guest cache (last notify)", ClientState.Describe);
        Line(sb, "Sleeps handled / watchdog fires", SleepCycle.SleepCount + " / " + SleepWatchdog.Fires);
        Line(sb, "Watchdog baseline", SleepWatchdog.Describe);
        Line(sb, "Steering", (Steering.Enabled ? "on" : "off") + ", allowed: "
            + string.Join(", ", Steering.AllowedIds()) + ", stash: " + Steering.StashDescription);
        // The visit ledger is read only when save data exists, and "-" is printed otherwise.
        var ledger = data != null ? VisitLedger.Current : null;
        Line(sb, "Stay ledger", ledger != null ? ledger.ToString() : "-");
        Line(sb, "Pending echoes / alerts / late-join", NotifyEcho.PendingCount + " / "
            + Alerts.QueuedCount + " / " + LateJoinSync.Pending);
        Line(sb, "Guest map pin", CoopMapPins.Describe);

        sb.Append("Settings\n");
        Line(sb, "Fixes", "FixFirstVisit=" + Settings.FixFirstVisit + " SleepWatchdog=" + Settings.SleepWatchdog
            + " LateJoinSync=" + Settings.LateJoinSync + " CoopMapPins=" + Settings.CoopMapPins + " Alerts=" + Settings.Alerts);
        Line(sb, "Timing", "FirstVisitDelay=" + Settings.FirstVisitDelay + " NightsBetweenVisits="
            + Settings.NightsBetweenVisits + " GuaranteedWhenDue=" + Settings.GuaranteedWhenDue
            + " WarningNights=" + Settings.WarningNights + " StayNights=" + Settings.StayNights);
        Line(sb, "Orders / crews / call-ins", "OrderSizePercent=" + Settings.OrderSizePercent
            + " SkippedCrews=\"" + Settings.SkippedCrews + "\" OnlyServableCrews=" + Settings.OnlyServableCrews
            + " AllowCallIn=" + Settings.AllowCallIn);

        sb.Append("=========================================");
        return sb.ToString();
    }

    /// <summary>
    /// Convert.ToString with the invariant culture keeps decimal points as "." whatever the
    /// player's locale is. A null value becomes an empty string, so the row still prints "name: ".
    /// </summary>
    private static void Line(StringBuilder sb, string name, object value)
    {
        sb.Append("  ").Append(name).Append(": ").Append(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
    }

    private static string Pct(float f)
    {
        // The value is scaled to percent and rounded to a whole number with Math.Round's default
        // to-even rule. For example, 0.125 gives 12.5, which rounds to "12%".
        return System.Math.Round(f * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private static string Vec(Vector3 v)
    {
        // Each component is printed with one decimal place, for example "(12.3, 0.0, -4.5)".
        return "(" + v.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + ", " + v.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + ", " + v.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    private static string Hex(Color c)
    {
        // Each channel is clamped to 0..1 before scaling, so out-of-range values give 00 or FF and
        // never more than two digits or a negative. For example, r = 0.5 gives 127.5, which rounds
        // to even 128, or "80". Alpha is not printed.
        int r = (int)System.Math.Round(System.Math.Clamp(c.r, 0f, 1f) * 255f);
        int g = (int)System.Math.Round(System.Math.Clamp(c.g, 0f, 1f) * 255f);
        int b = (int)System.Math.Round(System.Math.Clamp(c.b, 0f, 1f) * 255f);
        return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
    }
}
