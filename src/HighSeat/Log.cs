using BepInEx.Logging;

namespace HighSeat
{
    /// <summary>
    /// The plug-in's log, reachable as HighSeat.Log and as a bare Log from inside the namespace.
    /// </summary>
    static class Log
    {
        internal static ManualLogSource Source;

        public static void LogInfo(string text) => Source?.LogInfo(text);
        public static void LogWarning(string text) => Source?.LogWarning(text);
        public static void LogError(string text) => Source?.LogError(text);
        public static void LogDebug(string text) => Source?.LogDebug(text);
    }
}
