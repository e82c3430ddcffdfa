/*
 * Chooses the SQL builder for a property by the item type's InstanceData.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get
{
    internal class Query : IQuery<Request, string>
    {
        private readonly IQuery<InBasket.Request, string> _inBasketQuery;
        private readonly IQuery<Standard.Request, string> _standardQuery;

        public Query(
            IQuery<Standard.Request, string> standardQuery,
            IQuery<InBasket.Request, string> inBasketQuery)
        {
            _standardQuery = standardQuery;
            _inBasketQuery = inBasketQuery;
        }

        public string Ask(Request request)
        {
            // Only an InstanceData equal to INBASKET_TASK, ignoring case, goes to the in-basket
            // builder; every other value, null included, goes to the standard builder.
            if (!string.Equals(request.ItemTypeInfo.InstanceData, "INBASKET_TASK", System.StringComparison.OrdinalIgnoreCase))
            {
                return _standardQuery.Ask(new Standard.Request(request.ItemTypeInfo, request.PropName));
            }

            return _inBasketQuery.Ask(new InBasket.Request(request.ItemTypeInfo, request.PropName));
        }
    }
}
