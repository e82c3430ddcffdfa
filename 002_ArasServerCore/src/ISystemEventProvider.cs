/*
 * Indexes system events by their EventSpecificData event type value.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface ISystemEventProvider
    {
        ISystemEvent this[EventSpecificData eventType] { get; }
    }
}
