using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core
{
    /// <summary>
    /// These attributes tie each cached list to the item types it is read from, so changes to those
    /// types can invalidate the cached entries.
    /// </summary>
    [CacheDependency(CacheSegmentType.Metadata, typeof(IndexedConfigurationList), nameof(IndexedConfigurationList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(CrawlerInfoList), nameof(CrawlerInfoList.GetItemTypeDependencies))]
    internal class CacheEnterpriseSearch : ICacheEnterpriseSearch
    {
        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IDatabase _database;

        public CacheEnterpriseSearch(ICache cache, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase database)
        {
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _database = database;
        }

        /// <summary>
        /// The crawler list has one fixed key, so all callers share a single cached instance until
        /// it is invalidated.
        /// </summary>
        public CrawlerInfoList GetCrawlerInfoList()
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(CrawlerInfoList.GetKey(), (System.Collections.ArrayList key) =>
            {
                return CrawlerInfoList.GetInstance(_database.InnDatabase);
            });
        }

        public IndexedConfigurationList GetIndexedConfigurations()
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(IndexedConfigurationList.GetKey(), (System.Collections.ArrayList key) =>
            {
                // Builds the list only on a cache miss; the key carries no user data, so the
                // result is shared across users.
                return IndexedConfigurationList.GetInstance(_database.InnDatabase, _cacheItemType, _cacheProperties);
            });
        }
    }
}
