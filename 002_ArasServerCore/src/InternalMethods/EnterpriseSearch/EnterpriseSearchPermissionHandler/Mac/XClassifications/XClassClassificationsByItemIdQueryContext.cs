/*
 * Carries the item ids, the is-classified-by method calls and the item type that the x-class fetch
 * and its SQL generator read. Each call's single Constant parameter names a class, which also
 * becomes a column alias, and the ids are comma-joined into one parameter.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications
{
    internal class XClassClassificationsByItemIdQueryContext
    {
        public XClassClassificationsByItemIdQueryContext(IEnumerable<string> itemIds,
            IEnumerable<Aras.QueryBuilder.MethodCallExpression> isClassifiedByClassMethodCallExpressions,
            ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            IsClassifiedByClassMethodCallExpressions = isClassifiedByClassMethodCallExpressions;
            ItemType = itemType;
        }

        public IEnumerable<string> ItemIds { get; }
        public IEnumerable<Aras.QueryBuilder.MethodCallExpression> IsClassifiedByClassMethodCallExpressions { get; }
        public ItemTypeInfo ItemType { get; }
    }
}
