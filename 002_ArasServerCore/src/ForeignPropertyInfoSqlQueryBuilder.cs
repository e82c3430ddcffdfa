/*
 * Turns the criteria and selected columns of a foreign property, one that shows a property of the
 * item its reference points to, into SQL. Criteria are converted by the builder of the target
 * property on the referenced item type. The result is wrapped as an IN sub-select against that
 * type's table, so the main query filters on the reference column. Column selection instead adds
 * LEFT JOINs, one per reference hop. Each join is recorded in the shared QueryDataInfo under a
 * key, so later properties over the same reference reuse its alias, and the real property's
 * builder then selects its column from the last alias.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class ForeignPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
  {
    internal ForeignPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo) { }

    protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase
      , IWhereClauseValidator whereClauseValidator, string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
    {
      // Stays empty when the target property yields no clause, so the property then adds no
      // restriction to the query.
      string result = string.Empty;

      // get data source property, because we need table name
      PropertyInfo dataSourceProp = PropertyInfo.GetDataSourceProperty(cacheProperties);

      // get target property (to take data source for this target property)
      PropertyInfo foreignProp = cacheProperties.GetPropertyInfoById(dataSourceProp.DataSource, PropertyInfo.ForeignProperty);

      // convert criteria by target foreign property
      ItemTypeInfo foreignItemType = cacheItemType.GetItemType(CriteriaType.Id, foreignProp.SourceId);
      // The target property's own builder does the conversion, qualified by the referenced item
      // type's InstanceData, so its type-specific handling applies inside the sub-select rather
      // than to the outer table.
      string tmpWhereClause = foreignProp.GetSqlQueryBuilderInstance().ConvertCriteriaToSqlClause(cacheItemType, cacheProperties
        , innovatorDatabase, whereClauseValidator, foreignItemType.InstanceData, propertyCriteriaArgs, queryDataInfo);
      //can' add "permission clause" becaue we need to filter data which really exists in data source (db)
      if (!string.IsNullOrEmpty(tmpWhereClause))
      {
        var foreignPropSql = innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(dataSourceProp.Name);
        // Example: table "part", data source property "owner" and inner clause C give
        // QuoteName(part).QuoteName(owner) IN (SELECT id FROM <owner's table> WHERE C). For the
        // exact, case-sensitive condition "is null", rows whose own reference column is null are
        // also kept, since they have no referenced row for the IN to match.
        result = foreignPropSql + " IN " +
          "(SELECT id " +
          "FROM " + innovatorDatabase.GetTableName(foreignItemType) + " WHERE "
          + tmpWhereClause
          + ") " + (string.Equals(propertyCriteriaArgs.Condition, "is null", StringComparison.Ordinal)
            ? "OR " + foreignPropSql + " is null"
            : string.Empty);
      }

      return result;
    }

    /// <summary>
    /// Works as the overload above, except that referencedPropertyOwner and propertyReference are
    /// passed through to the target property's builder.
    /// </summary>
    protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator
      , string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo
      , string referencedPropertyOwner, PropertyInfo propertyReference)
    {
      string result = string.Empty;

      // get data source property, because we need table name
      PropertyInfo dataSourceProp = PropertyInfo.GetDataSourceProperty(cacheProperties);

      // get target property (to take data source for this target property)
      PropertyInfo foreignProp = cacheProperties.GetPropertyInfoById(dataSourceProp.DataSource, PropertyInfo.ForeignProperty);

      // convert criteria by target foreign property
      ItemTypeInfo foreignItemType = cacheItemType.GetItemType(CriteriaType.Id, foreignProp.SourceId);
      string tmpWhereClause = foreignProp.GetSqlQueryBuilderInstance().ConvertCriteriaToSqlClause(cacheItemType, cacheProperties
        , innovatorDatabase, whereClauseValidator, foreignItemType.InstanceData, propertyCriteriaArgs, queryDataInfo, referencedPropertyOwner,
        propertyReference);
      //can't add "permission clause" becaue we need to filter data which really exists in data source (db)
      if (!string.IsNullOrEmpty(tmpWhereClause))
      {
        var foreignPropSql = innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(dataSourceProp.Name);
        result = foreignPropSql + " IN " +
          "(SELECT id " +
          "FROM " + innovatorDatabase.GetTableName(foreignItemType) + " WHERE "
          + tmpWhereClause
          + ") " + (string.Equals(propertyCriteriaArgs.Condition, "is null", StringComparison.Ordinal)
            ? "OR " + foreignPropSql + " is null"
            : string.Empty);
      }

      return result;
    }

    protected internal override void PopulateQueryDataInfo(string tableName, QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
    {
      // GetRealPropertyInfo gives the property whose column is finally selected; federated and
      // list properties get no join and no column here.
      PropertyInfo realProp = this.PropertyInfo.GetRealPropertyInfo(cacheProperties);
      if (realProp.IsFederated ||  realProp.DataType == InnovatorDataType.list_) return;

      // Builds the join chain from this table to the referenced table or tables; the returned
      // alias is the deepest one, for example "fk2" after the third join registered in the query.
      var foreignTableAlias = AddJoin(cacheItemType, cacheProperties, db.InnDatabase, permissions, tableName, queryDataInfo, GetForeignPropertyInfo(cacheProperties), this.PropertyInfo.GetDataSourceProperty(cacheProperties), ignorePermissions);
      // The real property's builder selects from that alias but under this foreign property's
      // name, so the value appears in the result as the foreign property.
      realProp.GetSqlQueryBuilderInstance()
        .PopulateQueryDataInfo(foreignTableAlias, this.PropertyInfo.Name, queryDataInfo, ignorePermissions, selectedColumnInfo, cacheItemType, cacheProperties, db, errorLookup, permissions);
    }

    /// <summary>
    /// Get foreign property info for given property info from "source_id" and "foreign_property"
    /// </summary>
    /// <param name="cacheProperties"></param>
    /// <param name="propInfo"></param>
    /// <returns></returns>
    internal static PropertyInfo GetForeignPropertyInfo(ICacheProperties cacheProperties, PropertyInfo propInfo)
    {
      // The lookup pairs the data source property's DataSource with this property's
      // ForeignProperty, the same lookup ConvertCriteriaToSqlClause performs inline.
      PropertyInfo dataSourceProperty = propInfo.GetDataSourceProperty(cacheProperties);
      return cacheProperties.GetPropertyInfoById(dataSourceProperty.DataSource, propInfo.ForeignProperty);
    }

    /// <summary>
    /// Get foreign property info for current property info
    /// </summary>
    /// <param name="cacheProperties"></param>
    /// <returns></returns>
    private PropertyInfo GetForeignPropertyInfo(ICacheProperties cacheProperties)
    {
      return GetForeignPropertyInfo(cacheProperties, this.PropertyInfo);
    }

    private static string AddJoin(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IPermissions permissions
      , string currentTableName, QueryDataInfo queryDataInfo, PropertyInfo foreignProperty, PropertyInfo dataSourceProperty, bool ignorePermissions)
    {
      ItemTypeInfo foreignItemType = cacheItemType.GetItemType(CriteriaType.Id, foreignProperty.SourceId);
      string joinTableName = innovatorDatabase.GetTableName(foreignItemType);

      // The key is the current table or alias plus the data source property id, so two foreign
      // properties over the same reference from the same table share one join.
      string joinAlias = currentTableName + "_" + dataSourceProperty.Id;
      int tableIdx;
      // Reuses the registered index for the key, else takes the next free one: with three joins
      // registered, a new key gets "fk3".
      if (!queryDataInfo.FkTables.TryGetValue(joinAlias, out tableIdx))
      {
        tableIdx = queryDataInfo.FkTables.Count;
      }

      string foreignTableAlias = "fk" + tableIdx.ToString(CultureInfo.InvariantCulture);
      // Only a new key adds SQL; a known key returns the existing alias without a second join.
      if (!queryDataInfo.FkTables.ContainsKey(joinAlias))
      {
        //due to item_reletionships design '(not exists source_id)', we can add permission clause for current INNER JOIN
        if (!ignorePermissions)
        {
          // With permissions checked, the plain table is replaced by the secured clause, so only
          // permission-filtered rows can match the join.
          joinTableName = permissions.GetSecuredFunctionClauseForItemType(null, foreignItemType, queryDataInfo);
        }

        AddJoinFromTable(innovatorDatabase, queryDataInfo, currentTableName, dataSourceProperty.Name, joinTableName, foreignTableAlias);
        queryDataInfo.AppendFkTable(joinAlias, foreignTableAlias, foreignItemType);
      }

      // When the target is itself a foreign property, the chain continues from the alias just
      // made; the recursion returns the last alias, and each hop adds at most one join.
      if (foreignProperty.DataType == InnovatorDataType.foreign_)
      {
        foreignTableAlias = AddJoin(cacheItemType, cacheProperties, innovatorDatabase, permissions, foreignTableAlias, queryDataInfo, GetForeignPropertyInfo(cacheProperties, foreignProperty), foreignProperty.GetDataSourceProperty(cacheProperties), ignorePermissions);
      }

      return foreignTableAlias;
    }

    /// <summary>
    /// Produces a line break, " LEFT JOIN &lt;table or clause&gt; &lt;alias&gt;", another line
    /// break, then " ON (QuoteName(current).QuoteName(column) = alias.id)"; LEFT JOIN keeps main
    /// rows whose reference is null or has no matching row.
    /// </summary>
    private static void AddJoinFromTable(IInnovatorDatabase innovatorDatabase, QueryDataInfo queryDataInfo, string currentTableName, string currentColumnName, string foreignTableNameOrClause, string foreignTableAlias)
    {
      var joinStr = new StringBuilder();
      joinStr.AppendWindowsLine();
      joinStr.Append(" LEFT JOIN ");
      joinStr.Append(foreignTableNameOrClause);
      joinStr.Append(" "); joinStr.Append(foreignTableAlias);
      joinStr.AppendWindowsLine();
      joinStr.Append(" ON ");

      joinStr.Append("(");
      joinStr.Append(innovatorDatabase.QuoteName(currentTableName));
      joinStr.Append(".");
      joinStr.Append(innovatorDatabase.QuoteName(currentColumnName));
      joinStr.Append(" = ");
      joinStr.Append(foreignTableAlias);
      joinStr.Append(".id");
      joinStr.Append(")");

      // The join goes both into the FROM text and, as a separate string, into JoinStatements.
      queryDataInfo.FromTables.Append(joinStr);
      queryDataInfo.JoinStatements.Add(joinStr.ToString());
    }
  }
}
