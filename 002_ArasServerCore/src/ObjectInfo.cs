/*
 * Serializable key/value pair for the cache that depends only on its Key, under the ObjectInfo
 * region.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
	using System;

	[Serializable()]
	internal class ObjectInfo : ICacheable
	{
		public String Key { get; set; }
		public Object Value { get; set; }

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(new[] {"ObjectInfo"});
		}

		public string[] GetGuidsItemDependsOn()
		{
			return new[] {Key};
		}
	}
}
