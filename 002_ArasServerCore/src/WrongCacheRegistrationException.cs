/*
 * Raised when a CacheDependencyAttribute cannot become a dependency, such as a missing provider
 * method, a non-region result or an empty region; the protected constructor serves serialization.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class WrongCacheRegistrationException : Exception
    {
        public WrongCacheRegistrationException(string message)
            : base(message)
        {
        }

        protected WrongCacheRegistrationException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public WrongCacheRegistrationException(string message, Exception ex)
            : base(message, ex)
        {
        }

        public WrongCacheRegistrationException()
        {
        }
    }
}
