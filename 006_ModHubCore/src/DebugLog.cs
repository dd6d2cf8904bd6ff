using System.Diagnostics;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModHub.Core
{
    /// <summary>
    /// Debug logging disabled. Helper kept empty so older call sites do not break.
    /// </summary>
    internal static class DebugLog
    {
        /// <summary>
        /// Every method here is a no-op, so existing callers still compile and nothing is logged.
        /// </summary>
        internal static void LogSessionStart() { }
        internal static void Update(float deltaTime) { }
        internal static void Log(string category, string message) { }
        internal static void Reset() { }
    }
}
