using System;
using TheRegulars.Engine;

namespace TheRegulars.Data
{
    /// <summary>
    /// Crew state changes. Every subscriber is called in turn; one that throws does not stop
    /// the others.
    /// </summary>
    public static class CrewEvents
    {
        /// <summary>A crew arrived.</summary>
        public static event Action<string> Arrived;

        /// <summary>A crew left.</summary>
        public static event Action<string> Left;

        /// <summary>Where a crew's visit stands: the crew, its phase and the sleeps left.</summary>
        public static event Action<string, CrewPhase, int> PhaseChanged;

        /// <summary>What a crew asked for, or that they stopped asking.</summary>
        public static event Action<DealInfo> Deal;

        /// <summary>A scene is ready.</summary>
        public static event Action SceneReady;

        /// <summary>A scene ended.</summary>
        public static event Action SceneEnded;

        internal static void RaiseArrived(string crewId)
        {
            // The cast must match the event's declared delegate type, or the call fails for every
            // subscriber.
            Guard.RaiseEach("CrewEvents.Arrived", Arrived, of => ((Action<string>)of)(crewId));
        }

        internal static void RaiseLeft(string crewId)
        {
            Guard.RaiseEach("CrewEvents.Left", Left, of => ((Action<string>)of)(crewId));
        }

        internal static void RaisePhaseChanged(string crewId, CrewPhase phase, int sleepsLeft)
        {
            // Every subscriber receives the same crew, phase and sleeps left.
            Guard.RaiseEach("CrewEvents.PhaseChanged", PhaseChanged, of => ((Action<string, CrewPhase, int>)of)(crewId, phase, sleepsLeft));
        }

        internal static void RaiseDeal(DealInfo deal)
        {
            Guard.RaiseEach("CrewEvents.Deal", Deal, of => ((Action<DealInfo>)of)(deal));
        }

        internal static void RaiseSceneReady()
        {
            Guard.RaiseEach("CrewEvents.SceneReady", SceneReady, of => ((Action)of)());
        }

        internal static void RaiseSceneEnded()
        {
            Guard.RaiseEach("CrewEvents.SceneEnded", SceneEnded, of => ((Action)of)());
        }
    }
}
