/*
 * Creates new generations of versionable items and brings references in the rest of the database
 * up to date with them. VersionItem resolves the requested rows, runs version and permission
 * checks, and clears the current flag on the existing generations. It then inserts copies with
 * fresh ids, unlocks or rejects the old rows, and floats references held by other item types.
 * After that it clones relationships onto the new items, resets released lifecycle states and
 * hands the request to the versioning discipline for its final update. Floating runs per
 * referencing type in two passes, a direct SQL UPDATE and a SELECT whose rows feed recursive
 * VersionItem calls, so one versioning request can cascade into versioning other items. No mutable
 * state is kept between calls beyond the injected services; every step builds its own SQL text and
 * parameter collection.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Versioning service behind IVersionItem; all collaborators arrive through the constructor and
	/// are held in read-only fields, so one instance can serve many calls.
	/// </summary>
	internal class VersionItemProxy : CCProxy, IVersionItem
	{
		/// <summary>
		/// The Format of request dom.
		/// 
		/// &lt;Item
		///    id="3E26CD05C6444ce28D20980225A8C4EB"
		///    type="Part"
		///    doGetItem="0"&gt;
		/// &lt;/Item&gt;
		/// </summary>

		private readonly ICache _cache;
		private readonly IErrorLookup _errorLookup;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheLifecycle _cacheLifecycle;
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly ICacheWhereUsedAsDataSource _cacheWhereUsedAsDataSource;
		private readonly IDatabase _db;
		private readonly IServerEvents _serverEvents;
		private readonly ILockUnlock _lockUnlock;
		private readonly IExportImport _exportImport;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IGuidModule _guid;
		private readonly IUpdateItem _updateItem;
		private readonly IPermissions _permissions;
		private readonly IRevisions _revisions;
		private readonly IXProperties _xProperties;
		private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
		private readonly IChangeTracker _changeTracker;
		/// <summary>
		/// Produces the discipline object chosen from an item type's IsVersionable and
		/// VersioningDisciplineType; that object decides whether rows may be versioned, the lock
		/// and unlock defaults, the extra float conditions and the closing update after versioning.
		/// </summary>
		private readonly IVersioningDisciplineFactory _versioningDisciplineFactory;
		private readonly IActionProcessor _actionProcessor;
		private readonly ICacheInnovatorUser _cacheInnovatorUser;
		private readonly IDerivedRelationshipsChangeTracker _derivedRelationshipsChangeTracker;

		public VersionItemProxy(
			ICache cache,
			IDatabase db,
			IErrorLookup errorLookup,
			ICacheItemType cacheItemType,
			ICacheLifecycle cacheLifecycle,
			ICacheProperties cacheProperties,
			ICacheRelationshipType cacheRelationshipType,
			ICacheWhereUsedAsDataSource cacheWhereUsedAsDataSource,
			ILockUnlock lockUnlock,
			ILogonUserInfo logonUserInfo,
			IPermissions permissions,
			IGuidModule guid,
			IServerEvents serverEvents,
			IExportImport exportImport,
			IUpdateItem updateItem,
			IRevisions revisions,
			IXProperties xProperties,
			ITokenProtectedFunctions tokenProtectedFunctions,
			IChangeTracker changeTracker,
			IVersioningDisciplineFactory versioningDisciplineFactory,
			IActionProcessor actionProcessor,
			ICacheInnovatorUser cacheInnovatorUser,
			IDerivedRelationshipsChangeTracker derivedRelationshipsChangeTracker)
		{
			_cache = cache;
			_errorLookup = errorLookup;
			_cacheItemType = cacheItemType;
			_cacheLifecycle = cacheLifecycle;
			_cacheProperties = cacheProperties;
			_cacheRelationshipType = cacheRelationshipType;
			_cacheWhereUsedAsDataSource = cacheWhereUsedAsDataSource;
			_db = db;
			_exportImport = exportImport;
			_logonUserInfo = logonUserInfo;
			_lockUnlock = lockUnlock;
			_permissions = permissions;
			_guid = guid;
			_revisions = revisions;
			_serverEvents = serverEvents;
			_xProperties = xProperties;
			_updateItem = updateItem;
			_tokenProtectedFunctions = tokenProtectedFunctions;
			_changeTracker = changeTracker;
			_versioningDisciplineFactory = versioningDisciplineFactory;
			_actionProcessor = actionProcessor;
			_cacheInnovatorUser = cacheInnovatorUser;
			_derivedRelationshipsChangeTracker = derivedRelationshipsChangeTracker;
		}

		/// <summary>
		/// Array overload for callers holding arrays; each array becomes a list, and a null array
		/// is passed on as null to the list overload.
		/// </summary>
		public void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat,
			string[] propertiesToUpdate, string[] allGenerationsIds, string[] idsToUpdate)
		{
			FloatItems(versionedItemType, itemTypeToFloat,
				propertiesToUpdate?.ToList(), allGenerationsIds?.ToList(), idsToUpdate?.ToList());
		}

		/// <summary>
		/// Builds one SELECT returning, for each row matched by the criteria, the id, config_id,
		/// current_state, major_rev, locked_by_id and every non-system file property, plus the
		/// highest generation of that row's config id. Because the inner subquery groups every row
		/// sharing a config id with a matched row, max_generation also counts generations the
		/// criteria did not match: if config C has generations 1 to 3 and only generation 2
		/// matched, its row carries max_generation 3.
		/// </summary>
		private ListDictionary[] GetItemsToVersion(ItemTypeInfo itemType, ItemCriteria itemCriteria)
		{
			string tableName = _db.InnDatabase.GetTableName(itemType);
			List<string> propertyNamesToSelect = new List<string>();

			// File property names are added to the select list so the row dictionaries handed to
			// the before-version event carry their values.
			IEnumerable<string> namesOfFileProperties = GetNamesOfFileProperties(itemType);

			propertyNamesToSelect.Add("id");
			propertyNamesToSelect.Add("config_id");
			propertyNamesToSelect.Add("current_state");
			propertyNamesToSelect.Add("major_rev");
			propertyNamesToSelect.Add("locked_by_id");
			propertyNamesToSelect.AddRange(namesOfFileProperties);

			StringBuilder sqlQuerySb = new StringBuilder(1024);
			sqlQuerySb.AppendWindowsLine("SELECT ");
			// Every listed column is followed by a comma because the max_generation column is
			// always written last without one.
			foreach (string propertyName in propertyNamesToSelect)
			{
				sqlQuerySb.Append(tableName);
				sqlQuerySb.Append('.');
				sqlQuerySb.Append(propertyName);
				sqlQuerySb.Append(',');
				sqlQuerySb.AppendWindowsLine();
			}
			sqlQuerySb.AppendWindowsLine("       PP.max_generation ");
			sqlQuerySb.Append("FROM   ");
			sqlQuerySb.AppendWindowsLine(tableName);
			sqlQuerySb.AppendWindowsLine("       INNER JOIN (SELECT MAX([GENERATION]) AS max_generation, ");
			sqlQuerySb.AppendWindowsLine("                          CONFIG_ID ");
			sqlQuerySb.Append("                   FROM   ");
			sqlQuerySb.AppendWindowsLine(tableName);
			sqlQuerySb.AppendWindowsLine("                   WHERE  config_id IN (SELECT CONFIG_ID ");
			sqlQuerySb.Append("                                        FROM   ");
			sqlQuerySb.AppendWindowsLine(tableName);
			sqlQuerySb.Append("                   WHERE  ");
			// The criteria clause is emitted twice, once inside the subquery to collect config ids
			// and once in the outer WHERE to restrict returned rows; the single parameter
			// collection built from the same criteria serves both occurrences.
			sqlQuerySb.Append(itemCriteria.SqlClause);
			sqlQuerySb.Append(')');
			sqlQuerySb.AppendWindowsLine();
			sqlQuerySb.AppendWindowsLine("                   GROUP  BY CONFIG_ID) PP ");
			sqlQuerySb.Append("         ON PP.CONFIG_ID = ");
			sqlQuerySb.Append(tableName);
			sqlQuerySb.AppendWindowsLine(".CONFIG_ID ");
			sqlQuerySb.AppendWindowsLine("WHERE ");
			sqlQuerySb.Append(itemCriteria.SqlClause);

			InnovatorDBCommandParameterCollection dbParameterCollection = new InnovatorDBCommandParameterCollection(itemCriteria);
			IInnovatorDataSet versionItems = _db.InnDatabase.ExecuteSelectCommand(sqlQuerySb.ToString(), dbParameterCollection);
			// An empty result stops versioning before anything is written, reporting the item type
			// name and the criteria that failed.
			if (versionItems.Eof)
			{
				throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, itemCriteria));
			}

			// Each row becomes a ListDictionary keyed by column name; RowsNumber bounds the loop
			// and the cursor is advanced at the end of every pass.
			ListDictionary[] container = new ListDictionary[versionItems.RowsNumber];

			for (int i = 0; i < versionItems.RowsNumber; i++)
			{
				ListDictionary itemProperties = new ListDictionary();

				foreach (string propertyName in propertyNamesToSelect)
				{
					itemProperties.Add(propertyName, versionItems[propertyName]);
				}
				// Stored under its own key so InsertNewInstances can seed the generation counter
				// for each config id.
				itemProperties.Add("max_generation", versionItems["max_generation"]);
				container[i] = itemProperties;

				versionItems.MoveNext();
			}

			// For id-list criteria the rows are rearranged into request order before being
			// returned; other criteria keep database order.
			return OrderVersionItemsProperties(container, itemCriteria);
		}

		/// <summary>
		/// Collects every row id and asks for update permission on all of them in one call; what
		/// happens when permission is missing is left to IPermissions.
		/// </summary>
		private void CheckPermissions(ItemTypeInfo itemType, ListDictionary[] versionItemsProperties)
		{
			string[] itemIds = new string[versionItemsProperties.Length];
			for (int i = 0; i < versionItemsProperties.Length; i++)
			{
				ListDictionary versionItem = versionItemsProperties[i];
				itemIds[i] = Conversions.ToString(versionItem["id"]);
			}

			_permissions.CheckPermissions(itemType, itemIds, PermissionType.CanUpdate);
		}

		/// <summary>
		/// Maps each old row's lifecycle state id to the set of new ids created from rows in that
		/// state; a null state becomes the empty-string key. Example: A in S1 becomes A2, B in S1
		/// becomes B2 and C with no state becomes C2, giving {S1: {A2, B2}, "": {C2}}. Every row id
		/// must be a key of newIdByOldId.
		/// </summary>
		private static Dictionary<string, HashSet<string>> GroupNewIdsByLifeCycleState(ListDictionary[] versionItemsProperties, IDictionary<string, string> newIdByOldId)
		{
			var count = versionItemsProperties.Length;
			var result = new Dictionary<string, HashSet<string>>(count);
			for (var i = 0; i < count; i++)
			{
				var versionItem = versionItemsProperties[i];
				var stateId = versionItem["current_state"]?.ToString() ?? string.Empty;
				result.AddValueToHashSet(stateId, newIdByOldId[versionItem["id"].ToString()]);
			}

			return result;
		}

		/// <summary>
		/// Keeps only groups whose state id is non-empty and whose lifecycle state info has
		/// SetIsReleased set, and resets those new items to the start state of the default map in
		/// one action. Returns true when at least one such group existed; VersionItem then drops
		/// major_rev from the request item.
		/// </summary>
		private bool HandleLifeCycleChanges(ItemTypeInfo itemType, Dictionary<string, HashSet<string>> newIdsGroupedByState)
		{
			var resetLifecycleDefault = false;
			var groupedItemsByLifecycle = new Dictionary<Tuple<string, string>, HashSet<string>>();
			foreach (var item in newIdsGroupedByState)
			{
				var stateId = item.Key;
				if (!string.IsNullOrEmpty(stateId) && _cacheLifecycle.GetLCSInfo(stateId).SetIsReleased)
				{
					resetLifecycleDefault = true;
					// The second tuple part is always the empty string here, so groups are
					// distinguished by state id alone.
					var key = Tuple.Create(item.Key, string.Empty);
					groupedItemsByLifecycle.Add(key, item.Value);
				}
			}

			if (groupedItemsByLifecycle.Count > 0)
			{
				var resetLifecycleDefaultAction = new Aras.Server.Lifecycle.Abstractions.Internal.Reseting.ResetLifecycleDefaultImplementation(
						itemType,
						groupedItemsByLifecycle,
						ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfDefaultMap,
						false);
				_actionProcessor.Process(resetLifecycleDefaultAction);
			}

			return resetLifecycleDefault;
		}

		/// <summary>
		/// Builds an INSERT ... SELECT template that copies one existing row into a new row of the
		/// same table; the result is a composite format string whose slots are filled per row by
		/// InsertNewInstances: {0} new id parameter, {1} generation parameter, {2} major_rev
		/// parameter, {3} source id parameter, {4} is_current literal and {5} the uniqueness helper
		/// value. Ordinary columns copy themselves as [name]; release_date and effective_date are
		/// set to NULL in the new row.
		/// </summary>
		private string GenerateInsertSql(VersioningDiscipline versioningDiscipline,
			ItemTypeInfo itemTypeInfo, VersionItemOptions options,
			out bool shouldAddFunctionProtectionTokenParameter)
		{
			var tableName = _db.InnDatabase.GetTableName(itemTypeInfo);
			shouldAddFunctionProtectionTokenParameter = false;
			PropertiesList properties = itemTypeInfo.GetProperties(_cacheProperties);
			int num = properties.Count - 1;
			List<string> columns = new List<string>(num);
			List<string> values = new List<string>(num);
			for (int i = 0; i <= num; i++)
			{
				PropertyInfo prop = properties[i];
				// Any md5_ property makes the SELECT read through the token-protected function
				// rather than the plain table, and tells ExecuteInsertSql to add the function
				// protection token parameter.
				if (prop.DataType == InnovatorDataType.md5_)
				{
					shouldAddFunctionProtectionTokenParameter = true;
				}
				InnovatorDataType dataType = prop.DataType;
				// Federated and foreign_ columns are left out of both the column list and the
				// value list, so the two lists stay aligned.
				if (!prop.IsFederated && dataType != InnovatorDataType.foreign_
					&& dataType != InnovatorDataType.foreign_
					&& dataType != InnovatorDataType.foreign_)
				{
					string name = prop.Name;
					string value = "[" + name + "]";
					if (string.Equals(name, "id", StringComparison.Ordinal))
					{
						value = "{0}";
					}
					else if (string.Equals(name, "release_date", StringComparison.Ordinal)
						|| string.Equals(name, "effective_date", StringComparison.Ordinal))
					{
						value = "NULL";
					}
					else if (string.Equals(name, "generation", StringComparison.Ordinal))
					{
						value = "{1}";
					}
					else if (string.Equals(name, "locked_by_id", StringComparison.Ordinal))
					{
						// The discipline's LockNewInstanceOnVersion is the default; a non-null
						// option value overrides it. When the result is true the new row's
						// locked_by_id becomes @userID, so it starts locked by the logged-on user;
						// otherwise it is NULL.
						bool unlockNewInstanceOnVersion = versioningDiscipline.LockNewInstanceOnVersion;
						bool? lockNewInstanceOnVersion = options.LockNewInstanceOnVersion;
						if (lockNewInstanceOnVersion != null)
						{
							lockNewInstanceOnVersion = options.LockNewInstanceOnVersion;
							unlockNewInstanceOnVersion = lockNewInstanceOnVersion.Value;
						}
						value = unlockNewInstanceOnVersion ? "@userID" : "NULL";
					}
					else if (string.Equals(name, "major_rev", StringComparison.Ordinal))
					{
						value = "{2}";
					}
					else if (string.Equals(name, "is_current", StringComparison.Ordinal))
					{
						value = "{4}";
					}
					columns.Add(name);
					values.Add(value);
				}
			}
			// The uniqueness helper column is always written; InsertNewInstances fills {5} with
			// NULL for the row that becomes current and with the new id parameter for the others.
			columns.Add("ARAS:UNIQUENESS_HELPER");
			values.Add("{5}");

			// With token protection the source is read as
			// [tokenprotected].<table>(@functionProtectionToken), otherwise straight from the
			// table.
			var tokenProtectFunctionStart = shouldAddFunctionProtectionTokenParameter ? "[tokenprotected]." + tableName + "(@functionProtectionToken)" : tableName;

			// Column names are bracketed here, while value entries already carry their own
			// brackets or placeholders; the doubled braces around 3 leave a literal {3} slot for
			// the later AppendFormat call.
			string sql_insert = $@"INSERT INTO {tableName}
({string.Join(",", columns.Select(x => "[" + x + "]").ToArray())})
(
SELECT {string.Join(",", values.ToArray())}
FROM {tokenProtectFunctionStart} WHERE [ID] = {{3}}
)
";

			return sql_insert;
		}

		/// <summary>
		/// Walks the old rows that have a locked_by_id. A row locked by that same user is queued
		/// for unlock when doVersionUnlock is true; a row locked by anyone else aborts with a
		/// locked-by-someone-else error carrying the keyed names of the item and of the locking
		/// user. Queued rows are unlocked together in one call after the loop, and nothing is
		/// unlocked when the flag is false or no row qualified.
		/// </summary>
		private void UnlockVersionedItems(ItemTypeInfo itemType, ListDictionary[] versionedItemsWithProperties, bool doVersionUnlock)
		{
			List<string> idList = new List<string>(versionedItemsWithProperties.Length);
			foreach (ListDictionary versionedItemProperties in versionedItemsWithProperties)
			{
				string itemId = Conversions.ToString(versionedItemProperties["id"]);
				string lockedBy = Conversions.ToString(versionedItemProperties["locked_by_id"]);
				if (!string.IsNullOrEmpty(lockedBy))
				{
					if (_lockUnlock.IsLocked(itemType, itemId, lockedBy)) // item was locked by the user who created this new version
					{
						if (doVersionUnlock) // add to unlock
						{
							idList.Add(itemId);
						}
					}
					else if (_lockUnlock.IsLockedByAny(itemType.Id, itemId)) // item was locked by another use
					{
						// Canonical data entry for EX_ItemIsLockedBySomeOneElse
						string keyedName = Conversions.ToString(versionedItemProperties["keyed_name"]);
						UserInfo lockedByInfo = _cacheInnovatorUser.GetUser(lockedBy);
						throw ItemIsLockedBySomeoneElseException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, itemId), itemType, keyedName, lockedByInfo.KeyedName);
					}
				}
			}

			if (doVersionUnlock && idList.Count > 0)
			{
				_lockUnlock.UnlockItems(itemType, idList, null, null);
			}
		}

		/// <summary>
		/// Finds every item type that references the versioned type as a data source, and for each
		/// one the names of the referencing properties. It then gathers the items whose properties
		/// point at any of the given generations, clears their cache entries and floats them. Only
		/// the generations those items actually reference are passed on, not the whole list.
		/// </summary>
		private void FloatPropertiesAndRelationships(ItemTypeInfo typeOfVersionedItem, string[] allGenerationsIds)
		{
			var informationAboutWhereVersionedItemUsed = _cacheWhereUsedAsDataSource.GetWhereUsedAsDataSource(typeOfVersionedItem);
			var typesWhichReferenceVersionedItemType = informationAboutWhereVersionedItemUsed.ByItemTypeId;
			// Nothing references the versioned type, so no query is run.
			if (typesWhichReferenceVersionedItemType.Count == 0)
			{
				return;
			}

			foreach (var item in typesWhichReferenceVersionedItemType)
			{
				ItemTypeInfo itemTypeToFloat = _cacheItemType.GetItemType(CriteriaType.Id, item.Key);
				string[] properties = item.Value.ToArray();
				var informationAboutAffectedItems = GetInformationAboutAffectedItems(itemTypeToFloat, properties, allGenerationsIds);
				string[] idsToUpdate = informationAboutAffectedItems.Ids;
				// Types with no matching items are skipped without clearing cache or floating.
				if (idsToUpdate.Any())
				{
					_cache.ClearCachedItem(itemTypeToFloat.Name, idsToUpdate);
					string[] allGenerationIds = informationAboutAffectedItems.IdsOfReferencedGenerations;
					FloatItems(typeOfVersionedItem, itemTypeToFloat, properties, allGenerationIds, idsToUpdate);
				}
			}
		}

		/// <summary>
		/// Runs the SQL pass first and then the AML pass over the same ids; each pass asks the
		/// discipline for its own clause and may stop early on its own.
		/// </summary>
		public void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat, IList<string> propertiesToUpdate,
			IList<string> allGenerationsIds, IList<string> idsToUpdate)
		{
			FloatItemsViaSql(versionedItemType, itemTypeToFloat, propertiesToUpdate, allGenerationsIds, idsToUpdate);
			FloatItemsViaAml(versionedItemType, itemTypeToFloat, propertiesToUpdate, allGenerationsIds, idsToUpdate);
		}

		/// <summary>
		/// The CTE maps each listed generation id (old_id) to the id of the current row with the
		/// same config id (new_id). Each non-x property gets its own LEFT JOIN to the CTE under
		/// alias cte_i, so several properties float in one UPDATE, and ISNULL keeps the stored
		/// value when the property points at nothing in the CTE. Example: for properties p and q
		/// the SET list reads [p] = ISNULL(cte_0.new_id, [p]), [q] = ISNULL(cte_1.new_id, [q]).
		/// </summary>
		private void FloatItemsViaSql(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat, IList<string> propertiesToUpdate,
			IList<string> allGenerationsIds, IList<string> idsToUpdate)
		{
			var versionedTableName = _db.InnDatabase.GetTableName(versionedItemType);
			var tableName = _db.InnDatabase.GetTableName(itemTypeToFloat);
			ItemCriteria allGenerationsIdsCriteria = new ItemCriteria(_errorLookup, "t1.[ID]", allGenerationsIds);
			ItemCriteria idsToUpdateCriteria = new ItemCriteria(_errorLookup, tableName + ".[ID]", idsToUpdate);
			// The suffix makes this id-list parameter name differ from the one of
			// allGenerationsIdsCriteria, since both criteria go into the same parameter
			// collection.
			idsToUpdateCriteria.ParamName += "_idsToUpdate";

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
				{
					allGenerationsIdsCriteria,
					idsToUpdateCriteria,

					{"@is_current", InnovatorDataType.boolean_, 1},
					{"@float", InnovatorDataType.string_, "float"},
					{"@hard_float", InnovatorDataType.string_, "hard_float"},
					{"@itemtype_id", InnovatorDataType.item_, itemTypeToFloat.Id}
				};

			// The discipline supplies the extra joins and condition limiting which rows may float
			// in SQL mode; a null Clause means nothing floats this way and the method returns
			// before any change tracking, while an empty Clause means no extra condition.
			SqlFloatStatement sqlFloatStatement = _versioningDisciplineFactory.Create(itemTypeToFloat.IsVersionable, itemTypeToFloat.VersioningDisciplineType).GetSqlClauseToFloatViaSQL(
				_cacheItemType, _cacheLifecycle, _cacheRelationshipType, _db, _errorLookup, itemTypeToFloat, null, parameters, FloatMode.SQL);
			if (sqlFloatStatement.Clause == null)
			{
				return;
			}
			string commonTableExpression = GetCommonTableExpressionForFloating(FloatMode.SQL, versionedTableName, allGenerationsIdsCriteria);

			// X-properties live in separate storage tables, so they are kept out of the main
			// UPDATE and handled per storage table further down.
			List<string> updatablePropertiesNames = propertiesToUpdate.Where(propertyName => !XProperties.IsXPropertyName(propertyName)).ToList();

			StringBuilder updatableSqlBuilder = new StringBuilder(1024);
			updatableSqlBuilder.Append(commonTableExpression).Append(" UPDATE ");
			updatableSqlBuilder.AppendWindowsLine(tableName);
			updatableSqlBuilder.Append(" SET ");

			var fromParts = new List<string>(updatablePropertiesNames.Count);
			fromParts.Add(" FROM " + tableName);

			var setParts = new List<string>(updatablePropertiesNames.Count);

			int updatablePropertiesCount = updatablePropertiesNames.Count;
			for (int i = 0; i < updatablePropertiesCount; i++)
			{
				var pairAlias = "cte_" + Conversions.ToString(i);
				var propName = updatablePropertiesNames[i];
				// For relationship types, related_id floats only when the row's BEHAVIOR equals
				// the float or hard_float parameter; any other behavior keeps the current value.
				if (itemTypeToFloat.IsRelationship &&
				    string.Equals(propName, "related_id", StringComparison.Ordinal))
				{
					//check behavior
					setParts.Add($@"       [{propName}] = CASE {tableName}.[BEHAVIOR] 
WHEN @float THEN ISNULL({pairAlias}.new_id, {tableName}.[{propName}]) 
WHEN @hard_float THEN ISNULL({pairAlias}.new_id, {tableName}.[{propName}]) 
ELSE {tableName}.[{propName}]
END 
");
				}
				else
				{
					//no need to check behavior
					setParts.Add("[" + propName + "] = ISNULL(" + pairAlias + ".new_id, [" + propName + "]) ");
				}

				fromParts.Add($@"       LEFT JOIN cte AS {pairAlias}
ON {tableName}.[{propName}]= {pairAlias}.old_id ");
			}

			updatableSqlBuilder.Append(string.Join(",", setParts));
			updatableSqlBuilder.Append(string.Join("\r\n", fromParts));

			// The id filter is always applied; the discipline clause is appended with AND only
			// when it is non-empty.
			bool conditionIsUsed = sqlFloatStatement.Clause.Length > 0;
			if (!string.IsNullOrEmpty(sqlFloatStatement.Joins))
			{
				updatableSqlBuilder.Append(' ').Append(sqlFloatStatement.Joins);
			}
			updatableSqlBuilder.Append(" WHERE ");
			updatableSqlBuilder.AppendWindowsLine(idsToUpdateCriteria.SqlClause);
			if (conditionIsUsed)
			{
				updatableSqlBuilder.Append(" AND ");
				updatableSqlBuilder.Append(sqlFloatStatement.Clause);
			}

			string[] idsToUpdateArray = idsToUpdate.ToArray();

			// The before and after tracking calls bracket both the main UPDATE and the x-property
			// updates and use the same id list.
			IActionState expressionEventState = _changeTracker.BeforeAction("Update", ChangeType.Modify, itemTypeToFloat, idsToUpdateArray);
			// When every requested property is an x-property the SET list would be empty, so the
			// main UPDATE is skipped while tracking still runs.
			if (updatablePropertiesCount > 0)
			{
				_db.InnDatabase.ExecuteSQL(updatableSqlBuilder.ToString(), parameters);
			}

			if (propertiesToUpdate.Any(XProperties.IsXPropertyName))
			{
				// Allowed x-properties of the type are matched to the requested names
				// case-insensitively and grouped by StorageTable, so each storage table receives
				// exactly one UPDATE.
				var propertyListByStorageTables = _xProperties
													.GetAllowedXProperties(itemTypeToFloat.Id, false)
													.Where(xProperty => propertiesToUpdate.Contains(xProperty.Name, StringComparer.OrdinalIgnoreCase))
													.GroupBy(x => x.StorageTable);

				foreach (var propertyListByStorageTable in propertyListByStorageTables)
				{
					FloatXPropertiesInStorageTable(commonTableExpression, propertyListByStorageTable.Key, propertyListByStorageTable.ToList(),
						itemTypeToFloat, idsToUpdateCriteria, sqlFloatStatement, parameters);
				}
			}

			_changeTracker.AfterAction("Update", ChangeType.Modify, itemTypeToFloat, idsToUpdateArray, null, expressionEventState);
		}

		private void FloatXPropertiesInStorageTable(
			string cteClause,
			string storageTable,
			IList<PropertyInfo> xPropsInTable,
			ItemTypeInfo itemTypeToFloat,
			ItemCriteria idsToUpdateCriteria,
			SqlFloatStatement sqlJoinsAndCondition,
			InnovatorDBCommandParameterCollection pars)
		{
			const string xStorageTableAlias = "xp";
			var itemTableName = _db.InnDatabase.GetTableName(itemTypeToFloat);
			var setParts = new List<string>();
			var joinParts = new List<string>();

			for (var i = 0; i < xPropsInTable.Count; i++)
			{
				var xProp = xPropsInTable[i];
				var pairAlias = $"cte_{i}";

				setParts.Add($"[{xProp.Name}] = ISNULL({pairAlias}.new_id, [{xProp.Name}])");
				joinParts.Add($"LEFT JOIN cte AS {pairAlias} ON [{xProp.Name}] = {pairAlias}.old_id AND [{xProp.Name}$IS_DEFINED] > 0");
			}

			var sql = $@"
{cteClause}
UPDATE {xStorageTableAlias}.{_db.InnDatabase.QuoteName(storageTable)}
SET {string.Join(", ", setParts)}
FROM
	{xStorageTableAlias}.{_db.InnDatabase.QuoteName(storageTable)} xpv
	{string.Join(Environment.NewLine, joinParts)}
	INNER JOIN {itemTableName} ON xpv.item_id = {itemTableName}.id
	{(!string.IsNullOrEmpty(sqlJoinsAndCondition.Joins) ? sqlJoinsAndCondition.Joins : string.Empty)}
WHERE
	{idsToUpdateCriteria.SqlClause} AND xpv.itemtype_id = @itemtype_id
	{(sqlJoinsAndCondition.Clause.Length > 0 ? "AND " + sqlJoinsAndCondition.Clause : string.Empty)}";
			_db.InnDatabase.ExecuteSQL(sql, pars);
		}

		/// <summary>
		/// Rather than updating rows, selects for each row to float its id and, for every requested
		/// property, the current-generation id it should point at, with NULL where there is no
		/// match. The rows, ordered by config_id and then generation, are handed to
		/// GenerateAndExecuteAmlToFloatItems, which versions each affected item with those values.
		/// </summary>
		private void FloatItemsViaAml(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat,
			IList<string> propertiesToUpdate, IList<string> allGenerationsIds, IList<string> idsToUpdate)
		{
			var versionedTableName = _db.InnDatabase.GetTableName(versionedItemType);
			var tableName = _db.InnDatabase.GetTableName(itemTypeToFloat);
			ItemCriteria allGenerationsIdsCriteria = new ItemCriteria(_errorLookup, "t1.[ID]", allGenerationsIds);
			ItemCriteria idsToUpdateCriteria = new ItemCriteria(_errorLookup, tableName + ".[ID]", idsToUpdate);
			idsToUpdateCriteria.ParamName += "_idsToUpdate";

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
				{
					allGenerationsIdsCriteria,
					idsToUpdateCriteria,

					{"@is_current", InnovatorDataType.boolean_, 1},
					{"@float", InnovatorDataType.string_, "float"},
					{"@hard_float", InnovatorDataType.string_, "hard_float"},
					{"@itemtype_id", InnovatorDataType.item_, itemTypeToFloat.Id}
				};

			SqlFloatStatement sqlFloatStatement = _versioningDisciplineFactory.Create(itemTypeToFloat.IsVersionable, itemTypeToFloat.VersioningDisciplineType).GetSqlClauseToFloatViaSQL(
				_cacheItemType, _cacheLifecycle, _cacheRelationshipType, _db, _errorLookup, itemTypeToFloat, null, parameters, FloatMode.AML);
			if (sqlFloatStatement.Clause == null)
			{
				return;
			}
			string commonTableExpression = GetCommonTableExpressionForFloating(FloatMode.AML, versionedTableName, allGenerationsIdsCriteria);

			StringBuilder updatableSqlBuilder = new StringBuilder(1024);
			updatableSqlBuilder.Append(commonTableExpression).Append(" SELECT ");

			var fromParts = new List<string>(propertiesToUpdate.Count);

			var setParts = new List<string>(propertiesToUpdate.Count);
			// The leading id column is the value read back as "id" when each request item is
			// built.
			setParts.Add($"{tableName}.[ID]");

			var xStorageTables = new List<string>();
			List<PropertyInfo> xProperties = null;
			var xPropertyNamesToUpdate = propertiesToUpdate.Where(XProperties.IsXPropertyName).ToList();
			if (xPropertyNamesToUpdate.Count > 0)
			{
				xStorageTables = new List<string>();
				xProperties = _xProperties.GetAllowedXProperties(itemTypeToFloat.Id, false)
					.Where(xProperty => propertiesToUpdate.Contains(xProperty.Name))
					.ToList();
			}

			var propertiesCount = propertiesToUpdate.Count;
			for (int i = 0; i < propertiesCount; i++)
			{
				var pairAlias = "cte_" + Conversions.ToString(i);
				var propName = propertiesToUpdate[i];
				if (itemTypeToFloat.IsRelationship &&
				    string.Equals(propName, "related_id", StringComparison.Ordinal))
				{
					//check behavior
					setParts.Add($@"       [{propName}] = CASE {tableName}.[BEHAVIOR] 
		WHEN @float THEN ISNULL({pairAlias}.new_id,  NULL ) 
		WHEN @hard_float THEN ISNULL({pairAlias}.new_id,  NULL ) 
		ELSE  NULL 
		END 
		");
				}
				else
				{
					//no need to check behavior
					setParts.Add(pairAlias + ".new_id AS [" + propName + "]");
				}

				// X-properties join through their storage table's column and require it to be
				// defined; other properties join on the item table's own column.
				if (XProperties.IsXPropertyName(propName))
				{
					// Every requested x-property name is expected among the allowed x-properties
					// of the type; First throws otherwise.
					var xProperty = xProperties.First(xprop => xprop.Name == propName);
					if (!xStorageTables.Contains(xProperty.StorageTable))
					{
						xStorageTables.Add(xProperty.StorageTable);
					}

					fromParts.Add($@"       LEFT JOIN cte AS {pairAlias}
		ON {xProperty.StorageTable}.[{propName}]= {pairAlias}.old_id AND {xProperty.StorageTable}.[{propName}$IS_DEFINED] > 0");
				}
				else
				{
					fromParts.Add($@"       LEFT JOIN cte AS {pairAlias}
		ON {tableName}.[{propName}]= {pairAlias}.old_id ");
				}
			}

			updatableSqlBuilder.Append(string.Join(",", setParts));
			updatableSqlBuilder.AppendWindowsLine(" FROM " + tableName);

			// The value join for each distinct storage table is written before the CTE joins,
			// because those joins refer to the storage table by its own name.
			if (xPropertyNamesToUpdate.Count > 0)
			{
				updatableSqlBuilder.AppendWindowsLine();
				foreach (string xStorageTableName in xStorageTables)
				{
					updatableSqlBuilder.AppendWindowsLine(
						XProperties.GetXPropertyValuesJoinClause(
							itemTypeToFloat.InstanceData, xStorageTableName, xStorageTableName, null, true,
							"@itemtype_id", _db.InnDatabase));
				}
			}

			updatableSqlBuilder.Append(string.Join("\r\n", fromParts));

			bool conditionIsUsed = sqlFloatStatement.Clause.Length > 0;
			if (!string.IsNullOrEmpty(sqlFloatStatement.Joins))
			{
				updatableSqlBuilder.Append(' ').Append(sqlFloatStatement.Joins);
			}
			updatableSqlBuilder.Append(" WHERE ");
			updatableSqlBuilder.AppendWindowsLine(idsToUpdateCriteria.SqlClause);
			if (conditionIsUsed)
			{
				updatableSqlBuilder.Append(" AND ");
				updatableSqlBuilder.Append(sqlFloatStatement.Clause);
			}
			// Ordering by config_id and then generation makes older generations of a config be
			// processed before newer ones.
			updatableSqlBuilder.Append(" ORDER BY ");
			updatableSqlBuilder.Append(tableName);
			updatableSqlBuilder.Append(".config_id, ");
			updatableSqlBuilder.Append(tableName);
			updatableSqlBuilder.Append(".generation");

			var dataSet = _db.InnDatabase.ExecuteSelectCommand(updatableSqlBuilder.ToString(), parameters);

			GenerateAndExecuteAmlToFloatItems(itemTypeToFloat, dataSet, propertiesToUpdate);
		}

		/// <summary>
		/// Pairs each generation id matched by the criteria (t1) with the current row of the same
		/// config (t2). In AML mode the condition t1.[ID] &lt;&gt; t2.[ID] also removes rows where
		/// t2 is NULL, since a comparison with NULL is not true. Example: config C with generations
		/// G1 and G2, G2 current, and criteria {G1, G2}: SQL mode yields (G1, G2) and (G2, G2),
		/// while AML mode yields only (G1, G2).
		/// </summary>
		private string GetCommonTableExpressionForFloating(FloatMode mode, string versionedTableName, ItemCriteria criteria)
		{
			return $@"
WITH cte(old_id, new_id) AS (
	SELECT t1.[ID], t2.[ID]
	FROM {versionedTableName} AS t1
	LEFT JOIN {versionedTableName} AS t2
		ON t1.[CONFIG_ID] = t2.[CONFIG_ID]
		AND t2.[IS_CURRENT] = @is_current
	WHERE {(mode == FloatMode.AML ? "t1.[ID] <> t2.[ID] AND " : string.Empty)}
		{criteria.SqlClause}
)
";
		}

		/// <summary>
		/// Builds one request item per result row, with type, id and doGetItem="0", and copies
		/// every non-empty property value onto it. X-properties also get set="value". A row whose
		/// values are all empty is skipped, since nothing points at an older generation. Each
		/// remaining item is versioned with permissions ignored, and the first fault in a result
		/// throws, ending the loop.
		/// </summary>
		private void GenerateAndExecuteAmlToFloatItems(ItemTypeInfo itemTypeToFloat, IInnovatorDataSet rs, IList<string> propertiesToUpdate)
		{
			if (rs == null || rs.Eof)
			{
				return;
			}

			// One options instance is reused for every row, and each VersionItem call also writes
			// AllowUpdateWithoutLock into it.
			var options = new VersionItemOptions
			{
				IgnorePermissions = true
			};

			while (!rs.Eof)
			{
				XmlDocument requestDom = BaseXml.CreateNewXMLDocument("<Item />");
				XmlDocument resultDom = BaseXml.CreateNewXMLDocument();

				XmlElement requestElem = requestDom.DocumentElement;
				requestElem.SetAttribute("type", itemTypeToFloat.Name);
				requestElem.SetAttribute("id", rs.GetValue<string>("id"));
				requestElem.SetAttribute("doGetItem", "0");

				var hasPropToUpdate = false;
				for (int i = 0; i < propertiesToUpdate.Count; i++)
				{
					var propName = propertiesToUpdate[i];
					var val = rs[propName]?.ToString();
					if (!string.IsNullOrEmpty(val))
					{
						XmlItem.SetItemProperty(requestElem, propName, val);
						if (XProperties.IsXPropertyName(propName))
						{
							XmlItem.SetItemPropertyAttribute(requestElem, propName, "set", "value");
						}

						hasPropToUpdate = true;
					}
				}

				if (hasPropToUpdate)
				{
					VersionItem(requestDom, options, resultDom, null);
					if (Soap.HasAnyFault(resultDom))
					{
						throw new InnovatorServerException(resultDom);
					}
				}

				rs.MoveNext();
			}
		}

		private InformationAboutAffectedItems GetInformationAboutAffectedItems(ItemTypeInfo itemType, string[] properties,
			IList<string> generationIDs)
		{
			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
			{
				{ "@idlist", InnovatorDataType.text_, string.Join(",", generationIDs)},
				{ "@is_current", InnovatorDataType.boolean_, "1"},
				{"@itemtype_id", InnovatorDataType.item_, itemType.Id}
			};
			var queryTemplate = GetQueryTemplateForInformationAboutAffectedItems(itemType);
			var xPropertyQueryTemplate = GetQueryXPropertyTemplateForInformationAboutAffectedItems(itemType);
			var xProperties = _xProperties.GetAllowedXProperties(itemType.Id, false);
			var dataSetsCollection = new Dictionary<string, InnovatorDataSet>();
			foreach (string propertyName in properties)
			{
				string sql;
				if (XProperties.IsXPropertyName(propertyName))
				{
					var xProperty = xProperties.First(xprop => xprop.Name == propertyName);
					sql = string.Format(CultureInfo.InvariantCulture, xPropertyQueryTemplate, xProperty.Name, xProperty.StorageTable);
				}
				else
				{
					sql = string.Format(CultureInfo.InvariantCulture, queryTemplate, propertyName);
				}

				var idSet = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);

				dataSetsCollection.Add(propertyName, idSet);
			}
			return new InformationAboutAffectedItems(dataSetsCollection);
		}

		/// <summary>
		/// Returns a query template in which {0} is left for the property name, which is why the
		/// braces are doubled in the interpolation. Example: InstanceData X gives SELECT
		/// X_ALIAS.id, X_ALIAS.[{0}] AS propertyId FROM &lt;table&gt; AS X_ALIAS. When
		/// ItemsAffectedByFloating equals its default value, only current items are matched, and
		/// for relationships only those whose chain of source items is current; otherwise every
		/// generation can match.
		/// </summary>
		private string GetQueryTemplateForInformationAboutAffectedItems(ItemTypeInfo itemType)
		{
			string itemAlias = itemType.InstanceData + "_ALIAS";
			string query = $" SELECT {itemAlias}.id, {itemAlias}.[{{0}}] AS propertyId\r\nFROM {_db.InnDatabase.GetTableName(itemType)} AS {itemAlias}";
			if (itemType.ItemsAffectedByFloating == default(ItemsAffectedByFloating))
			{
				query = AppendJoinsToCurrentSourceItems(itemType, query);
			}

			query += $"\r\nWHERE {itemAlias}.[{{0}}] IN (SELECT id FROM GenerateTableOfIDs(@idlist))";
			if (itemType.ItemsAffectedByFloating == default(ItemsAffectedByFloating))
			{
				query = query + " AND " + itemAlias + ".is_current=@is_current";
			}
			return query;
		}

		/// <summary>
		/// Same as the plain template, except that {1} stands for the storage table and {1}_ALIAS
		/// for its alias, joined through GetXPropertyValuesJoinClause, and a value only counts when
		/// its $IS_DEFINED column is above zero.
		/// </summary>
		private string GetQueryXPropertyTemplateForInformationAboutAffectedItems(ItemTypeInfo itemType)
		{
			string itemAlias = itemType.InstanceData + "_ALIAS";
			string xPropertyAlias = "{1}_ALIAS";
			string query = $" SELECT {itemAlias}.id, {xPropertyAlias}.[{{0}}] AS propertyId\r\nFROM {_db.InnDatabase.GetTableName(itemType)} AS {itemAlias}\r\n"
				+ XProperties.GetXPropertyValuesJoinClause(itemAlias, xPropertyAlias, "{1}", null, true, "@itemtype_id", _db.InnDatabase);
			if (itemType.ItemsAffectedByFloating == default(ItemsAffectedByFloating))
			{
				query = AppendJoinsToCurrentSourceItems(itemType, query);
			}

			query += $"\r\nWHERE\r\n\t{xPropertyAlias}.[{{0}}] IN (SELECT id FROM GenerateTableOfIDs(@idlist))\r\n\tAND {xPropertyAlias}.[{{0}}$IS_DEFINED] > 0";
			if (itemType.ItemsAffectedByFloating == default(ItemsAffectedByFloating))
			{
				query = query + " AND " + itemAlias + ".is_current=@is_current";
			}
			return query;
		}

		/// <summary>
		/// Walks up the relationship chain, adding for each relationship type an inner join to its
		/// source type's table on source_id, with the source row required to be current, until a
		/// non-relationship type is reached. Example: relationship R whose source S is itself a
		/// relationship on T produces a join on S_ALIAS.id = R_ALIAS.source_id and then on
		/// T_ALIAS.id = S_ALIAS.source_id.
		/// </summary>
		private string AppendJoinsToCurrentSourceItems(ItemTypeInfo itemType, string query)
		{
			ItemTypeInfo relationshipItemType = itemType;
			while (relationshipItemType.IsRelationship)
			{
				RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, relationshipItemType.Id);
				ItemTypeInfo sourceItemType = _cacheItemType.GetItemType(CriteriaType.Id, relTypeInfo.SourceId);
				string sourceAlias = sourceItemType.InstanceData + "_ALIAS";
				string relationshipAlias = relationshipItemType.InstanceData + "_ALIAS";
				query = query + "\r\n" + string.Format(CultureInfo.InvariantCulture,
					"INNER JOIN {0} AS {1} ON {1}.id = {2}.source_id AND {1}.is_current = {3}",
					_db.InnDatabase.GetTableName(sourceItemType), sourceAlias, relationshipAlias, "@is_current");
				relationshipItemType = sourceItemType;
			}
			return query;
		}

		/// <summary>
		/// Copies the current relationships of every old item onto its new item and returns a map
		/// from old relationship id to new relationship id, or null when the type has no
		/// relationship types or no current relationships. One UNION ALL query finds the
		/// relationships and tags each row with its relationship type's index. Rows are grouped by
		/// source id and type, each group is copied through CopyItem2Internal under the new source
		/// id, and then behaviors are adjusted and references are pointed at current generations.
		/// </summary>
		private Dictionary<string, string> CloneRelatedRelationships(
			ItemTypeInfo itemType,
			ListDictionary[] versionItems,
			Dictionary<string, string> newIdByOldId,
			VersionItemOptions options)
		{
			List<RelationshipTypeInfo> relTypesOfItem = _cacheRelationshipType.GetRelTypesList(itemType.Id, true);
			if (relTypesOfItem.Count == 0)
			{
				return null;
			}

			string[] versionItemIds = new string[versionItems.Length];
			for (int i = 0; i < versionItems.Length; i++)
			{
				ListDictionary versionItem = versionItems[i];
				versionItemIds[i] = Conversions.ToString(versionItem["id"]);
			}

			// The same source-id criteria and its parameters are shared by every UNION branch.
			var sourceIdFilterCriteria = new ItemCriteria(_errorLookup, "[SOURCE_ID]", versionItemIds);

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection(sourceIdFilterCriteria);

			var sqlArray = new string[relTypesOfItem.Count];
			for (int i = 0; i < relTypesOfItem.Count; i++)
			{
				RelationshipTypeInfo relType = relTypesOfItem[i];
				// Each branch selects its own index as a unique string parameter, for example "0",
				// "1" and "2" for three relationship types; the value is read back from column 2
				// to find the relationship type of a row.
				var relTypeExpr = parameters.AddUnique("i", InnovatorDataType.string_, Conversions.ToString(i));

				string sql = $@"
SELECT [ID], 
[SOURCE_ID], 
{relTypeExpr}
FROM   {_db.InnDatabase.GetTableName(relType)}
WHERE  [IS_CURRENT] = @true 
AND {sourceIdFilterCriteria.SqlClause}";

				sqlArray[i] = sql;
			}
			// Added after the loop but before execution; every branch references @true.
			parameters.Add("@true", InnovatorDataType.boolean_, "1");
			var joinedSql = string.Join(" UNION ALL ", sqlArray);

			IInnovatorDataSet relshipSourceIdsDataSet = _db.InnDatabase.ExecuteSelectCommand(joinedSql, parameters);

			if (relshipSourceIdsDataSet.Eof)
			{
				return null;
			}

			var resultMap = new Dictionary<RelationshipTypeInfo, Dictionary<string, string>>(relshipSourceIdsDataSet.RowsNumber);
			var sourceItemIdsFlat = new Dictionary<string, string>(relshipSourceIdsDataSet.RowsNumber);
			// Nested as source id, then relationship type index, then relationship ids, so each
			// copy call handles one type for one source item.
			var sourceItemIdsTree = new Dictionary<string, Dictionary<int, List<string>>>();
			while (!relshipSourceIdsDataSet.Eof)
			{
				var srcId = relshipSourceIdsDataSet.GetValue<string>("source_id");
				var relshipId = relshipSourceIdsDataSet.GetValue<string>("id");
				var i = Conversions.ToInteger(relshipSourceIdsDataSet[2]);

				if (!sourceItemIdsTree.TryGetValue(srcId, out var idsByIndex))
				{
					idsByIndex = new Dictionary<int, List<string>>();
					sourceItemIdsTree[srcId] = idsByIndex;
				}

				if (!idsByIndex.TryGetValue(i, out var relshipIds))
				{
					relshipIds = new List<string>();
					idsByIndex[i] = relshipIds;
				}

				relshipIds.Add(relshipId);
				relshipSourceIdsDataSet.MoveNext();
			}

			foreach (var sourceItemAndRelshipIds in sourceItemIdsTree)
			{
				foreach (var srcItemId in sourceItemAndRelshipIds.Value)
				{
					int index = srcItemId.Key;
					var relshipIds = srcItemId.Value;
					// Every source id returned came from the keys of newIdByOldId through the
					// filter criteria, so the lookup has a matching entry.
					var newSourceItemId = newIdByOldId[sourceItemAndRelshipIds.Key];

					XmlDocument relshipExportDom = BaseXml.CreateNewXMLDocument();
					// The copy keeps new config ids, does not copy related items, attaches copies
					// to the new source item and is marked as versioning; the permission setting
					// is taken from the caller's options.
					CopyItemOptions relshipExportOptions = new CopyItemOptions
					{
						CopyConfigId = false,
						PredefinedSourceId = newSourceItemId,
						CopyRelatedItem = false,
						RootItemOriginalId = sourceItemAndRelshipIds.Key,
						RootItemCopiedAs = new CopiedItemInfo(newSourceItemId, itemType),
						IsVersioning = true,
						IgnorePermissions = options.IgnorePermissions
					};

					var relType = relTypesOfItem[index];
					var innerXMLSB = new StringBuilder();
					innerXMLSB.AppendFormat(CultureInfo.InvariantCulture, "<Item type='{0}' idlist='{1}' do_lock='0' doGetItem='0' parent_type_name='{2}'><source_id>{3}</source_id>",
							   relType.Name, string.Join(",", relshipIds), itemType.Name, sourceItemAndRelshipIds.Key);

					// A source_type element is only written when the relationship type has no
					// SourceId of its own.
					if (string.IsNullOrEmpty(relType.SourceId))
					{
						innerXMLSB.AppendFormat(CultureInfo.InvariantCulture, "<source_type>{0}</source_type>", itemType.Id);
					}
					innerXMLSB.Append("</Item>");
					relshipExportDom.LoadXml(innerXMLSB.ToString());

					XmlDocument copyResultDom = BaseXml.CreateNewXMLDocument();
					CopiedItemsList copiedRelsList = new CopiedItemsList();
					_exportImport.CopyItem2Internal(relshipExportDom, relshipExportOptions, copiedRelsList, copyResultDom);
					if (Soap.HasAnyFault(copyResultDom))
					{
						throw new InnovatorServerException(copyResultDom);
					}

					// Only copied entries whose item type is a relationship are recorded; other
					// copied items are ignored.
					foreach (var kv in copiedRelsList)
					{
						var relshipItemType = kv.Value.ItemType;
						if (relshipItemType.IsRelationship)
						{
							var relType2 = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, relshipItemType.Id);

							// Looked up by Id rather than object reference, so separate
							// RelationshipTypeInfo instances with the same id share one map.
							var relTypeEntry = resultMap.Keys.FirstOrDefault(item => item.Id == relType2.Id);
							Dictionary<string, string> relTypeMap;
							if (relTypeEntry == null)
							{
								relTypeMap = new Dictionary<string, string>();
								resultMap.Add(relType2, relTypeMap);
							}
							else
							{
								relTypeMap = resultMap[relTypeEntry];
							}

							// Each old relationship id is expected once across all copies; Add
							// throws on a repeat.
							relTypeMap.Add(kv.Key, kv.Value.NewId);
							sourceItemIdsFlat.Add(kv.Key, kv.Value.NewId);
						}
					}
				}
			}

			// Old relationships of non-versionable relationship types are pinned to hard_fixed,
			// and every new relationship gets its type's default behavior.
			foreach (var actionsByRelType in resultMap)
			{
				var relTypeInfo = actionsByRelType.Key;
				var oldRelshipIdNewRelshipId = actionsByRelType.Value;

				var relshipType = _cacheItemType.GetItemType(CriteriaType.Id, relTypeInfo.RelationshipId);
				if (!relshipType.IsVersionable)
				{
					SetHardFixedBehaviorForOldRelationshipsAfterCopy(relTypeInfo, oldRelshipIdNewRelshipId);
				}
				SetDefaultBehaviorForNewRelationships(relTypeInfo, oldRelshipIdNewRelshipId);
			}

			// Runs for every relationship type of the item, including types with no copied rows,
			// over all new source ids.
			for (var i = 0; i < relTypesOfItem.Count; i++)
			{
				var relTypeInfo = relTypesOfItem[i];
				UpdateRelationshipToPointToIsCurrentAfterCopy(relTypeInfo, newIdByOldId.Values.ToArray());
			}
			return sourceItemIdsFlat;
		}

		/// <summary>
		/// Only old rows get their cache cleared, since their behavior changed after they may have
		/// been cached.
		/// </summary>
		private void SetHardFixedBehaviorForOldRelationshipsAfterCopy(RelationshipTypeInfo relTypeInfo, Dictionary<string, string> oldRelshipIdNewRelshipId)
		{
			UpdateRelationshipsBehavior(relTypeInfo, oldRelshipIdNewRelshipId.Keys.ToArray(), "hard_fixed", true);
		}

		private void SetDefaultBehaviorForNewRelationships(RelationshipTypeInfo relTypeInfo, Dictionary<string, string> oldRelshipIdNewRelshipId)
		{
			UpdateRelationshipsBehavior(relTypeInfo, oldRelshipIdNewRelshipId.Values.ToArray(), relTypeInfo.Behavior, false);
		}

		/// <summary>
		/// One parameterised UPDATE sets BEHAVIOR for every listed id, using a FORCESEEK table
		/// hint; the cache for those ids is cleared only when requested.
		/// </summary>
		private void UpdateRelationshipsBehavior(RelationshipTypeInfo relTypeInfo, string[] idlist, string behavior, bool doClearCache)
		{
			string relshipTableName = _db.InnDatabase.GetTableName(relTypeInfo);

			ItemCriteria idlistCriteria = new ItemCriteria(_errorLookup, "[ID]", idlist);

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add(idlistCriteria);
			parameters.Add("@behavior", InnovatorDataType.string_, behavior);

			string sql = $@"UPDATE {relshipTableName}
SET    [BEHAVIOR] = @behavior 
FROM {relshipTableName} WITH (FORCESEEK)
WHERE  {idlistCriteria.SqlClause}";

			_db.InnDatabase.ExecuteSQL(sql, parameters);

			if (doClearCache)
			{
				_cache.ClearCachedItem(relTypeInfo.Name, idlist);
			}
		}

		/// <summary>
		/// Returns early when the relationship type has no related type or that type is not
		/// versionable. First it selects the ids of current relationships of the new source items
		/// whose behavior is neither fixed nor hard_fixed, for change tracking, and stops if there
		/// are none. It then reuses the same filter to move related_id from the related row r$ to
		/// the current row r2$ of the same config; for example, a relationship pointing at
		/// generation G1 of config C, whose current row is G3, ends up pointing at G3.
		/// </summary>
		private void UpdateRelationshipToPointToIsCurrentAfterCopy(RelationshipTypeInfo relTypeInfo, string[] sourceItemsNewIds)
		{
			if (string.IsNullOrEmpty(relTypeInfo.RelatedId) || !_cacheItemType.GetItemType(CriteriaType.Id, relTypeInfo.RelatedId).IsVersionable)
			{
				return;
			}

			string sourceTableNameInDB = _db.InnDatabase.GetTableName(relTypeInfo);
			string relatedItemTableNameInDB = _db.InnDatabase.GetTableName(relTypeInfo.RelatedInstanceData);
			var sourceItemsNewIdsCriteria = new ItemCriteria(_errorLookup, sourceTableNameInDB + ".[SOURCE_ID]", sourceItemsNewIds);

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
			{
				sourceItemsNewIdsCriteria,
				{"@is_current", InnovatorDataType.boolean_, "1"},
				{"@fixed", InnovatorDataType.string_, "fixed"},
				{"@hard_fixed", InnovatorDataType.string_, "hard_fixed"}
			};

			string sqlToGetRelshipIds = "SELECT id FROM " + sourceTableNameInDB + " ";
			string relshipFilter = $@"WHERE  {sourceTableNameInDB}.behavior <> @fixed 
AND {sourceTableNameInDB}.behavior <> @hard_fixed 
AND {sourceTableNameInDB}.is_current = @is_current 
AND {sourceItemsNewIdsCriteria.SqlClause}";
			sqlToGetRelshipIds += relshipFilter;
			// get relationship ids
			string[] idlist;
			using (InnovatorDataSet idSet = _db.InnDatabase.ExecuteSelectCommand(sqlToGetRelshipIds, parameters))
			{
				idlist = idSet.Enumerate().Select(s => (string)s["id"]).ToArray();
				if (!idlist.Any())
				{
					return;
				}
			}

			// update
			string sqlForUpdate = $@"UPDATE {sourceTableNameInDB}
SET    related_id = r2$.id 
FROM   {sourceTableNameInDB}
INNER JOIN {relatedItemTableNameInDB} r$ 
ON {sourceTableNameInDB}.related_id = r$.id 
INNER JOIN {relatedItemTableNameInDB} r2$ 
ON r$.config_id = r2$.config_id 
AND r2$.is_current = @is_current 
";
			sqlForUpdate += relshipFilter;

			var relTypeId = relTypeInfo.RelationshipId;
			ItemTypeInfo relType = _cacheItemType.GetItemType(CriteriaType.Id, relTypeId);
			IActionState expressionEventState = _changeTracker.BeforeAction("Update", ChangeType.Modify, relType, idlist);
			_db.InnDatabase.ExecuteSQL(sqlForUpdate, parameters);
			_changeTracker.AfterAction("Update", ChangeType.Modify, relType, idlist, null, expressionEventState);
		}

		private IEnumerable<string> GetNamesOfFileProperties(ItemTypeInfo itemType)
		{
			// Deferred query; only non-system file properties are returned, and the list is
			// evaluated when GetItemsToVersion adds it to its column list.
			IEnumerable<string> propertyNamesToSelect = from propertyInfo in itemType.GetPropertiesOfTypeFile(_cacheProperties) where !propertyInfo.IsSystem select propertyInfo.Name;
			return propertyNamesToSelect;
		}

		/// <summary>
		/// Assigns a fresh id to every old row id; a repeated old id would keep only its last new
		/// id, and EnsureNoRepeatedIds rejects repeats in id lists beforehand.
		/// </summary>
		private Dictionary<string, string> GenerateNewIds(ListDictionary[] versionItemsProperties)
		{
			var idsCollection = new Dictionary<string, string>(versionItemsProperties.Length);
			foreach (var versionItem in versionItemsProperties)
			{
				//DB id is a string.
				var oldId = Conversions.ToString(versionItem["id"]);
				var newId = _guid.NewId();
				// keep track of original and new ids
				idsCollection[oldId] = newId;
			}

			return idsCollection;
		}

		private void InsertNewInstances(VersioningDiscipline versioningDiscipline, ItemTypeInfo itemType,
			ListDictionary[] versionItemsProperties, Dictionary<string, string> newIdByOldId, VersionItemOptions options)
		{
			var insertSqlBlock = new StringBuilder();
			var tableName = _db.InnDatabase.GetTableName(itemType);
			string sqlInsert = GenerateInsertSql(versioningDiscipline, itemType, options, out var shouldAddFunctionProtectionTokenParameter);

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
			var maxGenerationByConfigID = new Dictionary<string, int>(versionItemsProperties.Length);
			var innovatorDatabase = _db.InnDatabase;
			var makeNonCurrent = new HashSet<string>();
			var encounteredConfigIds = new HashSet<string>();
			// Walking backwards, the first row met for each config id stays current and every
			// earlier row of that config is marked non-current. Example: rows [A(c1), B(c1),
			// C(c2)] leave B and C current and make A non-current, so the last listed id of each
			// config becomes current.
			for (var i = versionItemsProperties.Length - 1; i >= 0; i--)
			{
				var properties = versionItemsProperties[i];

				var configId = properties["config_id"].ToString();
				var sourceId = properties["id"].ToString();

				if (encounteredConfigIds.Contains(configId))
				{
					makeNonCurrent.Add(sourceId);
				}
				else
				{
					encounteredConfigIds.Add(configId);
				}
			}

			for (int i = 0; i < versionItemsProperties.Length; i++)
			{
				var versionItem = versionItemsProperties[i];
				var itemID = Conversions.ToString(versionItem["id"]);
				var newId = newIdByOldId[itemID];
				var configID = Conversions.ToString(versionItem["config_id"]);
				var majorRev = Conversions.ToString(versionItem["major_rev"]);
				var currentState = Conversions.ToString(versionItem["current_state"]);

				//name of parameter that will contain original ID of the item , @id0,@id1,...
				string idParamName = innovatorDatabase.GetUniqueParameterName(tableName, "id", parameters);
				//Name of parameter that will contain new id, @new_id0,@new_id1,...
				string newIdParamName = innovatorDatabase.GetUniqueParameterName(tableName, "new_id", parameters);
				string majorRevParamName = innovatorDatabase.GetUniqueParameterName(tableName, "major_rev", parameters);
				//name of parameter that will provide value for "generation" column in new version, @generation0,@generation1,...
				string itemGenerationParamName = innovatorDatabase.GetUniqueParameterName(tableName, "generation", parameters);
				// A non-current new row stores its own new id in the uniqueness helper and a
				// current one stores NULL, matching what ResetIsCurrentFlag and
				// SetCurrentFlagForLastGeneration write.
				var makeCurrent = !makeNonCurrent.Contains(itemID);
				var is_current = makeCurrent ? "1" : "0";
				var replaces_id = makeCurrent ? "NULL" : newIdParamName;

				// The first row of a config starts from max_generation + 1 and later rows of the
				// same config keep counting up. Example: max_generation 3 with rows A and B of
				// config c1 gives A generation 4 and B generation 5.
				int maxGeneration;
				if (!maxGenerationByConfigID.TryGetValue(configID, out maxGeneration))
				{
					maxGeneration = Conversions.ToInteger(versionItem["max_generation"]);
				}
				maxGeneration = maxGeneration + 1;
				maxGenerationByConfigID[configID] = maxGeneration;

				// The revision advances only when the item type has a revision sequence and the
				// old row's state is a released state; otherwise major_rev is copied unchanged.
				if (!string.IsNullOrEmpty(currentState) && !string.IsNullOrEmpty(itemType.Revisions))
				{
					var stateInfo = _cacheLifecycle.GetLCSInfo(currentState);
					if (stateInfo != null && stateInfo.SetIsReleased)
					{
						majorRev = _revisions.GetNextRevision(itemType, majorRev);
					}
				}
				parameters.Add(idParamName, InnovatorDataType.item_, itemID);
				parameters.Add(newIdParamName, InnovatorDataType.item_, newId);
				parameters.Add(itemGenerationParamName, InnovatorDataType.integer_, maxGeneration);
				parameters.Add(majorRevParamName, InnovatorDataType.string_, majorRev);

				var insertArgs = new List<string>();
				insertArgs.Add(newIdParamName);
				insertArgs.Add(itemGenerationParamName);
				insertArgs.Add(majorRevParamName);
				insertArgs.Add(idParamName);

				insertArgs.Add(is_current);
				insertArgs.Add(replaces_id);

				// AppendFormat drops parameter names into the template; the is_current value is
				// written as a literal 1 or 0 rather than a parameter.
				insertSqlBlock.AppendFormat(CultureInfo.InvariantCulture, sqlInsert, insertArgs.ToArray());

				// Each row adds four parameters, so a batch is sent once 376 rows have been
				// collected (1,504 parameters), and whatever remains is sent at the last row; the
				// buffer and parameters are then cleared for the next batch.
				bool isLastItemOfAffectedSkipped = (i == versionItemsProperties.Length - 1) && parameters.Count > 0;
				// Maximum number of parameters is 2,100. (for @id0,... , @db_null0 + 1 for @id in GetItems + 3 for @userID,@db_null,@functionProtectionToken)
				if (parameters.Count > 1500 || isLastItemOfAffectedSkipped)
				{
					ExecuteInsertSql(insertSqlBlock, parameters, shouldAddFunctionProtectionTokenParameter);
					insertSqlBlock = new StringBuilder();
					parameters.Clear();
				}
			}
		}

		/// <summary>
		/// Adds the parameters shared by every statement in the batch; they are added again for
		/// each batch because the collection is cleared after every execution.
		/// </summary>
		private void ExecuteInsertSql(StringBuilder insertSqlsSb, InnovatorDBCommandParameterCollection pars, bool shouldAddFunctionProtectionTokenParameter)
		{
			if (shouldAddFunctionProtectionTokenParameter)
			{
				pars.Add("@functionProtectionToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken);
			}
			pars.Add("@db_null", InnovatorDataType.undefined, System.DBNull.Value);
			pars.Add("@userID", InnovatorDataType.item_, _logonUserInfo.ArasUserId);
			_db.InnDatabase.ExecuteSQL(insertSqlsSb.ToString(), pars);
		}

		/// <summary>
		/// Matching is case-insensitive and scans all rows for each requested id. Example: request
		/// "B,A" with rows [A, B] returns [B, A].
		/// </summary>
		private static ListDictionary[] OrderVersionItemsProperties(ListDictionary[] container, ItemCriteria itemCriteria)
		{
			if (itemCriteria.CriteriaType != ItemCriteriaType.Idlist)
			{
				return container;
			}

			// Rows come back from SQL in no fixed order, so they are rearranged to follow the
			// request's id order. InsertNewInstances relies on this order when it chooses which
			// row per config_id stays current. Any id with no matching row is left out of the
			// result.
			var idlist = itemCriteria.ParamValue.Split(',');
			var result = new ListDictionary[idlist.Length];
			for (var i = 0; i < idlist.Length; ++i)
			{
				var id = idlist[i];
				for (var j = 0; j < container.Length; ++j)
				{
					var item = container[j];
					if (string.Equals(id, Conversions.ToString(item["id"]), StringComparison.OrdinalIgnoreCase))
					{
						result[i] = item;
						break;
					}
				}
			}
			return result.Where(r => r != null).ToArray();
		}

		/// <summary>
		/// Versions with default options, using the ids found in the request item itself.
		/// </summary>
		public void VersionItem(XmlDocument itemDom, XmlDocument responseDom)
		{
			VersionItem(itemDom, new VersionItemOptions(), responseDom, null, null);
		}

		/// <summary>
		/// Splits on commas and compares case-insensitively, so "a1,A1" throws
		/// NotSupportedException; whitespace is not trimmed.
		/// </summary>
		static void EnsureNoRepeatedIds(string idList)
		{
			var ids = idList.Split(',');

			if (ids.Length == 0)
				return;

			var seenIds = new HashSet<string>(ids.Length, StringComparer.OrdinalIgnoreCase);

			foreach (var id in ids)
			{
				if (!seenIds.Add(id))
				{
					throw new NotSupportedException("Repeated ids are not supported.");
				}
			}
		}

		/// <summary>
		/// Two checks in order: the item type must be versionable, and then the discipline must
		/// accept the version aspect info of every row. When the caller supplies no info it is read
		/// lazily from the database, so that query, including its not-found error, runs while
		/// AreAllowedForVersion enumerates it.
		/// </summary>
		private void EnsureAllowedForVersion(VersioningDiscipline versioningDiscipline,
			ItemTypeInfo itemType, ItemCriteria itemCriteria, UpdatedItemInfoFromDb[] itemsInfoFromDb = null)
		{
			if (!itemType.IsVersionable)
			{
				// Canonical data entry for EX_ItemTypeNotVersionable
				throw ServerExceptionFactory.Create(_errorLookup, typeof(ItemTypeNotVersionableException));
			}

			var queryVersionAspectInfo = itemsInfoFromDb?.Select(itInfo => itInfo.doVersionAspect) ?? GetDoVersionAspectInfo(versioningDiscipline, itemType, itemCriteria);
			if (!versioningDiscipline.AreAllowedForVersion(queryVersionAspectInfo))
			{
				//Canonical data entry for EX_ItemNotAllowedForVersion
				throw new ItemNotAllowedForVersionException("Item(s) is(are) not allowed for version");
			}
		}

		public void VersionItem(XmlDocument itemDom, VersionItemOptions options, XmlDocument responseDom
			, string[] idsToProcess = null, UpdatedItemInfoFromDb[] itemsInfo = null)
		{
			XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);

			ItemTypeInfo itemType = _cacheItemType.GetItemType(item);

			// Explicit ids take precedence over whatever criteria the request item carries.
			ItemCriteria itemCriteria = idsToProcess != null ? new ItemCriteria(_errorLookup, idsToProcess) : new ItemCriteria(_errorLookup, item);

			if (itemCriteria.CriteriaType == ItemCriteriaType.Idlist)
			{
				EnsureNoRepeatedIds(itemCriteria.ParamValue);
			}

			var versioningDiscipline = _versioningDisciplineFactory.Create(itemType.IsVersionable, itemType.VersioningDisciplineType);
			EnsureAllowedForVersion(versioningDiscipline, itemType, itemCriteria, itemsInfo);

			// Restored because reading version aspect info from the database rewrites ColumnName
			// to the i alias, which the following queries do not use.
			itemCriteria.ColumnName = "[ID]";
			ListDictionary[] versionedItemsWithProperties = GetItemsToVersion(itemType, itemCriteria);
			if (!options.IgnorePermissions)
			{
				CheckPermissions(itemType, versionedItemsWithProperties);
			}

			// The caller's options object is changed here and later read by the discipline's
			// closing update.
			options.AllowUpdateWithoutLock = versioningDiscipline.AllowUpdateWithoutLock;

			// Taken before any insert, so it lists only generations that already existed; those
			// ids later act as the old ids when floating.
			var allGenerations = GetAllGenerationsInfo(itemType, itemCriteria);
			var currentGenerationsIds = allGenerations.Where(i => i.Item2).Select(i => i.Item1).ToArray();

			_derivedRelationshipsChangeTracker.BeforeAction("Update", ChangeType.Modify, itemType, currentGenerationsIds);
			// Only the generations currently marked as current are demoted, bracketed by the
			// derived relationship tracker, and their cache entries are then dropped.
			ResetIsCurrentFlag(itemType, currentGenerationsIds);
			_derivedRelationshipsChangeTracker.AfterAction(ChangeType.Modify, itemType, currentGenerationsIds);

			_cache.ClearCachedItem(itemType.Name, currentGenerationsIds);
			// Fires after the old rows are demoted but before new ids exist, passing the row
			// dictionaries loaded earlier.
			_serverEvents.OnBeforeVersion(itemType, itemDom, versionedItemsWithProperties);
			Dictionary<string, string> idsCollection = GenerateNewIds(versionedItemsWithProperties);
			InsertNewInstances(versioningDiscipline, itemType, versionedItemsWithProperties, idsCollection, options);
			// X-property rows are copied from each old id to its new id once the new item rows
			// exist.
			_xProperties.CopyRowForItem(itemType.Id, idsCollection);

			_derivedRelationshipsChangeTracker.BeforeAction("Add", ChangeType.New, itemType, idsCollection.Values.ToArray());
			_derivedRelationshipsChangeTracker.AfterAction(ChangeType.New, itemType, idsCollection.Values.ToArray());

			// A lock held by another user throws here, after the new rows were inserted.
			UnlockVersionedItems(itemType, versionedItemsWithProperties, GetVersionDoUnlockValue(versioningDiscipline, item));

			// For any criteria other than a single id, the id attribute is removed from the
			// request item.
			if (itemCriteria.CriteriaType != ItemCriteriaType.Id)
			{
				item.RemoveAttribute("id"); //remove id attr if was in request
			}

			var newIdsGroupedByState = GroupNewIdsByLifeCycleState(versionedItemsWithProperties, idsCollection);
			var allGenerationIds = allGenerations.Select(i => i.Item1).ToArray();
			FloatPropertiesAndRelationships(itemType, allGenerationIds);
			Dictionary<string, string> relshipInOldToNewMap = CloneRelatedRelationships(itemType, versionedItemsWithProperties, idsCollection, options);
			// When released states were reset, major_rev is taken off the request item so the
			// closing update does not receive it.
			if (HandleLifeCycleChanges(itemType, newIdsGroupedByState))
			{
				XmlItem.RemoveItemProperty(item, "major_rev");
			}

			_serverEvents.OnAfterVersion(itemType, idsCollection);

			// set old id to response
			var oldAttrValue = itemCriteria.ParamValue;
			// Holds the criteria's raw value, which for an id list is the comma-separated ids.
			item.SetAttribute("oldId", oldAttrValue);

			// set new relationship Id in the request
			if (relshipInOldToNewMap != null)
			{
				foreach (string key in relshipInOldToNewMap.Keys)
				{
					// Rewrites the id of each matching relationship element in the request from
					// its old id to its new one; elements that are not found are skipped.
					var relshipElement = (XmlElement)item.SelectSingleNode("//Relationships/Item[@id='" + key + "']");
					relshipElement?.SetAttribute("id", relshipInOldToNewMap[key]);
				}
			}

			// Temporary unidr relationships are created only when permissions are checked and an
			// item type named unidr_Relationship exists.
			if (!options.IgnorePermissions && _cacheItemType.TryGetItemType(CriteriaType.Name, "unidr_Relationship") != null)
			{
				_derivedRelationshipsChangeTracker.CreateTemporaryUnidrRelationships(itemType, idsCollection);
			}

			// The discipline performs the final update of the new items from the request and
			// writes the response.
			versioningDiscipline.UpdateItemAfterVersion(itemType, item, options, responseDom, itemCriteria, idsCollection, newIdsGroupedByState, _updateItem);
		}

		/// <summary>
		/// An attribute value of "1" gives true, any other non-empty value gives false, and a
		/// missing or empty attribute falls back to the discipline's UnlockOldInstanceOnVersion.
		/// </summary>
		private static bool GetVersionDoUnlockValue(VersioningDiscipline versioningDiscipline, XmlElement item)
		{
			string versionDoUnlockAttr = item.GetAttribute("version_do_unlock");
			bool versionDoUnlock = versioningDiscipline.UnlockOldInstanceOnVersion;
			if (!string.IsNullOrEmpty(versionDoUnlockAttr))
			{
				versionDoUnlock = string.Equals(versionDoUnlockAttr, "1", StringComparison.Ordinal);
			}
			return versionDoUnlock;
		}

		/// <summary>
		/// Clears IS_CURRENT and stores each row's own ID in the uniqueness helper column, so
		/// demoted rows hold their id there while the current row holds NULL.
		/// </summary>
		private void ResetIsCurrentFlag(ItemTypeInfo itemType, string[] idlist)
		{
			ItemCriteria idlistCriteria = new ItemCriteria(_errorLookup, "[ID]", idlist);
			string sql = "UPDATE " + _db.InnDatabase.GetTableName(itemType) + "\r\n" +
						 "SET    [IS_CURRENT] = @is_current, [ARAS:UNIQUENESS_HELPER] = [ID] \r\n"
						 + "WHERE  " + idlistCriteria.SqlClause;

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection(idlistCriteria);
			parameters.Add("@is_current", InnovatorDataType.boolean_, 0);
			_db.InnDatabase.ExecuteSQL(sql, parameters);
		}

		/// <summary>
		/// Sets current flag for the most recent item generation
		/// </summary>
		public void EnsureCurrentFlagIsSetOnLastItemGeneration(ItemTypeInfo itemTypeInfo, ItemCriteria criteria)
		{
			// Demotes every generation of the matched configs, drops their cache entries and then
			// marks the highest generation of each config as current.
			var globalIds = GetAllGenerationsInfo(itemTypeInfo, criteria);

			var allGenerationsIds = globalIds.Select(i => i.Item1).ToArray();
			ResetIsCurrentFlag(itemTypeInfo, allGenerationsIds);
			_cache.ClearCachedItem(itemTypeInfo.Name, allGenerationsIds);

			SetCurrentFlagForLastGeneration(itemTypeInfo, allGenerationsIds);
		}

		/// <summary>
		/// Returns an (id, isCurrent) pair for every row sharing a config id with a criteria match.
		/// A DBNull or any value other than "1" counts as not current.
		/// </summary>
		private Tuple<string, bool>[] GetAllGenerationsInfo(ItemTypeInfo itemType, ItemCriteria itemCriteria)
		{
			string tableName = _db.InnDatabase.GetTableName(itemType);
			string sql = $@"SELECT ID, is_current 
FROM   {tableName}
WHERE  CONFIG_ID IN (SELECT CONFIG_ID 
FROM   {tableName}
WHERE  {itemCriteria.SqlClause})";

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
			IInnovatorDataSet globalIdSet = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);
			Tuple<string, bool>[] result = new Tuple<string, bool>[globalIdSet.RowsNumber];

			for (int i = 0; i < globalIdSet.RowsNumber; i++)
			{
				var id = globalIdSet.GetValue<string>("id");
				var isCurrentValueFromDBIsNull = globalIdSet["is_current"] is DBNull;
				var isCurrent = false;
				if (!isCurrentValueFromDBIsNull)
				{
					isCurrent = globalIdSet["is_current"]?.ToString() == "1";
				}

				result[i] = new Tuple<string, bool>(id, isCurrent);
				globalIdSet.MoveNext();
			}

			return result;
		}

		/// <summary>
		/// The CTE finds the highest generation per config among the given ids; the UPDATE then
		/// sets IS_CURRENT to 1 and the uniqueness helper to NULL on the row of that config with
		/// that generation.
		/// </summary>
		private void SetCurrentFlagForLastGeneration(ItemTypeInfo itemType, IList<string> itemIds)
		{
			string tableName = _db.InnDatabase.GetTableName(itemType);
			ItemCriteria idlistCriteria = new ItemCriteria(_errorLookup, "[ID]", itemIds);
			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add(idlistCriteria);
			string sql = $@"WITH cte(config_id, max_generation) 
AS (SELECT config_id, 
MAX(generation) 
FROM   {tableName}
WHERE  {idlistCriteria.SqlClause}
GROUP  BY CONFIG_ID) 
UPDATE {tableName}
SET    IS_CURRENT = @int_one, [ARAS:UNIQUENESS_HELPER] = NULL 
FROM   {tableName} AS t1 
JOIN cte 
ON t1.CONFIG_ID = cte.config_id 
AND t1.GENERATION = cte.max_generation ";

			parameters.Add("@int_one", InnovatorDataType.integer_, 1);
			_db.InnDatabase.ExecuteSQL(sql, parameters);
		}

		/// <summary>
		/// Iterator method, so none of its body runs until the result is enumerated, including the
		/// ColumnName change and the not-found check. Where-clause criteria are wrapped in an id
		/// subquery on the unaliased table so their column references still resolve; other criteria
		/// filter the aliased table directly.
		/// </summary>
		private IEnumerable<UpdatedItemInfoFromDb.DoVersionAspectInfo> GetDoVersionAspectInfo(VersioningDiscipline versioningDiscipline,
			ItemTypeInfo itemTypeInfoModel, ItemCriteria itemCriteria)
		{
			const string baseItemAlias = "i";
			var database = _db.InnDatabase;
			itemCriteria.ColumnName = baseItemAlias + ".[ID]";
			var parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
			var standardColumnsForItemInfoSql = versioningDiscipline.GetColumnsForUpdatableItemInfo(database, parameters, baseItemAlias);
			var standardJoinsForItemInfSql = versioningDiscipline.GetJoinsForUpdatableItemInfo(itemTypeInfoModel, _cacheItemType, _cacheRelationshipType, _db, itemCriteria, baseItemAlias);
			var tableNameDB = _db.InnDatabase.GetTableName(itemTypeInfoModel);
			var whereForItemCriteria = itemCriteria.CriteriaType == ItemCriteriaType.Where
				? $"WHERE {baseItemAlias}.[ID] IN (SELECT [ID] FROM {tableNameDB} WHERE {itemCriteria.SqlClause})"
				: "WHERE " + itemCriteria.SqlClause;
			var sql = $@"SELECT
{standardColumnsForItemInfoSql}
FROM {tableNameDB} {baseItemAlias}
{standardJoinsForItemInfSql}
{whereForItemCriteria}";
			var dataSet = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);
			if (dataSet.Eof)
			{
				throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemTypeInfoModel.Name, itemCriteria));
			}

			foreach (IInnovatorDataSet row in dataSet.Enumerate())
			{
				// The discipline turns each row into its version aspect info.
				yield return versioningDiscipline.GetDoVersionAspectInfo(row);
			}
		}

		/// <summary>
		/// Merges the per-property datasets into two deduplicated id arrays. Example: rows (X, G1),
		/// (Y, G1) and (X, G2) give Ids {X, Y} and IdsOfReferencedGenerations {G1, G2}.
		/// </summary>
		private class InformationAboutAffectedItems
		{
			internal InformationAboutAffectedItems(IDictionary<string, InnovatorDataSet> propertyNameDataSetDictionary)
			{
				var matchingPropertyValueItemIds = new HashSet<string>();
				var referencedGenerationIds = new HashSet<string>();
				foreach (var item in propertyNameDataSetDictionary)
				{
					var foundItemsDataSet = item.Value;
					while (!foundItemsDataSet.Eof)
					{
						// The referencing item id is collected once per item, however many of its
						// properties matched.
						var dataSetRow = ((IInnovatorDataSet)foundItemsDataSet).GetValue<string>("id");
						matchingPropertyValueItemIds.Add(dataSetRow);
						var realGenerationOfPropertyValues = foundItemsDataSet["propertyId"]?.ToString();
						referencedGenerationIds.Add(realGenerationOfPropertyValues);
						foundItemsDataSet.MoveNext();
					}
				}

				IdsOfReferencedGenerations = referencedGenerationIds.ToArray();
				Ids = matchingPropertyValueItemIds.ToArray();
			}

			/// <summary>
			/// Ids that need to be updated.
			/// </summary>
			internal string[] Ids { get; }

			/// <summary>
			/// Ids of exact generations that are referenced from the given items.
			/// </summary>
			internal string[] IdsOfReferencedGenerations { get; }
		}
	}
}
