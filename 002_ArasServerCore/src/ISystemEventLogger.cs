/*
 * Writes a system log record keyed by an event type string.
 */
namespace Aras.Server.Core
{
    internal interface ISystemEventLogger
    {
        void CreateSystemLogRecord(string eventType,
          string methodName, string loginName, string comment);
    }
}
