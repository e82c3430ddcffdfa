/*
 * Holds the CacheSettings whose presence switches access control caching on; null means caching is
 * off.
 */
namespace Aras.Server.Core.AccessControl.Cache
{
    internal class AccessControlCacheSettings
    {
        public CacheSettings CacheSettings { get; set; }
    }
}
