/*
 * Decides versioning for baseline items, whose versioning depends on the released state of the top
 * item they hang from. When an updated row is loaded, GetJoinsForUpdatableItemInfo joins the
 * parent tables and exposes the top parent as alias "p", and GetColumnsForUpdatableItemInfo reads
 * p.is_released beside do_version and is_current; a new version is made only when the row is
 * current, not already a new version, and its top parent is released. For property floating the
 * same parent chain is joined and rows are limited to those whose top parent sits in a lifecycle
 * state that sets is_released. New versions are not locked, and updates without a lock are
 * allowed.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Lifecycle.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
  internal class BaselineVersioningDiscipline : VersioningDiscipline
  {
    /// <summary>
    /// Versioning facts of one row: do_version, is_current and parent_is_released, read from the
    /// columns GetColumnsForUpdatableItemInfo adds.
    /// </summary>
    private class DoVersionAspectInfo : UpdatedItemInfoFromDb.DoVersionAspectInfo
    {
      internal readonly bool DoVersion;
      internal readonly bool IsCurrent;
      internal readonly bool ParentIsReleased;

      internal DoVersionAspectInfo(IInnovatorDataSet rs)
      {
        this.IsCurrent = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_current", false]);
        this.DoVersion = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["do_version", false]);
        this.ParentIsReleased = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["parent_is_released", false]);
      }
    }

    private const string SourceTableAlias = "p";

    internal override bool DoVersionOnUpdate(
      UpdatedItemInfoFromDb updatableItemInfo,
      XmlElement item)
    {
      BaselineVersioningDiscipline.DoVersionAspectInfo doVersionAspect = (BaselineVersioningDiscipline.DoVersionAspectInfo) updatableItemInfo.doVersionAspect;
      // All three must hold; for example a current row with do_version 1 still returns false when
      // its parent is not released.
      return doVersionAspect.IsCurrent && doVersionAspect.DoVersion && doVersionAspect.ParentIsReleased;
    }

    internal override bool LockNewInstanceOnVersion
    {
      get
      {
        return false;
      }
    }

    internal override bool AllowUpdateWithoutLock
    {
      get
      {
        return true;
      }
    }

    internal override string GetColumnsForUpdatableItemInfo(
      IInnovatorDatabase innovatorDatabase,
      InnovatorDBCommandParameterCollection sqlParams,
      string tableAlias)
    {
      string and0 = sqlParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool0);
      string and1 = sqlParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool1);
      // parent_is_released reads from the literal alias p rather than tableAlias, so it only
      // resolves when the joins from GetJoinsForUpdatableItemInfo are in the same query.
      return "case when " + tableAlias + ".new_version=" + and1 + " then " + and0 + " else " + and1 + " end do_version, " + tableAlias + ".is_current is_current, p.is_released parent_is_released";
    }

    internal override UpdatedItemInfoFromDb.DoVersionAspectInfo GetDoVersionAspectInfo(
      IInnovatorDataSet rs)
    {
      return new BaselineVersioningDiscipline.DoVersionAspectInfo(rs);
    }

    internal override bool AreAllowedForVersion(
      IEnumerable<UpdatedItemInfoFromDb.DoVersionAspectInfo> versionedItems)
    {
      // Every row needs a released parent; an empty sequence returns true because All is true for
      // no elements.
      return versionedItems.All<UpdatedItemInfoFromDb.DoVersionAspectInfo>(doVersionAspect => ((BaselineVersioningDiscipline.DoVersionAspectInfo)doVersionAspect).ParentIsReleased);
    }

    /// <summary>
    /// Builds one INNER JOIN per chain entry, linking each table's source_id to the next table's
    /// id. Middle tables get aliases p0, p1, ... and the last gets topParentTableAlias; for a chain
    /// of two and alias "p" the lines are "INNER JOIN T0 p0 ON x.source_id = p0.id" and "INNER JOIN
    /// T1 p ON p0.source_id = p.id". An empty chain yields an empty string.
    /// </summary>
    private static string GenerateJoinsOnParentTypes(
      IList<ItemTypeInfo> parentsChain,
      IInnovatorDatabase conn,
      string instanceTableAlias,
      string topParentTableAlias)
    {
      StringBuilder sb = new StringBuilder();
      string sourceTable = instanceTableAlias;
      int lastIndex = checked (parentsChain.Count - 1);
      for (int index = 0; index <= lastIndex; ++index)
      {
        string instanceData = parentsChain[index].InstanceData;
        string alias = index == lastIndex ? topParentTableAlias : "p" + index.ToString(CultureInfo.InvariantCulture);
        StringBuilderExtensions.AppendWindowsLine(sb, "INNER JOIN " + conn.GetTableName(instanceData) + " " + alias + " ON " + sourceTable + ".source_id = " + alias + ".id");
        sourceTable = alias;
      }
      return sb.ToString();
    }

    /// <summary>
    /// Walks upward from aType: takes the source type of its relationship type, then keeps taking
    /// the source type while the result is itself a relationship. The list runs from the immediate
    /// parent to the top parent, which is not a relationship, and holds at least one entry.
    /// </summary>
    private static List<ItemTypeInfo> GetParentTypesChain(
      ICacheItemType cacheItemType,
      ICacheRelationshipType cacheRelationshipType,
      ItemTypeInfo aType)
    {
      List<ItemTypeInfo> itemTypeInfoList1 = new List<ItemTypeInfo>();
      ItemTypeInfo itemType1 = cacheItemType.GetItemType(CriteriaType.Id, cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, aType.Id).SourceId);
      itemTypeInfoList1.Add(itemType1);
      while (itemType1.IsRelationship)
      {
        itemType1 = cacheItemType.GetItemType(CriteriaType.Id, cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType1.Id).SourceId);
        itemTypeInfoList1.Add(itemType1);
      }
      return itemTypeInfoList1;
    }

    internal override SqlFloatStatement GetSqlClauseToFloatViaSQL(
      ICacheItemType cacheItemType,
      ICacheLifecycle cacheLifecycle,
      ICacheRelationshipType cacheRelationshipType,
      IDatabase db,
      IErrorLookup errorLookup,
      ItemTypeInfo itemType,
      string joins,
      InnovatorDBCommandParameterCollection pars,
      FloatMode floatMode)
    {
      // Starts from the default clause and the caller's joins; for types that version on property
      // float, the joins are replaced by the parent chain, with the full instance table name
      // serving as the alias of the floated rows.
      SqlFloatStatement sqlClauseToFloatVia = base.GetSqlClauseToFloatViaSQL(cacheItemType, cacheLifecycle, cacheRelationshipType, db, errorLookup, itemType, joins, pars, floatMode);
      if (itemType.VersionItemOnPropertyFloat)
      {
        List<ItemTypeInfo> parentTypesChain = BaselineVersioningDiscipline.GetParentTypesChain(cacheItemType, cacheRelationshipType, itemType);
        ItemTypeInfo itemType1 = parentTypesChain[checked (parentTypesChain.Count - 1)];
        InnovatorDatabase innDatabase = db.InnDatabase;
        string tableName = innDatabase.GetTableName(itemType.InstanceData);
        sqlClauseToFloatVia.Joins = BaselineVersioningDiscipline.GenerateJoinsOnParentTypes(parentTypesChain, innDatabase, tableName, "p");
        // Released states come only from the lifecycles of the top parent type; if none sets
        // is_released, no state condition is appended but the joins stay replaced.
        List<string> stateIds = BaselineVersioningDiscipline.FillStateIds(cacheLifecycle, ItemTypeInfoModelExtensions.GetLifeCycles(itemType1, cacheLifecycle));
        if (stateIds.Count > 0)
          sqlClauseToFloatVia.Append(BaselineVersioningDiscipline.FormSqlRequestForStateIds(db.InnDatabase, errorLookup, tableName, "p", floatMode, stateIds.ToArray(), pars, itemType.ItemsAffectedByFloating));
      }
      return sqlClauseToFloatVia;
    }

    /// <summary>
    /// Builds the float condition: the floated row must have new_version equal to a boolean 0
    /// parameter and its top parent a non-null current_state among stateIds;
    /// ItemsInCurrentConfiguration also requires is_current = 1. AML uses the condition as is,
    /// Reverse wraps it in NOT, and any other mode adds nothing to the clause although the
    /// parameters are still added to pars.
    /// </summary>
    internal static SqlFloatStatement FormSqlRequestForStateIds(
      IInnovatorDatabase innovatorDatabase,
      IErrorLookup errorLookup,
      string instanceTableAlias,
      string topParentTableAlias,
      FloatMode floatMode,
      IList<string> stateIds,
      InnovatorDBCommandParameterCollection pars,
      ItemsAffectedByFloating itemsAffectedByFloating)
    {
      SqlFloatStatement sqlFloatStatement = new SqlFloatStatement();
      string parameterNameInCommand1 = innovatorDatabase.GetUniqueParameterName(instanceTableAlias, "doVersion", pars);
      pars.Add(parameterNameInCommand1, InnovatorDataType.boolean_, '0');
      pars.Add("@unexistingStateId", InnovatorDataType.item_, string.Empty);
      ItemCriteria itemCriteria = new ItemCriteria(errorLookup, topParentTableAlias + ".[current_state]", stateIds);
      itemCriteria.ParamName = "@lc_states_for_aml_float";
      pars.Add(itemCriteria);
      string str = instanceTableAlias + ".[new_version] = " + parameterNameInCommand1 + " AND (" + topParentTableAlias + ".[current_state] IS NOT NULL AND " + itemCriteria.SqlClause + ")";
      if (itemsAffectedByFloating == ItemsAffectedByFloating.ItemsInCurrentConfiguration)
      {
        string parameterNameInCommand2 = innovatorDatabase.GetUniqueParameterName(instanceTableAlias, "is_current", pars);
        str = str + " AND " + instanceTableAlias + ".[is_current] = " + parameterNameInCommand2;
        pars.Add(parameterNameInCommand2, InnovatorDataType.boolean_, "1");
      }
      switch (floatMode)
      {
        case FloatMode.AML:
          sqlFloatStatement.Clause += str;
          break;
        case FloatMode.Reverse:
          sqlFloatStatement.Clause += " NOT (" + str + ")";
          break;
      }
      return sqlFloatStatement;
    }

    internal static List<string> FillStateIds(
      ICacheLifecycle cacheLifecycle,
      LCMapsList lifeCycleMaps)
    {
      // Capacity is preset to ten entries per lifecycle map; the checked multiply throws
      // OverflowException if it overflows.
      List<string> items = new List<string>(checked (lifeCycleMaps.Count * 10));
      int lastIndex = lifeCycleMaps.Count - 1;
      // Collects, map by map and in state order, the ids of states whose SetIsReleased flag is on.
      for (int mapIndex = 0; mapIndex <= lastIndex; ++mapIndex)
      {
        LCStatesList lcState = cacheLifecycle.GetLcStates(lifeCycleMaps[mapIndex].Id);
        int count = lcState.Count;
        for (int stateIndex = 0; stateIndex < count; ++stateIndex)
        {
          LifeCycleStateInfo lifeCycleStateInfo = lcState[stateIndex];
          if (lifeCycleStateInfo.SetIsReleased)
            items.Add(lifeCycleStateInfo.Id);
        }
      }
      return items;
    }

    /// <summary>
    /// Chooses how to reach the top parent: for a relationship type with no fixed source type, the
    /// parent tables are found from the data and combined by UNION under alias p; otherwise the
    /// parent chain from GetParentTypesChain is joined.
    /// </summary>
    internal override string GetJoinsForUpdatableItemInfo(
      ItemTypeInfo itemType,
      ICacheItemType cacheItemType,
      ICacheRelationshipType cacheRelationshipType,
      IDatabase db,
      ItemCriteria criteria,
      string tableAlias)
    {
      RelationshipTypeInfo relationshipTypeInfo;
      if (BaselineVersioningDiscipline.IsForAllRelationship(itemType, cacheRelationshipType, out relationshipTypeInfo))
      {
        // Example: rows whose source types are A and B give INNER JOIN (SELECT id, IS_RELEASED
        // FROM A_table UNION SELECT id, IS_RELEASED FROM B_table) AS p ON tableAlias.source_id =
        // p.id.
        string[] array = BaselineVersioningDiscipline.GetSourceItemTypeIds(relationshipTypeInfo, criteria, db.InnDatabase, tableAlias).Select<string, ItemTypeInfo>(itemTypeId => cacheItemType.GetItemType(CriteriaType.Id, itemTypeId)).Select<ItemTypeInfo, string>(x => db.InnDatabase.GetTableName(x.InstanceData)).ToArray<string>();
        return "INNER JOIN (" + BaselineVersioningDiscipline.GenerateUnionForUpdatableItemInfo(array) + ") AS " + "p" + " ON " + tableAlias + ".source_id = p.id";
      }
      return BaselineVersioningDiscipline.GenerateJoinsOnParentTypes(BaselineVersioningDiscipline.GetParentTypesChain(cacheItemType, cacheRelationshipType, itemType), db.InnDatabase, tableAlias, "p");
    }

    /// <summary>
    /// True only for a relationship type whose relationship definition has a null or empty
    /// SourceId, which is then returned through the out parameter; otherwise the out value is null.
    /// </summary>
    private static bool IsForAllRelationship(
      ItemTypeInfo itemTypeInfoModel,
      ICacheRelationshipType cacheRelationshipType,
      out RelationshipTypeInfo relationshipTypeInfo)
    {
      relationshipTypeInfo = null;
      if (itemTypeInfoModel.IsRelationship)
      {
        RelationshipTypeInfo relTypeInfo = cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemTypeInfoModel.Id);
        if (string.IsNullOrEmpty(relTypeInfo.SourceId))
        {
          relationshipTypeInfo = relTypeInfo;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Finds which source types the targeted rows use: the criteria clause is applied to the
    /// relationship table aliased by the quoted tableAlias, so criteria written against that alias
    /// resolve. DISTINCT returns each source type once.
    /// </summary>
    private static IList<string> GetSourceItemTypeIds(
      RelationshipTypeInfo relationshipTypeInfo,
      ItemCriteria criteria,
      IInnovatorDatabase connection,
      string tableAlias)
    {
      string tableName = connection.GetTableName(relationshipTypeInfo.InstanceData);
      string metadataIdentifier = connection.QuoteName(tableAlias);
      string commandText = "SELECT DISTINCT [SOURCE_TYPE] FROM " + tableName + " " + metadataIdentifier + " WHERE " + criteria.SqlClause;
      InnovatorDBCommandParameterCollection commandParameterCollection = new InnovatorDBCommandParameterCollection(criteria);
      InnovatorDataSet innovatorDataSet = connection.ExecuteSelectCommand(commandText, commandParameterCollection);
      List<string> items = new List<string>(innovatorDataSet.RowsNumber);
      while (!innovatorDataSet.Eof)
      {
        items.Add(Aras.VisualBasic.CompilerServices.Conversions.ToString(innovatorDataSet["source_type"]));
        innovatorDataSet.MoveNext();
      }
      return items;
    }

    /// <summary>
    /// One SELECT of id and IS_RELEASED per table, joined by UNION, which also drops duplicate
    /// rows; the CRLFs only affect layout.
    /// </summary>
    private static string GenerateUnionForUpdatableItemInfo(
      IList<string> instanceTables)
    {
      string[] strArray = new string[instanceTables.Count];
      int lastIndex = instanceTables.Count - 1;
      for (int index = 0; index <= lastIndex; ++index)
        strArray[index] = "\r\nSELECT id, \r\n       IS_RELEASED \r\nFROM   " + instanceTables[index] + "\r\n";
      return string.Join(" UNION ", (IEnumerable<string>) strArray);
    }

    internal override char GetNewVersionValueForNewItem(
      XmlElement item,
      IGetItem getItem)
    {
      char strInpVal = '\0';
      if (VersioningDiscipline.UseNewValueFromClientOrLC(item, ref strInpVal))
        return strInpVal;
      // Without a client value, a new baseline item starts with new_version '0'.
      return '0';
    }

    internal override string GetNewVersionValueForNewItem(
      CopyItemOptions copyItemOptions)
    {
      // Returns the column name new_version rather than a literal flag, unlike the other
      // disciplines, which return '0' or '1'.
      return "new_version";
    }
  }
}
