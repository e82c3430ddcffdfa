/*
 * Builds the SQL that lists item type ids for one property of an in-basket poly source. If a view
 * named from the InstanceData value, the property name and _TYPE_ID exists, its ID column is
 * selected; otherwise the distinct values of the property's _TYPE_ID column are read from the item
 * type's table. ViewExistenceChecker answers the view question through the cache, storing one
 * ViewExistenceCache entry per view name.
 */
using System;
using System.Collections;
using Aras.IOME;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.PolySource
{
    internal class Query: IQuery<Request, string>
    {
        private readonly IDatabase _database;
        private readonly IViewExistenceChecker _viewExistenceChecker;

        public Query(
                IDatabase database,
                IViewExistenceChecker viewExistenceChecker
            )
        {
            _database = database;
            _viewExistenceChecker = viewExistenceChecker;
        }

        public string Ask(Request request)
        {
            string instanceData = request.ItemTypeInfo.InstanceData;
            // For InstanceData "DOC" and property "owner", the view name is "DOC_owner_TYPE_ID".
            string viewName = instanceData + "_" + request.PropName + "_TYPE_ID";

            if (_viewExistenceChecker.IsViewExists(viewName))
            {
                // On the view path, the view name is passed through GetTableName and its ID column
                // is selected.
                string viewTableName = _database.InnDatabase.GetTableName(viewName);
                return "SELECT ID FROM " + viewTableName;
            }

            // On the fallback path, the column name is quoted through QuoteName, and the table
            // name comes from InstanceData through GetTableName.
            string quotedTypeIdProperty = _database.InnDatabase.QuoteName(request.PropName + "_TYPE_ID");
            string tableName = _database.InnDatabase.GetTableName(instanceData);

            return "SELECT DISTINCT " + quotedTypeIdProperty + " FROM " + tableName;
        }
    }

    internal class Request
    {
        public string PropName;
        public ItemTypeInfo ItemTypeInfo;

        public Request(
                ItemTypeInfo itemTypeInfo,
                string propName
            )
        {
            ItemTypeInfo = itemTypeInfo;
            PropName = propName;
        }
    }

    /// <summary>
    /// Serializable cache value holding the single yes or no answer for one view name.
    /// </summary>
    [Serializable]
    internal class ViewExistenceCache: ICacheable
    {
        public ViewExistenceCache(bool isViewExists)
        {
            IsViewExists = isViewExists;
        }

        public bool IsViewExists { get; }

        /// <summary>
        /// The key pairs a fixed tag with the view name, so each view name gets its own cache
        /// entry.
        /// </summary>
        public static ArrayList GetKey(string viewName)
        {
            return new ArrayList
            {
                "GetInBasketViewExistenceCache",
                viewName
            };
        }

        /// <summary>
        /// Names the dependency region that the CacheDependency attribute on ViewExistenceChecker
        /// points to through nameof.
        /// </summary>
        public static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "InBasketViewExistenceCache"
            });
        }

        /// <summary>
        /// The entry depends on no specific item ids.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Links the checker to the Metadata cache segment and to the dependency region returned by
    /// ViewExistenceCache.GetItemTypeDependencies.
    /// </summary>
    [CacheDependency(CacheSegmentType.Metadata,
        typeof(ViewExistenceCache),
        nameof(ViewExistenceCache.GetItemTypeDependencies))]
    internal class ViewExistenceChecker: IViewExistenceChecker
    {
        private readonly IDatabase _database;
        private readonly ICache _cache;

        public ViewExistenceChecker(
                IDatabase database,
                ICache cache
            )
        {
            _database = database;
            _cache = cache;
        }

        public bool IsViewExists(string viewName)
        {
            // A null or blank name returns false without touching the cache or the database.
            if (string.IsNullOrWhiteSpace(viewName))
                return false;

            return GetValueFromCache(viewName)
                    .IsViewExists;
        }

        private ViewExistenceCache GetValueFromCache(string viewName)
        {
            ArrayList key = ViewExistenceCache.GetKey(viewName);

            // The factory passed to CacheDriver runs ViewExists against the database only when
            // CacheDriver needs a value for this key.
            return _cache
                    .CacheDriver(key,
                            __ => CreateCacheValue(viewName)
                        );
        }

        private ViewExistenceCache CreateCacheValue(string viewName)
        {
            return new ViewExistenceCache(_database.InnDatabase.ViewExists(viewName));
        }
    }
}
