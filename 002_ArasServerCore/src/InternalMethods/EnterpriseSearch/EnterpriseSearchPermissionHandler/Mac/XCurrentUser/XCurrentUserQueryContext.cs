/*
 * Bundles the three inputs that the current-user data query passes on: the is-classified-by
 * conditions, the is-property-defined conditions and the allowed x-properties whose values to
 * read. Each is stored as passed, and each goes to a separate fetch run over all World users.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser
{
    internal class XCurrentUserQueryContext
    {
        public IEnumerable<Aras.QueryBuilder.MethodCallExpression> IsClassifiedByXClassConditions { get; }

            public IEnumerable<Aras.QueryBuilder.MethodCallExpression> IsPropertyDefinedConditions { get; }
        public IEnumerable<AllowedXProperty> XProperties { get; }

        public XCurrentUserQueryContext(IEnumerable<Aras.QueryBuilder.MethodCallExpression> isClassifiedByXClassConditions,
            IEnumerable<Aras.QueryBuilder.MethodCallExpression> isPropertyDefinedConditions, 
            IEnumerable<AllowedXProperty> xProperties)
        {
            IsClassifiedByXClassConditions = isClassifiedByXClassConditions;
            IsPropertyDefinedConditions = isPropertyDefinedConditions;
            XProperties = xProperties;
        }
    }
}
