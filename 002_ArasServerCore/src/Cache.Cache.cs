/*
 * Exposes the cache operations by forwarding each call to IBaseCache, with one step of its own in
 * ClearCachedItem. Before forwarding, that method looks up the item type and collects the names of
 * the item types listed as its polymorphic sources, so entries that depend on those are
 * invalidated too. ClearCachedItemById goes through this method rather than the base one, so
 * single-id clears include those names as well.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Veracode;
using Aras.IOME;

namespace Aras.Server.Core;

internal class Cache : ICache
{
    private readonly IBaseCache _baseCache;
    private readonly ICacheItemType _cacheItemType;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public Cache(IBaseCache baseCache, ICacheItemType cacheItemType, ILogger<Cache> logger, ICacheDependencies cacheDependencies)
    {
        _baseCache = baseCache;
        _cacheItemType = cacheItemType;
        _logger = logger;

        Dependencies = cacheDependencies;
    }

    public ICacheDependencies Dependencies { get; }

    public void AddCacheMessage(XmlDocument responseDom)
    {
        _baseCache.AddCacheMessage(responseDom);
    }

    public T CacheDriver<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable
    {
        return _baseCache.CacheDriver(key, fcn);
    }

    public IDictionary<ArrayList, T> CacheDriver<T>(IEnumerable<ArrayList> keys, GetCacheableValuesForCache<T> fcn) where T : ICacheable
    {
        return _baseCache.CacheDriver(keys, fcn);
    }

    public T CacheDriverNotNull<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable
    {
        return _baseCache.CacheDriverNotNull(key, fcn);
    }

    public void ClearAllServerCaches()
    {
        _baseCache.ClearAllServerCaches();
    }

    /// <summary>
    /// Example: clearing Part, whose MorphaeSourceIds hold one id that resolves to item type P,
    /// forwards affectedPolymorphics [P]. The list stays empty for a null or empty name or for one
    /// of the excluded names.
    /// </summary>
    public void ClearCachedItem(string itemTypeName, IReadOnlyCollection<string> idList)
    {
        var affectedPolymorphics = new List<string>();
        // These names skip the item type lookup. UserInfo is excluded here, yet BaseCache still
        // records its ids for the cache message.
        if(!string.IsNullOrEmpty(itemTypeName)
            && itemTypeName != "ActiveUser"
            && itemTypeName != "ObjectInfo"
            && itemTypeName != "UserInfo"
            && itemTypeName != "FunctionProtectionToken"
            && itemTypeName != "IdentityListInfo")
        {
            var itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);

            foreach(var polymorphic_See_Also in itemType.MorphaeSourceIds)
            {
                var source = _cacheItemType.GetItemType(CriteriaType.Id, polymorphic_See_Also);
                affectedPolymorphics.Add(source.Name);
            }
        }

        _baseCache.ClearCachedItem(itemTypeName, idList, affectedPolymorphics.AsReadOnly());
    }

    public void ClearCachedItemById(string itemTypeName, string id)
    {
        ClearCachedItemById(itemTypeName, id, null);
    }

    /// <summary>
    /// Same checks as the base version, except that the comment and id are sanitized before
    /// logging.
    /// </summary>
    public void ClearCachedItemById(string itemTypeName, string id, string comment)
    {
        if (string.IsNullOrEmpty(itemTypeName))
        {
            throw new ArgumentNullException(nameof(itemTypeName));
        }
        if(comment == null)
        {
            comment = $"ClearCachedItem: {itemTypeName}";
        }

        _logger.LogDebug("comment: {Comment}, id: {Id}", comment.SanitizeString(), id.SanitizeString());
        ClearCachedItem(itemTypeName, new[] { id });
    }

    public ItemCache GetDatabaseCache(CacheSegmentType cacheSegmentType)
    {
        return _baseCache.GetDatabaseCache(cacheSegmentType);
    }

    public ICacheInvalidationBroker GetDatabaseCacheInvalidationBroker(CacheSegmentType cacheSegmentType)
    {
        return _baseCache.GetDatabaseCacheInvalidationBroker(cacheSegmentType);
    }

    public void RollBackAllServerCaches()
    {
        _baseCache.RollBackAllServerCaches();
    }
}
