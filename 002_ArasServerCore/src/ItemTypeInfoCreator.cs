/*
 * Builds ItemTypeInfo objects that describe an item type, using database rows. GetInstance calls
 * Create(id, ...), which runs three queries: the ItemType row itself, its lifecycle and can-add
 * rows, and the MORPHAE rows linking it to other types. Create then passes the three datasets to
 * the data-set overload, which maps columns to values and picks a subclass from instance_data.
 * GetInstance then fills DefaultPermissionId, and possibly TeamId. These come either from the
 * source item type of a relationship type that uses source access, or from this type's
 * ALLOWED_PERMISSION row marked as default. The data-set overload can also be called with datasets
 * the caller supplies, and it does not dispose them.
 */
#pragma warning disable IDE0060 // Remove unused parameter
#pragma warning disable CA1822 // Mark members as static
#pragma warning disable IDE0022 // Use expression body for method
#pragma warning disable IDE0039 // Use local function
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable IDE0053 // Use expression body for lambda

using System;
using System.Globalization;
using Aras.Server.Core.DBClasses;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
  /// <summary>
  /// Holds no fields, so each call works only on its arguments and the connection passed in.
  /// </summary>
  internal static class ItemTypeInfoCreator
  {
    /// <summary>
    /// Returns null when no ItemType row matches id. The two cache parameters are used only on the
    /// relationship branch, and sessionI18NContext only chooses which label columns are read.
    /// </summary>
    internal static ItemTypeInfo GetInstance(string id, Aras.Server.Core.ICacheItemType cacheItemType, Aras.Server.Core.ICacheRelationshipType cacheRelationshipType,
      IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext)
    {
      ItemTypeInfo itemTypeInfo = Create(id, connection, sessionI18NContext);
      if (itemTypeInfo == null) return null;
      // The query is built before the branch so both fallback paths can share it. @is_default is
      // bound as boolean "1", so only rows flagged as default match, and rows with no RELATED_ID
      // are dropped.
      string defaultPermissionSQL = "SELECT [RELATED_ID] FROM [ALLOWED_PERMISSION] "
        + connection.GetIsolationLevelSqlHintsForCacheQueries(true)
        + "WHERE  [SOURCE_ID] = @id "
        + "       AND [IS_DEFAULT] = @is_default "
        + "       AND [RELATED_ID] IS NOT NULL ";

      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection
      {
        { "@id",  InnovatorDataType.item_, itemTypeInfo.Id },
        { "@is_default",  InnovatorDataType.boolean_, "1" }
      };

      // A relationship type with use_src_access takes its default permission and team from its
      // source item type. That type is found through the relationship type cache, keyed by this
      // item type's id.
      if (itemTypeInfo.IsRelationshipAndUseSrcAccess)
      {
        RelationshipTypeInfo relTypeInfo = cacheRelationshipType.TryGetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemTypeInfo.Id);
        if (relTypeInfo != null)
        {
          itemTypeInfo.SourceIdIfRelationship = relTypeInfo.SourceId;
          // When a source id is found, the source type's non-empty values replace the current
          // ones, and empty values leave them in place. An empty source id falls back to the
          // ALLOWED_PERMISSION query on this type's own id.
          if (!string.IsNullOrEmpty(itemTypeInfo.SourceIdIfRelationship))
          {
            ItemTypeInfo itemTypeInfoSorceType = cacheItemType.GetItemType(CriteriaType.Id, itemTypeInfo.SourceIdIfRelationship);
            if (!string.IsNullOrEmpty(itemTypeInfoSorceType.DefaultPermissionId))
            {
              itemTypeInfo.DefaultPermissionId = itemTypeInfoSorceType.DefaultPermissionId;
            }

            if (!string.IsNullOrEmpty(itemTypeInfoSorceType.TeamId))
              itemTypeInfo.TeamId = itemTypeInfoSorceType.TeamId;
          }
          else
          {
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet defaultPermissionIds = connection.ExecuteSelectCommand(defaultPermissionSQL, parms);
            // Only the first row is read, and the query has no ORDER BY, so with several default
            // rows the winner depends on the row order the database returns.
            if (!defaultPermissionIds.Eof)
              itemTypeInfo.DefaultPermissionId = defaultPermissionIds.GetValue<string>("related_id");
          }
        }
      }
      else
      {
        // Every other item type, including relationships without use_src_access, takes its default
        // permission directly from its own ALLOWED_PERMISSION rows.
        Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet defaultPermissionIds = connection.ExecuteSelectCommand(defaultPermissionSQL, parms);
        if (!defaultPermissionIds.Eof)
          itemTypeInfo.DefaultPermissionId = defaultPermissionIds.GetValue<string>("related_id");
      }
      return itemTypeInfo;
    }
    internal static ItemTypeInfo Create(string id, IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext)
    {
      // The item type dataset is checked for Eof first because the two dependent queries read the
      // id from its current row. All three datasets are disposed when the using blocks end, which
      // happens after the data-set overload has built its result from them.
      using (Aras.Server.Core.InnovatorDataSet itemTypeDataSet = CreateHelper_GetItemTypeDS(id, connection, sessionI18NContext))
      {
        if (itemTypeDataSet.Eof) return null;

        using (Aras.Server.Core.InnovatorDataSet lifecycleAndCanAddDataSet = CreateHelper_GetLifecycleAndCanAddDS(itemTypeDataSet, connection))
        using (Aras.Server.Core.InnovatorDataSet morphaeDataSet = CreateHelper_GetMorphaeDS(itemTypeDataSet, connection))
          return Create(itemTypeDataSet, lifecycleAndCanAddDataSet, morphaeDataSet);
      }
    }

    /// <summary>
    /// Reads only the current row of itemTypeDataSet. It walks lifecycleAndCanAddDataSet to its end
    /// with MoveNext and morphaeDataSet with Enumerate, so both are consumed by the call.
    /// </summary>
    internal static ItemTypeInfo Create(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet itemTypeDataSet,
      Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet lifecycleAndCanAddDataSet,
      Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet morphaeDataSet)
    {
      //-------------------------------------
      // change these lines when columns in the ItemType table are added or their order changed
      //-------------------------------------
      string itId = itemTypeDataSet.GetValue<string>("id");
      // Starts as AllItems and is narrowed only for types that are both versionable and
      // relationships.
      ItemsAffectedByFloating affAfFloating = ItemsAffectedByFloating.AllItems;
      string name = itemTypeDataSet.GetValue<string>("name");
      bool allowPrivPerm = Conversions.ToBoolean(itemTypeDataSet["allow_private_permission", false]);
      string classStructure = itemTypeDataSet.GetValue<string>("class_structure");
      string closeIcon = itemTypeDataSet.GetValue<string>("close_icon");
      bool isCore = Conversions.ToBoolean(itemTypeDataSet["core", false]);
      // -1 is the fallback given to the indexer; rows from CreateHelper_GetItemTypeDS already turn
      // a NULL page size into 0.
      int defaultPageSize = Conversions.ToInteger(itemTypeDataSet["default_page_size", -1]);
      bool hideWhereUsed = Conversions.ToBoolean(itemTypeDataSet["hide_where_used", false]);
      // implementation_type and manual_versioning are passed as a string, or null, to helpers that
      // map them to enums.
      Aras.Server.Core.ImplementationType implementationType = ImplementationTypeHelper.ToEnum(itemTypeDataSet["implementation_type", null]?.ToString());
      string instanceData = itemTypeDataSet.GetValue<string>("instance_data");
      bool isDependent = Conversions.ToBoolean(itemTypeDataSet["is_dependent", false]);
      bool isRelationship = Conversions.ToBoolean(itemTypeDataSet["is_relationship", false]);
      bool isVersionable = Conversions.ToBoolean(itemTypeDataSet["is_versionable", false]);
      Aras.Server.Core.VersioningDisciplineType manualVersioning = VersioningDisciplineTypeHelper.ToEnum(itemTypeDataSet["manual_versioning", null]?.ToString());
      string keyedName = itemTypeDataSet.GetValue<string>("keyed_name");
      string label = itemTypeDataSet.GetValue<string>("label");
      string labelPlural = itemTypeDataSet.GetValue<string>("label_plural");
      string largeIcon = itemTypeDataSet.GetValue<string>("large_icon");
      string openIcon = itemTypeDataSet.GetValue<string>("open_icon");
      string permissionId = itemTypeDataSet.GetValue<string>("permission_id");
      string revisions = itemTypeDataSet.GetValue<string>("revisions");
      // history_template is the only text column forced to non-null here; the other text values
      // may stay null.
      string historyTemplate = itemTypeDataSet.GetValue<string>("history_template") ?? string.Empty;
      string structureView = itemTypeDataSet.GetValue<string>("structure_view");
      bool unlockOnLogout = Conversions.ToBoolean(itemTypeDataSet["unlock_on_logout", false]);
      bool useSrcAccess = Conversions.ToBoolean(itemTypeDataSet["use_src_access", false]);
      bool enforceDiscovery = Conversions.ToBoolean(itemTypeDataSet["enforce_discovery", false]);
      string teamId = itemTypeDataSet.GetValue<string>("team_id");

      // Example: is_versionable = 1 and is_relationship = 1 gives ItemsInCurrentConfiguration,
      // while either flag off keeps AllItems.
      if (isVersionable && isRelationship)
        affAfFloating = ItemsAffectedByFloating.ItemsInCurrentConfiguration;

      // isLocked is derived rather than read: it is true only when manual_versioning maps to
      // Manual.
      bool isLocked = (manualVersioning == VersioningDisciplineType.Manual);


      // Both ClassableStrings below are built on this same ClassStructure instance, which is made
      // from the class_structure text and the type id.
      ClassStructure itClassStructure = new ClassStructure(classStructure, itId);

      ClassableStrings lifecycles = new ClassableStrings(itClassStructure);
      ClassableStrings canAdd = new ClassableStrings(itClassStructure);
      ClassableStrings currentSet = null;

      // The i column chooses which ClassableStrings gets each row, and currentSet keeps its value
      // between rows. The query orders by i and then SORT_ORDER, so each group arrives as one run
      // in sort order. A null class_path or related_id becomes an empty string before Add.
      while (!lifecycleAndCanAddDataSet.Eof)
      {
        switch (Conversions.ToInteger(lifecycleAndCanAddDataSet["i"]))
        {
          case 0:
            currentSet = lifecycles;
            break;
          case 1:
            currentSet = canAdd;
            break;
        }
        string classPath = lifecycleAndCanAddDataSet.GetValue<string>("class_path") ?? string.Empty;
        currentSet.Add(classPath, lifecycleAndCanAddDataSet.GetValue<string>("related_id") ?? string.Empty);

        lifecycleAndCanAddDataSet.MoveNext();
      }

      // Both lists are sized to the row count, which is the most either can hold, since each row
      // adds to at most one of them.
      System.Collections.Generic.List<string> incomingRelTypes = new System.Collections.Generic.List<string>(morphaeDataSet.RowsNumber);
      System.Collections.Generic.List<string> outgoingRelTypes = new System.Collections.Generic.List<string>(morphaeDataSet.RowsNumber);

      foreach (Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet row in morphaeDataSet.Enumerate())
      {
        string sourceId = row["SOURCE_ID", string.Empty] as string;
        string relatedId = row["RELATED_ID", string.Empty] as string;
        if (!string.IsNullOrEmpty(sourceId) && !string.IsNullOrEmpty(relatedId))
        {
          // Ids compare case-insensitively. Example: for itId A, a row A→B adds B to outgoing and
          // a row C→A adds C to incoming. A row A→A counts only as outgoing, and rows with either
          // id empty are skipped. List order follows the dataset, which uses IMPLEMENTATION_ORDER
          // when that column exists.
          if (string.Equals(sourceId, itId, StringComparison.OrdinalIgnoreCase))
            outgoingRelTypes.Add(relatedId);
          else
            incomingRelTypes.Add(sourceId);
        }
      }


      // instance_data picks the concrete subclass by an exact, case-sensitive match, and every
      // branch passes the same arguments in the same order. Any other value, including null or a
      // lower-case spelling, yields a plain ItemTypeInfo.
      if (string.Equals("ACCESS", instanceData, StringComparison.Ordinal))
        return new ItemTypeAccessInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("ALLOWED_PERMISSION", instanceData, StringComparison.Ordinal))
        return new ItemTypeAllowedPermissionInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("ITEMTYPE", instanceData, StringComparison.Ordinal))
        return new ItemTypeItemTypeInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("ITEMTYPE_LIFE_CYCLE", instanceData, StringComparison.Ordinal))
        return new ItemTypeItemTypeLifeCycleInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("PROPERTY", instanceData, StringComparison.Ordinal))
        return new ItemTypePropertyInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("RELATIONSHIPTYPE", instanceData, StringComparison.Ordinal))
        return new ItemTypeRelationshipTypeInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("FILECONTAINERLOCATOR", instanceData, StringComparison.Ordinal))
        return new ItemTypeFileContainerLocatorInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else if (string.Equals("SECUREMESSAGE", instanceData, StringComparison.Ordinal))
        return new ItemTypeSecureMessageInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
      else
        return new ItemTypeInfo(
          implementationType, itId, affAfFloating, name, allowPrivPerm, classStructure, closeIcon, isCore,
          defaultPageSize, hideWhereUsed, instanceData, isDependent, isRelationship, isVersionable, keyedName,
          label, labelPlural, largeIcon, manualVersioning, openIcon, permissionId, revisions, historyTemplate, structureView, unlockOnLogout,
          useSrcAccess, enforceDiscovery, isLocked,
          itClassStructure, lifecycles, canAdd, outgoingRelTypes, incomingRelTypes, teamId);
    }

    /// <summary>
    /// Reads one ItemType row by id. label and label_plural come from the session's language
    /// column, falling back to the default-language column through the function named by
    /// connection.sqlNull(). The flag columns are coalesced to the string 0 and default_page_size
    /// to integer 0, so Create sees no NULL in them.
    /// </summary>
    private static Aras.Server.Core.InnovatorDataSet CreateHelper_GetItemTypeDS(string id, IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext)
    {
      // string.Create with InvariantCulture keeps the interpolated pieces free of current-culture
      // formatting. The column aliases must match the names the data-set overload of Create reads.
      string sql = string.Create(CultureInfo.InvariantCulture,
        $"SELECT it.ID                                 id, \r\n"
        + $"it.NAME                               name, \r\n"
        + $"{connection.sqlNull()}(it.{connection.QuoteName(I18NHelperStatic.GetRealColumnNm("LABEL", sessionI18NContext))}, it.{connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("LABEL", sessionI18NContext))}) label, \r\n"
        + $"{connection.sqlNull()}(it.{connection.QuoteName(I18NHelperStatic.GetRealColumnNm("LABEL_PLURAL", sessionI18NContext))}, it.{connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("LABEL_PLURAL", sessionI18NContext))}) label_plural, \r\n"
        + $"it.OPEN_ICON                          open_icon, \r\n"
        + $"it.CLOSE_ICON                         close_icon, \r\n"
        + $"it.LARGE_ICON                         large_icon, \r\n"
        + $"it.REVISIONS                          revisions, \r\n"
        + $"it.INSTANCE_DATA                      instance_data, \r\n"
        + $"it.PERMISSION_ID                      permission_id, \r\n"
        + $"it.CLASS_STRUCTURE                    class_structure, \r\n"
        + $"it.STRUCTURE_VIEW                     structure_view, \r\n"
        + $"it.KEYED_NAME                         keyed_name, \r\n"
        + $"{connection.sqlNull()}(it.IS_VERSIONABLE, @str_zero)           is_versionable, \r\n"
        + $"{connection.sqlNull()}(it.IS_DEPENDENT, @str_zero)             is_dependent, \r\n"
        + $"{connection.sqlNull()}(it.CORE, @str_zero)                     core, \r\n"
        + $"{connection.sqlNull()}(it.IS_RELATIONSHIP, @str_zero)          is_relationship, \r\n"
        + $"{connection.sqlNull()}(it.HIDE_WHERE_USED, @str_zero)          hide_where_used, \r\n"
        + $"{connection.sqlNull()}(it.MANUAL_VERSIONING, @str_zero)        manual_versioning, \r\n"
        + $"{connection.sqlNull()}(it.UNLOCK_ON_LOGOUT, @str_zero)         unlock_on_logout, \r\n"
        + $"{connection.sqlNull()}(it.USE_SRC_ACCESS, @str_zero)           use_src_access, \r\n"
        + $"{connection.sqlNull()}(it.DEFAULT_PAGE_SIZE, @int_zero)          default_page_size, \r\n"
        + $"{connection.sqlNull()}(it.ALLOW_PRIVATE_PERMISSION, @str_zero) allow_private_permission, \r\n"
        + $"it.IMPLEMENTATION_TYPE                implementation_type, \r\n"
        + $"{connection.sqlNull()}(it.ENFORCE_DISCOVERY, @str_zero)        enforce_discovery, \r\n"
        + $"it.HISTORY_TEMPLATE                   history_template, \r\n"
        + $"it.TEAM_ID                            team_id\r\n"
        + $"FROM   {connection.GetTableName("ItemType")} it {connection.GetIsolationLevelSqlHintsForCacheQueries(true)}\r\n"
        + $"WHERE  it.ID = @id ");

      // @str_zero and @int_zero are separate because the coalesced columns differ in type. The id
      // is bound as a parameter rather than placed in the SQL text.
      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection {
        { "@str_zero",  InnovatorDataType.string_,  "0" },
        { "@int_zero",  InnovatorDataType.integer_,     0 },
        { "@id",    InnovatorDataType.item_,    id }
      };

      return connection.ExecuteSelectCommand(sql, parms);
    }

    /// <summary>
    /// Builds one UNION ALL query over two tables, with each branch tagging its rows by a constant
    /// i taken from a parameter. The result is ordered by i and SORT_ORDER so Create can split it
    /// into groups.
    /// </summary>
    private static Aras.Server.Core.InnovatorDataSet CreateHelper_GetLifecycleAndCanAddDS(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet itemTypeDs, IInnovatorDatabase connection)
    {
      string id = itemTypeDs.GetValue<string>("id");

      //----------
      //change this assignment when columns in the tables are added or their order changed!
      //----------
      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection();
      string query = string.Empty;

      string queryPattern = "SELECT {0} AS [i], \r\n"
        + "[CLASS_PATH], \r\n"
        + "[RELATED_ID], \r\n"
        + "[SORT_ORDER] \r\n"
        + "FROM   {1} " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + "\r\n"
        + "WHERE  [SOURCE_ID] = @id \r\n"
        + "AND [RELATED_ID] IS NOT NULL{2} ";

      // A table's position in this array becomes the i value of its rows, so reordering the array
      // changes which group each table's rows land in.
      string[] tableNames = { connection.GetTableName("CAN_ADD"), connection.GetTableName("ITEMTYPE_LIFE_CYCLE") };
      for (int i = 0; i < tableNames.Length; i = checked(i + 1))
      {
        string canAdd = string.Empty;

        // Only the first table gets this extra filter: a NULL CAN_ADD is treated as 0, and only
        // rows equal to 1 remain.
        if (i == 0) // for canAdds we need to apply filter by CAN_ADD == '1'
          canAdd = " AND " + connection.sqlNull()
            + "([CAN_ADD], @can_add0) = @can_add1 ";

        // Example: for i = 1, UNION ALL is appended to the first SELECT, and then the second
        // SELECT follows with @i1 as its tag.
        if (i > 0)
          query += "\r\n UNION ALL ";

        // Each branch binds its own parameter, @i0 or @i1, holding its index. The pattern's {2}
        // slot stays empty for every table but the first.
        string paramForI = string.Format(CultureInfo.InvariantCulture, "@i{0}", i.ToString(CultureInfo.InvariantCulture));
        query += string.Format(CultureInfo.InvariantCulture, queryPattern, paramForI, tableNames[i], canAdd); // "@i0" is the column's alias
        parms.Add(paramForI, InnovatorDataType.integer_, i);
      }

      // An ORDER BY placed after the last branch applies to the whole union rather than to one
      // SELECT.
      query += ("\r\nORDER BY [i], [SORT_ORDER]");

      // @id is shared by both branches. Both @can_add parameters are added once, after the loop,
      // for the filter on the first branch.
      parms.Add("@id", InnovatorDataType.item_, id);
      parms.Add("@can_add0", InnovatorDataType.boolean_, "0");
      parms.Add("@can_add1", InnovatorDataType.boolean_, "1");

      return connection.ExecuteSelectCommand(query, parms);
    }

    /// <summary>
    /// Returns every MORPHAE row where this type is on either the source or the related side.
    /// Create splits these rows into outgoing and incoming lists.
    /// </summary>
    private static Aras.Server.Core.InnovatorDataSet CreateHelper_GetMorphaeDS(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet itemTypeDs, IInnovatorDatabase connection)
    {
      string sql = string.Format(CultureInfo.InvariantCulture,
        "SELECT [SOURCE_ID], [RELATED_ID] FROM {0}{1} WHERE [SOURCE_ID] = @id OR [RELATED_ID] = @id ",
        connection.GetTableName("MORPHAE"), connection.GetIsolationLevelSqlHintsForCacheQueries(true));
      // Ordering is added only when the column exists. On databases without IMPLEMENTATION_ORDER,
      // rows come back in whatever order the database returns.
      if (connection.TableColumnExists("MORPHAE", "IMPLEMENTATION_ORDER"))
        sql += " ORDER BY IMPLEMENTATION_ORDER";

      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection();
      parms.Add("@id", InnovatorDataType.item_, itemTypeDs.GetValue<string>("id"));

      return connection.ExecuteSelectCommand(sql, parms);
    }
  }
}
