/*
 * Stops Secured String properties from taking part in a query by value. Both criteria overloads
 * ignore the criteria, the table and any referenced property, and return a comparison between two
 * constant parameters rather than any column, so the clause does not depend on the row.
 * PopulateQueryDataInfo is emptied, so the property adds nothing to the select list.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents a SQL query builder for 'Secured String' property type.
    /// </summary>
    internal class SecuredStringPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal SecuredStringPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) :base(propertyInfo)
        {
        }

        protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator, string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
        {
            // Int0 is requested before Int1, and the clause reads Int1 = Int0 using the parameter
            // names that AddConstantIfNeed returns.
            string int0Param = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int0);
            string result = $"{queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int1)} = {int0Param}";
            return result;
        }

        /// <summary>
        /// The property-to-property overload returns the same constant comparison, so neither this
        /// column nor the referenced one is read.
        /// </summary>
        protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator, string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo, string referencedPropertyOwner, PropertyInfo propertyReference)
        {
            string int0Param = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int0);
            string result = $"{queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int1)} = {int0Param}";

            return result;
        }

        /// <summary>
        /// Nothing is added to SelectList or to the joins. The base overload without a column alias
        /// calls this one, so that path selects nothing either.
        /// </summary>
        protected internal override void PopulateQueryDataInfo(string mainTableAlias, string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions,
            SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
        {
        }
    }
}
