using MelonLoader;
using System;
using System.Collections.Generic;

namespace TheRegulars.Engine;

/// <summary>
/// The one channel for the mod's own messages, written under the mod's name. Logging never
/// throws into the caller.
/// </summary>
internal static class Log
{
    private static MelonLogger.Instance? _logger;
    /// <summary>
    /// The logger is created on first use.
    /// </summary>
    private static MelonLogger.Instance Logger => _logger ??= new MelonLogger.Instance("TheRegulars");

    public static void Info(string message) { try { Logger.Msg(message); } catch { /* never break the game over logging */ } }
    public static void Warn(string message) { try { Logger.Warning(message); } catch { } }
    /// <summary>
    /// Without an exception, only the message is written.
    /// </summary>
    public static void Error(string message, Exception? ex) { try { if (ex != null) Logger.Error(message, ex); else Logger.Error(message); } catch { } }

    /// <summary>
    /// For repeating checks that are known to come out the same way (each key is only logged once
    /// per run, otherwise it would fill up the log).
    /// </summary>
    private static readonly HashSet<string> OnceKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are logged separately. A key is
    /// recorded even if its message fails to log.
    /// </summary>
    public static void InfoOnce(string key, string message) { if (OnceKeys.Add(key)) Info(message); }
    public static void WarnOnce(string key, string message) { if (OnceKeys.Add(key)) Warn(message); }
}
