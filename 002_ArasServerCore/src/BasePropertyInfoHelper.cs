/*
 * Supplies default, pass-through behavior for property-specific SQL handling. A condition gets no
 * comparison sign, and the criteria clause comes back as given. The selected column name comes
 * from the property's own query builder, and no extra query data is set up. Derived helpers
 * override only the steps that differ.
 */
using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implements base logic for IPropertyInfoHelper interface.
    /// This class can be inherited.
    /// </summary>
    internal class BasePropertyInfoHelper : IPropertyInfoHelper
    {
        public virtual string GetSignByCondition(string condition)
        {
            return String.Empty;
        }

        /// <summary>
        /// Leaves both the clause and doAddDbParam untouched, so the caller's own decision about
        /// adding a database parameter stands.
        /// </summary>
        public virtual string ConvertCriteriaToSqlClause(string sqlClause, PropertyCriteriaArgs propertyCriteriaArgs, ref bool doAddDbParam, PropertyInfo propertyInfo, IInnovatorDatabase innovatorDatabase, string tableName, Core.Abstractions.Internal.IQueryDataInfo queryDataInfo)
        {
            return sqlClause;
        }

        /// <summary>
        /// The column name is built with null for the two middle builder arguments, and columnInfo
        /// is not used.
        /// </summary>
        public virtual string GetColumnToSelect(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo, InnovatorDatabase database, string foreignTableAlias, InnovatorDBCommandParameterCollection parameterCollection)
        {
            return propertyInfo.GetSqlQueryBuilderInstance().GetPropertyName(database, foreignTableAlias, null, null, parameterCollection);
        }

        public virtual void ExtendPopulateQueryDataInfo(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo, string mainTableAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, IDatabase db)
        {
        }
    }
}
