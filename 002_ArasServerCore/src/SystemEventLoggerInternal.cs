/*
 * Logs a system event that is named by a string: it parses the name into EventSpecificData,
 * fetches the matching event object from the provider and lets that object write the record with
 * the given method, login and comment.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SystemEventLoggerInternal : ISystemEventLogger
    {
        private readonly ISystemEventProvider _systemEventProvider;

        public SystemEventLoggerInternal(ISystemEventProvider systemEventProvider)
        {
            _systemEventProvider = systemEventProvider;
        }

        public void CreateSystemLogRecord(string eventType, string methodName, string loginName, string comment)
        {
            // Enum.Parse here is case-sensitive and throws ArgumentException for a name that is
            // not a member of EventSpecificData.
            var eventSpecificData = System.Enum.Parse<EventSpecificData>(eventType);
            var systemEvent = _systemEventProvider[eventSpecificData];
            systemEvent.CreateSystemLogRecord(methodName, loginName, comment);
        }
    }
}
