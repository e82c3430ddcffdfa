/*
 * Builds SQL for a property by adding nothing to the selected columns and by turning any filter
 * criteria into a predicate that cannot be true. Both criteria overloads ignore every input except
 * queryDataInfo, whose command parameter collection supplies the constants 1 and 0.
 * PopulateQueryDataInfo returns at once.
 */
namespace Aras.Server.Core
{
    using Aras.Server.Core.Abstractions.Internal;
    internal class Md5PropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal Md5PropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo) { }

        #region Protected Methods

        protected internal override string ConvertCriteriaToSqlClause(
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator,
            string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo)
        {
            // The comparison uses constant parameters rather than literals. The clause reads as
            // the 1 parameter equals the 0 parameter, so a WHERE condition on this property
            // matches no rows, whatever value was requested.
            string zeroConstantParameterName = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int0);

            return $"{queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int1)} = {zeroConstantParameterName}";
        }

        protected internal override string ConvertCriteriaToSqlClause(
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator,
            string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo,
            string referencedPropertyOwner,
            Core.PropertyInfo propertyReference)
        {
            // Gives the same always-false result for criteria reached through a referenced
            // property; referencedPropertyOwner and propertyReference are never consulted.
            string zeroConstantParameterName = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int0);

            return $"{queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int1)} = {zeroConstantParameterName}";
        }

        protected internal override void PopulateQueryDataInfo(
            string mainTableAlias,
            string columnAlias,
            QueryDataInfo queryDataInfo,
            bool ignorePermissions,
            SelectedColumnInfo selectedColumnInfo,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IDatabase db,
            IErrorLookup errorLookup,
            IPermissions permissions)
        {
            // Adds no column or join to queryDataInfo, so this property contributes no selected
            // value to the query.
            return;
        }

        #endregion
    }
}
