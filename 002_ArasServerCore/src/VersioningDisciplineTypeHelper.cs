using System;

namespace Aras.Server.Core
{
    internal static class VersioningDisciplineTypeHelper
    {
        /// <summary>
        /// Null or empty maps to None, which ToString cannot produce, so that
        /// value is never written back as text. Matching is ordinal, so case must be exact;
        /// anything else throws.
        /// </summary>
        internal static VersioningDisciplineType ToEnum(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return VersioningDisciplineType.None;
            }
            if (string.Equals(value, "0", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.Automatic;
            }
            if (string.Equals(value, "1", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.Manual;
            }
            if (string.Equals(value, "BaselineVersioningDiscipline", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.Baseline;
            }
            throw new ArgumentOutOfRangeException("value");
        }

        /// <summary>
        /// Inverse of ToEnum for the three textual forms only; None and unknown
        /// values throw, so callers must handle that case before calling.
        /// </summary>
        internal static string ToString(VersioningDisciplineType value)
        {
            switch (value)
            {
                case VersioningDisciplineType.Automatic: return "0";
                case VersioningDisciplineType.Baseline: return "BaselineVersioningDiscipline";
                case VersioningDisciplineType.Manual: return "1";
                default: throw new NotImplementedException();
            }
        }
    }
}
