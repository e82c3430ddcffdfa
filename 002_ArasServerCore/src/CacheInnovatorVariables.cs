/*
 * Fetches a variable's info through the shared cache, keyed by both name and id and tied to the
 * Metadata segment.
 */
using System.Collections;

namespace Aras.Server.Core
{
	interface ICacheInnovatorVariables
	{
		VarInfo GetVarInfo(string name, string id);
	}

	[CacheDependency(CacheSegmentType.Metadata, typeof(VarInfo), nameof(VarInfo.GetItemTypeDependencies))]
	class CacheInnovatorVariables : ICacheInnovatorVariables
	{
		readonly ICache _cache;
		readonly IDatabase _database;

		public CacheInnovatorVariables(ICache cache, IDatabase database)
		{
			_cache = cache;
			_database = database;
		}

		public VarInfo GetVarInfo(string name, string id)
		{
			// Only the name is required: a null or empty name returns null, while the id is passed
			// on as given.
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			return _cache.CacheDriver(
				VarInfo.GetKey(name, id),
				(ArrayList list) => VarInfo.GetInstance(name, id, _database.InnDatabase)
			);
		}
	}
}
