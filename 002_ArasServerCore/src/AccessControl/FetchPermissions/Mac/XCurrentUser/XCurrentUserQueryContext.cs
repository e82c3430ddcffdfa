/*
 * Carries the conditions a current-user lookup must evaluate: expressions testing xClass
 * classification, expressions testing whether an xProperty is defined, and the allowed xProperties
 * whose values are fetched. XCurrentUserDataQuery hands each list to the matching per-user query.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XCurrentUser
{
    internal class XCurrentUserQueryContext
    {
        public IEnumerable<MethodCallExpression> IsClassifiedByXClassConditions { get; }
        public IEnumerable<MethodCallExpression> IsPropertyDefinedConditions { get; }
        public IEnumerable<AllowedXProperty> XProperties { get; }

        public XCurrentUserQueryContext(
            IEnumerable<MethodCallExpression> isClassifiedByXClassConditions,
            IEnumerable<MethodCallExpression> isPropertyDefinedConditions,
            IEnumerable<AllowedXProperty> xProperties)
        {
            IsClassifiedByXClassConditions = isClassifiedByXClassConditions;
            IsPropertyDefinedConditions = isPropertyDefinedConditions;
            XProperties = xProperties;
        }
    }
}
