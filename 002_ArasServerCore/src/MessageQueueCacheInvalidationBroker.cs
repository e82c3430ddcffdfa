/*
 * Broker that removes entries locally and then publishes a message so that listeners on other
 * servers remove the same ids, or clear everything on "INVALIDATE_ALL". Listening starts lazily,
 * on the first invalidation or an explicit EnsureInvalidationInitialized call. Incoming messages
 * go to MessageReceivedCallback, and when listening recovers the whole segment is cleared.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents cache invalidation broker
    /// that is based on messaging technologies (pub/sub implementation)
    /// </summary>
    internal class MessageQueueCacheInvalidationBroker : CacheInvalidationBrokerBase
    {
        private const string InvalidateAllMessage = "INVALIDATE_ALL";
        private readonly IMessenger _messenger;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        internal MessageQueueCacheInvalidationBroker(ICacheManager cacheManager, CacheSegmentType cacheSegmentType, IMessenger messenger, ILogger<MessageQueueCacheInvalidationBroker> logger) : base(cacheManager, cacheSegmentType)
        {
            _messenger = messenger;
            _logger = logger;
        }

        public override void Invalidate()
        {
            // The listener is started before this server clears its cache and publishes.
            EnsureInvalidationInitialized();
            ClearCache();

            _messenger.Send(InvalidateAllMessage);
        }

        public override void Invalidate(string typeName, List<string> idlist)
        {
            EnsureInvalidationInitialized();
            RemoveFromCache(idlist);

            string message = BuildInvalidationMessage(typeName, idlist);
            _messenger.Send(message);
        }

        // For RabbitMQ consumer shouldn't be started before producer is created
        public override void EnsureInvalidationInitialized()
        {
            if (!_messenger.IsListening())
            {
                // ClearCache is the recovery action, so regaining the listener clears this segment
                // entirely rather than trying to replay missed messages.
                _messenger.EnsureListeningStarted(MessageReceivedCallback, ClearCache);
            }
        }

        /// <summary>
        /// The type name comes first, then each id prefixed by '|', e.g. "Part" with ["A1","B2"]
        /// gives "Part|A1|B2"; an empty list gives just "Part".
        /// </summary>
        private static string BuildInvalidationMessage(string typeName, List<string> idlist)
        {
            StringBuilder stb = new StringBuilder(typeName);

            foreach (string id in idlist)
            {
                stb.Append('|');
                stb.Append(id);
            }

            string result = stb.ToString();
            return result;
        }

        /// <summary>
        /// Splits on '|' and drops the first field, the type name, so "Part|A1|B2" yields
        /// ["A1","B2"]. With fewer than two fields the problem is logged, the result is empty and
        /// nothing is removed.
        /// </summary>
        private List<string> ParseInvalidationMessage(string invalidationMessage)
        {
            string[] ss = invalidationMessage.Split('|');
            if (ss.Length < 2)
            {
                _logger.UnhandledException(new ArgumentException("Message string does not contain an ItemType and at least one ID: " + invalidationMessage), "ParseListenerString exception");
            }

            List<string> result = new List<string>(ss.Skip(1));
            return result;
        }

        private void MessageReceivedCallback(string message)
        {
            // Exact match against the constant; any other message is treated as a type-and-ids
            // message.
            if (message == InvalidateAllMessage)
            {
                ClearCache();
                return;
            }

            List<string> idlist = ParseInvalidationMessage(message);
            RemoveFromCache(idlist);
        }
    }
}
