using MelonLoader;
using PoliceResponseOverhaul.Config;

namespace PoliceResponseOverhaul.Helpers;

public static class LoggerExtensions
{
    /// <summary>Writes a message; a debug-only message is written only while DebugLogging is on.</summary>
    public static void Debug(this MelonLogger.Instance logger, string message, bool debugOnly)
    {
        if (debugOnly && ModConfig.DebugLogging?.Value != true) return;
        logger.Msg(message);
    }
}
