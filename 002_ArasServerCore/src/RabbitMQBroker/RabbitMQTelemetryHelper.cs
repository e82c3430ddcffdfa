/*
 * Carries W3C trace context across RabbitMQ messages using OpenTelemetry's TraceContextPropagator.
 * On send, StoreContextToMessageProps injects the activity context into the message headers as
 * UTF-8 bytes. On receive, LoadContextFromHeaders reads the same keys back and decodes them, which
 * gives the parent context for the consumer activity. SetActivityTags adds the messaging system
 * and message text to an activity and does nothing when the activity is null.
 */
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;
using RabbitMQ.Client;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.RabbitMQBroker
{
    /// <summary>
    /// Provides methods assisting with telemetry of RabbitMQ
    /// </summary>
    internal static class RabbitMQTelemetryHelper
    {
        private static readonly TextMapPropagator Propagator = new TraceContextPropagator();

        /// <summary>
        /// Sets telemetry tags to the specified activity.
        /// </summary>
        public static void SetActivityTags(Activity activity, string message)
        {
            activity?.SetTag("messaging.system", "rabbitmq");
            activity?.SetTag("message", message);
        }

        /// <summary>
        /// Save the activity context to message properties
        /// </summary>
        public static void StoreContextToMessageProps(ActivityContext context, IBasicProperties props)
        {
            // Baggage is left empty, so only the trace context itself is propagated.
            var propagationContext = new PropagationContext(context, default(Baggage));
            Propagator.Inject(propagationContext, props, InjectTraceContextIntoBasicProperties);
        }

        /// <summary>
        /// Get the activity context from message properties
        /// </summary>
        public static PropagationContext LoadContextFromHeaders(IBasicProperties props)
        {
            // Starting from default means a message without trace headers yields an empty context.
            return Propagator.Extract(default, props, ExtractTraceContextFromBasicProperties);
        }

        private static void InjectTraceContextIntoBasicProperties(IBasicProperties props, string key, string value)
        {
            if (props.Headers == null)
            {
                // A map is created only when none exists; otherwise keys are added to the existing
                // one, so headers set earlier, such as the sender id, are kept.
                props.Headers = new Dictionary<string, object>();
            }

            // Stored as bytes to match what the extractor decodes.
            props.Headers[key] = Encoding.UTF8.GetBytes(value);
        }

        private static IEnumerable<string> ExtractTraceContextFromBasicProperties(IBasicProperties props, string key)
        {
            if (props.Headers != null && props.Headers.TryGetValue(key, out object value))
            {
                // The value is read as a byte array and decoded as UTF-8, mirroring the injector.
                var bytes = value as byte[];
                return new[] { Encoding.UTF8.GetString(bytes) };
            }

            // A missing header yields no values, so the propagator finds nothing for that key.
            return Enumerable.Empty<string>();
        }
    }
}
