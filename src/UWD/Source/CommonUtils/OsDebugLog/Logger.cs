using System;
using System.Diagnostics;

namespace CommonUtils.OsDebugLog
{
    public enum LogLevel
    {
        Error
    }

    // Writes to the OS debug log through System.Diagnostics.Trace, whose default
    // listener is the debugger output on Windows.
    public class Logger
    {
        /// <summary>
        /// Lazy defaults to thread-safe creation, so only one Logger is ever built.
        /// </summary>
        private static readonly Lazy<Logger> m_lazyInstance =
            new Lazy<Logger>(() => new Logger());

        public static Logger Instance
        {
            get { return m_lazyInstance.Value; }
        }

        Logger()
        {
        }

        public void Log(LogLevel level, string message)
        {
            // The level name is the Trace category, so listeners write lines like "Error:
            // message".
            Trace.WriteLine(message, level.ToString());
        }
    }
}
