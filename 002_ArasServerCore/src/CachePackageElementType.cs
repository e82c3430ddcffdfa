/*
 * Keeps one cached PackageElementTypeInfo for all package element types and checks type names
 * against it. Clear lets callers remove it from the cache.
 */
using System.Collections;

namespace Aras.Server.Core
{
	interface ICachePackageElementType
	{
		bool IsElementTypeExists(string typeName);
		PackageElementTypeInfo GetPackageElementTypeInfo();
		void Clear();
	}

	[CacheDependency(CacheSegmentType.Metadata, typeof(PackageElementTypeInfo), nameof(PackageElementTypeInfo.GetItemTypeDependencies))]
	class CachePackageElementType: ICachePackageElementType
	{
        readonly ICache _cache;
		readonly IDatabase _database;

		public CachePackageElementType(ICache cache, IDatabase database)
		{
			_cache = cache;
			_database = database;
		}

        public bool IsElementTypeExists(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return false;
            }

            // Each check reads the current cached info and tests it with ElementTypeName.Contains,
            // so the answer follows whatever the last load returned.
            return GetPackageElementTypeInfo().ElementTypeName.Contains(typeName);
        }

		public PackageElementTypeInfo GetPackageElementTypeInfo()
		{
			return _cache.CacheDriver(
				PackageElementTypeInfo.GetKey(),
				(ArrayList list) => PackageElementTypeInfo.GetInstance(_database.InnDatabase)
			);
		}

        public void Clear()
        {
            // Removal goes through ClearCachedItemById with an item type name, a fixed id and a
            // reason text, not through the key the getter uses.
            _cache.ClearCachedItemById(
                "PackageElement",
                "3FEA31390AEF405A988C63677845DCB7",
                "Clear GetPackageElementTypeInfo");
        }
    }
}
