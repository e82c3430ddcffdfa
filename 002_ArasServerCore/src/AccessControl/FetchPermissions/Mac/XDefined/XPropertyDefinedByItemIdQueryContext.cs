/*
 * Carries the inputs for the batch xProperty-defined lookup: the item ids to check, the condition
 * calls naming each xProperty, and the item type.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined
{
    internal class XPropertyDefinedByItemIdQueryContext
    {
        public IEnumerable<string> ItemIds { get; }
        /// <summary>
        /// FetchXPropertyDefined requires each call to have exactly one Constant parameter, whose
        /// value is the xProperty name.
        /// </summary>
        public IEnumerable<MethodCallExpression> IsXPropertyDefinedMethodCallExpressions { get; }
        public ItemTypeInfo ItemType { get; }

        public XPropertyDefinedByItemIdQueryContext(IEnumerable<string> itemIds, IEnumerable<MethodCallExpression> isXPropertyDefinedMethodCallExpressions, ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            IsXPropertyDefinedMethodCallExpressions = isXPropertyDefinedMethodCallExpressions;
            ItemType = itemType;
        }
    }
}
