using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <summary>
    /// Decides whether two properties can be compared when filtering across item types. On failure,
    /// ValidationError holds an error-lookup key that names which side is federated.
    /// </summary>
    internal class DataTypeCoversionValidator
    {
        /// <summary>
        /// These types never pass, even when both sides have the same type.
        /// </summary>
        internal List<InnovatorDataType> ListOfUnsupportedTypes = new List<InnovatorDataType>()
            {
                InnovatorDataType.IDT_BOOLEAN,
                InnovatorDataType.IDT_FOREIGN,
                InnovatorDataType.IDT_ITEM,
                InnovatorDataType.IDT_NOT_DEFINED,
                InnovatorDataType.IDT_MD5,
                InnovatorDataType.IDT_OPTION,
                InnovatorDataType.IDT_COLOR_LIST
            };
        /// <summary>
        /// Any two types from this list count as compatible, even when they differ.
        /// </summary>
        internal List<InnovatorDataType> ListOfCharLikeTypes = new List<InnovatorDataType>()
            {
                InnovatorDataType.IDT_CHAR,
                InnovatorDataType.IDT_STRING,
                InnovatorDataType.IDT_ITEM_IS_VERSIONABLE,
                InnovatorDataType.IDT_TEXT,
                InnovatorDataType.IDT_MD5_TEXT,
                InnovatorDataType.IDT_ID,
                InnovatorDataType.IDT_FILTER_TEXT,
                InnovatorDataType.IDT_LIST,
                InnovatorDataType.IDT_LOCALIZABLE_STRING,
                InnovatorDataType.IDT_LOCALIZABLE_TEXT,
                InnovatorDataType.IDT_REVISION,
                InnovatorDataType.IDT_VERSION
            };

        internal string ValidationError { get; private set; }
        internal bool IsConversionValid(PropertyInfo fromPropertyInfo, PropertyInfo toPropertyInfo)
        {
            InnovatorDataType fromType = fromPropertyInfo.DataType;
            InnovatorDataType toType = toPropertyInfo.DataType;
            bool result = true;

            bool hasUnsupportedTypes = ListOfUnsupportedTypes.Contains(fromType) || ListOfUnsupportedTypes.Contains(toType);
            bool hasConvertibleCharLikeTypes = ListOfCharLikeTypes.Contains(fromType) && ListOfCharLikeTypes.Contains(toType);
            // Federated properties are rejected whatever their types.
            bool hasFederatedProps = fromPropertyInfo.IsFederated || toPropertyInfo.IsFederated;

            if ((fromType != toType && !hasConvertibleCharLikeTypes) ||
                hasUnsupportedTypes || hasFederatedProps)
            {
                // Both-federated is checked first, so the most specific message key is chosen.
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
