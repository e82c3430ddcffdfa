/*
 * Wraps a PropertyInfoValueSetter for allowed x-properties read from a result set. Before copying
 * a value into an ItemObject, it reads helper columns named after the property's column alias.
 * These hold the defined state, the permission id and the readable flag. It writes the attributes
 * that the column's select flags ask for, and calls the wrapped setter only when the property is
 * defined and readable.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class AllowedXPropertyValueSetter : PropertyInfoValueSetter
    {
        private readonly PropertyInfoValueSetter _propertyInfoValueSetter;

        internal override PropertyInfo PropertyInfo => _propertyInfoValueSetter.PropertyInfo;

        internal AllowedXPropertyValueSetter(PropertyInfoValueSetter propertyInfoValueSetter)
        {
            _propertyInfoValueSetter = propertyInfoValueSetter;
        }

        /// <summary>
        /// Skips the wrapped setter entirely when HandleXProperty reports the value should not be
        /// loaded.
        /// </summary>
        internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType,
            ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, 
            ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, 
            IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, 
            IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
        {
            if (!HandleXProperty(columnInfo, itemObj, rs, prop_name)) return;

            _propertyInfoValueSetter.SetToItemObject(itemObj, cacheItemType, cacheLifecycle, cacheList, 
                cacheProperties, cacheSequence, errorLookup, getItem, guid, options, 
                columnInfo, rs, itemType, prop_name);
        }

        /// <summary>
        /// Returns true only when the property is defined for the row and its permission column is
        /// non-zero. Otherwise the caller skips the value copy.
        /// </summary>
        private bool HandleXProperty(SelectedColumnInfo columnInfo, ItemObject itemObj, 
            IInnovatorDataSet rs, string propName)
        {
            // Helper columns are this alias plus a suffix, such as "$IS_DEFINED" or
            // "$PERMISSION_ID".
            var columnAlias = PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(propName);

            // A missing or null column reads as 0, which is then treated as the NotDefined flag
            // value.
            var isDefinedState = (IsDefinedState) Convert.ToInt32(rs[columnAlias + "$IS_DEFINED", 0], 
                CultureInfo.InvariantCulture);

            // Returns before itemObj.Property is touched, so an undefined x-property gets no
            // attributes at all.
            if(isDefinedState == IsDefinedState.NotDefined) return false;

            var xPropertyPerm = itemObj.Property(columnAlias);

            // The "explicit" attribute is "1" only when the Explicit flag is in the defined state.
            if (columnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.Explicit))
            {
                xPropertyPerm.Attributes["explicit"] = isDefinedState.HasFlag(IsDefinedState.Explicit) ? "1" : "0";
            }

            if (columnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.DefinedAs))
            {
                // Builds a pipe-joined list. ImplicitFromXClass plus Explicit gives
                // "class|explicit"; Explicit alone gives "explicit"; neither gives an empty
                // string.
                var definedAs = string.Empty;
                
                if (isDefinedState.HasFlag(IsDefinedState.ImplicitFromXClass))
                {
                    definedAs += "class";
                }
                
                if (isDefinedState.HasFlag(IsDefinedState.Explicit))
                {
                    definedAs = definedAs + (string.IsNullOrEmpty(definedAs) ? string.Empty : "|") +
                                "explicit";
                }

                xPropertyPerm.Attributes["defined_as"] = definedAs;
            }

            if (columnInfo.XPropertySelectFlags.HasFlag(XPropertySelectFlags.PermissionId))
            {
                var xPropertyPermId = (string) rs[columnAlias + "$PERMISSION_ID", string.Empty];

                // Written only for a non-empty id and when the property's
                // PrivatePermissionBehavior is not "None", compared case-insensitively.
                if (!string.IsNullOrEmpty(xPropertyPermId) &&
                    !string.Equals(PropertyInfo?.PrivatePermissionBehavior, 
                            PrivatePermissionBehavior.None.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    xPropertyPerm.Attributes["permission_id"] = xPropertyPermId;
                }
            }

            // A zero or missing permission flag clears the value and sets is_null to "0". It then
            // returns false so the wrapped setter cannot overwrite the cleared value.
            if ((int) rs[columnAlias + "_$_PERMISSION", 0] == 0)
            {
                xPropertyPerm.Attributes["is_null"] = "0";
                xPropertyPerm.SetValue(null);
                return false;
            }

            return true;
        }
    }
}
