/*
 * Declares source-generated `ILogger` extension methods for database logging. They cover a trace
 * of each SQL request with its duration, an informational entry for transient SQL errors, and an
 * error entry carrying the message, stack trace and SQL text.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Aras.Server.Core.DBClasses.LoggerExtensions
{
    internal static partial class LoggerExtension
    {
        [LoggerMessage(
        EventId = 0,
        Level = LogLevel.Trace,
        Message = "DbRequest Sql: {Sql}; Duration: {Duration}")]
        internal static partial void DbRequestTrace(this Microsoft.Extensions.Logging.ILogger logger, string sql, long? duration);

        [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Information,
        Message = "Transient SQL error: {ex}; Errors: {errors}; Time: {timeSpan}")]
        internal static partial void TransientSqlInfo(this Microsoft.Extensions.Logging.ILogger logger, Exception ex, string errors, TimeSpan timeSpan);

        /// <summary>
        /// Placeholders bind to parameters by name, not position, so `sql` fills `{sql}` even
        /// though it is the last argument.
        /// </summary>
        [LoggerMessage(
        EventId = 4,
        Level = LogLevel.Error,
        Message = "DbRequest Sql: {sql}; Exception: {message}; StackTrace: {stackTrace}")]
        internal static partial void DbRequestFailed(this Microsoft.Extensions.Logging.ILogger logger, string message, string stackTrace, string sql);
    }
}
