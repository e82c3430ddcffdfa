/*
 * Throttles expired identity-list cleanup. Execute runs the cache cleanup and then the database
 * cleanup, but only when more than ExpiredRecordsCleanupInterval has passed since the last run.
 * The last-run time is kept as UTC ticks in a static field, which every instance in the process
 * shares and which is read and written through Interlocked.
 */
using System;
using System.Threading;

using Aras.Server.Core.Application.IdentityList.ClearExpiredRecords;
using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList.ClearExpired
{
    class Command
    {
        private readonly GetConfigurationQuery _getConfigurationQuery;
        private readonly ClearExpiredCache _clearExpiredCache;
        private readonly ClearExpiredRecords.Command _clearExpiredRecords;

        /// <summary>
        /// Set when the type is initialized, so the first cleanup happens one full interval after
        /// the class is first used, not right away.
        /// </summary>
        private static long ClearExpiredLastRunTicks = DateTime.UtcNow.Ticks;

        public Command(
            GetConfigurationQuery getConfigurationQuery,
            ClearExpiredCache clearExpiredCache,
            ClearExpiredRecords.Command clearExpiredRecords)
        {
            _getConfigurationQuery = getConfigurationQuery;
            _clearExpiredCache = clearExpiredCache;
            _clearExpiredRecords = clearExpiredRecords;
        }

        public virtual void Execute()
        {
            if (IsNowTimeToClearExpired())
            {
                _clearExpiredCache.Execute();
                _clearExpiredRecords.Execute();
                // The timestamp is stored only after both cleanups return; if either throws, it
                // stays unchanged and the next Execute tries again.
                Interlocked.Exchange(ref ClearExpiredLastRunTicks, DateTime.UtcNow.Ticks);
            }
        }

        private bool IsNowTimeToClearExpired()
        {
            long lastClearExpiredUtcTicks = Interlocked.Read(ref ClearExpiredLastRunTicks);
            DateTime nowMinusExpiredRecordsCleanupInterval = DateTime.UtcNow.Subtract(ExpiredRecordsCleanupInterval);

            // Example: with a 10-minute interval and the last run at 12:00, a call at 12:09
            // returns false and a call at 12:11 returns true.
            return lastClearExpiredUtcTicks < nowMinusExpiredRecordsCleanupInterval.Ticks;
        }

        private TimeSpan ExpiredRecordsCleanupInterval => _getConfigurationQuery.Ask(new Application.IdentityList.Configuration.Request()).ExpiredRecordsCleanupInterval;
    }
}
