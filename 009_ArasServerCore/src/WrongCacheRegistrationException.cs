/*
 * Signals a bad cache dependency declaration: a provider method that is missing, one that returns
 * no CacheItemTypeRegion, or one whose region is empty.
 */
using System;

namespace Aras.Server.Core
{
    public class WrongCacheRegistrationException : Exception
    {
        public WrongCacheRegistrationException(string message) : base(message) { }
        public WrongCacheRegistrationException(string message, Exception ex) : base(message, ex) { }
        public WrongCacheRegistrationException() { }
    }
}
