/*
 * Turns operating parameters from the server configuration into logger settings: the debug flag,
 * prefix, pretty-print flag, size limit, CPU performance logging and an optional reason filter.
 * Each setting has its own default when the parameter is absent.
 */
using Aras.Logging;

namespace Aras.Server.Core
{
    internal static class LoggerSettingsHelper
    {
        public static LoggerSettings CreateSettings(IInnovatorServerConfig serverConfig)
        {
            var debugLogFlag = VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_flag", "false"));
            var judgeLogPrefix = VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_prefix", string.Empty));
            var judgeLogPretty = VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_pretty", "false"));
            // The limit keeps its raw value with a default of "-1" and is converted to an integer
            // only when the settings are built.
            var debugLogLimit = serverConfig.GetOperatingParameter("debug_log_limit", "-1");
            var debugLogReasons = VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("debug_log_reasons_filter", null));
            var performanceLogging = VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("performance_logging", string.Empty));

            // Flags are true only for "true" in any letter case, so "1" or "yes" count as false,
            // and performance logging needs the value "cpu". The reason filter is split on '|', so
            // "a|b" gives two entries, and a null filter stays null.
            return new LoggerSettings(
                string.Equals(debugLogFlag, "true", System.StringComparison.OrdinalIgnoreCase),
                judgeLogPrefix,
                string.Equals(judgeLogPretty, "true", System.StringComparison.OrdinalIgnoreCase),
                VisualBasic.CompilerServices.Conversions.ToInteger(debugLogLimit),
                string.Equals(performanceLogging, "cpu", System.StringComparison.OrdinalIgnoreCase),
                debugLogReasons?.Split('|')
                );
        }
    }
}
