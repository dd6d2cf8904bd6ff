using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace TheRegulars.Phone
{
    /// <summary>
    /// Structured, rate-limited logging for phone app code.
    /// </summary>
    internal static class AppLog
    {
        /// <summary>
        /// Seconds of real time, unaffected by pause.
        /// </summary>
        private const float SummaryInterval = 60f;

        private sealed class ErrorState
        {
            internal int Suppressed;
            internal float NextSummaryAt;
        }

        /// <summary>
        /// Entries are never removed, so this holds one entry per distinct key for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, ErrorState> Errors = new Dictionary<string, ErrorState>(StringComparer.Ordinal);

        /// <summary>One prefixed info message - the phone's normal lifecycle chatter.</summary>
        internal static void Info(string message) => MelonLogger.Msg("[Phone] " + message);

        /// <summary>A named problem that is handled but should not be silent.</summary>
        internal static void Warn(string message) => MelonLogger.Warning("[Phone] " + message);

        /// <summary>
        /// An unexpected, swallowed exception. The first occurrence per key logs in full;
        /// repeats of the same key are counted and summarised at most once a minute so a hot
        /// path failing at frame rate cannot flood the log.
        /// </summary>
        internal static void Error(string key, Exception ex)
        {
            float now = SafeNow();
            if (!Errors.TryGetValue(key, out ErrorState state))
            {
                // The first failure logs the full exception, stack included, and opens the first
                // summary window.
                Errors[key] = new ErrorState { NextSummaryAt = now + SummaryInterval };
                MelonLogger.Error("[Phone] " + key + " failed: " + ex);
                return;
            }

            state.Suppressed++;
            // First failure at 10 s, repeats at 20, 30 and 75 s: the repeat at 75 s logs a count
            // of 3 and sets the next window to 135 s.
            if (now >= state.NextSummaryAt)
            {
                MelonLogger.Error($"[Phone] {key} failed {state.Suppressed} more time(s) in the last minute. Latest: {ex.GetType().Name}: {ex.Message}");
                state.Suppressed = 0;
                state.NextSummaryAt = now + SummaryInterval;
            }
        }

        /// <summary>Guard a region so an exception can't escape into the UI framework.</summary>
        internal static bool Guard(string key, Action action)
        {
            // False tells the caller the action failed; the exception itself is logged by Error.
            try { action(); return true; }
            catch (Exception ex) { Error(key, ex); return false; }
        }

        private static float SafeNow()
        {
            try { return Time.realtimeSinceStartup; }
            catch { return 0f; }
        }
    }
}
