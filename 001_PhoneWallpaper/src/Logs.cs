/*
 * Prints log messages through PhoneWallpaper.LogsInstance and holds back repeats. Each of the five
 * LogType values has its own set of recently printed messages. A message already in its set is
 * dropped, and a background task removes it after the requested duration so it can print again.
 * Categories with a prefix are colored with 256-color ANSI escapes, while LogType.None prints
 * plainly with a console color. ClearAllLogs and ShutDown reset this shared state.
 */
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using System.Threading.Tasks;
using System;

namespace PhoneWallpaper;

internal static class Logs
{
    internal enum LogType
    {
        Error,
        Warning,
        Success,
        Info,
        None
    }

    private static Coroutine logCoroutine;
    /// <summary>
    /// Each set holds the messages of one category printed within their suppression window, and
    /// membership alone decides whether a repeat is shown. The sets are independent, so the same
    /// text can appear once as Info and once as Error.
    /// </summary>
    private static readonly HashSet<string> infoLogs = new();
    private static readonly HashSet<string> successLogs = new();
    private static readonly HashSet<string> warningLogs = new();
    private static readonly HashSet<string> errorLogs = new();
    private static readonly HashSet<string> loggedMessages = new();

    /// <summary>
    /// Puts the prefix in an ANSI foreground escape using prefixColor and switches to color 57 for
    /// the message. For example, ("Error", "Disk full", 1) gives "\x1b[38;5;1mError:\x1b[38;5;57m
    /// Disk full", which then passes through EndsWithPeriod before printing.
    /// </summary>
    internal static void ColoredLog(string prefix, string message, int prefixColor = 51)
    {
        PhoneWallpaper.LogsInstance.Msg($"\x1b[38;5;{prefixColor}m{prefix}:\x1b[38;5;57m {message}".EndsWithPeriod());
    }

    internal static void LogSuccess(string message, float duration = 5f)
    {
        Log(LogType.Success, message, duration);
    }

    internal static void LogInfo(string message, float duration = 5f)
    {
        Log(LogType.Info, message, duration);
    }

    internal static void LogWarning(string message, float duration = 5f)
    {
        Log(LogType.Warning, message, duration);
    }

    internal static void LogError(string message, float duration = 5f)
    {
        Log(LogType.Error, message, duration);
    }

    /// <summary>
    /// Only the None case uses color, because each category path picks its own prefix color. A
    /// LogType value outside the five named ones, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static void Log(LogType type, string message, float duration = 5f, ConsoleColor color = ConsoleColor.White)
    {
        switch (type)
        {
            case LogType.Error:
                LogOnceError(message, duration);
                break;
            case LogType.Warning:
                LogOnceWarning(message, duration);
                break;
            case LogType.Success:
                LogOnceSuccess(message, duration);
                break;
            case LogType.Info:
                LogOnceInfo(message, duration);
                break;
            case LogType.None:
                LogOnce(color, message, duration);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    private static void LogOnceInfo(string message, float delaySeconds)
    {
        // HashSet.Add returns false when the text is already present, so the same message logged
        // again before its removal fires is dropped without output.
        if (!infoLogs.Add(message)) return;
        ColoredLog("Info", message);
        // The returned task is not awaited, so this method returns right after printing and the
        // removal finishes later on its own.
        RemoveInfoAfterDelay(message, delaySeconds);
    }

    private static async Task RemoveInfoAfterDelay(string message, float delaySeconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(SetMaxTime(delaySeconds)));
        infoLogs.Remove(message);
    }

    private static void LogOnceSuccess(string message, float delaySeconds)
    {
        if (!successLogs.Add(message)) return;
        ColoredLog("Success", message, 40);
        RemoveSuccessAfterDelay(message, delaySeconds);
    }

    private static async Task RemoveSuccessAfterDelay(string message, float delaySeconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(SetMaxTime(delaySeconds)));
        successLogs.Remove(message);
    }

    private static void LogOnceWarning(string message, float delaySeconds)
    {
        if (!warningLogs.Add(message)) return;
        ColoredLog("Warning", message, 226);
        RemoveWarningAfterDelay(message, delaySeconds);
    }

    private static async Task RemoveWarningAfterDelay(string message, float delaySeconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(SetMaxTime(delaySeconds)));
        warningLogs.Remove(message);
    }

    private static void LogOnceError(string message, float delaySeconds)
    {
        if (!errorLogs.Add(message)) return;
        ColoredLog("Error", message, 1);
        RemoveErrorAfterDelay(message, delaySeconds);
    }

    private static async Task RemoveErrorAfterDelay(string message, float delaySeconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(SetMaxTime(delaySeconds)));
        errorLogs.Remove(message);
    }

    private static void LogOnce(ConsoleColor color, string message, float delaySeconds)
    {
        if (!loggedMessages.Add(message)) return;
        PhoneWallpaper.LogsInstance.Msg(color, message);
        RemoveAfterDelay(loggedMessages, message, delaySeconds);
    }

    private static async Task RemoveAfterDelay(HashSet<string> logSet, string message, float delaySeconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(SetMaxTime(delaySeconds)));
        logSet.Remove(message);
    }

    /// <summary>
    /// Acts as a lower bound despite its name: 5 stays 5, while 0 or -3 become 0.1. This also keeps
    /// Task.Delay from getting a negative span, which it rejects.
    /// </summary>
    private static float SetMaxTime(float time)
    {
        return Math.Max(time, 0.1f);
    }

    /// <summary>
    /// Lets every message print again at once. Removal tasks already pending are not cancelled and
    /// still run later.
    /// </summary>
    internal static void ClearAllLogs()
    {
        infoLogs.Clear();
        successLogs.Clear();
        warningLogs.Clear();
        errorLogs.Clear();
        loggedMessages.Clear();
    }

    /// <summary>
    /// Clears the suppression sets first. It then stops logCoroutine only when it is set and nulls
    /// it, so a second call does nothing further.
    /// </summary>
    internal static void ShutDown()
    {
        ClearAllLogs();
        if (logCoroutine == null) return;
        MelonCoroutines.Stop(logCoroutine);
        logCoroutine = null;
    }
}
