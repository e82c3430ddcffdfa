/*
 * Builds one SQL string for an in-basket item type. It resolves each of the item type's
 * MorphaeRelatedIds through the item type cache, asks the poly-source builder for a query per
 * resolved item type, and joins those queries with UNION.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket
{
    internal class Query: IQuery<Request, string>
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IQuery<PolySource.Request, string> _inBasketPolySourceQuery;

        public Query(
                ICacheItemType cacheItemType,
                IQuery<PolySource.Request, string> inBasketPolySourceQuery
        )
        {
            _cacheItemType = cacheItemType;
            _inBasketPolySourceQuery = inBasketPolySourceQuery;
        }

        public string Ask(Request request)
        {
            List<string> queries = new List<string>();

            // Queries are added in the order of MorphaeRelatedIds, one per morphae item type.
            foreach (ItemTypeInfo itemTypeInfo in GetInBasketPolySourcesItemTypeInfos(request.ItemTypeInfo))
                queries.Add(_inBasketPolySourceQuery.Ask(new PolySource.Request(itemTypeInfo, request.PropName)));

            // UNION combines the per-source selects into one id list without duplicate rows. With
            // no morphae, string.Join returns an empty string.
            return string.Join(" UNION ", queries);
        }

        /// <summary>
        /// ToList resolves every id through the cache at once instead of lazily.
        /// </summary>
        private IEnumerable<ItemTypeInfo> GetInBasketPolySourcesItemTypeInfos(ItemTypeInfo itemTypeInfo)
        {
            return itemTypeInfo
                            .MorphaeRelatedIds
                            .Select(GetItemTypeInfoById)
                            .ToList();
        }

        private ItemTypeInfo GetItemTypeInfoById(string itemTypeId)
        {
            return _cacheItemType
                    .TryGetItemType(CriteriaType.Id, itemTypeId);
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
}
