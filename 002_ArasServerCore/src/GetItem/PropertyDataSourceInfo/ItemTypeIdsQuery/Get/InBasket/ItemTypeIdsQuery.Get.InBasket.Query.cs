/*
 * Builds one SQL string listing type ids for a property across several source item types. Each id
 * in MorphaeRelatedIds is mapped through the item type cache to its InstanceData name. For each
 * name, the SQL reads from a view named name_prop_TYPE_ID when the checker reports it exists, and
 * otherwise selects the distinct prop_TYPE_ID column from that item type's table.
 */
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.CheckViewExistence;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket
{
    internal class Query : IQuery<Request, string>
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        private readonly IViewExistenceChecker _viewExistenceChecker;

        public Query(
            IDatabase database,
            ICacheItemType cacheItemType,
            IViewExistenceChecker viewExistenceChecker)
        {
            _database = database;
            _cacheItemType = cacheItemType;
            _viewExistenceChecker = viewExistenceChecker;
        }

        public string Ask(Request request)
        {
            List<string> queryStrings = new List<string>();

            foreach (var instanceData in GetInBasketPolySourcesInstanceData(request.ItemTypeInfo))
            {
                var viewName = instanceData + "_" + request.PropName + "_TYPE_ID";

                if (_viewExistenceChecker.IsViewExists(viewName))
                {
                    var tableName = _database.InnDatabase.GetTableName(viewName);
                    queryStrings.Add("SELECT ID FROM " + tableName);
                }
                else
                {
                    string typeIdPropName = _database.InnDatabase.QuoteName(request.PropName + "_TYPE_ID");
                    var tableName = _database.InnDatabase.GetTableName(instanceData);
                    queryStrings.Add("SELECT DISTINCT " + typeIdPropName + " FROM " + tableName);
                }
            }

            // For instance data X with a view and Y without one, and property p, this gives SELECT
            // ID FROM (table of X_p_TYPE_ID) UNION SELECT DISTINCT (quoted p_TYPE_ID) FROM (table
            // of Y); UNION drops duplicate ids.
            return string.Join(" UNION ", queryStrings);
        }

        private IEnumerable<string> GetInBasketPolySourcesInstanceData(ItemTypeInfo itemTypeInfo)
        {
            return itemTypeInfo.MorphaeRelatedIds.Select(GetItemTypeInstanceDataById).ToList();
        }

        private string GetItemTypeInstanceDataById(string itemTypeId)
        {
            return _cacheItemType.TryGetItemType(CriteriaType.Id, itemTypeId).InstanceData;
        }
    }
}
