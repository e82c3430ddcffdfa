/*
 * Builds SQL for item reference properties. For "in" and "not in" criteria, the value is first
 * turned into a bound single id or a standard id list clause before the base builder forms the
 * clause. For selected columns it LEFT JOINs the data source type's table, or its
 * permission-secured clause, once per table and property. It then adds three companion columns:
 * the referenced keyed name, the type name and a permission value. The join, data source clause
 * and permission steps are virtual, and the empty-data-source builder reuses the join and select
 * helpers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class ItemPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
  {
    internal ItemPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo) { }

    protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase
      , IWhereClauseValidator whereClauseValidator, string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
    {
      //UPDATE value (make it like '<id list clause>' instead of provided id) 
      string parm_id_list = GetUniqueParamName(innovatorDatabase
        , tableName, queryDataInfo.DbCommandParameters);

      // Matched case-insensitively, so "IN" and "in" behave alike.
      bool isInCondition = string.Equals(propertyCriteriaArgs.Condition, "in", StringComparison.OrdinalIgnoreCase);
      if (isInCondition || string.Equals(propertyCriteriaArgs.Condition, "not in", StringComparison.OrdinalIgnoreCase))
      {
        string newValue = string.Empty;
        // Only "in" with a single valid id takes this path: the id is bound with the condition's
        // parameter type and the value becomes the parameter name. Otherwise IsIdListStandard
        // checks the list and, if it qualifies, yields the replacement clause in newValue while
        // the raw value is bound as text.
        bool isIdValid = isInCondition && GuidModule.IsIdValid(propertyCriteriaArgs.Value, false);
        bool isListValid = isIdValid || innovatorDatabase.IsIdListStandard(ref propertyCriteriaArgs.Value
          , parm_id_list, ref newValue);
        // A value that is neither a valid id nor a standard list is left as given for the base
        // builder.
        if (isListValid)
        {
          InnovatorDataType type = isIdValid? GetDbParamType(propertyCriteriaArgs.Condition):InnovatorDataType.text_;
          queryDataInfo.DbCommandParameters.Add(parm_id_list, type, propertyCriteriaArgs.Value);
          propertyCriteriaArgs.Value = isIdValid ? parm_id_list : newValue;
        }
      }
      // ~ value

      return base.ConvertCriteriaToSqlClause(cacheItemType, cacheProperties, innovatorDatabase, whereClauseValidator, tableName, propertyCriteriaArgs, queryDataInfo);
    }
    /// <summary>
    /// Add join to foreign table if needed: do nothing if join already added or add it to set of joins
    /// </summary>
    /// <param name="currentTableName">Name of 'main' table</param>
    /// <param name="dataSourceTableNameOrClause">Name of a table which is used as data source</param>
    /// <param name="extraJoinClauseFunc">Func to get extra join clause with a certain name of the foreign clause; could be null; mustn't contain "AND" at the start and at the end of the statement</param>
    /// <param name="foreignItemType"></param>
    /// <returns>Foreign (or 'second') table name which got as data source instead of <param name="dataSourceTableNameOrClause"></param></returns>
    internal virtual string JoinToForeignTableIfNecessary(string currentTableName, string dataSourceTableNameOrClause, QueryDataInfo queryDataInfo, Func<string, string> extraJoinClauseFunc, IInnovatorDatabase database, ItemTypeInfo foreignItemType)
    {
      // The key is the table plus this property's id. The alias index is reused for a known key or
      // taken from the count, for example "fk4" after four joins, and a known key adds no second
      // join.
      string joinAlias = currentTableName + "_" + this.PropertyInfo.Id;
      int tableIdx;
      if (!queryDataInfo.FkTables.TryGetValue(joinAlias, out tableIdx))
      {
        tableIdx = queryDataInfo.FkTables.Count;
      }
      string foreignTableAlias = "fk" + tableIdx.ToString(CultureInfo.InvariantCulture);
      if (!queryDataInfo.FkTables.ContainsKey(joinAlias))
      {
        string extraJoinClause = null;
        // The extra condition is built from the new alias, because it has to name the joined
        // table.
        if (extraJoinClauseFunc != null) extraJoinClause = extraJoinClauseFunc(foreignTableAlias);

        AddJoinFromTable(queryDataInfo, currentTableName, dataSourceTableNameOrClause, foreignTableAlias, extraJoinClause, database);
        queryDataInfo.AppendFkTable(joinAlias, foreignTableAlias, foreignItemType);
      }
      return foreignTableAlias;
    }

    internal void AddJoinFromTable(QueryDataInfo queryDataInfo, string currentTableName, string foreignTableNameOrClause, string foreignTableAlias, string extraJoinClause, IInnovatorDatabase database)
    {
      var joinStr = new StringBuilder();
      joinStr.AppendWindowsLine();
      joinStr.Append(" LEFT JOIN ");
      joinStr.Append(foreignTableNameOrClause);
      joinStr.Append(" ");
      joinStr.Append(foreignTableAlias);
      joinStr.AppendWindowsLine();
      joinStr.Append(" ON ");
      joinStr.Append("(");
      // Any extra condition comes first, ANDed with the id equality, for example ON
      // (fk1.item_type_id = ... AND QuoteName(t).QuoteName(prop) = fk1.id).
      if(!string.IsNullOrEmpty(extraJoinClause))
      {
        joinStr.Append(extraJoinClause);
        joinStr.Append(" AND ");
      }
      joinStr.Append(database.QuoteName(currentTableName));
      joinStr.Append(".");
      joinStr.Append(database.QuoteName(this.PropertyInfo.Name));
      joinStr.Append(" = ");
      joinStr.Append(foreignTableAlias);
      joinStr.Append(".id");
      joinStr.Append(")");
      // Recorded both in the FROM text and as a separate JoinStatements entry.
      queryDataInfo.FromTables.Append(joinStr);
      queryDataInfo.JoinStatements.Add(joinStr.ToString());
    }
    protected internal override void PopulateQueryDataInfo(string currentTableName, string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
    {
      base.PopulateQueryDataInfo(currentTableName, columnAlias, queryDataInfo, ignorePermissions, selectedColumnInfo, cacheItemType, cacheProperties, db, errorLookup, permissions);

      // Without a data source there is no single type to join, so only the base columns are added.
      if (string.IsNullOrEmpty(this.PropertyInfo.DataSource)) return;

      Func<string, string> extraJoinClauseFunc = null;//there is no any condition on ItemType name: foreign table is explicitly about only this ItemType
      ItemTypeInfo dataSourceItemType = this.PropertyInfo.GetDataSourceItemType(cacheItemType, cacheProperties);
      string dataSourceTableName = db.InnDatabase.GetTableName(dataSourceItemType);

      string foreignTableAlias = string.Empty;
      // With no table name no join is made, and foreignTableAlias stays empty; the keyed name then
      // selects NULL and the permission column a constant.
      if (dataSourceTableName != null)
      {
        string dataSourceClause = GetDataSourceClause(columnAlias, queryDataInfo, ignorePermissions, permissions, dataSourceItemType, dataSourceTableName);
        // The ON clause uses GetForeignTableAlias of the current table as its left side, not the
        // current table itself.
        foreignTableAlias = JoinToForeignTableIfNecessary(GetForeignTableAlias(currentTableName), dataSourceClause
          , queryDataInfo, extraJoinClauseFunc, db.InnDatabase, dataSourceItemType);
      }

      var param_name = GetUniqueParamName(db.InnDatabase
        , currentTableName, queryDataInfo.DbCommandParameters);
      // The data source type name is bound once as a parameter and selected as the type column,
      // identical for every row.
      queryDataInfo.DbCommandParameters.Add(param_name, InnovatorDataType.string_, dataSourceItemType.Name);

      AddSqlClauseToSelectKeyedName(columnAlias, foreignTableAlias, queryDataInfo, db.InnDatabase);
      AddSqlClauseToSelectItemTypeName(columnAlias, param_name, queryDataInfo, db.InnDatabase);
      AddSqlClauseToSelectPermissionValue(columnAlias, currentTableName, foreignTableAlias, queryDataInfo, ignorePermissions, cacheItemType, cacheProperties, db, errorLookup);
    }

    internal virtual string GetDataSourceClause(string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, IPermissions permissions, ItemTypeInfo dataSourceItemType, string dataSourceTableName)
    {
      //for perfomance optimization SqlServer engine removes INNER JOIN
      //if we make sub-select from any table (including item table) and don't select any column.
      string dataSourceClause = dataSourceTableName;
      // Listed system properties, and calls with ignorePermissions set, keep the bare table; all
      // others join against the secured clause.
      if (!SystemPropsToIgnorePermCheck.Contains(columnAlias) && !ignorePermissions)
      {
        dataSourceClause = permissions.GetSecuredFunctionClauseForItemType(null, dataSourceItemType, queryDataInfo);
      }

      return dataSourceClause;
    }

    internal virtual void AddSqlClauseToSelectPermissionValue(string columnAlias, string currentTableName, string foreignTableAlias
      , QueryDataInfo queryDataInfo, bool ignorePermissions, ICacheItemType cacheItemType, ICacheProperties cachePropeeties
      , IDatabase db, IErrorLookup errorLookup)
    {
      // System properties, a missing join and ignored permissions each select the constant
      // IntCanGet parameter instead of a joined column.
      if (SystemPropsToIgnorePermCheck.Contains(columnAlias) || string.IsNullOrEmpty(foreignTableAlias) || ignorePermissions)
      {
        string parmForConstant = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.IntCanGet);
        queryDataInfo.SelectList.Add(parmForConstant + " AS " + db.InnDatabase.QuoteName(this.GetAliasForPermissionColumn(columnAlias)));
      }
      else
      {
        this.AddStandardSqlClauseToSelectPermissionValue(columnAlias, foreignTableAlias, queryDataInfo
          , db);
      }
    }

    internal virtual void AddStandardSqlClauseToSelectPermissionValue(string columnAlias, string foreignTableAlias
      , QueryDataInfo queryDataInfo, IDatabase db)
    {
      // ISNULL turns a missing joined row into permission 0.
      queryDataInfo.SelectList.Add(
            string.Format(CultureInfo.InvariantCulture
              , "ISNULL({0}.id_$_permission, 0) AS {1}"
              , foreignTableAlias
              , db.InnDatabase.QuoteName(this.GetAliasForPermissionColumn(columnAlias))
            ));
    }

    internal void AddSqlClauseToSelectItemTypeName(string columnAlias, string itemTypeNameClause, QueryDataInfo queryDataInfo, InnovatorDatabase dbInnDatabase)
    {
      queryDataInfo.SelectList.Add(itemTypeNameClause + " AS " + dbInnDatabase.QuoteName(this.GetAliasForTypeColumn(columnAlias)));
    }

    internal void AddSqlClauseToSelectKeyedName(string columnAlias, string foreignTableAlias, QueryDataInfo queryDataInfo, InnovatorDatabase dbInnDatabase)
    {
      // An empty alias means no join was made, so the keyed name column is NULL.
      string selectSql = string.IsNullOrEmpty(foreignTableAlias)
        ? "NULL AS "
        : dbInnDatabase.QuoteName(foreignTableAlias) + ".keyed_name AS ";
      selectSql += dbInnDatabase.QuoteName(this.GetAliasForKeyedNameColumn(columnAlias));
      queryDataInfo.SelectList.Add(selectSql);
    }

    internal string GetAliasForPermissionColumn(string columnName)
    {
      // Example: for column alias "x" this gives "x_$_permission", or "x_$_item_permission" when
      // the property is extended.
      return this.GetColumnAlias(columnName) + "_$" + (this.PropertyInfo.IsExtended ? "_item" : string.Empty) + "_permission";
    }

    internal string GetAliasForTypeColumn(string columnName)
    {
      // Example: "x_$_type"; both this class and the empty-data-source builder select the type
      // name under it.
      return this.GetColumnAlias(columnName) + "_$_type";
    }

    internal virtual string GetAliasForKeyedNameColumn(string columnName)
    {
      // Example: "x_$_keyed_name"; being virtual, it lets a subclass rename the keyed name column.
      return this.GetColumnAlias(columnName) + "_$_keyed_name";
    }

    /// <summary>
    /// Column aliases, matched ordinally, whose referenced rows get no permission filter and a
    /// constant permission value.
    /// </summary>
    private static readonly string[] SystemPropsToIgnorePermCheck =
    new string[]
        {
      "created_by_id",
      "modified_by_id",
      "current_state",
      "locked_by_id",
      "source_id",
      "config_id",
      "permission_id",
      "managed_by_id",
      "owned_by_id",
      "team_id"
    };
  }
}
