using System.Collections;

namespace Aras.Server.Core
{
	interface ICacheList
	{
		ListInfo GetList(string id, CriteriaType accessType);
	}

	[CacheDependency(CacheSegmentType.Metadata, typeof(ListInfo), nameof(ListInfo.GetItemTypeDependencies))]
	class CacheList : ICacheList
	{
		readonly ICache _cache;
		readonly IDatabase _database;
		readonly ISessionI18nProvider _sessionI18NProvider;

		public CacheList(ICache cache, IDatabase database, ISessionI18nProvider sessionI18NProvider)
		{
			_cache = cache;
			_database = database;
			_sessionI18NProvider = sessionI18NProvider;
		}

		public ListInfo GetList(string id, CriteriaType accessType)
		{
			// The key holds the id and access type; CacheDriver adds the session's language to it,
			// so each language gets its own entry, loaded in that session's language context.
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			return _cache.CacheDriver(
				ListInfo.GetKey(id, accessType),
				(ArrayList list) => ListInfo.GetInstance(id, accessType, _database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext())
			);
		}
	}

}
