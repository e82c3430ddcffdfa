namespace Aras.Logging
{
    /// <summary>
    /// Per-request debug log: events are written only after DebugLogSetup has opened a log file.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// True once DebugLogSetup has opened a log file for this logger.
        /// </summary>
        bool IsReadyToLog { get; }

        void debuglog(string reason, object msg);

        void DebugLogSetup(string name, LoggerSettings settings);
    }
}
