/*
 * Filters messages by level before passing them to the plugin's logger; each wrapper writes only
 * when its level passes the shared threshold check.
 */
namespace RankedPeak
{
    internal static class RankedLog
    {
        public static void Error(string message)
        {
            if (Enabled(RankedLogLevel.Error))
                Plugin.Log.LogError(message);
        }

        public static void Warning(string message)
        {
            if (Enabled(RankedLogLevel.Warning))
                Plugin.Log.LogWarning(message);
        }

        public static void Info(string message)
        {
            if (Enabled(RankedLogLevel.Info))
                Plugin.Log.LogInfo(message);
        }

        public static void Debug(string message)
        {
            if (Enabled(RankedLogLevel.Debug))
                Plugin.Log.LogDebug(message);
        }

        /// <summary>
        /// A message passes when its level is at or below the configured value; when no setting
        /// object exists, the threshold falls back to Info.
        /// </summary>
        private static bool Enabled(RankedLogLevel level) => level <= (Plugin.LogLevel?.Value ?? RankedLogLevel.Info);
    }
}
