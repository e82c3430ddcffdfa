using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core
{
    internal interface ICacheServerEvents
    {
        ServerEventsList GetServerEvents(string itemTypeId);
    }
}
