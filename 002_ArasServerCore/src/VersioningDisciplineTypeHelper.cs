using System;

namespace Aras.Server.Core
{
    internal static class VersioningDisciplineTypeHelper
    {
        /// <summary>
        /// Null or empty maps to ItemDependentVersioning, which ToString cannot produce, so that
        /// value is never written back as text. Matching is ordinal, so case must be exact;
        /// anything else throws.
        /// </summary>
        internal static VersioningDisciplineType ToEnum(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return VersioningDisciplineType.ItemDependentVersioning;
            }
            if (string.Equals(value, "0", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.FileVersioning;
            }
            if (string.Equals(value, "1", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.DefaultBaselineVersioningDiscipline;
            }
            if (string.Equals(value, "BaselineVersioningDiscipline", StringComparison.Ordinal))
            {
                return VersioningDisciplineType.BaselineVersioningDiscipline;
            }
            throw new ArgumentOutOfRangeException("value");
        }

        /// <summary>
        /// Inverse of ToEnum for the three textual forms only; ItemDependentVersioning and unknown
        /// values throw, so callers must handle that case before calling.
        /// </summary>
        internal static string ToString(VersioningDisciplineType value)
        {
            switch (value)
            {
                case VersioningDisciplineType.FileVersioning: return "0";
                case VersioningDisciplineType.BaselineVersioningDiscipline: return "BaselineVersioningDiscipline";
                case VersioningDisciplineType.DefaultBaselineVersioningDiscipline: return "1";
                default: throw new NotImplementedException();
            }
        }
    }
}
