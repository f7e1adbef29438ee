/*
 * Writes log text at Info level through one shared NLog logger named after this class.
 */
using NLog;

namespace Manager.LogHandlers
{
    public static class LogHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void Log(string content, bool telegram = false)
        {
            logger.Info(content);
        }
    }
}
