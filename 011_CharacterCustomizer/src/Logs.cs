/*
 * Console logging helpers: each LogType except None gets a coloured prefix label through ANSI
 * 256-colour escape codes, while None goes straight to MelonLogger with the given ConsoleColor.
 */
#region Namespaces

using System;
using MelonLoader;

#endregion

namespace CharacterCustomizer
{
    internal static class Logs
    {
        #region Logging

        internal enum LogType
        {
            Error,
            Warning,
            Success,
            Info,
            None
        }

        internal static void ColoredLog(string prefix, string message, int prefixColor = 51)
        {
            // ESC[38;5;Nm sets the foreground to palette index N, so the prefix and colon use
            // prefixColor and the message uses 57. For example, ColoredLog("Error", "x", 1) prints
            // "Error:" in colour 1, then " x" in 57.
            MelonLogger.Msg($"\u001B[38;5;{prefixColor}m{prefix}:\u001B[38;5;57m {message}");
        }

        internal static void Log(
            LogType type,
            string message,
            float duration = 5f,
            ConsoleColor color = ConsoleColor.White
        )
        {
            // duration and color are only passed on for LogType.None; the other types ignore them.
            switch (type)
            {
                case LogType.Error:
                    ColoredLog("Error", message, 1);
                    break;
                case LogType.Warning:
                    ColoredLog("Warning", message, 226);
                    break;
                case LogType.Success:
                    ColoredLog("Success", message, 40);
                    break;
                case LogType.Info:
                    ColoredLog("Info", message);
                    break;
                case LogType.None:
                    MelonLogger.Msg(color, message, duration);
                    break;
                default:
                    // Reached only by values outside the enum, such as an integer cast to LogType.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        #endregion
    }
}
