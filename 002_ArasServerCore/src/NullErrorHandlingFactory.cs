/*
 * A null error-handling factory that hands out the shared no-op logger and the shared no-op
 * unhandled-error handler instance.
 */
using Aras.Diagnostics.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aras.Server.Core
{
    internal class NullErrorHandlingFactory : IErrorHandlingFactory
    {
        public Microsoft.Extensions.Logging.ILogger GetLogger()
        {
            return NullLogger.Instance;
        }

        public IWebUnhandledErrorHandler GetWebUnhandledErrorHandler()
        {
            return Aras.Diagnostics.Web.NullWebUnhandledErrorHandler.Instance;
        }
    }
}
