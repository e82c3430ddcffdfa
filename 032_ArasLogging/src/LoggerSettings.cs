using System.Collections.Generic;

namespace Aras.Logging
{
    /// <summary>
    /// Immutable debug log options read from the server operating parameters.
    /// </summary>
    public sealed class LoggerSettings
    {
        public bool IsEnabled { get; }
        /// <summary>
        /// Folder of the debug log files.
        /// </summary>
        public string Location { get; }
        public bool IsPretty { get; }
        /// <summary>
        /// Size limit of one log file; zero or less starts a new file at every setup.
        /// </summary>
        public int Limit { get; }
        public bool IsCpuPerformanceLoggingEnabled { get; }
        /// <summary>
        /// Reasons that are logged; null logs every reason.
        /// </summary>
        public IReadOnlyCollection<string> ReasonsFilter { get; }

        public LoggerSettings(bool isEnabled, string location, bool isPretty, int limit, bool isCpuPerformanceLoggingEnabled, string[] reasonsFilter)
        {
            IsEnabled = isEnabled;
            Location = location;
            IsPretty = isPretty;
            Limit = limit;
            IsCpuPerformanceLoggingEnabled = isCpuPerformanceLoggingEnabled;
            ReasonsFilter = reasonsFilter;
        }
    }
}
