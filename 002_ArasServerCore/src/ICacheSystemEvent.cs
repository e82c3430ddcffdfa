namespace Aras.Server.Core
{
    /// <summary>
    /// Cached handlers of system events.
    /// </summary>
    internal interface ICacheSystemEvent
    {
        SystemEventHandlersList GetSystemEventHandlers(SystemEvent systemEvent);
    }
}
