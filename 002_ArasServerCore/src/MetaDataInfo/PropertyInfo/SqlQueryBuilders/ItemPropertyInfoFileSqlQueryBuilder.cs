/*
 * Item-property query builder variant that uses the data source table directly and selects a
 * permission value based only on whether the joined row has an id.
 */
#nullable enable
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.SqlQueryBuilders;

internal class ItemPropertyInfoFileSqlQueryBuilder(ItemPropertyInfo propertyInfo) : ItemPropertyInfoSqlQueryBuilder(propertyInfo)
{
    internal override string GetDataSourceClause(
        string columnAlias,
        QueryDataInfo queryDataInfo,
        bool ignorePermissions,
        IPermissions permissions,
        ItemTypeInfo? dataSourceItemType,
        string dataSourceTableName)
    {
        // All permission and item type arguments are ignored, and the table name is used as the
        // clause unchanged.
        return dataSourceTableName;
    }

    internal override void AddStandardSqlClauseToSelectPermissionValue(
        string columnAlias,
        string foreignTableAlias,
        QueryDataInfo queryDataInfo,
        IDatabase db)
    {
        // Yields 0 when the row under foreignTableAlias has a NULL id and 9 otherwise. The result
        // is selected under the quoted permission alias derived from columnAlias.
        queryDataInfo.SelectList.Add(string.Format(
                CultureInfo.InvariantCulture, 
                "CASE WHEN {0}.id IS NULL THEN 0 ELSE 9 END AS {1}",
                foreignTableAlias,
                db.InnDatabase.QuoteName(GetAliasForPermissionColumn(columnAlias))));
    }
}
