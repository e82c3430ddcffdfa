/*
 * Gives separate RabbitMQ connections for producing and for consuming.
 */
using RabbitMQ.Client;

namespace Aras.Server.Core.RabbitMQBroker
{
	internal interface IRabbitMQConnectionFactory
	{
		IConnection CreateProducerConnectionIfNotExists();

		IConnection CreateConsumerConnectionIfNotExists();
	}
}
