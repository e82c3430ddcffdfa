/*
 * A query builder for federated properties that adds nothing to the generated SQL. Both criteria
 * overloads, with and without a referenced property, return an empty clause. Populating the query
 * data adds no columns, leaving the selected column info and query data exactly as they were
 * passed in.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class FederatedPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal FederatedPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        /// <summary>
        /// Returns an empty string, never null, whatever criteria, table name or validators are
        /// passed.
        /// </summary>
        protected internal override string ConvertCriteriaToSqlClause(
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator,
            string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo)
        {
            return string.Empty;
        }

        /// <summary>
        /// Gives the same empty result when the criteria are applied through a referenced property
        /// owner and property.
        /// </summary>
        protected internal override string ConvertCriteriaToSqlClause(
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator,
            string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo,
            string referencedPropertyOwner,
            PropertyInfo propertyReference)
        {
            return string.Empty;
        }

        /// <summary>
        /// Neither queryDataInfo nor selectedColumnInfo is modified, so this property contributes
        /// no selected columns.
        /// </summary>
        protected internal override void PopulateQueryDataInfo(
            string tableName,
            QueryDataInfo queryDataInfo,
            bool ignorePermissions,
            SelectedColumnInfo selectedColumnInfo,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IDatabase db,
            IErrorLookup errorLookup,
            IPermissions permissions)
        {
            // do nothing at the present time because all columns related to the query
            // are built by the referenced PropertyInfo.SqlQueryBuilder object.
        }
    }
}
