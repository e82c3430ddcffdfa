/*
 * Builds the identity-list management Configuration from server config. Each of four interval
 * options, when present, is parsed as a positive TimeSpan and replaces the value the new
 * Configuration already holds, and the final intervals are then cross-checked. Ask repeats this
 * work on every call, with no caching. Invalid values raise InnovatorServerException with a
 * message taken from IErrorLookup.
 */
using System;
using System.Globalization;

using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.Configuration.ConfigSections;

namespace Aras.Server.Core.Application.IdentityList.Configuration
{
    class GetConfigurationQuery : IQuery<Request, Configuration>
    {
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;

        protected GetConfigurationQuery()
        {
        }

        public GetConfigurationQuery(IInnovatorServerConfig serverConfig, Abstractions.Internal.IErrorLookup errorLookup)
        {
            _serverConfig = serverConfig ?? throw new ArgumentNullException(nameof(serverConfig));
            _errorLookup = errorLookup ?? throw new ArgumentNullException(nameof(errorLookup));
        }

        public virtual Configuration Ask(Request request)
        {
            var result = new Configuration();

            IdentityListManagementConfig config = _serverConfig.GetIdentityListManagementConfig();
            // A null config section or a null option leaves that interval at whatever the new
            // Configuration already holds.
            if (config != null && config.CacheRecordExpirationInterval != null)
            {
                result.WithCacheExpirationInterval(ParseTimeSpanString(config.CacheRecordExpirationInterval, nameof(config.CacheRecordExpirationInterval)));
            }

            if (config != null && config.DbRecordExpirationInterval != null)
            {
                result.WithDatabaseRecordExpirationInterval(ParseTimeSpanString(config.DbRecordExpirationInterval, nameof(config.DbRecordExpirationInterval)));
            }

            if (config != null && config.LastActivityTimeUpdateInterval != null)
            {
                result.WithLastActivityTimeUpdateInterval(ParseTimeSpanString(config.LastActivityTimeUpdateInterval, nameof(config.LastActivityTimeUpdateInterval)));
            }

            if (config != null && config.ExpiredRecordsCleanupInterval != null)
            {
                result.WithExpiredRecordsCleanupInterval(ParseTimeSpanString(config.ExpiredRecordsCleanupInterval, nameof(config.ExpiredRecordsCleanupInterval)));
            }

            // Runs after every override, so the check sees the final mix of configured and
            // unchanged values.
            ValidateIntervals(result.DatabaseRecordExpirationInterval, result.CacheExpirationInterval, result.ExpiredRecordsCleanupInterval);

            return result;
        }

        private TimeSpan ParseTimeSpanString(string source, string optionName)
        {
            // Parsing uses the invariant culture, so "00:30:00" means 30 minutes on any server
            // locale. Zero, negative and unparsable values all fall through to the throw.
            if (TimeSpan.TryParse(source, CultureInfo.InvariantCulture, out var result) && result.Ticks > 0L)
            {
                return result;
            }

            throw new InnovatorServerException(_errorLookup.Lookup("GetIdentityListDbManagementConfiguration_InvalidConfigurationValue", optionName));
        }

        private void ValidateIntervals(
            TimeSpan databaseRecordExpirationInterval,
            TimeSpan cacheExpirationInterval,
            TimeSpan expiredRecordsCleanupInterval)
        {
            // The database expiration must exceed the cache expiration by more than two cleanup
            // intervals. Example: database 24 h, cache 1 h and cleanup 10 h give a 23 h gap, which
            // is above 20 h and passes. With cleanup 12 h, the 23 h gap is not above 24 h and Ask
            // throws.
            var minimalInterval = expiredRecordsCleanupInterval.Multiply(2);

            if (databaseRecordExpirationInterval - cacheExpirationInterval <= minimalInterval)
            {
                throw new InnovatorServerException(_errorLookup.Lookup("GetIdentityListDbManagementConfiguration_IntervalsCombinationDoesNotMatch"));
            }
        }
    }

    class Request
    {
         //Placeholder class.
    }

}
