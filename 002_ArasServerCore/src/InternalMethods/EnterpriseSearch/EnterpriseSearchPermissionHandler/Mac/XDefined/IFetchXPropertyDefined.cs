/*
 * Declares a single internal lookup with no implementation of its own, returning nested
 * string-keyed tables of boolean flags.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal interface IFetchXPropertyDefined
    {
        /// <summary>
        /// The result's outer keys are strings, each paired with a read-only table of
        /// string-to-bool flags.
        /// </summary>
        IDictionary<string, IReadOnlyDictionary<string, bool>> FetchXPropertyDefinedByItemId(IEnumerable<string> items, IReadOnlyCollection<MethodCallExpression> isXPropertyDefinedMethodCallExpressions, ItemTypeInfo itemType);
    }
}
