using System.Collections;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Each cached lifecycle type is tied to the item types it reads, so metadata changes can
    /// invalidate the matching entries.
    /// </summary>
    [CacheDependency(CacheSegmentType.Metadata, typeof(LCStatesList), nameof(LCStatesList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(LifeCycleMapInfo), nameof(LifeCycleMapInfo.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(LCMapsList), nameof(LCMapsList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(LifeCycleStateInfo), nameof(LifeCycleStateInfo.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(LCTransitionsList), nameof(LCTransitionsList.GetItemTypeDependencies))]
    internal class CacheLifecycle : ICacheLifecycle
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly ICacheLifecycle _cacheLifecycle;
        private readonly ICacheMethod _cacheMethod;
        private readonly ILogonUserInfo _logonUserInfo;

        public CacheLifecycle(ICache cache,
            IDatabase database,
            ICacheIdentity cacheIdentity,
            ICacheMethod cacheMethod,
            ILogonUserInfo logonUserInfo)
        {
            _cache = cache;
            _database = database;
            _cacheIdentity = cacheIdentity;
            // Kept as a field so the transitions loader receives this same cache and its nested
            // lookups go through the cache too.
            _cacheLifecycle = this;
            _cacheMethod = cacheMethod;
            _logonUserInfo = logonUserInfo;
        }

        public LifeCycleStateInfo GetLCSInfo(string id)
        {
            // A null or empty id yields null without touching the cache or the database.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(LifeCycleStateInfo.GetKey(id), (ArrayList list) =>
            {
                // GetInstance returns null when no state row matches the id.
                return LifeCycleStateInfo.GetInstance(id, _database.InnDatabase);
            });
        }

        public LifeCycleMapInfo GetLcMap(string id)
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(LifeCycleMapInfo.GetKey(id), (ArrayList list) =>
            {
                // The map loader calls back into this cache for its start state, so loading a map
                // may also fill the state entry.
                return LifeCycleMapInfo.GetInstance(id, this, _database.InnDatabase);
            });
        }

        public LCMapsList GetLcMaps(string sourceId)
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(LCMapsList.GetKey(sourceId), (ArrayList list) =>
            {
                // Each map in the list is read straight through LifeCycleMapInfo.GetInstance, not
                // through GetLcMap, so listing maps does not fill the per-map cache entries.
                return LCMapsList.GetInstance(sourceId, this, _database.InnDatabase);
            });
        }

        public LCStatesList GetLcStates(string sourceId)
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(LCStatesList.GetKey(sourceId), (ArrayList list) =>
            {
                return LCStatesList.GetInstance(sourceId, _database.InnDatabase);
            });
        }

        public LCTransitionsList GetLcTransitions(string sourceId)
        {
            // NOTE: Should only be accessed within a database transaction
            //       to prevent deadlocks, because db read may lock the cache.
            return _cache.CacheDriver(LCTransitionsList.GetKey(sourceId, _logonUserInfo), (ArrayList list) =>
            {
                return LCTransitionsList.GetInstance(sourceId,
                    _database.InnDatabase,
                    _cacheIdentity,
                    _cacheLifecycle,
                    _cacheMethod,
                    _logonUserInfo);
            });
        }
    }
}
