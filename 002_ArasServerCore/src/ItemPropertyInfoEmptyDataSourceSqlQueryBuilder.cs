/*
 * Builds the selected columns for an item property with no fixed data source, where the referenced
 * row may belong to any of several item types. For non-system properties it unions the rows of
 * every candidate type recorded in QueryDataInfo into one derived table, tagging each row with its
 * type's id and name. That table is LEFT JOINed on both the id and the property's type column.
 * Keyed name, type name and permission columns are then selected from the join, or as NULL and a
 * constant when no join was made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class ItemPropertyInfoEmptyDataSourceSqlQueryBuilder : ItemPropertyInfoSqlQueryBuilder
  {
    /// <summary>
    /// Column aliases under which each union branch returns its bound type id and type name; the
    /// join condition and the type name column refer to them.
    /// </summary>
    const string ItemTypeIdColumnAlias = "item_type_id";
    const string ItemTypeNameColumnAlias = "item_type_name";

    internal ItemPropertyInfoEmptyDataSourceSqlQueryBuilder(ItemPropertyInfo propertyInfo) : base(propertyInfo) { }

    protected internal override void PopulateQueryDataInfo(string currentTableName, string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
    {
      // When DataSource is empty, the base call adds no join of its own, which leaves the join to
      // this class.
      base.PopulateQueryDataInfo(currentTableName, columnAlias, queryDataInfo, ignorePermissions, selectedColumnInfo, cacheItemType, cacheProperties, db, errorLookup, permissions);


      string joinAlias = string.Empty;

      string joinClause = null;
      Func<string, string> extraJoinClauseFunc = null;
      if (!this.PropertyInfo.IsSystem)
      {
        // Matches the union row's type id to the main row's "<columnAlias>_type_id" column, for
        // example fk3.item_type_id = QuoteName(tbl).related_type_id for alias "related", so only
        // the branch of the type recorded on the main row can match.
        extraJoinClauseFunc = (fk) =>
          string.Format(CultureInfo.InvariantCulture
            , "{0}.{1} = {2}.{3}_type_id"
            , fk, ItemTypeIdColumnAlias, db.InnDatabase.QuoteName(currentTableName), columnAlias);
        joinClause = this.GetSelectSqlForEmptyDataSource(ignorePermissions, db.InnDatabase, cacheItemType,
          permissions, queryDataInfo);
      }

      if (joinClause != null) /*we have join clause for polymorphic property: all possible item types*/
      {
        joinAlias = JoinToForeignTableIfNecessary(currentTableName
          , joinClause, queryDataInfo, extraJoinClauseFunc, db.InnDatabase, null);
      }

      string tableNameAlias;
      // System properties, and properties without a recorded type list, get a NULL type name and,
      // because the alias stays empty, a NULL keyed name and a constant permission value.
      if (this.PropertyInfo.IsSystem || joinClause == null)
      {
        tableNameAlias = "NULL";
      }
      else
      {
        tableNameAlias = joinAlias + ".item_type_name";
      }

      AddSqlClauseToSelectKeyedName(columnAlias, joinAlias, queryDataInfo, db.InnDatabase);
      AddSqlClauseToSelectItemTypeName(columnAlias, tableNameAlias, queryDataInfo, db.InnDatabase);

      AddSqlClauseToSelectPermissionValue(columnAlias, currentTableName, joinAlias, queryDataInfo, ignorePermissions, cacheItemType, cacheProperties, db, errorLookup);
    }

    /// <summary>
    /// Use information about all posible item types from ItemCacheObject class.
    /// Polymorphic property must be a foreign one.
    /// </summary>
    /// <param name="ignorePermissions">True if require db records without permission check.</param>
    /// <param name="innovatorDatabase"></param>
    /// <param name="cacheItemType"></param>
    /// <param name="permissions"></param>
    /// <param name="queryDataInfo"></param>
    /// <returns>Select SQL</returns>
    private string GetSelectSqlForEmptyDataSource(bool ignorePermissions, IInnovatorDatabase innovatorDatabase, ICacheItemType cacheItemType, IPermissions permissions, QueryDataInfo queryDataInfo)
    {
      // The candidate type ids come from QueryDataInfo under this property's name; a null list
      // means no union and therefore no join.
      List<string> itemTypeIdList = queryDataInfo.InformationAboutItemPropsWithEmptyDataSource[PropertyInfo.Name];
      if (itemTypeIdList == null)
      {
        return null;
      }

      string[] allItemTypeClause = new string[itemTypeIdList.Count];
      for (int i = 0; i < itemTypeIdList.Count; i++)
      {
        string itemTypeId = itemTypeIdList[i];

        ItemTypeInfo foreignItemType = cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
        string where = string.Empty;
        // Versionable types contribute only current versions, through a bound is_current parameter
        // set to 1.
        if (foreignItemType.IsVersionable)
        {
          string currentParm = innovatorDatabase.GetUniqueParameterName(null, "is_current", queryDataInfo.DbCommandParameters);
          queryDataInfo.DbCommandParameters.Add(currentParm, InnovatorDataType.boolean_, 1);
          where = " WHERE [IS_CURRENT] = " + currentParm;
        }
        // AddUnique keeps parameter names distinct across branches; each branch binds its own type
        // id and name as constant columns.
        string itemTypeIdParamName = queryDataInfo.DbCommandParameters.AddUnique(ItemTypeIdColumnAlias, InnovatorDataType.item_, itemTypeId);
        string itemTypeNameParamName = queryDataInfo.DbCommandParameters.AddUnique(ItemTypeNameColumnAlias, InnovatorDataType.string_, foreignItemType.Name);
        // Every branch selects the same columns in the same order, as UNION ALL requires.
        // id_$_permission is included only when permissions are checked, in which case it is read
        // from the secured clause instead of the bare table.
        allItemTypeClause[i] = $" SELECT id, keyed_name, permission_id, owned_by_id, managed_by_id, created_by_id, team_id, {(ignorePermissions ? string.Empty : "id_$_permission, ")}{itemTypeIdParamName} {ItemTypeIdColumnAlias},{itemTypeNameParamName} {ItemTypeNameColumnAlias} " +
          $"FROM {  (ignorePermissions ? innovatorDatabase.GetTableName(foreignItemType)
              : permissions.GetSecuredFunctionClauseForItemType(null, foreignItemType, queryDataInfo))
          }{where}";
      }

      // Example: types A and B give "( SELECT ... FROM A UNION ALL <line break> SELECT ... FROM
      // B)", which is used as the joined table.
      return "(" + String.Join(" UNION ALL \r\n", allItemTypeClause) + ")";
    }
  }
}
