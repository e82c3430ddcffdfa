/*
 * Hands out one RabbitMQMessenger per cache segment type and database name, caching them as Lazy
 * values in a concurrent dictionary. Creation builds the exchange name from the configured
 * exchange prefix, the segment and the database, and takes the producer and consumer connections
 * from the connection factory. ExecutionAndPublication ensures one messenger is built per key even
 * if GetOrAdd runs its factory twice under contention, because only one Lazy is stored. Dispose
 * closes only messengers that were actually built.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Aras.Server.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core.RabbitMQBroker
{
    internal class RabbitMQMessengerFactory : IMessengerFactory, IDisposable
    {
        private readonly RabbitMQConfig _rabbitMQConfig;
        private readonly IRabbitMQConnectionFactory _rmqConnectionFactory;
        private readonly ILogger<RabbitMQMessenger> _rmqMessengerLogger;
        private readonly ConcurrentDictionary<string, Lazy<RabbitMQMessenger>> _messengers
            = new ConcurrentDictionary<string, Lazy<RabbitMQMessenger>>();

        public RabbitMQMessengerFactory(
            IInnovatorServerConfigProvider configProvider,
            IRabbitMQConnectionFactory rmqConnectionFactory,
            ILogger<RabbitMQMessenger> rmqMessengerLogger)
        {
            _rabbitMQConfig = configProvider.GetConfig().GetCacheSettings().RabbitConfig;
            _rmqConnectionFactory = rmqConnectionFactory;
            _rmqMessengerLogger = rmqMessengerLogger;
        }

        public IMessenger CreateIfNotExists(CacheSegmentType cacheSegmentType, string databaseName)
        {
            // databaseName can be null, string.Empty etc., to avoid creating different
            // umessengers with different exchange names because of this, they get the same key
            string key = cacheSegmentType.ToString() + '_' + databaseName;
            return _messengers.GetOrAdd(key, (s) =>
            {
                // Prefix "P", segment S and database "DB1" give the exchange "P-S-DB1"; a null
                // database gives "P-S-".
                string exchange = $"{_rabbitMQConfig.RabbitExchange}-{cacheSegmentType}-{databaseName}";
                // The connections are obtained when the Lazy is made, before the messenger itself
                // is built.
                var producerConnection = _rmqConnectionFactory.CreateProducerConnectionIfNotExists();
                var consumerConnection = _rmqConnectionFactory.CreateConsumerConnectionIfNotExists();

                return new Lazy<RabbitMQMessenger>(() => new RabbitMQMessenger(
                    exchange, _rmqMessengerLogger, producerConnection, consumerConnection, _rabbitMQConfig
                    ), LazyThreadSafetyMode.ExecutionAndPublication);
            }).Value;
        }

        public void Dispose()
        {
            // execute close only for created messengers, otherwise close connection wait is added
            foreach (var messenger in _messengers.Values)
            {
                if (messenger.IsValueCreated)
                {
                    messenger.Value.Close();
                }
            }
        }
    }
}
