namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Writes a log record in which the event type is a plain string naming the system event.
    /// </summary>
    internal interface ISystemEventLogger
    {
        void CreateSystemLogRecord(string eventType, string methodName, string loginName, string comment);
    }
}
