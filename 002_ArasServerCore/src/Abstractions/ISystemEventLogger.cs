namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Writes system event log records.
    /// </summary>
    public interface ISystemEventLogger
    {
        /// <summary>
        /// The event type is the name of the system event, exactly as written.
        /// </summary>
        void CreateSystemLogRecord(string eventType, string methodName, string loginName, string comment);
    }
}
