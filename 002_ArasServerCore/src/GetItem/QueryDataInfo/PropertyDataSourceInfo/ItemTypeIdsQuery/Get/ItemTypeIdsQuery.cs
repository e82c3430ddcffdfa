/*
 * Chooses which SQL builder produces the item-type-id query for a property. The InBasket builder
 * is used when the item type's InstanceData is INBASKET_TASK, ignoring case. The poly-source
 * builder is used when the item type's id is among the morphae of the cached "InBasket Task" item
 * type. The regular builder is used otherwise. The checks run in that order and the first match
 * wins, so the in-basket type itself never reaches the poly-source test.
 */
using System;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get
{
    internal class Query: IQuery<Request, string>
    {
        private readonly IQuery<Regular.Request, string> _regularQuery;
        private readonly IQuery<InBasket.PolySource.Request, string> _inBasketPolySourceQuery;
        private readonly IQuery<InBasket.Request, string> _inBasketQuery;
        private readonly ICacheItemType _cacheItemType;

        public Query(
                IQuery<Regular.Request, string> regularQuery,
                IQuery<InBasket.PolySource.Request, string> inBasketPolySourceQuery,
                IQuery<InBasket.Request, string> inBasketQuery,
                ICacheItemType cacheItemType
            )
        {
            _regularQuery = regularQuery;
            _inBasketPolySourceQuery = inBasketPolySourceQuery;
            _inBasketQuery = inBasketQuery;
            _cacheItemType = cacheItemType;
        }

        public string Ask(Request request)
        {
            if (IsInBasketItemType(request.ItemTypeInfo))
                return _inBasketQuery.Ask(new InBasket.Request(request.ItemTypeInfo, request.PropName));

            if (IsInBasketItemTypePolySource(request.ItemTypeInfo))
                return _inBasketPolySourceQuery.Ask(new InBasket.PolySource.Request(request.ItemTypeInfo, request.PropName));

            return _regularQuery.Ask(new Regular.Request(request.ItemTypeInfo, request.PropName));
        }

        private bool IsInBasketItemTypePolySource(ItemTypeInfo itemTypeInfo)
        {
            // Fetches the "InBasket Task" item type by name from the cache on every call and
            // checks its MorphaeRelatedIds for this item type's id.
            return _cacheItemType.GetItemType(CriteriaType.Name, "InBasket Task").MorphaeRelatedIds.Contains(itemTypeInfo.Id);
        }

        private static bool IsInBasketItemType(ItemTypeInfo itemTypeInfo)
        {
            // Matches on the InstanceData value, comparing ordinally and ignoring case.
            return string.Equals(itemTypeInfo.InstanceData, "INBASKET_TASK", StringComparison.OrdinalIgnoreCase);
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
