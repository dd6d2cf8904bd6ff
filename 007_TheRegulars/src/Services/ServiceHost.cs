namespace TheRegulars.Services
{
    /// <summary>
    /// The mod's always-on service lifecycle. Init does one-time setup; Start brings up the
    /// per-session services (a second call is a no-op); Stop tears them down.
    /// </summary>
    public static class ServiceHost
    {
        private static bool _started;

        /// <summary>One-time setup.</summary>
        public static void Init()
        {
            Faces.Init();
        }

        /// <summary>Start always-on per-session services. No-op if already running.</summary>
        public static void Start()
        {
            if (_started) return;
            // Set before the services start, so a Start that throws partway still lets Stop tear
            // down.
            _started = true;

            Faces.Start();
            History.Start();
        }

        /// <summary>Stop everything Start brought up. No-op when never started.</summary>
        public static void Stop()
        {
            if (!_started) return;
            _started = false;

            // Teardown runs in reverse order of Start.
            History.Stop();
            Faces.Stop();
        }
    }
}
