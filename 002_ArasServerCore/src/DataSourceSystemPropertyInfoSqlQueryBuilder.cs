/*
 * Supplies the permission column for this property's SQL select as a bound constant parameter
 * instead of a value read from a table.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
  internal class DataSourceSystemPropertyInfoSqlQueryBuilder : ItemPropertyInfoSqlQueryBuilder
  {
    internal DataSourceSystemPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
      : base(propertyInfo)
    {
    }

    internal override void AddSqlClauseToSelectPermissionValue(
      string columnAlias,
      string currentTableName,
      string foreignTableAlias,
      QueryDataInfo queryDataInfo,
      bool ignorePermissions,
      ICacheItemType cacheItemType,
      ICacheProperties cacheProperties,
      IDatabase db,
      IErrorLookup errorLookup)
    {
      // The name returned by GetUniqueParamName is used both in the select list and as the
      // parameter's key, so the two must stay identical.
      var uniqueParamName = GetUniqueParamName(db.InnDatabase, currentTableName, queryDataInfo.DbCommandParameters);
      queryDataInfo.SelectList.Add(uniqueParamName + " AS " + GetAliasForPermissionColumn(columnAlias));
      // Registers the parameter after its select entry: the constant "9" is bound as a string and
      // appears under the permission column alias.
      queryDataInfo.DbCommandParameters.Add(uniqueParamName, InnovatorDataType.string_, "9");
    }
  }
}
