using TheRegulars.Engine;

namespace TheRegulars.Data
{
    /// <summary>
    /// What a player may do to a crew. Each action has a check that says whether it would do
    /// something right now, with the reason when it would not.
    /// </summary>
    public static class CrewActions
    {
        /// <summary>Call a crew in.</summary>
        public static ActionResult CallIn(string crewId) => CrewActionsBackend.CallIn(crewId);

        /// <summary>True when <see cref="CallIn"/> would do something right now, with the reason when it would not.</summary>
        public static bool CanCallIn(string crewId, out string reason) => CrewActionsBackend.CanCallIn(crewId, out reason);

        /// <summary>Send the crew in town away; they leave the next time you sleep.</summary>
        public static ActionResult SendAway() => CrewActionsBackend.SendAway();

        /// <summary>True when <see cref="SendAway"/> would do something right now, with the reason when it would not.</summary>
        public static bool CanSendAway(out string reason) => CrewActionsBackend.CanSendAway(out reason);

        /// <summary>Mark the crew on the map.</summary>
        public static ActionResult MarkOnMap(string crewId) => CrewActionsBackend.MarkOnMap(crewId);
    }
}
