/*
 * Holds the debug log options, read once from server operating parameters; CreateSettings maps
 * each parameter, and an instance cannot change afterwards.
 */
using System;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    internal sealed class LoggerSettings
    {
        public bool IsEnabled { get; }
        public string Location { get; }
        public bool IsPretty { get; }
        public int Limit { get; }
        public bool IsCpuPerformanceLoggingEnabled { get; }

        public LoggerSettings(bool isEnabled, string location, bool isPretty, int limit, bool isCpuPerformanceLoggingEnabled)
        {
            IsEnabled = isEnabled;
            Location = location;
            IsPretty = isPretty;
            Limit = limit;
            IsCpuPerformanceLoggingEnabled = isCpuPerformanceLoggingEnabled;
        }

        public static LoggerSettings CreateSettings(IInnovatorServerConfig serverConfig)
        {
            var logFlag = Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_flag", "false"));
            // Only this flag is compared case-insensitively, so TRUE also enables logging.
            bool isEnabled = string.Equals(logFlag, "true", StringComparison.OrdinalIgnoreCase);
            // The empty default leaves Location empty, which keeps DebugLogSetup from starting the
            // log.
            string logLocation = Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_prefix", string.Empty));

            // Ordinal comparison: only lowercase true turns on indented output.
            var isPretty = string.Equals(
                Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_pretty", "false")),
                "true",
                StringComparison.Ordinal);

            // The default -1 disables the size limit; positive values count 2 KiB units in Logger.
            var debugLogLimit = Conversions.ToInteger(serverConfig.GetOperatingParameter("debug_log_limit", "-1"));

            var performanceLogging = Conversions.ToString(serverConfig.GetOperatingParameter("performance_logging", string.Empty));
            // Only the exact value cpu adds CPU timings to events.
            var isCpuPerformanceLoggingEnabled = string.Equals(performanceLogging, "cpu", StringComparison.Ordinal);

            return new LoggerSettings(isEnabled, logLocation, isPretty, debugLogLimit, isCpuPerformanceLoggingEnabled);
        }
    }
}
