namespace Aras.Server.Core
{
    internal interface ICacheSystemEvent
    {
        SystemEventHandlersList GetSystemEventHandlers(SystemEvent systemEvent);
    }
}
