using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    /// <summary>
    /// Converts AML data type string to InnovatorDataType enum
    /// </summary>
    internal static class DataTypesConverter
    {
        /// <summary>
        /// All supported AML data type names with corresponding InnovatorDataType value
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, InnovatorDataType> SupportedDataTypeNames = new Dictionary<string, InnovatorDataType>
        {
            { "boolean", InnovatorDataType.idtBoolean},
            { "color", InnovatorDataType.idtColor},
            { "color list", InnovatorDataType.idtColorList},
            { "date", InnovatorDataType.idtDate},
            { "decimal", InnovatorDataType.idtDecimal},
            { "filter list", InnovatorDataType.idtFilterList},
            { "float", InnovatorDataType.idtFloat},
            { "foreign", InnovatorDataType.idtForeign},
            { "formatted text", InnovatorDataType.idtFormattedText},
            { "global_version", InnovatorDataType.idtGlobalVersion},
            { "image", InnovatorDataType.idtImage},
            { "integer", InnovatorDataType.idtInteger},
            { "item", InnovatorDataType.idtItem},
            { "list", InnovatorDataType.idtList},
            { "ml_string", InnovatorDataType.idtMultiLanguageString},
            { "md5", InnovatorDataType.idtMD5},
            { "mv_list", InnovatorDataType.idtMultiValueList},
            { "sequence", InnovatorDataType.idtSequence},
            { "string", InnovatorDataType.idtString},
            { "text", InnovatorDataType.idtText},
            { "ubigint", InnovatorDataType.idtUBigInteger},
        };

        /// <summary>
        /// All supported InnovatorDataType values with corresponding AML data type string
        /// </summary>
        internal static readonly IReadOnlyDictionary<InnovatorDataType, string> SupportedDataTypes = SupportedDataTypeNames.ToDictionary(x => x.Value, x => x.Key);

        /// <summary>
        /// All data types that are not supported in AML
        /// </summary>
        internal static readonly HashSet<string> UnsupportedDataTypeNames = new HashSet<string> { "federated" };

        /// <summary>
        /// Returns default(InnovatorDataType) for null, empty or unknown names, so an unknown name
        /// cannot be told apart from the enum's default value.
        /// </summary>
        internal static InnovatorDataType StringToInnDataTypes(string dataType)
        {
            var result = default(InnovatorDataType);
            if (!string.IsNullOrEmpty(dataType))
            {
                SupportedDataTypeNames.TryGetValue(dataType, out result);
            }
            return result;
        }

        /// <summary>
        /// Returns null for a data type that has no AML name.
        /// </summary>
        internal static string InnDataTypesToString(InnovatorDataType dataType)
        {
            SupportedDataTypes.TryGetValue(dataType, out string result);
            return result;
        }

        /// <summary>
        /// Null or empty counts as permissible; only names in UnsupportedDataTypeNames are
        /// rejected, and an unknown name is still accepted.
        /// </summary>
        internal static bool IsDataTypeValuePermissible(string dataType)
        {
            return string.IsNullOrEmpty(dataType) || !UnsupportedDataTypeNames.Contains(dataType);
        }
    }
}
