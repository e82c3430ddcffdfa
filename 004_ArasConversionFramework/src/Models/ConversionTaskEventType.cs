namespace Aras.ConversionFramework.Models
{
    /// <summary>
    ///     When a handler of a conversion task runs (the event_type of a ConversionTaskEventHandler).
    /// </summary>
    public enum ConversionTaskEventType
    {
        /// <summary>
        ///     The conversion itself is done by a server method; its name is the handler's user data.
        /// </summary>
        CompleteEvent,

        /// <summary>
        ///     The task is served by an internal method of the server; its name is the handler's user
        ///     data.
        /// </summary>
        InternalMethod
    }
}
