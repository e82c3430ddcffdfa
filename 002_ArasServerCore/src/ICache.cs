/*
 * Declares the server cache front. CacheDriver looks up values by ArrayList keys and takes a
 * delegate that supplies cacheable values. The remaining members reach segments and brokers, and
 * clear, roll back or report cached entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
	internal interface ICache
	{
		T CacheDriver<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : Aras.IOME.ICacheable;

		T CacheDriverNotNull<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : Aras.IOME.ICacheable;

		/// <summary>
		/// The batch overload returns a dictionary keyed by the same ArrayList keys it was given.
		/// </summary>
		IDictionary<ArrayList, T> CacheDriver<T>(IEnumerable<ArrayList> keys, GetCacheableValuesForCache<T> fcn) where T : Aras.IOME.ICacheable;

		Aras.IOME.ItemCache GetDatabaseCache(CacheSegmentType cacheSegmentType);

		ICacheInvalidationBroker GetDatabaseCacheInvalidationBroker(CacheSegmentType cacheSegmentType);

		void ClearAllServerCaches();

		void RollBackAllServerCaches();

		void ClearCachedItemById(string itemTypeName, string id);

		/// <summary>
		/// Same as the overload above, with an added comment string.
		/// </summary>
		void ClearCachedItemById(string itemTypeName, string id, string comment);

		void ClearCachedItem(string itemTypeName, IReadOnlyCollection<string> idList);

		void AddCacheMessage(XmlDocument responseDom);

		ICacheDependencies Dependencies { get; }
	}
}
