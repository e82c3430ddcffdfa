using Aras.Diagnostics.Web;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// Supplies the logger and the web unhandled-error handler.
    /// </summary>
    internal interface IErrorHandlingFactory
    {
        ILogger GetLogger();

        IWebUnhandledErrorHandler GetWebUnhandledErrorHandler();
    }
}
