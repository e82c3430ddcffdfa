/*
 * Returns the WhereUsedAsDataSource entry for an item type through the cache. The factory passes
 * the full ItemTypeInfo to WhereUsedAsDataSource.GetInstance along with the inner database, the
 * error lookup and the item type and property caches, so building the entry draws on those caches.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(WhereUsedAsDataSource), "GetItemTypeDependencies")]
internal class CacheWhereUsedAsDataSource : ICacheWhereUsedAsDataSource
{
  private readonly ICache _cache;
  private readonly IDatabase _database;
  private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
  private readonly ICacheItemType _cacheItemType;
  private readonly ICacheProperties _cacheProperties;

  public CacheWhereUsedAsDataSource(ICache cache, IDatabase database, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup, ICacheItemType cacheItemType,
    ICacheProperties cacheProperties)
  {
    _cache = cache;
    _database = database;
    _errorLookup = errorLookup;
    _cacheItemType = cacheItemType;
    _cacheProperties = cacheProperties;
  }

  public WhereUsedAsDataSource GetWhereUsedAsDataSource(ItemTypeInfo itemType)
  {
    // The key comes from itemType.Id alone, so two ItemTypeInfo objects with the same id share one
    // cache entry.
    return _cache.CacheDriver(WhereUsedAsDataSource.GetKey(itemType.Id),
      key => WhereUsedAsDataSource.GetInstance(itemType, _database.InnDatabase, _errorLookup, this._cacheItemType, this._cacheProperties));
  }
}
