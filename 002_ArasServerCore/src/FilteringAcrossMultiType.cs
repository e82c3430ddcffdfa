/*
 * Detects an "in ... by" filter on a nested item element and prepares the join that filters by an
 * extended property of another item type. The constructor reads the parent element's condition and
 * by attributes. When those enable the mode, it resolves the data source item type and the
 * referenced property and rejects incompatible data types. GetJoinClauseForXPropertyValuesTable
 * builds the SQL join from these resolved values, so it relies on the mode having been enabled.
 */
using System;
using System.Globalization;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class FilteringAcrossMultiType
    {
        internal bool IsAcrossMultiTypeFlterMode { get; }
        internal string RefItemPropertyName { get; }
        internal PropertyInfo RefItemPropertyInfo { get; }
        internal ItemTypeInfo DataSourceItemTypeInfo { get; }
        public FilteringAcrossMultiType(System.Xml.XmlElement itemNd, ICacheItemType cacheItemType, IXProperties xProperties, PropertyInfo parentPropertyInfo,
            IErrorLookup errorLookup)
        {
            var currentElement = itemNd;
            IsAcrossMultiTypeFlterMode = false;
            RefItemPropertyName = string.Empty;
            // The mode turns on only for condition exactly "in" with a non-empty by. Otherwise
            // RefItemPropertyName keeps the by value, which may be null, and both info properties
            // stay null.
            if (currentElement.ParentNode?.Attributes != null)
            {
                var condition = currentElement.ParentNode.Attributes["condition"]?.Value;
                RefItemPropertyName = currentElement.ParentNode.Attributes["by"]?.Value;
                if (string.Equals(condition, "in", StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(RefItemPropertyName))
                {
                    IsAcrossMultiTypeFlterMode = true;
                    DataSourceItemTypeInfo = cacheItemType.GetItemType(currentElement);
                    RefItemPropertyInfo = xProperties.GetPropertyInfoForItemType(DataSourceItemTypeInfo.Id, RefItemPropertyName);
                    CheckDataTypeCompatibility(parentPropertyInfo, RefItemPropertyInfo, errorLookup);
                }
            }
        }

        private static void CheckDataTypeCompatibility(PropertyInfo propertyInfo, PropertyInfo refItemPropertyInfo, IErrorLookup errorLookup)
        {
            var dataTypeCoversionValidator = new DataTypeCoversionValidator();

            // Throws with the message looked up for the validator's error key, formatted with both
            // data type names.
            if (!dataTypeCoversionValidator.IsConversionValid(propertyInfo, refItemPropertyInfo))
            {
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault,
                    errorLookup.Lookup(dataTypeCoversionValidator.ValidationError, propertyInfo.DataType.ToString(), refItemPropertyInfo.DataType.ToString()));
            }
        }

        internal string GetJoinClauseForXPropertyValuesTable(QueryDataInfo queryDataInfo, bool ignorePermissions, IDatabase db)
        {
            string itemTypeColumnName;
            var refItemPropertyTableAlias = RefItemPropertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(DataSourceItemTypeInfo.InstanceData);

            // For polymorphic data sources the item type comes from the ITEMTYPE column of the
            // quoted instance table; otherwise it comes from a unique command parameter that holds
            // the data source item type id.
            if (this.DataSourceItemTypeInfo.ImplementationType == ImplementationType.Polymorphic)
            {
                itemTypeColumnName = string.Format(CultureInfo.InvariantCulture, "{0}.ITEMTYPE", db.InnDatabase.QuoteName(this.DataSourceItemTypeInfo.InstanceData));
            }

            else
            {
                itemTypeColumnName = queryDataInfo.DbCommandParameters.AddUnique(refItemPropertyTableAlias, "itemtype_id",
                    InnovatorDataType.item_, this.DataSourceItemTypeInfo.Id);
            }
            // The literal "NULL" takes the place of one parameter name, while every other name
            // comes from queryDataInfo.
            var securedFunctionParameters = new SecuredFunctionParameters(queryDataInfo.DbParamNmCanGet, queryDataInfo.DbParamNmCurIdentityList,
                queryDataInfo.DbParamNmCurIdentityListId, queryDataInfo.DbParamNmCurUserId, "NULL", queryDataInfo.DbParamNmEnvironmentAttributes);
            return XProperties.GetXPropertyValuesJoinClause(this.DataSourceItemTypeInfo.InstanceData,
               refItemPropertyTableAlias, RefItemPropertyInfo.StorageTable, securedFunctionParameters, ignorePermissions, itemTypeColumnName, db.InnDatabase);
        }
    }
}
