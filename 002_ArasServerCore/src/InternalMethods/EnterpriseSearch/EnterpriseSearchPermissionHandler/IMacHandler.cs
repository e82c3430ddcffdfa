/*
 * Declares the step that narrows search permission results by MAC policies for one item type,
 * given the X-class and X-property-defined condition calls and the allowed metadata X-properties
 * needed to evaluate them.
 */
using System.Collections.Generic;
using Aras.Server.Core.EnterpriseSearch;
using Aras.QueryBuilder;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IMacHandler
    {
        void HandleResultWithMacLogic(ItemTypeInfo itemType,
            SortedDictionary<string, ItemPropertiesWithPermissions> result,
            IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions,
            IReadOnlyCollection<MethodCallExpression> isXPropertyDefinedMethodCallExpressions,
            IEnumerable<AllowedXProperty> metadataXProperties);
    }
}
