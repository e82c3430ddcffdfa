/*
 * Wraps per-segment item caches with read-through lookup, tracks what this instance adds or marks
 * as modified, and drives invalidation. Each CacheDriver variant does the same first steps: it
 * resolves the segment from the value's type, appends the session language code to the key, and on
 * a miss calls the loader and stores the result through AddCacheItem, which also records the key
 * in _keysAdded. RollBackAllServerCaches later removes exactly those keys. ClearCachedItem
 * collects changed ids into _idsModified and asks each dependent segment's broker to drop them,
 * and AddCacheMessage reports those ids in a SOAP response.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Extensions.Primitives;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml.XPath;
using Aras.Veracode;
using Aras.IOME;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(ContentTypeInfo), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ContentTypeList), "GetItemTypeDependencies")]
internal class BaseCache : IBaseCache
{
    private readonly ICacheManager _cacheManager;
    private readonly IInnovatorServerConfig _serverConfig;
    private readonly ISessionI18nProvider _sessionI18NProvider;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly ICacheDependencies _dependencies;

    /// <summary>
    /// Keys this instance stored, with their segment, so they can be rolled back. ArrayList does
    /// not override Equals, so keys match by reference and not by contents, and adding the same
    /// ArrayList instance twice makes Dictionary.Add throw.
    /// </summary>
    protected readonly Dictionary<ArrayList, CacheSegmentType> _keysAdded = new Dictionary<ArrayList, CacheSegmentType>();
    /// <summary>
    /// Ids reported through ClearCachedItem. It is a set, so a repeated id appears once in the
    /// cache message.
    /// </summary>
    private readonly HashSet<string> _idsModified = new HashSet<string>();

    public BaseCache(ICacheManager cacheManager, IInnovatorServerConfig serverConfig, ISessionI18nProvider sessionI18NProvider, ILogger<BaseCache> logger, ICacheDependencies cacheDependencies)
    {
        _cacheManager = cacheManager;
        _serverConfig = serverConfig;
        _sessionI18NProvider = sessionI18NProvider;
        _logger = logger;
        _dependencies = cacheDependencies;
    }

    public ItemCache GetDatabaseCache(CacheSegmentType cacheSegmentType)
    {
        return _cacheManager.GetCacheSegment(cacheSegmentType);
    }

    /// <summary>
    /// The key list is changed in place by adding the language code, so the caller's ArrayList is
    /// the same object that is later stored and tracked. On a miss the loader result goes to
    /// AddCacheItem without a null check, unlike CacheDriverNotNull.
    /// </summary>
    public T CacheDriver<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable
    {
        var segmentType = GetCacheSegmentType<T>();
        var databaseCache = GetDatabaseCache(segmentType);

        CacheHelper.AddLangCd2Keys(key, _sessionI18NProvider);

        if(TryGetCacheItem(databaseCache, key, out T value))
        {
            return value;
        }

        value = fcn.Invoke(key);
        AddCacheItem(key, value, databaseCache, segmentType);
        return value;
    }

    /// <summary>
    /// Hits go straight into the result and misses are gathered for one loader call. The loader
    /// runs even when every key was a hit, and then it receives an empty list. Every pair it
    /// returns is cached and written into the result. Example: with keys A and B and only A cached,
    /// the loader gets [B].
    /// </summary>
    public IDictionary<ArrayList, T> CacheDriver<T>(IEnumerable<ArrayList> keys, GetCacheableValuesForCache<T> fcn) where T : ICacheable
    {
        var segmentType = GetCacheSegmentType<T>();
        var databaseCache = GetDatabaseCache(segmentType);

        var allResults = new Dictionary<ArrayList, T>();
        IList<ArrayList> notCachedKeys = new List<ArrayList>();
        foreach(var key in keys)
        {
            CacheHelper.AddLangCd2Keys(key, _sessionI18NProvider);
            if(TryGetCacheItem(databaseCache, key, out T value))
            {
                allResults[key] = value;
            }
            else
            {
                notCachedKeys.Add(key);
            }
        }

        var cacheKeyValues = fcn.Invoke(notCachedKeys);
        foreach(var keyValue in cacheKeyValues)
        {
            AddCacheItem(keyValue.Key, keyValue.Value, databaseCache, segmentType);
            allResults[keyValue.Key] = keyValue.Value;
        }

        return allResults;
    }
    /// <summary>
    /// ContainsKey is checked before GetItem, so a stored null still counts as a hit. A stored
    /// value of another type makes the cast throw InvalidCastException.
    /// </summary>
    private static bool TryGetCacheItem<T>(ItemCache itemCache, ArrayList key, out T value)
    {
        if(itemCache.ContainsKey(key))
        {
            value = (T)itemCache.GetItem(key);
            return true;
        }
        else
        {
            value = default(T);
            return false;
        }
    }

    /// <summary>
    /// The attributes on this class pair ContentTypeInfo and ContentTypeList with the Metadata
    /// segment. An unmapped type throws NotSupportedException before any cache is touched.
    /// </summary>
    protected CacheSegmentType GetCacheSegmentType<T>()
    {
        var type = typeof(T);
        var cacheSegmentType = _dependencies.GetSegmentType(type);

        if(!cacheSegmentType.HasValue)
        {
            throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "the type {0} are not registered to use some segment", type));
        }

        return cacheSegmentType.Value;
    }

    /// <summary>
    /// A cached null counts as a miss, and a null loader result is returned without being cached,
    /// so a missing value is reloaded on every call until the loader yields one.
    /// </summary>
    public T CacheDriverNotNull<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : ICacheable
    {
        var segmentType = GetCacheSegmentType<T>();
        var databaseCache = GetDatabaseCache(segmentType);

        CacheHelper.AddLangCd2Keys(key, _sessionI18NProvider);

        if(TryGetCacheItem(databaseCache, key, out T value) && value != null)
        {
            return value;
        }

        value = fcn.Invoke(key);
        if(value == null)
        {
            return default(T);
        };

        AddCacheItem(key, value, databaseCache, segmentType);
        return value;
    }

    private void AddCacheItem<T>(ArrayList key, T value, ItemCache itemCache, CacheSegmentType segmentType)
    {
        if(_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(value is XmlNode ? "cacheDriver: key: {key}, value: {@value}" : "cacheDriver: key: {key}, value: {value}", itemCache.DescribeKey(key), value);
        }

        itemCache.SetItem(key, value);
        _keysAdded.Add(key, segmentType);
    }
    public ICacheInvalidationBroker GetDatabaseCacheInvalidationBroker(CacheSegmentType cacheSegmentType)
    {
        return _cacheManager.GetCacheInvalidationBroker(cacheSegmentType);
    }

    public void ClearAllServerCaches()
    {
        foreach(CacheSegmentType segmentType in _dependencies.GetCacheSegmentTypeList())
        {
            _logger.LogDebug("ClearAllServerCaches");
            GetDatabaseCacheInvalidationBroker(segmentType).Invalidate();
        }
    }
    /// <summary>
    /// Undoes only this instance's own additions. Each segment's ItemCache is fetched once into a
    /// local map, and each recorded key is removed from its segment. Both tracking sets are then
    /// emptied, so a second call returns at the count check.
    /// </summary>
    public void RollBackAllServerCaches()
    {
        var keysAddedCount = _keysAdded.Count;
        if(keysAddedCount == 0)
        {
            return;
        }
        _logger.LogDebug("RollBackAllServerCaches: {Keys}", keysAddedCount);
        var databaseCachesHelper = new Dictionary<CacheSegmentType, ItemCache>();
        foreach(var sourceElmentPair in _keysAdded)
        {
            var typeSegment = sourceElmentPair.Value;
            if(!databaseCachesHelper.ContainsKey(typeSegment))
            {
                databaseCachesHelper.Add(typeSegment, GetDatabaseCache(typeSegment));
            }

            var keyToReset = sourceElmentPair.Key;
            databaseCachesHelper[typeSegment].Remove(keyToReset);
        }

        _keysAdded.Clear();
        _idsModified.Clear();
    }

    public void ClearCachedItemById(string itemTypeName, string id)
    {
        ClearCachedItemById(itemTypeName, id, null);
    }
    public void ClearCachedItemById(string itemTypeName, string id, string comment)
    {
        if (string.IsNullOrEmpty(itemTypeName))
        {
            throw new ArgumentNullException(nameof(itemTypeName));
        }
        if(comment == null)
        {
            comment = string.Format(CultureInfo.InvariantCulture, "ClearCachedItem: {0}", itemTypeName);
        }
        _logger.LogDebug("comment: {Comment}, id: {Id}", comment, id);
        ClearCachedItem(itemTypeName, new[] { id }, null);
    }
    /// <summary>
    /// The target names are the polymorphic names followed by itemTypeName. Example: Part with ids
    /// [A] and polymorphics [P] gives targets [P, Part] and related ids [A] plus any non-empty
    /// region ids of the dependents. That leads to one Invalidate(Part, relatedIds) call for each
    /// distinct segment among those dependents.
    /// </summary>
    public void ClearCachedItem(string itemTypeName, IReadOnlyCollection<string> idList, IReadOnlyCollection<string> affectedPolymorphics)
    {
        // Ids of these four item types never reach the modified set, so they never appear in the
        // cache message.
        if (idList != null && idList.Count > 0 
            && itemTypeName != "ActiveUser" 
            && itemTypeName != "ObjectInfo" 
            && itemTypeName != "FunctionProtectionToken"
            && itemTypeName != "IdentityListInfo")
        {
            _idsModified.UnionWith(idList);
        }

        var targetItemTypeNames = new List<string>();
        if (affectedPolymorphics != null)
        {
            targetItemTypeNames.AddRange(affectedPolymorphics);
        }
        targetItemTypeNames.Add(itemTypeName);
        if(_dependencies.HasDependence(targetItemTypeNames))
        {
            var relatedIds = new List<string>();
            var dependencies = _dependencies.GetICacheableList(targetItemTypeNames);
            var regionRelatedIds = dependencies.Where(dependency => !string.IsNullOrEmpty(dependency.ItemTypeRegion.RegionId))
                                               .Select(dependency => dependency.ItemTypeRegion.RegionId)
                                               .ToList();
            relatedIds.AddRange(idList);
            relatedIds.AddRange(regionRelatedIds);

            if(relatedIds.Any())
            {
                // Distinct keeps one Invalidate per segment when several dependents share it, and
                // the name passed is always itemTypeName.
                var cacheSegmentTypes = dependencies.Select(dependency => dependency.CacheSegmentType).Distinct();

                foreach(var cacheSegmentType in cacheSegmentTypes)
                {
                    _logger.LogDebug("ClearCachedItem: itemTypeName: {ItemTypeName}, cacheSegmentType: {CacheSegmentType}, relatedIds: {RelatedIds}",
                            itemTypeName.SanitizeString(), cacheSegmentType.ToString().SanitizeString(), string.Join(",", relatedIds).SanitizeString());

                    GetDatabaseCacheInvalidationBroker(cacheSegmentType).Invalidate(itemTypeName, relatedIds);
                }
            }
        }
    }

    /// <summary>
    /// Acts only when add_cache_messages, which defaults to true, equals "true" under a
    /// case-sensitive comparison and at least one id was recorded. The response must also be null
    /// or have an Envelope/Body root, matched by local name in either the SOAP envelope namespace
    /// or no namespace.
    /// </summary>
    public void AddCacheMessage(XmlDocument responseDom)
    {
        if (Operators.CompareString(Conversions.ToString(_serverConfig.GetOperatingParameter("add_cache_messages", "true")), "true", false) == 0)
        {
            if(_idsModified.Count == 0)
            {
                return;
            }

            if(responseDom != null && responseDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]") == null)
            {
                return;
            }

            // Ids are joined with a pipe, and because a HashSet has no defined order, their order
            // in the message can vary.
            var strIdsModified = string.Join("|", _idsModified);
            Soap.SetMessage(responseDom, "ids_modified", strIdsModified);

        }
    }
}
