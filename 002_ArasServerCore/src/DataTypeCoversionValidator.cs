/*
 * Decides whether a filter condition may compare a property of one data type with a property of
 * another, and records a message key that explains a rejection. IsConversionValid checks both data
 * types against the two lists and the federated flags of both properties, and it sets
 * ValidationError only when it returns false.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class DataTypeCoversionValidator
    {
        /// <summary>
        /// These types can never take part in the comparison, even when both sides have the same
        /// type; md5_ and item_ are also in the char-like list, but being listed here wins.
        /// </summary>
        internal List<InnovatorDataType> ListOfUnsupportedTypes = new List<InnovatorDataType>()
            {
                InnovatorDataType.boolean_,
                InnovatorDataType.foreign_,
                InnovatorDataType.item_,
                InnovatorDataType.undefined,
                InnovatorDataType.md5_,
                InnovatorDataType.mv_list_,
                InnovatorDataType.color_list_
            };
        /// <summary>
        /// These types count as interchangeable text, so two different types are accepted only when
        /// both are listed here, such as list_ compared with text_.
        /// </summary>
        internal List<InnovatorDataType> ListOfCharLikeTypes = new List<InnovatorDataType>()
            {
                InnovatorDataType.string_,
                InnovatorDataType.string_,
                InnovatorDataType.text_,
                InnovatorDataType.md5_,
                InnovatorDataType.item_,
                InnovatorDataType.filter_list_,
                InnovatorDataType.list_,
                InnovatorDataType.ml_string_,
                InnovatorDataType.ml_string_,
                InnovatorDataType.sequence_,
                InnovatorDataType.sequence_
            };

        /// <summary>
        /// Holds the resource key of the last rejection; a later successful call does not clear it.
        /// </summary>
        internal string ValidationError { get; private set; }
        internal bool IsConversionValid(PropertyInfo fromPropertyInfo, PropertyInfo toPropertyInfo)
        {
            InnovatorDataType fromType = fromPropertyInfo.DataType;
            InnovatorDataType toType = toPropertyInfo.DataType;
            bool result = true;

            bool hasUnsupportedTypes = ListOfUnsupportedTypes.Contains(fromType) || ListOfUnsupportedTypes.Contains(toType);
            bool hasConvertibleCharLikeTypes = ListOfCharLikeTypes.Contains(fromType) && ListOfCharLikeTypes.Contains(toType);
            bool hasFederatedProps = fromPropertyInfo.IsFederated || toPropertyInfo.IsFederated;

            // A pair fails when the types differ and are not both char-like, when either type is
            // unsupported, or when either property is federated. The key names the federated side,
            // or falls back to the general key.
            if ((fromType != toType && !hasConvertibleCharLikeTypes) ||
                hasUnsupportedTypes || hasFederatedProps)
            {
                if (fromPropertyInfo.IsFederated && toPropertyInfo.IsFederated)
                {
                    ValidationError = "Aras.Server.Core.UnsupportedFilterConditionFederated";
                }
                else if (fromPropertyInfo.IsFederated)
                {
                    ValidationError = "Aras.Server.Core.UnsupportedFilterConditionParentFederated";
                }
                else if (toPropertyInfo.IsFederated)
                {
                    ValidationError = "Aras.Server.Core.UnsupportedFilterConditionReferencedFederated";
                }
                else
                {
                    ValidationError = "Aras.Server.Core.UnsupportedFilterCondition";
                }

                result = false;
            }

            return result;
        }
    }
}
