/*
 * Equality rule for attribute value sets. Strings match ignoring case by ordinal comparison and
 * hash through the invariant culture ignoring case, two nulls match, and any other value falls
 * back to its own Equals and GetHashCode.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class ItemAttributeHashSetComparer : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y)
        {
            switch (x)
            {
                case string str1
                    when y is string str2:
                    return string.Equals(str1, str2, System.StringComparison.OrdinalIgnoreCase);
                default:
                    return x == null && y == null || x != null && x.Equals(y);
            }
        }

        public int GetHashCode(object obj)
        {
            return obj is string str
                ? System.StringComparer.InvariantCultureIgnoreCase.GetHashCode(str)
                : obj.GetHashCode();
        }
    }
}
