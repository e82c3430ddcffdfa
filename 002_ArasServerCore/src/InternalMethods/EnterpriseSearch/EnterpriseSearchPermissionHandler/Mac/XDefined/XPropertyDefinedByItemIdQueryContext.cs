/*
 * Carries the item ids, the is-x-property-defined method calls and the item type that the
 * x-property-defined fetch and its SQL generator read. Each call's single Constant parameter names
 * an x-property, which also becomes a column alias, and the ids are comma-joined into one
 * parameter.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal class XPropertyDefinedByItemIdQueryContext
    {
        public XPropertyDefinedByItemIdQueryContext(IEnumerable<string> itemIds,
            IEnumerable<Aras.QueryBuilder.MethodCallExpression> isXPropertyDefinedMethodCallExpressions,
            ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            IsXPropertyDefinedMethodCallExpressions = isXPropertyDefinedMethodCallExpressions;
            ItemType = itemType;
        }

        public IEnumerable<string> ItemIds { get; }
        public IEnumerable<Aras.QueryBuilder.MethodCallExpression> IsXPropertyDefinedMethodCallExpressions { get; }
        public ItemTypeInfo ItemType { get; }
    }
}
