/*
 * Defines the server cache contract. The CacheDriver methods look up one or many keys and call the
 * supplied delegate to produce values, and CacheDriverNotNull is the single-key variant named for
 * a non-null result. The other members reach the per-segment database caches and their
 * invalidation brokers, clear or roll back all server caches, drop cached items by item type and
 * id, and add cache messages to a response document.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using Aras.IOME;

namespace Aras.Server.Core
{
    public delegate T GetCacheableValueForCache<T>(ArrayList key) where T : ICacheable;
    /// <summary>
    /// The batch delegate takes a set of keys and returns the values it produced, keyed by the same
    /// ArrayList keys.
    /// </summary>
    public delegate IDictionary<ArrayList, T> GetCacheableValuesForCache<T>(IEnumerable<ArrayList> keysMissingInCache) where T : ICacheable;

    internal interface IBaseCache
    {
        T CacheDriver<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable;
        T CacheDriverNotNull<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable;
        IDictionary<ArrayList, T> CacheDriver<T>(IEnumerable<ArrayList> keys, GetCacheableValuesForCache<T> fcn) where T : ICacheable;
        ItemCache GetDatabaseCache(CacheSegmentType cacheSegmentType);
        ICacheInvalidationBroker GetDatabaseCacheInvalidationBroker(CacheSegmentType cacheSegmentType);
        void ClearAllServerCaches();
        void RollBackAllServerCaches();
        void ClearCachedItemById(string itemTypeName, string id);
        void ClearCachedItemById(string itemTypeName, string id, string comment);
        void ClearCachedItem(string itemTypeName, IReadOnlyCollection<string> idList, IReadOnlyCollection<string> affectedPolymorphics);
        void AddCacheMessage(XmlDocument responseDom);
    }
}
