/*
 * Matches strings case-insensitively under the invariant culture and uses each value's own Equals
 * and GetHashCode for everything else, so it can serve as a set comparer.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes
{
    internal class ItemAttributeHashSetComparer : IEqualityComparer<object>
    {
        public bool Equals(object x, object y)
        {
            if (x is string strX && y is string strY)
            {
                return string.Equals(strX, strY, StringComparison.InvariantCultureIgnoreCase);
            }

            // Reached unless both values are strings; two nulls compare equal, while null and
            // non-null do not.
            if (ReferenceEquals(x, null))
            {
                return ReferenceEquals(y, null);
            }

            return x.Equals(y);
        }

        public int GetHashCode(object obj)
        {
            if (!(obj is string strVal))
            {
                return obj.GetHashCode();
            }

            // Uses the same comparer as Equals, so "Abc" and "aBC" get the same hash.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
        }
    }
}
