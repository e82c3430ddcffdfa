/*
 * Writes system log records by passing the event type, method name, login name and comment
 * unchanged to the internal logger.
 */
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class SystemEventLogger : ISystemEventLogger
    {
        private readonly Aras.Server.Core.Abstractions.Internal.ISystemEventLogger _systemEventLogger;

        internal SystemEventLogger(Aras.Server.Core.Abstractions.Internal.ISystemEventLogger systemEventLogger)
        {
            _systemEventLogger = systemEventLogger;
        }

        /// <inheritdoc />
        public void CreateSystemLogRecord(string eventType, string methodName, string loginName, string comment)
        {
            _systemEventLogger.CreateSystemLogRecord(eventType, methodName, loginName, comment);
        }
    }
}
