/*
 * Wraps another PropertyInfoSqlQueryBuilder for allowed x-properties. Before building a property
 * reference or a criteria clause, it registers a join to the x-property values table in the query
 * data. Only then does the reference or clause get built. Name lookup and query-data population
 * are forwarded without adding that join.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class AllowedXPropertySqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        /// <summary>
        /// Protected, so derived builders can reach the wrapped instance directly.
        /// </summary>
        protected readonly PropertyInfoSqlQueryBuilder _propertyInfoSqlQueryBuilder;

        /// <summary>
        /// Reports the wrapped builder's property, not one of its own.
        /// </summary>
        internal override PropertyInfo PropertyInfo => _propertyInfoSqlQueryBuilder.PropertyInfo;

        internal AllowedXPropertySqlQueryBuilder(PropertyInfoSqlQueryBuilder propertyInfoSqlQueryBuilder)
        {
            _propertyInfoSqlQueryBuilder = propertyInfoSqlQueryBuilder;
        }

        /// <summary>
        /// Passes every argument straight through; no join is registered here.
        /// </summary>
        internal override string GetPropertyName(IInnovatorDatabase innovatorDatabase, string tableName,
            string condition, string languageCode, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            return _propertyInfoSqlQueryBuilder.GetPropertyName(innovatorDatabase, tableName, condition, languageCode, dbCmdParams);
        }

        /// <summary>
        /// The join is registered through the wrapped builder first. The reference itself is then
        /// built by the base-class implementation, not the wrapped builder.
        /// </summary>
        protected override string BuildPropertyReference(IInnovatorDatabase innovatorDatabase,
            string tableName, string condition, string langCode, IQueryDataInfo queryDataInfo,
            bool ignorePermissions)
        {
            _propertyInfoSqlQueryBuilder.AddJoinForXPropertyValuesTable(tableName, queryDataInfo, ignorePermissions, innovatorDatabase);

            return base.BuildPropertyReference(innovatorDatabase, tableName, condition, 
                langCode, queryDataInfo, ignorePermissions);
        }

        /// <summary>
        /// Joins the values table with the criteria's IgnorePermissions setting, then lets the
        /// wrapped builder turn the criteria into SQL against it.
        /// </summary>
        protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator,
            string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
        {
            _propertyInfoSqlQueryBuilder.AddJoinForXPropertyValuesTable(tableName, queryDataInfo,
                propertyCriteriaArgs.IgnorePermissions, innovatorDatabase);

            return _propertyInfoSqlQueryBuilder.ConvertCriteriaToSqlClause(cacheItemType, cacheProperties,
                innovatorDatabase, whereClauseValidator, tableName, propertyCriteriaArgs, queryDataInfo);
        }

        /// <summary>
        /// Same join-then-delegate order as the overload above, for criteria on a referenced
        /// property. Here the join is requested through this instance's own inherited
        /// AddJoinForXPropertyValuesTable.
        /// </summary>
        protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, 
            ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator, string tableName, PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo, string referencedPropertyOwner, PropertyInfo referencedProperty)
        {
            AddJoinForXPropertyValuesTable(tableName, queryDataInfo,
                propertyCriteriaArgs.IgnorePermissions, innovatorDatabase);

            return _propertyInfoSqlQueryBuilder.ConvertCriteriaToSqlClause(cacheItemType,
                cacheProperties, innovatorDatabase, whereClauseValidator, tableName,
                propertyCriteriaArgs, queryDataInfo, referencedPropertyOwner, referencedProperty);
        }

        /// <summary>
        /// Forwarded as-is; the select-side column data is produced entirely by the wrapped
        /// builder.
        /// </summary>
        protected internal override void PopulateQueryDataInfo(string mainTableAlias, string columnAlias,
            QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo,
            ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db,
            IErrorLookup errorLookup, IPermissions permissions)
        {
            _propertyInfoSqlQueryBuilder.PopulateQueryDataInfo(mainTableAlias, columnAlias, queryDataInfo,
                ignorePermissions, selectedColumnInfo, cacheItemType, cacheProperties, db, errorLookup, permissions);
        }
    }
}
