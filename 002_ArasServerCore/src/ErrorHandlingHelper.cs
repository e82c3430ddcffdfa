/*
 * Returns the application-wide logger, unhandled-error handler and telemetry. Each falls back to a
 * null-object instance when the global has not been set yet, so callers get an object they can
 * call.
 */
using Aras.Diagnostics.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aras.Server.Core
{
    internal static class ErrorHandlingHelper
    {
        public static Microsoft.Extensions.Logging.ILogger GetLogger()
            => InnovatorGlobal.Logger ?? NullLogger.Instance;

        public static IWebUnhandledErrorHandler GetWebUnhandledErrorHandler()
            => InnovatorGlobal.ErrorHandler ?? NullWebUnhandledErrorHandler.Instance;

        public static ITelemetry GetTelemetry()
            => InnovatorGlobal.Telemetry ?? NullTelemetry.Instance;
    }
}
