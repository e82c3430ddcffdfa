/*
 * Builds SQL pieces for one property: the sign for a condition, a clause from property criteria,
 * the column to select, and extra query data info for that column.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface IPropertyInfoHelper
    {
        string GetSignByCondition(string condition);
        /// <summary>
        /// doAddDbParam is passed by ref, so the implementation can set the caller's flag.
        /// </summary>
        string ConvertCriteriaToSqlClause(string sqlClause, PropertyCriteriaArgs propertyCriteriaArgs, ref bool doAddDbParam, PropertyInfo propertyInfo, IInnovatorDatabase innovatorDatabase, string tableName, IQueryDataInfo queryDataInfo);

        string GetColumnToSelect(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo, InnovatorDatabase database, string foreignTableAlias, InnovatorDBCommandParameterCollection parameterCollection);
        void ExtendPopulateQueryDataInfo(PropertyInfo propertyInfo, SelectedColumnInfo columnInfo,
            string mainTableAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, IDatabase db);
    }
}
