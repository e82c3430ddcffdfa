/*
 * Builds the SQL parts for the id property. It adds no join, and it takes the permission column
 * either from a constant parameter or from the foreign table's id_$_permission.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Globalization;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
  internal class IdSystemPropertyInfoSqlQueryBuilder : ItemPropertyInfoSqlQueryBuilder
  {
    internal IdSystemPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
      : base(propertyInfo)
    {
    }

    internal override string JoinToForeignTableIfNecessary(
      string currentTableName,
      string dataSourceTableName,
      QueryDataInfo queryDataInfo,
      Func<string, string> extraJoinClauseFunc,
      IInnovatorDatabase database,
      ItemTypeInfo foreignItemType)
    {
      // No join is added, so the caller keeps using the current table name unchanged.
      return currentTableName;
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
      // True when the data source item type has EnforceDiscovery switched off.
      var hasAccsessToEnforceDiscovery = !PropertyInfoExtensions.GetDataSourceItemType(this.PropertyInfo, cacheItemType, cacheProperties).EnforceDiscovery;

      if (hasAccsessToEnforceDiscovery || ignorePermissions)
      {
        // In that case, or when permissions are ignored, every row gets the IntCanGet constant,
        // which is added to the parameters through AddConstantIfNeed.
        var intCanGet = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.IntCanGet);
        queryDataInfo.SelectList.Add(intCanGet + " AS " + GetAliasForPermissionColumn(columnAlias));
      }
      else
      {
        // Otherwise the value comes from id_$_permission on the quoted foreign table alias, and
        // ISNULL turns a null there into 0.
        queryDataInfo.SelectList.Add(string.Format(CultureInfo.InvariantCulture, "ISNULL({0}.id_$_permission, 0) AS {1}",
          db.InnDatabase.QuoteName(foreignTableAlias), GetAliasForPermissionColumn(columnAlias)));
      }
    }
  }
}
