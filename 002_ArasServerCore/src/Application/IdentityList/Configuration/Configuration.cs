/*
 * Holds the tunable settings for identity lists. Each value starts at a default constant and
 * changes through fluent With methods that assign it and return the same instance, so calls chain
 * as new Configuration().WithBatchSize(10).WithCacheExpirationInterval(TimeSpan.FromHours(1)).
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.Configuration
{
	internal class Configuration
	{
		/// <summary>
		/// The defaults by the names they set are a batch size of 5, cleanup every 5 minutes,
		/// database record expiry after 7 days, a last activity update interval of 5 minutes and a
		/// cache expiry of 3 hours.
		/// </summary>
		internal const int BatchSizeDefault = 5;
		internal static readonly TimeSpan ExpiredRecordsCleanupIntervalDefault = TimeSpan.FromMinutes(5);
		internal static readonly TimeSpan DatabaseRecordExpirationIntervalDefault = TimeSpan.FromDays(7);
		internal static readonly TimeSpan LastActivityTimeUpdateIntervalDefault = TimeSpan.FromMinutes(5);
		internal static readonly TimeSpan CacheExpirationIntervalDefault = TimeSpan.FromHours(3);

		internal int BatchSize { get; private set; } = BatchSizeDefault;
		internal TimeSpan DatabaseRecordExpirationInterval { get; private set; } = DatabaseRecordExpirationIntervalDefault;
		internal TimeSpan LastActivityTimeUpdateInterval { get; private set; } = LastActivityTimeUpdateIntervalDefault;
		internal TimeSpan CacheExpirationInterval { get; private set; } = CacheExpirationIntervalDefault;
		internal TimeSpan ExpiredRecordsCleanupInterval { get; private set; } = ExpiredRecordsCleanupIntervalDefault;

		/// <summary>
		/// No With method checks its argument, so zero, negative or very large values are kept as
		/// given. Each one changes this instance rather than returning a copy.
		/// </summary>
		internal Configuration WithBatchSize(int value)
		{
			BatchSize = value;
			return this;
		}

		internal Configuration WithDatabaseRecordExpirationInterval(TimeSpan value)
		{
			DatabaseRecordExpirationInterval = value;
			return this;
		}

		internal Configuration WithLastActivityTimeUpdateInterval(TimeSpan value)
		{
			LastActivityTimeUpdateInterval = value;
			return this;
		}

		internal Configuration WithCacheExpirationInterval(TimeSpan value)
		{
			CacheExpirationInterval = value;
			return this;
		}

		internal Configuration WithExpiredRecordsCleanupInterval(TimeSpan value)
		{
			ExpiredRecordsCleanupInterval = value;
			return this;
		}
	}
}
