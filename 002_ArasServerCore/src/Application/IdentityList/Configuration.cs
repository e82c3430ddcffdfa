/*
 * Holds three timing settings for identity lists. Each starts at its static default of 5 minutes,
 * 3 hours or 5 minutes, and can be changed through chained With calls.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList
{
    internal class Configuration
    {
        internal static readonly TimeSpan LastActivityTimeUpdateIntervalDefault = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan CacheExpirationIntervalDefault = TimeSpan.FromHours(3);
        internal static readonly TimeSpan ClearExpiredRunIntervalDefault = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each With method changes this same instance and returns it, so calls can be chained.
        /// Values are stored exactly as given, with no range check.
        /// </summary>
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

        internal Configuration WithClearExpiredRunInterval(TimeSpan value)
        {
            ClearExpiredRunInterval = value;
            return this;
        }

        /// <summary>
        /// The initializers copy the static defaults, so a new instance is usable without any With
        /// call.
        /// </summary>
        internal TimeSpan LastActivityTimeUpdateInterval { get; private set; } = LastActivityTimeUpdateIntervalDefault;
        internal TimeSpan CacheExpirationInterval { get; private set; } = CacheExpirationIntervalDefault;
        internal TimeSpan ClearExpiredRunInterval { get; private set; } = ClearExpiredRunIntervalDefault;
    }
}
