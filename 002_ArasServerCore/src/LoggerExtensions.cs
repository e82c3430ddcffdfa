/*
 * Gives loggers an UnhandledException helper that logs at Error level with event id 1, through a
 * message template that LoggerMessage.Define builds once.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal static class LoggerExtensions
{
    private static readonly Action<Microsoft.Extensions.Logging.ILogger, string, Exception?> UnhandledExceptionAction =
        LoggerMessage.Define<string>(LogLevel.Error, new EventId(1, nameof(UnhandledException)),
            "UnhandledException: {Message}");

    public static void UnhandledException(this Microsoft.Extensions.Logging.ILogger logger, Exception exception, string message)
    {
        UnhandledExceptionAction(logger, message, exception);
    }
}
