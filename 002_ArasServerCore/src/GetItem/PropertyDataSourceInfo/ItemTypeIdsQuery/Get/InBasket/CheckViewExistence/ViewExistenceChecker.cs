/*
 * Answers view-existence questions through the application cache, reaching the database only
 * through the factory handed to the cache.
 */
using System.Collections;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.CheckViewExistence
{
    /// <summary>
    /// Links these cache entries, in the application segment, to the item types listed by
    /// ViewExistenceCache.GetItemTypeDependencies.
    /// </summary>
    [CacheDependency(CacheSegmentType.Application, typeof(ViewExistenceCache), nameof(ViewExistenceCache.GetItemTypeDependencies))]
    internal class ViewExistenceChecker : IViewExistenceChecker
    {
        private readonly IDatabase _database;
        private readonly ICache _cache;

        public ViewExistenceChecker(IDatabase database, ICache cache)
        {
            _database = database;
            _cache = cache;
        }

        public bool IsViewExists(string viewName)
        {
            // Null, empty or whitespace names return false without touching the cache or the
            // database.
            if (string.IsNullOrWhiteSpace(viewName))
            {
                return false;
            }

            return GetValueFromCache(viewName).IsViewExists;
        }

        private ViewExistenceCache GetValueFromCache(string viewName)
        {
            ArrayList key = ViewExistenceCache.GetKey(viewName);
            // The factory ignores its argument and builds the value from the captured view name.
            ViewExistenceCache value = _cache.CacheDriver(
                key,
                new GetTValue<ViewExistenceCache>(_ => CreateCacheValue(viewName)));
            return value;
        }

        private ViewExistenceCache CreateCacheValue(string viewName)
        {
            return new ViewExistenceCache(_database.InnDatabase.ViewExists(viewName));
        }
    }
}
