/*
 * Gives, per cache segment type, the item cache segment and the broker that invalidates it.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
	internal interface ICacheManager
	{
		Aras.IOME.ItemCache GetCacheSegment(Aras.Server.Core.CacheSegmentType cacheSegmentType);

		Aras.Server.Core.ICacheInvalidationBroker GetCacheInvalidationBroker(Aras.Server.Core.CacheSegmentType cacheSegmentType);
	}
}
