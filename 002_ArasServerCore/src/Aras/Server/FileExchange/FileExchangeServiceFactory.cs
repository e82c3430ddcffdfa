using System;
using Aras.IOM;

namespace Aras.Server.FileExchange
{
    public sealed class FileExchangeServiceFactory
    {
        private readonly IServerConnection _iomConnection;
        
        /// <summary>
        /// Creates the exchange service with specified name.
        /// </summary>
        /// <param name="featureName">The name of the feature is file exchange service provider</param>
        /// <returns>File exchange service with specified name, if it exists</returns>
        /// <exception cref="ArgumentException">Is thrown when there is not an active
        /// provider of specified feature in the innovator</exception>
        /// <exception cref="NotSupportedException">Is thrown when file exchange with
        /// specified name has not been found though a provider is active</exception>
        [Obsolete("Obsolete since 12 SP8. This method is obsolete. Please avoid using it.")]
        public Aras.FileExchange.IFileExchangeService CreateExchangeService(
            string featureName)
        {
            // Checks whether the provider is active only to choose which exception to throw. No
            // service is ever returned.
            Innovator innovator = new(_iomConnection);
            if (!IsProviderActive(innovator, featureName))
            {
                // Thrown when no active ServiceProvider with this name exists, or when the lookup
                // fails.
                throw new ArgumentException(featureName + " service provider is not active");
            }

            // the method is left for backward compatibility
            throw new NotSupportedException("File exchange service with name = '" +
                featureName + "' not found");
        }

        internal FileExchangeServiceFactory(IServerConnection iomConnection)
        {
            _iomConnection = iomConnection;
        }

        /// <summary>
        /// Blocks parameterless construction, so an instance always has a connection.
        /// </summary>
        private FileExchangeServiceFactory()
        {
        }

        private static bool IsProviderActive(Innovator innovator, string providerName)
        {
            Item feature = innovator.newItem("ServiceProvider", "get");
            feature.setProperty("name", providerName);
            feature.setProperty("active", "1");
            // An empty result counts as an error in IOM, so a missing or inactive provider returns
            // false.
            return !feature.apply().isError();
        }
    }
}
