/*
 * Declares a factory for a Microsoft.Extensions.Logging logger and a web unhandled-error handler.
 */
using Aras.Diagnostics.Web;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal interface IErrorHandlingFactory
    {
        Microsoft.Extensions.Logging.ILogger GetLogger();

        IWebUnhandledErrorHandler GetWebUnhandledErrorHandler();
    }
}
