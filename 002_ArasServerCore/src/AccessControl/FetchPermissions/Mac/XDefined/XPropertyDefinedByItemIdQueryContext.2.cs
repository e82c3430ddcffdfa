using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined
{
    /// <summary>
    /// Input for the defined-property query: the items to check, the condition expressions, and the
    /// item type whose table is queried.
    /// </summary>
    internal class XPropertyDefinedByItemIdQueryContext
    {
        public XPropertyDefinedByItemIdQueryContext(
            IEnumerable<string> itemIds,
            IEnumerable<MethodCallExpression> isXPropertyDefinedMethodCallExpressions,
            ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            IsXPropertyDefinedMethodCallExpressions = isXPropertyDefinedMethodCallExpressions;
            ItemType = itemType;
        }

        public IEnumerable<string> ItemIds { get; }

        public IEnumerable<MethodCallExpression> IsXPropertyDefinedMethodCallExpressions { get; }

        public ItemTypeInfo ItemType { get; }
    }
}
