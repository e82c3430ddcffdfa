/*
 * Keeps one ItemCache per cache segment and database in the process-wide MemoryCache.Default. The
 * cache is created on first request under the application lock, with a second check. Next to each
 * segment it stores a marker object. The first caller that finds the marker missing gets the
 * segment's invalidation broker, initializes invalidation, adds the marker and then starts
 * CacheSynchronization. Keys come from EnhanceSegmentName, so each database in one process gets
 * its own entries.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Runtime.Caching;
    using Aras.IOME;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.My;
    using Microsoft.Extensions.Logging;

    internal class CacheManager : ICacheManager
    {
        /// <summary>
        /// Indexed by the numeric enum value in EnhanceSegmentName, so the lookup relies on
        /// CacheSegmentType values running from zero without gaps.
        /// </summary>
        private static readonly string[] CacheSegmentTypeStringArray = Enum.GetNames(typeof(CacheSegmentType));
        private readonly ICacheInvalidationBrokerFactory _invalidationBrokerFactory;
        private readonly IDatabase _database;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IInnovatorApplicationState _innovatorApplication;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly IInnovatorSession _innovatorSession;

        public CacheManager(IInnovatorApplicationState innovatorApplication, IDatabase database, IInnovatorSession innovatorSession, IInnovatorServerConfig serverConfig, ILogger<CacheManager> logger, ICacheInvalidationBrokerFactory invalidationBrokerFactory)
        {
            _innovatorApplication = innovatorApplication;
            _serverConfig = serverConfig;
            _database = database;
            _innovatorSession = innovatorSession;
            _logger = logger;
            _invalidationBrokerFactory = invalidationBrokerFactory;
        }
        public ItemCache GetCacheSegment(CacheSegmentType cacheSegmentType)
        {
            string fullCacheName = this.EnhanceSegmentName(cacheSegmentType);

            // This read skips the application lock, and a null result only means the segment must
            // be created below.
            var memoryCache = (ItemCache)MemoryCache.Default[fullCacheName];

            if (memoryCache != null)
            {
                // Runs once the segment exists, so the invalidation broker and synchronization are
                // set up before any segment is handed out.
                CheckCacheTrackObject(cacheSegmentType);
                return memoryCache;
            }

            try
            {
                _innovatorApplication.Lock();
                // Read again under the lock, because another thread may have added the segment
                // between the unlocked read and Lock, and MemoryCache.Add does not replace an
                // existing entry.
                memoryCache = (ItemCache)MemoryCache.Default[fullCacheName];

                if (memoryCache == null)
                {
                    memoryCache = new ItemCache();
                    // A default CacheItemPolicy sets no expiration time for the segment.
                    MemoryCache.Default.Add(fullCacheName, memoryCache, new CacheItemPolicy());
                }
            }
            finally
            {
                _innovatorApplication.Unlock();
            }
            CheckCacheTrackObject(cacheSegmentType);
            return memoryCache;
        }

        public ICacheInvalidationBroker GetCacheInvalidationBroker(CacheSegmentType cacheSegmentType)
        {
            return _invalidationBrokerFactory.GetOrCreate(cacheSegmentType, this);
        }

        void StartCacheSynchronization(CacheSegmentType cacheSegmentType)
        {
            // Fetches the segment from MemoryCache by its enhanced name rather than receiving it,
            // so the segment must already be stored, as GetCacheSegment does before calling
            // CheckCacheTrackObject.
            CacheSynchronization cacheSynch = new CacheSynchronization((ItemCache)MemoryCache.Default[this.EnhanceSegmentName(cacheSegmentType)], cacheSegmentType, this._database, _innovatorSession, _serverConfig, _logger);
            cacheSynch.Sync();
            _logger.LogInformation("Cache synchronization started for {Segment}", cacheSegmentType);
        }

        internal void CheckCacheTrackObject(CacheSegmentType cacheSegmentType)
        {
            // The marker key is the segment key with a prefix, for example
            // "trackObjectName_Metadata_Db1".
            string trackObjectName = "trackObjectName_" + this.EnhanceSegmentName(cacheSegmentType);

            var trackObject = MemoryCache.Default[trackObjectName];
            // A present marker means invalidation and synchronization are already set up for this
            // segment and database.
            if (trackObject != null)
            {
                return;
            }

            bool bStartCacheSynchAfterInvalidationInitialized = false;

            try
            {
                _innovatorApplication.Lock();
                trackObject = MemoryCache.Default[trackObjectName];
                if (trackObject == null)
                {
                    trackObject = new object();

                    // Only brokers derived from CacheInvalidationBrokerBase are accepted. Any
                    // other broker stops setup with an InvalidOperationException before the marker
                    // is added.
                    if (!(this.GetCacheInvalidationBroker(cacheSegmentType) is CacheInvalidationBrokerBase invalidationBroker))
                    {
                        throw new InvalidOperationException(My.Resources.Core.CacheManager_CheckCacheTrackObject_CacheInvalidationBroker_must_implement_HttpRuntimeCacheInvalidationBroker_abstract_class);
                    }

                    invalidationBroker.EnsureInvalidationInitialized();

                    // The marker is added only after EnsureInvalidationInitialized returns. If
                    // that call throws, the next request for the segment repeats the setup.
                    MemoryCache.Default.Add(trackObjectName, trackObject, null);
                    bStartCacheSynchAfterInvalidationInitialized = true;
                }
            }
            finally
            {
                _innovatorApplication.Unlock();
            }

            // Synchronization starts after Unlock, and only in the thread that added the marker.
            // It therefore runs once per segment and database, and the application lock is not
            // held while it starts.
            if (bStartCacheSynchAfterInvalidationInitialized)
            {
                this.StartCacheSynchronization(cacheSegmentType);
            }
        }

        private string EnhanceSegmentName(CacheSegmentType cacheSegmentType)
        {
            // For the Metadata segment and a database named Db1 this yields "Metadata_Db1".
            return $"{CacheSegmentTypeStringArray[(int)cacheSegmentType]}_{_database.DatabaseName}";
        }
    }
}
