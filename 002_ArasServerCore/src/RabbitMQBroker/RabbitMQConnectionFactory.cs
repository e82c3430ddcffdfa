/*
 * Lazily opens and caches two RabbitMQ connections, one for producing and one for consuming, from
 * the RabbitMQ settings in the server's cache configuration. Each getter returns its cached
 * connection when one is set. Otherwise it validates the configuration, takes that connection's
 * mutex with a five-minute timeout, checks again, and creates the connection with automatic
 * recovery. The two kinds have separate mutexes, so creating one never waits on the other. Dispose
 * disposes whichever connections exist and both mutexes.
 */
using System;
using System.Globalization;
using System.Threading;
using Aras.Server.Core.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace Aras.Server.Core.RabbitMQBroker
{
    /// <summary>
    /// Connection factory for MQ connections
    /// </summary>
    internal class RabbitMQConnectionFactory : IRabbitMQConnectionFactory, IDisposable
    {
        /// <summary>
        /// The unit is milliseconds, as WaitOne expects.
        /// </summary>
        private const int ConnectionMutexTimeout = 300000; // 5 mins
        /// <summary>
        /// The mutex is created unowned; each connection kind has its own, so producer and consumer
        /// creation can run at the same time.
        /// </summary>
        private readonly Mutex _consumerConnectionMutex = new Mutex();
        private readonly Mutex _producerConnectionMutex = new Mutex();
        private readonly RabbitMQConfig _messageQueueConfig;
        private readonly ILogger<RabbitMQConnectionFactory> _logger;
        /// <summary>
        /// Null until first created; after that the getter returns the same object.
        /// </summary>
        private IConnection _producerConnection;
        private IConnection _consumerConnection;

        public RabbitMQConnectionFactory(IInnovatorServerConfigProvider configProvider,
            ILogger<RabbitMQConnectionFactory> logger)
        {
            _messageQueueConfig = configProvider.GetConfig().GetCacheSettings().RabbitConfig;
            _logger = logger;
        }

        public IConnection CreateProducerConnectionIfNotExists()
        {
            // The helper writes through ref and also returns the connection, so this assignment
            // stores the same value again.
            _producerConnection = CreateConnectionIfNotExists(
                ref _producerConnection, _producerConnectionMutex, "producer");
            return _producerConnection;
        }

        public IConnection CreateConsumerConnectionIfNotExists()
        {
            _consumerConnection = CreateConnectionIfNotExists(
                ref _consumerConnection, _consumerConnectionMutex, "consumer");
            return _consumerConnection;
        }

        /// <summary>
        /// Double-checked creation. The check before the lock skips locking once a connection
        /// exists. The check inside the lock stops a thread that was waiting on the mutex from
        /// opening a second connection.
        /// </summary>
        private IConnection CreateConnectionIfNotExists(ref IConnection connection, Mutex mutex, string connectionSuffix)
        {
            if (connection != null)
            {
                return connection;
            }

            // Runs before the lock, so a bad configuration throws InvalidOperationException
            // without waiting on the mutex.
            ValidateConfiguration();

            // If the mutex is not acquired within the timeout, ConnectFailureException is thrown
            // with a TimeoutException inside it, and no connection is attempted.
            if (!mutex.WaitOne(ConnectionMutexTimeout))
            {
                throw new ConnectFailureException(
                    "Failed to acquire lock on connection, connecting to RabbitMQ took too long!", new TimeoutException());
            }

            try
            {
                if (connection == null)
                {
                    // HostPort has already been checked by ValidateConfiguration. The client
                    // recovers dropped connections itself and retries every second. The client
                    // name reads, for example, "HOST1-producer-InnovatorServer".
                    var factory = new ConnectionFactory
                    {
                        HostName = _messageQueueConfig.RabbitServiceHost,
                        Port = int.Parse(_messageQueueConfig.HostPort, CultureInfo.InvariantCulture),
                        UserName = _messageQueueConfig.RabbitUser,
                        Password = _messageQueueConfig.RabbitPassword,
                        AutomaticRecoveryEnabled = true,
                        NetworkRecoveryInterval = TimeSpan.FromSeconds(1),
                        ClientProvidedName = Environment.MachineName + "-" + connectionSuffix + "-InnovatorServer"
                    };

                    connection = factory.CreateConnection();
                }
            }
            finally
            {
                // Released in finally, so a failing CreateConnection does not leave the mutex
                // held; its exception still reaches the caller.
                mutex.ReleaseMutex();
            }

            return connection;
        }

        private bool ValidatePort(string portString)
        {
            // Accepts 1023 to 65535 inclusive: "5672" passes, while "80", "70000" or a non-number
            // is logged and rejected.
            if (int.TryParse(portString, out int port) && port <= 65535 && port >= 1023)
            {
                return true;
            }

            _logger.LogError(new ArgumentException("Port format invalid or Port out of valid TCP range"), "ValidatePort Exception");
            return false;
        }

        private void ValidateConfiguration()
        {
            // Throws when required parameters are missing or the port fails ValidatePort, and logs
            // the problem before throwing.
            if (!_messageQueueConfig.HasRequiredParameters() || !ValidatePort(_messageQueueConfig.HostPort))
            {
                _logger.UnhandledException(
                    new ArgumentException(
                        "RabbitServiceHost, RabbitUser, RabbitPassword, RabbitExchange, and RabbitHostPort must be specified!"),
                    "GetConfig Exception");

                throw new InvalidOperationException(
                    $"Cache InvalidationBrokerType is not configured correctly, check configuration file");
            }
        }

        public void Dispose()
        {
            // Connections that were never created are null and skipped.
            _producerConnection?.Dispose();
            _consumerConnection?.Dispose();
            _producerConnectionMutex.Dispose();
            _consumerConnectionMutex.Dispose();
        }
    }
}
