/*
 * Inputs for the xClass classification query: the ids of the items to check, the method-call
 * expressions whose single constant argument names each xClass, and the item type whose table is
 * queried.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications
{
    internal class XClassClassificationsByItemIdQueryContext
    {
        public XClassClassificationsByItemIdQueryContext(
            IEnumerable<string> itemIds,
            IEnumerable<MethodCallExpression> isClassifiedByClassMethodCallExpressions,
            ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            IsClassifiedByClassMethodCallExpressions = isClassifiedByClassMethodCallExpressions;
            ItemType = itemType;
        }

        public IEnumerable<string> ItemIds { get; }

        public IEnumerable<MethodCallExpression> IsClassifiedByClassMethodCallExpressions { get; }

        public ItemTypeInfo ItemType { get; }
    }
}
