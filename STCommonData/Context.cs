namespace STCommonData.Context
{
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// Severity of a log line; the names that mean the same level share its value.
    /// </summary>
    public enum LogLevel
    {
        SKIP = 0,
        Verbose = 1,
        Debug = 2,
        DEBUG = Debug,
        Info = 3,
        INFORM = Info,
        Information = Info,
        Warning = 4,
        WARNING = Warning,
        Error = 5,
        Critical = 6,
        Fatal = 7
    }

    /// <summary>
    /// Writes the host's log lines to the trace listeners.
    /// </summary>
    public class LogManager
    {
        public void WriteLog(string message, LogLevel level)
        {
            Trace.WriteLine(level + ": " + message);
        }
    }

    /// <summary>
    /// The host's shared context: the settings it fills for the modules and its log.
    /// </summary>
    public sealed class WorkContext
    {
        private static readonly WorkContext instance = new WorkContext();

        private WorkContext()
        {
            ContextSettings = new Dictionary<string, string>();
            LogMgr = new LogManager();
        }

        public static WorkContext Instance
        {
            get { return instance; }
        }

        public Dictionary<string, string> ContextSettings { get; private set; }

        public LogManager LogMgr { get; private set; }
    }
}
