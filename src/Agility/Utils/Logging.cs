/*
 * Passes the mod's debug and error messages to the plug-in's logger.
 */
namespace Agility.Utils
{
    public static class Logging
    {
        public static void LogDebug(string message) => Plugin.ALogger.LogDebug(message);
        public static void LogError(string message) => Plugin.ALogger.LogError(message);
    }
}
