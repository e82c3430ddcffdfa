/*
 * Writes a system log record for a descriptor and event type, with method name, login name and
 * comment.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface ISystemEventLog
    {
        void CreateSystemLogRecord(
            SystemEventLogDescriptor descriptor,
            EventSpecificData eventType,
            string methodName,
            string loginName,
            string comment);
    }
}
