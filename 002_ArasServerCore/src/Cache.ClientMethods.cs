/*
 * Serves client method metadata, either one entry per id or the whole list, through the cache's
 * read-through driver. On a miss each loader ignores the key list it is passed and reads from the
 * database. The attributes pair both cached types with the Metadata segment.
 */
#nullable enable


namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(ClientMethodInfo), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ClientMethodsList), "GetItemTypeDependencies")]
internal class CacheClientMethods : ICacheClientMethods
{
    private readonly ICache _cache;
    private readonly IDatabase _database;

    public CacheClientMethods(ICache cache, IDatabase database)
    {
        _cache = cache;
        _database = database;
    }

    public ClientMethodInfo GetClientMethod(string id)
        => _cache.CacheDriver(ClientMethodInfo.GetKey(id),
            list => ClientMethodInfo.GetInstance(id, _database.InnDatabase));

    public ClientMethodsList GetClientMethods()
        => _cache.CacheDriver(ClientMethodsList.GetKey(),
            list => ClientMethodsList.GetInstance(_database.InnDatabase));
}
