using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser
{
    /// <summary>
    /// The conditions and allowed properties that decide which per-user data is fetched.
    /// </summary>
    internal class XCurrentUserQueryContext
    {
        public IEnumerable<QueryBuilder.MethodCallExpression> IsClassifiedByXClassConditions { get; }

            public IEnumerable<QueryBuilder.MethodCallExpression> IsPropertyDefinedConditions { get; }
        public IEnumerable<AllowedXProperty> XProperties { get; }

        public XCurrentUserQueryContext(IEnumerable<QueryBuilder.MethodCallExpression> isClassifiedByXClassConditions,
            IEnumerable<QueryBuilder.MethodCallExpression> isPropertyDefinedConditions, 
            IEnumerable<AllowedXProperty> xProperties)
        {
            IsClassifiedByXClassConditions = isClassifiedByXClassConditions;
            IsPropertyDefinedConditions = isPropertyDefinedConditions;
            XProperties = xProperties;
        }
    }
}
