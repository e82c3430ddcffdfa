using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core
{
    /// <summary>
    /// Cached server events of item types.
    /// </summary>
    internal interface ICacheServerEvents
    {
        ServerEventsList GetServerEvents(string itemTypeId);
    }
}
