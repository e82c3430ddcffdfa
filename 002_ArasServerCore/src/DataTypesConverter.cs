/*
 * Converts between AML data type names and InnovatorDataType values in both directions, and marks
 * some names as not allowed. The reverse map is built from the forward map when the class is first
 * used, so adding a pair to SupportedDataTypeNames also makes it convertible back. ToDictionary
 * would throw during that setup if two names mapped to the same enum value. Lookups use the
 * default string comparer, so they are case-sensitive.
 */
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
            { "boolean", InnovatorDataType.boolean_},
            { "color", InnovatorDataType.color_},
            { "color list", InnovatorDataType.color_list_},
            { "date", InnovatorDataType.date_},
            { "decimal", InnovatorDataType.decimal_},
            { "filter list", InnovatorDataType.filter_list_},
            { "float", InnovatorDataType.float_},
            { "foreign", InnovatorDataType.foreign_},
            { "formatted text", InnovatorDataType.formatted_text_},
            { "global_version", InnovatorDataType.global_version_},
            { "image", InnovatorDataType.image_},
            { "integer", InnovatorDataType.integer_},
            { "item", InnovatorDataType.item_},
            { "list", InnovatorDataType.list_},
            { "ml_string", InnovatorDataType.ml_string_},
            { "md5", InnovatorDataType.md5_},
            { "mv_list", InnovatorDataType.mv_list_},
            { "sequence", InnovatorDataType.sequence_},
            { "string", InnovatorDataType.string_},
            { "text", InnovatorDataType.text_},
            { "ubigint", InnovatorDataType.ubigint_},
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
        /// A null, empty or unknown name yields default(InnovatorDataType). For example, "Boolean"
        /// with a capital letter gets no match because keys compare case-sensitively.
        /// </summary>
        internal static InnovatorDataType StringToInnDataTypes(string dataType)
        {
            var result = default(InnovatorDataType);
            if (!string.IsNullOrEmpty(dataType))
            {
                // On a miss, TryGetValue sets result back to the default value, so the initial
                // assignment only matters for null or empty input.
                SupportedDataTypeNames.TryGetValue(dataType, out result);
            }
            return result;
        }

        /// <summary>
        /// Returns null for any enum value that has no entry in the map, because TryGetValue sets
        /// the out string to null on a miss.
        /// </summary>
        internal static string InnDataTypesToString(InnovatorDataType dataType)
        {
            SupportedDataTypes.TryGetValue(dataType, out string result);
            return result;
        }

        /// <summary>
        /// Null, empty and unknown names all count as permissible; only names listed in
        /// UnsupportedDataTypeNames return false. For example, "foo" gives true and "federated"
        /// gives false.
        /// </summary>
        internal static bool IsDataTypeValuePermissible(string dataType)
        {
            return string.IsNullOrEmpty(dataType) || !UnsupportedDataTypeNames.Contains(dataType);
        }
    }
}
