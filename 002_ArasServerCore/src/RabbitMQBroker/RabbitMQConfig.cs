using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.RabbitMQBroker
{
    /// <summary>
    /// The RabbitMQ config.
    /// </summary>
    internal class RabbitMQConfig
    {
        /// <summary>
        /// The rabbit service host.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitServiceHost;

        /// <summary>
        /// The rabbit user.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitUser;

        /// <summary>
        /// The rabbit password.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitPassword;

        /// <summary>
        /// The rabbit exchange.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitExchange;

        /// <summary>
        /// The host port.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string HostPort;

        /// <summary>
        /// The amount of attempts the system will try to send a message to RabbitMQ.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitOperationRetryCount;

        /// <summary>
        /// The Rabbit virtual host.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitVirtualHost;

        /// <summary>
        /// The path to the SSL certificate used by RabbitMQ.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitSslCertPath;

        /// <summary>
        /// The passphrase for the SSL certificate used by RabbitMQ.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitSslCertPassphrase;

        /// <summary>
        /// The SSL server name used by RabbitMQ.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal string RabbitSslServerName;

        /// <summary>
        /// Determines whether SSL is enabled for the RabbitMQ connection.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal bool RabbitSslEnabled;

        /// <summary>
        /// The Rabbit producer channel pool size.
        /// </summary>
        [SuppressMessage("csharpsquid", "S2292", Justification = "This is temporary in legacy mode and will be removed in the scope of next task BP01380092.")]
        internal int? RabbitProducerChannelPoolSize;

        /// <summary>
        /// Check that the port number for connection the host is valid.
        /// </summary>
        /// <returns>Returns true if the port is a valid number. Otherwise false.</returns>
        public bool HasValidPort()
        {
            // The lowest accepted port is 1023, so 1023 is valid and 1022 is not.
            const int minPortValue = 1023;
            const int maxPortValue = 65535;

            // Text that does not parse as an integer, including null or empty text, counts as
            // invalid.
            if (int.TryParse(this.HostPort, out int port))
            {
                if (port <= maxPortValue && port >= minPortValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check that all required parameters are not null or empty.
        /// </summary>
        /// <returns>Returns true if all required parameters were specified, others is false.</returns>
        public bool HasRequiredParameters()
        {
            // The port is only checked for being present here; its range is checked by
            // HasValidPort.
            return !string.IsNullOrEmpty(this.RabbitServiceHost)
                   && !string.IsNullOrEmpty(this.RabbitUser)
                   && !string.IsNullOrEmpty(this.RabbitPassword)
                   && !string.IsNullOrEmpty(this.RabbitExchange)
                   && !string.IsNullOrEmpty(this.HostPort)
                   && this.SslConfigIsValid;
        }

        /// <summary>
        /// SSL needs a server name only when it is enabled; the certificate path and passphrase are
        /// not checked.
        /// </summary>
        internal bool SslConfigIsValid => !this.RabbitSslEnabled || !string.IsNullOrEmpty(this.RabbitSslServerName);
    }
}
