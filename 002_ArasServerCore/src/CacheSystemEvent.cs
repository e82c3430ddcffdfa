/*
 * Returns the cached SystemEventHandlersList for a system event. The event type's string form both
 * derives the cache key and is passed to the factory, which loads the handlers from the inner
 * database.
 */
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(SystemEventHandlersList), "GetItemTypeDependencies")]
internal class CacheSystemEvent : ICacheSystemEvent
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheSystemEvent(ICache cache, IDatabase database)
  {
    this._cache = cache;
    this._database = database;
  }

  public SystemEventHandlersList GetSystemEventHandlers(SystemEvent systemEvent)
  {
    return this._cache.CacheDriver(SystemEventHandlersList.GetKey(systemEvent.EventType.ToString()),
      key => SystemEventHandlersList.GetInstance(Conversions.ToString(systemEvent.EventType.ToString()), this._database.InnDatabase));
  }
}
