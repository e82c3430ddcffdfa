/*
 * Fetches a user's info by id through the shared cache, one entry per id, tied to the Metadata
 * segment.
 */
using System.Collections;

namespace Aras.Server.Core
{
	interface ICacheInnovatorUser
	{
		UserInfo GetUser(string id);
	}

	[CacheDependency(CacheSegmentType.Metadata, typeof(UserInfo), nameof(UserInfo.GetItemTypeDependencies))]
	class CacheInnovatorUser: ICacheInnovatorUser
	{
		readonly ICache _cache;
		readonly IDatabase _database;

		public CacheInnovatorUser(ICache cache, IDatabase database)
		{
			_cache = cache;
			_database = database;
		}

		public UserInfo GetUser(string id)
		{
			// Null or empty ids return null without touching the cache.
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			return _cache.CacheDriver(
				UserInfo.GetKey(id),
				(ArrayList list) => UserInfo.GetInstance(id, _database.InnDatabase)
			);
		}
	}
}
