/*
 * Holds a single obsolete debug-log method that writes to the injected logger at Debug level. The
 * container supplies that logger as an ILogger<CallContext>.
 */
using System;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// Contains only Obsolete members. 
    /// </summary>
    [Obsolete("Contains only Obsolete members. Obsolete since 14.0.")]
    public class Startup : CCProxy, Aras.Server.Core.Abstractions.IStartup
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        internal Startup(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        [Obsolete("Obsolete since 14.0 or earlier. Use CallContext.Logger instead.")]
        public void debuglog(string reason, object? msg)
        {
            // XmlNode messages use the {@msg} destructuring placeholder; every other value,
            // including null, uses plain {msg}.
            _logger.LogDebug(msg is XmlNode ? "{reason}, msg: {@msg}" : "{reason}, msg: {msg}", reason, msg);
        }
    }
}
