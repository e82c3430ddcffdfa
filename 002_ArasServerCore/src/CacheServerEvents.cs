/*
 * Returns the ServerEventsList for an item type id from the cache, keyed by
 * ServerEventsList.GetKey. The factory lambda ignores its argument and loads the list from the
 * inner database.
 */
using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(ServerEventsList), "GetItemTypeDependencies")]
internal class CacheServerEvents : ICacheServerEvents
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheServerEvents(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public ServerEventsList GetServerEvents(string itemTypeId)
  {
    return _cache.CacheDriver(ServerEventsList.GetKey(itemTypeId), list => ServerEventsList.GetInstance(itemTypeId, _database.InnDatabase));
  }
}
