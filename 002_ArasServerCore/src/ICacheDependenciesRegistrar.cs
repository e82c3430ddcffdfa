/*
 * Pairs a cacheable type with its item-type region and cache segment, and returns a registrar so
 * calls can chain.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
    internal interface ICacheDependenciesRegistrar
    {
        ICacheDependenciesRegistrar Register<T>(CacheItemTypeRegion cacheItemTypeRegion, CacheSegmentType cacheSegmentType) where T : ICacheable;
    }
}
