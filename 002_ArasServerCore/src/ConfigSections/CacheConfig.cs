/*
 * Reads the cache invalidation broker type from the invalidation_broker_type attribute of
 * Innovator/Cache. Only for MessageQueueDependency does it fill RabbitConfig from that element's
 * Rabbit attributes. A null node or a missing attribute keeps Default. An unparseable value, or a
 * missing required Rabbit attribute, sets Error.
 */
using System;
using System.Xml;
using Aras.Server.Core.RabbitMQBroker;

namespace Aras.Server.Core.ConfigSections
{
    internal class CacheConfig
    {
        /// <summary>
        /// Error marks a configuration that could not be read; callers see it through
        /// InvalidationBrokerType.
        /// </summary>
        internal enum CacheInvalidationBrokerType : int
        {
            Error = 0,
            Default = 1,
            MessageQueueDependency = 2
        }

        /// <summary>
        /// Always non-null, but it keeps its defaults unless the type is MessageQueueDependency and
        /// the Cache element has attributes.
        /// </summary>
        internal RabbitMQConfig RabbitConfig = new();

        internal CacheConfig(XmlNode configNode)
        {
            InvalidationBrokerType = CacheInvalidationBrokerType.Default;

            var typeOfCacheInvalidationBroker = configNode?.SelectSingleNode("Innovator/Cache/@invalidation_broker_type");

            if (typeOfCacheInvalidationBroker != null)
            {
                // This Enum.TryParse overload is case-sensitive and also accepts numbers.
                // "MessageQueueDependency" or "2" take the Rabbit branch. "messagequeuedependency"
                // falls to Error. An undefined number such as "7" parses and is stored as is.
                if (Enum.TryParse(typeOfCacheInvalidationBroker.InnerText, out CacheInvalidationBrokerType option))
                {
                    InvalidationBrokerType = option;

                    if (InvalidationBrokerType == CacheInvalidationBrokerType.MessageQueueDependency)
                    {
                        var innovatorCacheAttributes = configNode.SelectSingleNode("Innovator/Cache")?.Attributes;

                        if (innovatorCacheAttributes != null)
                        {
                            BuildMessageQueueConfig(RabbitConfig, innovatorCacheAttributes);
                        }
                    }
                }
                else
                {
                    InvalidationBrokerType = CacheInvalidationBrokerType.Error;
                }
            }
        }

        internal CacheInvalidationBrokerType InvalidationBrokerType
        {
            get;
            private set;
        }

        private void BuildMessageQueueConfig(RabbitMQConfig config, XmlAttributeCollection configAttributes)
        {
            try
            {
                // The first five settings are required. A missing one makes
                // GetAttributeValueByName throw NullReferenceException, which is caught below, and
                // settings assigned before it keep their values. Without RabbitExchange, for
                // example, host, user and password are set and the type becomes Error.
                config.RabbitServiceHost = GetAttributeValueByName("RabbitServiceHost", configAttributes);
                config.RabbitUser = GetAttributeValueByName("RabbitUser", configAttributes);
                config.RabbitPassword = GetAttributeValueByName("RabbitPassword", configAttributes);
                config.RabbitExchange = GetAttributeValueByName("RabbitExchange", configAttributes);
                config.HostPort = GetAttributeValueByName("RabbitHostPort", configAttributes);
                config.RabbitOperationRetryCount = GetAttributeValueByName("RabbitOperationRetryCount", configAttributes, true);
                config.RabbitVirtualHost = GetAttributeValueWithDefault("RabbitVirtualHost", configAttributes, "/");
                config.RabbitSslCertPassphrase = GetAttributeValueByName("RabbitSslCertPassphrase", configAttributes, true);
                config.RabbitSslCertPath = GetAttributeValueByName("RabbitSslCertPath", configAttributes, true);
                config.RabbitSslServerName = GetAttributeValueByName("RabbitSslServerName", configAttributes, true);
                // A missing or non-numeric pool size leaves the value null.
                config.RabbitProducerChannelPoolSize = int.TryParse(GetAttributeValueByName("RabbitProducerChannelPoolSize", configAttributes, true), out var producerChannelPoolSize) ? producerChannelPoolSize : null;

                var rabbitSslEnabled = GetAttributeValueByName("RabbitSslEnabled", configAttributes, true);
                // A missing or unparseable value gives false; bool.TryParse accepts "true" in any
                // letter case but not "1".
                config.RabbitSslEnabled = bool.TryParse(rabbitSslEnabled, out var rabbitSslEnabledResult) ? rabbitSslEnabledResult : false;
            }
            catch (NullReferenceException)
            {
                InvalidationBrokerType = CacheInvalidationBrokerType.Error;
            }
        }

        private static string GetAttributeValueByName(string name, XmlAttributeCollection collection, bool optional = false)
        {
            var attribute = collection.GetNamedItem(name);
            if (optional)
            {
                // Optional lookups return null for a missing attribute. Required ones dereference
                // it directly, so BuildMessageQueueConfig's catch sees the gap.
                return attribute == null ? null : attribute.InnerText;
            }

            return attribute.InnerText;
        }

        private static string GetAttributeValueWithDefault(string name, XmlAttributeCollection collection, string defaultValue)
        {
            var attribute = collection.GetNamedItem(name);
            // Missing, empty and whitespace-only values all give the default, so RabbitVirtualHost
            // becomes "/" in each of those cases.
            if (string.IsNullOrWhiteSpace(attribute?.InnerText))
            {
                return defaultValue;
            }

            return attribute.InnerText;
        }
    }
}
