/*
 * Chooses the invalidation broker for a cache segment from the configured InvalidationBrokerType.
 * The Default type yields a new DefaultCacheInvalidationBroker on every call. The
 * MessageQueueDependency type yields one MessageQueueCacheInvalidationBroker per segment, kept in
 * this factory and tied to a messenger for that segment and the current database name.
 */
namespace Aras.Server.Core
{
    using System;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.ConfigSections;
    using Microsoft.Extensions.Logging;

    internal class CacheInvalidationBrokerFactory : ICacheInvalidationBrokerFactory
    {
        /// <summary>
        /// Has one slot per CacheSegmentType name, addressed by the enum's numeric value, so values
        /// must run from zero without gaps. A slot stays null until the first message-queue request
        /// for that segment.
        /// </summary>
        private readonly MessageQueueCacheInvalidationBroker[] _brokers = new MessageQueueCacheInvalidationBroker[Enum.GetNames(typeof(CacheSegmentType)).Length];
        private readonly IInnovatorServerConfig _config;
        private readonly IDatabase _database;
        private readonly IMessengerFactory _messengerFactory;
        private readonly ILogger<MessageQueueCacheInvalidationBroker> _rmqBrokerLogger;
        public CacheInvalidationBrokerFactory(IInnovatorServerConfig config, IDatabase database, IMessengerFactory messengerFactory, ILogger<MessageQueueCacheInvalidationBroker> rmqBrokerLogger)
        {
            _config = config;
            _database = database;
            _messengerFactory = messengerFactory;
            _rmqBrokerLogger = rmqBrokerLogger;
        }

        public ICacheInvalidationBroker GetOrCreate(CacheSegmentType cacheSegmentType, ICacheManager cacheManager)
        {
            // Settings are read on every call, so the broker kind follows the current
            // configuration; any value other than the two handled ones throws
            // InvalidOperationException.
            var requestedBrokerType = this._config.GetCacheSettings().InvalidationBrokerType;
            switch (requestedBrokerType)
            {
                case CacheConfig.CacheInvalidationBrokerType.Default:
                    return new DefaultCacheInvalidationBroker(cacheManager, cacheSegmentType, this._database);
                case CacheConfig.CacheInvalidationBrokerType.MessageQueueDependency:
                    return this.GetOrCreateMessageQueueBroker(cacheSegmentType, cacheManager);
                default:
                    throw new InvalidOperationException("Cache InvalidationBrokerType is out of supported values range, check configuration file");
            }
        }

        private MessageQueueCacheInvalidationBroker GetOrCreateMessageQueueBroker(CacheSegmentType cacheSegmentType, ICacheManager cacheManager)
        {
            var messageQueueBroker = _brokers[(int)cacheSegmentType];
            if (messageQueueBroker == null)
            {
                // each database should have a separate queue
                var messenger = this._messengerFactory.CreateIfNotExists(cacheSegmentType, this._database.DatabaseName);
                messageQueueBroker = new MessageQueueCacheInvalidationBroker(cacheManager, cacheSegmentType, messenger, _rmqBrokerLogger);
                // Once stored, this broker is returned for later calls with the same segment
                // together with the cacheManager it was built with; a cacheManager passed on later
                // calls is not used.
                _brokers[(int)cacheSegmentType] = messageQueueBroker;
            }

            return messageQueueBroker;
        }
    }
}
