/*
 * Runs cache synchronization strategies for one cache segment. Strategies that match the segment,
 * and either the configured invalidation broker or no broker, run inline on the current connection
 * or on a background task with its own connection, depending on RunInThread. A static flag guarded
 * by a lock lets only one Sync run at a time across all instances; other callers return at once
 * instead of waiting.
 */
using Aras.IOME;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aras.IOM;
using Microsoft.Extensions.Logging;
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal class CacheSynchronization
    {
        /// <summary>
        /// A null CacheInvalidationBrokerType matches any broker; the config is read again on every
        /// call.
        /// </summary>
        internal List<CacheSynchronizationStrategy> GetStrategies(bool runInThread) => CacheStrategies
            .Where(x =>
                x.CacheSegmentType == _cacheSegmentType &&
                x.RunInThread == runInThread &&
                (_serverConfig.GetCacheSettings().InvalidationBrokerType == x.CacheInvalidationBrokerType ||
                x.CacheInvalidationBrokerType == null)).ToList();

        /// <summary>
        /// Internal and mutable, so code in the assembly can add strategies after construction;
        /// GetStrategies filters it on each call.
        /// </summary>
        internal List<CacheSynchronizationStrategy> CacheStrategies = new List<CacheSynchronizationStrategy>();

        /// <summary>
        /// SyncRoot and _synchronizationInProcess are static, so a Sync running for one segment
        /// makes Sync on every other instance return early.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private readonly ItemCache _itemCache;
        private readonly IDatabase _db;
        private readonly CacheSegmentType _cacheSegmentType;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private static bool _synchronizationInProcess;

        public CacheSynchronization(ItemCache itemCache, CacheSegmentType cacheSegmentType, IDatabase db, IInnovatorSession innovatorSession, IInnovatorServerConfig serverConfig, Microsoft.Extensions.Logging.ILogger logger)
        {
            _itemCache = itemCache;
            _db = db;
            _cacheSegmentType = cacheSegmentType;
            _serverConfig = serverConfig;
            _logger = logger;

            // Expired users are cleared from the database: the ASP.NET Core session raises no end
            // event that would remove them.
            if (innovatorSession != null)
            {
                // The session timeout is copied once here and not re-read later.
                CacheStrategies.Add(new ClearExpiredActiveUserFromDbStrategy
                {
                    ItemCache = itemCache,
                    InnovatorSessionTimeOut = innovatorSession.Timeout,
                });
            }

            // Both built-in strategies report the Application segment and RunInThread true, so
            // they run only for an Application-segment instance and only on the background path.
            CacheStrategies.Add(new SynchronizeActiveUserInfoStrategy { ItemCache = itemCache });
        }

        /// <summary>
        /// Each strategy gets the wrapper's connection in turn; the using block disposes the
        /// wrapper after the loop, even when a strategy throws.
        /// </summary>
        private void SyncInNewDbConnection(IEnumerable<CacheSynchronizationStrategy> strategies)
        {
            using (DbConnectionWrapper wrapper = new DbConnectionWrapper(_db))
            {
                foreach (CacheSynchronizationStrategy strategy in strategies)
                {
                    strategy.Connection = wrapper.Connection;
                    strategy.Synchronize();
                }
            }
        }

        /// <summary>
        /// Synchronizes <see cref="ItemCache"/> object.
        /// </summary>
        internal void Sync()
        {
            if (_itemCache is null)
            {
                return;
            }

            // A quick unlocked check, then a recheck under the lock before claiming the flag, so
            // two callers cannot both start.
            if (_synchronizationInProcess)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (_synchronizationInProcess)
                {
                    return;
                }

                _synchronizationInProcess = true;
            }

            try
            {
                // Inline strategies run on the caller's database connection and finish before any
                // background work starts.
                var syncStrategies = GetStrategies(false);
                foreach (CacheSynchronizationStrategy syncStrategy in syncStrategies)
                {
                    syncStrategy.Connection = _db.InnDatabase;
                    syncStrategy.Synchronize();
                }

                var asyncSyncStrategies = GetStrategies(true);
                if (asyncSyncStrategies.Count > 0)
                {
                    // The flag stays set until the background task completes; the continuation
                    // clears it whether the task succeeded or failed, and Sync calls made
                    // meanwhile return early.
                    Task.Factory
                        .StartNew(() => SyncInNewDbConnection(asyncSyncStrategies), true, _logger, TaskCreationOptions.PreferFairness)
                        .ContinueWith(ant => _synchronizationInProcess = false, TaskContinuationOptions.ExecuteSynchronously);
                }
                else
                {
                    _synchronizationInProcess = false;
                }
            }
            catch
            {
                // Resets the flag when an inline strategy or task scheduling throws, so later
                // Syncs are not locked out; the exception is rethrown.
                _synchronizationInProcess = false;
                throw;
            }
        }
    }
}
