using System;

namespace Updater
{
    public static class LogEvent
    {
        public enum LogType
        {
            Crash,
        }

        /// <summary>
        /// An error entry in the Updater's log.
        /// </summary>
        public static void WriteEvent(LogType type, string source, Exception exception)
        {
            UpdaterCore.Instance.LogError(string.Format("{0} in {1}", type, source), exception.ToString());
        }
    }
}
