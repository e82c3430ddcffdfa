/*
 * Offers a query builder exactly two properties for a query item, permission_id and current_state,
 * both bound to that item's RefId. These are the names SubdomainPermissionConditionVisitor reads
 * conditions for.
 */
using System.Collections.Generic;

using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core.AccessControl.Domain
{
    /// <summary>
    /// Filter by property from JSON schema qry_QueryItem scheme
    /// </summary>
    internal sealed class SubdomainPermissionConditionPropertiesProvider : IPropertiesProvider
    {
        public IReadOnlyCollection<QueryItemPropertyModel> GetAvailableProperties(QueryItemModel queryItemModel)
        {
            if (queryItemModel == null)
            {
                // A null item gets an empty list rather than an exception.
                return new List<QueryItemPropertyModel>();
            }

            // A new list is built on each call; only the RefId varies between calls.
            return new List<QueryItemPropertyModel>
            {
                new QueryItemPropertyModel("1151F87BD0274540BAB9C28F420727F4", "permission_id", "permission_id", "item", false, "89EFD332D76955727D75D8B365B52DC4", queryItemModel.RefId),
                new QueryItemPropertyModel("21CDF17079E9432A95DB3929442A64E8", "current_state", "current_state", "item", false, "89EFD332D7695572AA33C2F3E282541B", queryItemModel.RefId),
            };
        }
    }
}
