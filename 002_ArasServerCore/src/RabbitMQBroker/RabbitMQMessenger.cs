/*
 * Sends and receives string messages over a fanout exchange, so every process bound to the same
 * exchange name gets a copy of each message. Send opens a channel on the producer connection,
 * declares the exchange, and publishes a persistent UTF-8 body tagged with this process's sender
 * id and the current trace context. Listen loops on the consumer connection: it declares the
 * exchange and a per-process queue, consumes from it, then blocks until the consumer is cancelled
 * or StopListening is called, runs the recovery callback, and sets up again while still listening.
 * Both paths run through InvokeRmqOperation, which retries and logs the final failure instead of
 * throwing it.
 */
using Microsoft.Extensions.Logging;
using Aras.Veracode;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Polly;

namespace Aras.Server.Core.RabbitMQBroker
{
    internal class RabbitMQMessenger : BaseMessenger
    {
        /// <summary>
        /// Fixed once per process and shared by all messengers, it makes queue names differ between
        /// processes on the same machine.
        /// </summary>
        private static readonly Guid QueueNameSuffix = Guid.NewGuid();
        private static readonly ActivitySource ActivitySource = new ActivitySource(typeof(RabbitMQMessenger).FullName);
        /// <summary>
        /// A random id for this process, written into every sent message's header so that Listen
        /// can recognise and skip messages this process published.
        /// </summary>
        private static readonly string MessageSender = Guid.NewGuid().ToString();
        /// <summary>
        /// Header under which a message carries the id of the process that sent it.
        /// </summary>
        private const string MessageSenderHeaderKey = "MessageSender";

        /// <summary>
        /// Fanout ignores the routing key, which is why publishing and binding both pass an empty
        /// one.
        /// </summary>
        private const string ExchangeType = "fanout";
        private const int MaxQueueLength = 255;

        private readonly ILogger<RabbitMQMessenger> _logger;
        private readonly string _exchangeName;
        private readonly Polly.Policy _writeRetryPolicy;
        private readonly Polly.Policy _readRetryPolicy;
        private readonly IConnection _rabbitMQProducerConnection;
        private readonly IConnection _rabbitMQConsumerConnection;

        /// <summary>
        /// Recreated at the start of each listen pass; StopListening and consumer cancellation set
        /// it to wake the waiting pass.
        /// </summary>
        private ManualResetEvent _closeEvent;
        /// <summary>
        /// Cleared only by StopListening; the listen loop and its early return read it.
        /// </summary>
        private bool _needToListen;

        public RabbitMQMessenger(string exchangeName, ILogger<RabbitMQMessenger> logger, IConnection rabbitMQProducerConnection, IConnection rabbitMQConsumerConnection, RabbitMQConfig config)
        {
            _exchangeName = exchangeName;
            _logger = logger;
            _rabbitMQProducerConnection = rabbitMQProducerConnection;
            _rabbitMQConsumerConnection = rabbitMQConsumerConnection;
            _needToListen = true;

            // An empty or missing setting gives 5 retries; any other value must parse as an
            // integer, or the constructor throws.
            int retryCount = string.IsNullOrEmpty(config.RabbitOperationRetryCount) ? 5
                : int.Parse(config.RabbitOperationRetryCount, CultureInfo.InvariantCulture);
            // Retries any exception with a fixed one-second wait and logs each failed attempt;
            // with 5 retries an operation runs at most 6 times.
            _writeRetryPolicy = Policy.Handle<Exception>().WaitAndRetry(retryCount,
                retryAttempt => TimeSpan.FromSeconds(1),
                (ex, duration) => _logger.LogError(ex, "An error occurred while trying to send RabbitMQ message, retrying..."));

            _readRetryPolicy = Policy.Handle<Exception>().WaitAndRetry(retryCount,
                retryAttempt => TimeSpan.FromSeconds(1),
                (ex, duration) => _logger.LogError(ex, "An error occurred while trying to receive RabbitMQ message, retrying..."));
        }

        public override void Send(string message)
        {
            // activity is null when nothing listens to this source, so the code below checks for
            // it before use.
            using var activity = ActivitySource.StartActivity($"{_exchangeName} send", ActivityKind.Producer);
            RabbitMQTelemetryHelper.SetActivityTags(activity, message);
            InvokeRmqOperation(_rabbitMQProducerConnection, channel =>
            {
                channel.ConfirmSelect();
                // These settings must match the declaration in Listen, because the broker refuses
                // to redeclare an existing exchange with different settings.
                channel.ExchangeDeclare(exchange: _exchangeName, type: ExchangeType, durable: true, autoDelete: true);

                var body = Encoding.UTF8.GetBytes(message);
                var properties = channel.CreateBasicProperties();
                // 2 marks the message persistent.
                properties.DeliveryMode = 2;
                // The header map is replaced here, so the sender id is set first and the trace
                // headers are added to this same dictionary afterwards without being lost.
                properties.Headers = new Dictionary<string, object> { [MessageSenderHeaderKey] = MessageSender };

                if (activity != null)
                {
                    RabbitMQTelemetryHelper.StoreContextToMessageProps(activity.Context, properties);
                }

                channel.BasicPublish(exchange: _exchangeName,
                    routingKey: string.Empty,
                    basicProperties: properties,
                    body: body);

                _logger.LogInformation($"Test Message sent: [{VeracodeHelper.SanitizeString(message)}]");
            }, _writeRetryPolicy);
        }

        protected override void Listen(Action<string> callback, Action listeningRecoveredAction)
        {
            // Each pass builds a new channel, queue binding and consumer; the loop ends only after
            // StopListening has cleared the flag.
            while (_needToListen)
            {
                // A new event for each pass, because the previous one was disposed at the end of
                // the last pass.
                _closeEvent = new ManualResetEvent(false);
                InvokeRmqOperation(_rabbitMQConsumerConnection, channel =>
                {
                    channel.ExchangeDeclare(exchange: _exchangeName, type: ExchangeType, durable: true, autoDelete: true);

                    // For exchange "X-S-DB1" on host H1 this gives "queue-X-S-DB1-<suffix>-H1".
                    var queueName = $"queue-{_exchangeName}-{QueueNameSuffix}-{Environment.MachineName}";
                    // Because we're using the raw queue name over in the VMDataCacheService handler but Rabbit is adding a prefix (Ex: Dotnet.Receive) to the queue name, 
                    // we need to make sure we're only using the first 255 characters to match the VMDataCacheService code
                    queueName = queueName.Substring(0, Math.Min(queueName.Length, MaxQueueLength));
                    // x-expires of 120000 ms lets the broker delete the queue after two minutes
                    // unused, so queues left by stopped processes are removed.
                    var qargs = new Dictionary<string, object>
                        {
                            {"x-expires", 120000}
                        };

                    // The queue is neither exclusive nor auto-deleted, so it outlives a dropped
                    // channel, and the next pass redeclares the same name. Messages that arrived
                    // in the meantime are still there if the queue has not expired.
                    var queueDeclareOk = channel.QueueDeclare(queueName,
                        durable: false,
                        autoDelete: false,
                        exclusive: false,
                        arguments: qargs
                    );

                    channel.QueueBind(queueDeclareOk.QueueName, _exchangeName, string.Empty);

                    // Deliveries are acknowledged by hand in the handler below.
                    var consumer = new EventingBasicConsumer(channel);
                    consumer.Received += (model, ea) =>
                    {
                        // Messages carrying this process's sender id are not passed to the
                        // callback.
                        if (!IsMyOwnMessage(ea.BasicProperties))
                        {
                            ReceiveMessage(ea, callback, queueName);
                        }

                        // Every delivery is acknowledged, including skipped own messages; if
                        // ReceiveMessage rethrows, this line is not reached.
                        channel.BasicAck(ea.DeliveryTag, multiple: false);
                    };

                    // autoAck is false, so a delivery stays unacknowledged until the handler above
                    // acks it.
                    channel.BasicConsume(queueDeclareOk.QueueName, false, consumer);
                    // Copied into a local so the cancel handler sets this pass's event, not one
                    // assigned to the field by a later pass.
                    var closeEvent = _closeEvent;
                    consumer.ConsumerCancelled += (o, args) => ProcessConsumerCancelledEvent(closeEvent);

                    // If StopListening ran during setup, the pass returns without waiting, and the
                    // using in InvokeRmqOperation closes the channel.
                    if (!_needToListen)
                    {
                        return;
                    }

                    // Waiting for recovery actionss
                    _closeEvent.WaitOne();
                    // The wait sits inside the operation, so the channel stays open while the
                    // consumer runs. After waking, the event is disposed, and the next pass
                    // creates a new one.
                    _closeEvent.Reset();
                    _closeEvent.Dispose();
                    // Runs after every wake, including one caused by StopListening.
                    InvokeListenerRecoveredAction(listeningRecoveredAction);
                }, _readRetryPolicy);
            }
        }

        /// <summary>
        /// Clears the flag before setting the event, so the pass that wakes sees it and leaves the
        /// loop.
        /// </summary>
        protected override void StopListening()
        {
            _needToListen = false;
            _closeEvent?.Set();
        }

        /// <summary>
        /// Handles the client's consumer-cancelled event; setting the handle wakes the listen pass
        /// blocked on it.
        /// </summary>
        private void ProcessConsumerCancelledEvent(EventWaitHandle waitHandle)
        {
            _logger.LogWarning("RabbitMQ connection interrupted, consumer cancelled, initiating consumer recovery...");
            try
            {
                waitHandle.Set();
                _logger.LogWarning("WaitHandle event was set successfully");
            }
            catch (Exception ex)
            {
                // A failure to set, for example because that pass already disposed the event, is
                // logged, not thrown.
                _logger.LogWarning(ex, "Failed to set waitHandle while processing consumer cancellation event, it is possible that it was completed by another thread.");
            }
        }

        private void InvokeListenerRecoveredAction(Action listeningRecoveredAction)
        {
            try
            {
                // Exceptions from the callback are logged so they cannot end the listen loop.
                listeningRecoveredAction.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to perform listening recovered action");
            }
        }

        private void ReceiveMessage(BasicDeliverEventArgs ea, Action<string> callback, string queueName)
        {
            // The parent context comes from the message headers, so the receive activity continues
            // the sender's trace.
            var parentContext = RabbitMQTelemetryHelper.LoadContextFromHeaders(ea.BasicProperties);
            string msg = Encoding.UTF8.GetString(ea.Body.Span);
            using var activity = ActivitySource.StartActivity($"{queueName} receive", ActivityKind.Consumer, parentContext.ActivityContext);
            try
            {
                RabbitMQTelemetryHelper.SetActivityTags(activity, msg);
                _logger.LogInformation($"RabbitMQ message received: {msg}");
                callback.Invoke(msg);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "RabbitMQ message processing failed");
                // Rethrown after logging, which skips the BasicAck in the Received handler.
                throw;
            }
        }

        /// <summary>
        /// Each attempt opens a new channel and disposes it after the operation, and an exception
        /// from the operation triggers a retry under the given policy. Once the retries are spent,
        /// the last exception is logged and swallowed, so Send and each listen pass return
        /// normally.
        /// </summary>
        private void InvokeRmqOperation(IConnection rabbitMQConnection, Action<IModel> operation, Policy policy)
        {
            try
            {
                policy.Execute(() =>
                {
                    using (var channel = rabbitMQConnection.CreateModel())
                    {
                        operation(channel);
                    }
                });

            }
            catch (Exception exception)
            {
                _logger.UnhandledException(exception, "RabbitMQ operation Exception");
            }
        }

        /// <summary>
        /// A missing header map or key counts as another sender's message. Otherwise the header is
        /// read as bytes, the form the client delivers string headers in, then decoded and compared
        /// ordinally with this process's id.
        /// </summary>
        private static bool IsMyOwnMessage(IBasicProperties properties)
        {
            if (properties.Headers == null || !properties.Headers.TryGetValue(MessageSenderHeaderKey, out object messageSender))
            {
                return false;
            }

            return MessageSender.Equals(
                Encoding.UTF8.GetString((byte[]) messageSender),
                StringComparison.Ordinal
                );
        }
    }
}
