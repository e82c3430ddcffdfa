/*
 * Equality comparer for attribute value sets. Two strings match when they are equal ignoring case
 * under the invariant culture, or when they compare equal ignoring non-spacing marks. Two nulls
 * match, and any other pair falls back to the first value's own Equals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;

internal class ItemAttributeHashSetComparer : IEqualityComparer<object>
{
    /// <summary>
    /// Invariant-culture comparer that treats strings differing only in non-spacing marks, such as
    /// accents, as equal; for example, "café" and "cafe" compare as 0.
    /// </summary>
    private static readonly StringComparer IgnoringNonSpacingCharactersComparer = StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreNonSpace);
    public bool Equals(object x, object y) =>
        (x, y) switch
        {
            (string a, string b) => StringComparer.InvariantCultureIgnoreCase.Equals(a, b) || CompareIgnoringNonSpacingCharacters(a, b),
            (null, null) => true,
            _ => x?.Equals(y) ?? false
        };

    private static bool CompareIgnoringNonSpacingCharacters(string xString, string yString)
    {
        return IgnoringNonSpacingCharactersComparer.Compare(xString, yString) == 0;
    }

    /// <summary>
    /// Strings hash by the case-insensitive invariant rule, so values differing only in case land
    /// in the same bucket.
    /// </summary>
    public int GetHashCode(object obj) => obj is string objString ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(objString) : obj.GetHashCode();
}
