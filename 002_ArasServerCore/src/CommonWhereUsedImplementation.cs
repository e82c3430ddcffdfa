/*
 * Builds the "where used" tree for an item by finding every item that references it through a
 * relationship or an item-typed property, then returns that tree in the response. GetWhereUsed
 * runs in two database passes. The first pass is a UNION ALL of relationship queries and of the
 * property queries from GetSqlsToFindWhereUsedViaProperty, and it collects referencing item ids
 * grouped by item type id. The second pass is a UNION ALL per item type that loads display
 * properties through permission-secured functions. Both passes add to one parameter collection, so
 * parameter names must stay unique across all union parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core.GetItem.QueryDataInfo;

namespace Aras.Server.Core
{
	[SuppressMessage("AMLQueryCheckers", "AML10040")]
	[SuppressMessage("AMLQueryCheckers", "AML10040:AMLSqlChecker", Justification = "Common implementation to find itemtype where used")]
	internal class CommonWhereUsedImplementation : IWhereUsedImplementation
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly ICacheXProperties _cacheXProperties;
		private readonly IErrorLookup _errorLookup;
		private readonly IGetItem _getItem;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IPermissions _permissions;
		private readonly IEnvironmentAttributeModule _environmentAttributeModule;
		private readonly IWhereUsed _whereUsed;
		private readonly IQueryDataInfoFactory _queryDataInfoFactory;

		public CommonWhereUsedImplementation(
			ICacheItemType cacheItemType,
			ICacheRelationshipType cacheRelationshipType,
			ICacheXProperties cacheXProperties,
			IErrorLookup errorLookup,
			IGetItem getItem,
			ILogonUserInfo logonUserInfo,
			IPermissions permissions,
			IEnvironmentAttributeModule environmentAttributeModule,
			IWhereUsed whereUsed,
			IQueryDataInfoFactory queryDataInfoFactory)
		{
			_cacheItemType = cacheItemType;
			_cacheRelationshipType = cacheRelationshipType;
			_cacheXProperties = cacheXProperties;
			_errorLookup = errorLookup;
			_getItem = getItem;
			_logonUserInfo = logonUserInfo;
			_permissions = permissions;
			_environmentAttributeModule = environmentAttributeModule;
			_whereUsed = whereUsed;
			_queryDataInfoFactory = queryDataInfoFactory;
		}

		public void GetWhereUsed(XmlDocument itemDom, XmlDocument responseDom, IDatabase database)
		{
			XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
			ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
			string id = XmlItem.GetNotEmptyId(item, _errorLookup);

			IInnovatorDataSet objItemsNode;

			// The root node is read with a permission check and marked Loaded, so it is the
			// already expanded parent of every row found below.
			IInnovatorDataSet activatedItemNode =
				_getItem.GetItemInfoFromDatabaseWithPermissionsCheck(itemType, StructureBrowser.RequiredPropertiesToSelect,
					new ItemCriteria(_errorLookup, "id", new[] { id }));
			var structureItem = new WhereUsedItem((InnovatorDataSet)activatedItemNode)
			{
				Loaded = true,
				ItemTypeName = itemType.Name,
				Icon = itemType.OpenIcon,
				ItemTypeLabel = itemType.Label
			};

			// Keys are the item type id concatenated with the item id, for example "T1" + "X9"
			// gives "T1X9", matching the lookup made when the result rows are built.
			HashSet<string> asteriksSet = new HashSet<string>();

			var allSqls = new List<string>();

			// The @false and @true parameters added here are selected as use_asterics by both the
			// relationship queries and the property queries, so they must exist before any of that
			// SQL runs.
			var queryDataInfo = _queryDataInfoFactory.Create(itemType, new List<SelectedColumnInfo>());
			var cmdParams = queryDataInfo.DbCommandParameters;
			cmdParams.Add(new InnovatorDBCommandParameter("@false", InnovatorDataType.boolean_, "0"));
			cmdParams.Add(new InnovatorDBCommandParameter("@true", InnovatorDataType.boolean_, "1"));

			IList<string> allTypeIds = itemType.PossibleIDsInPropertyDataSource;
			foreach (string typeId in allTypeIds)
			{
				List<RelationshipTypeInfo> allRelationshipTypesForItemType =
					_cacheRelationshipType.GetUsedasRelTypesList(typeId);
				RelationshipTypeInfo relationshipType = null;

				ItemTypeInfo itemTypeCopy = _cacheItemType.GetItemType(CriteriaType.Id, typeId);
				// When the queried type is itself a relationship, its own relationship type is
				// also searched, but only when that type has a SourceId.
				if (itemTypeCopy.IsRelationship)
				{
					relationshipType =
						_cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, itemTypeCopy.Name);
					if (!string.IsNullOrEmpty(relationshipType.SourceId))
					{
						allRelationshipTypesForItemType.Add(relationshipType);
					}
				}

				for (int i = 0; i < allRelationshipTypesForItemType.Count; i++)
				{
					var relType = allRelationshipTypesForItemType[i];
					// True only for the relationship type of the queried item's own type; those
					// rows are matched on [id] and flagged for an asterisk.
					var isFoundRelTypeEdited = relationshipType != null &&
					                           string.Equals(relationshipType.RelationshipId, relType.RelationshipId,
						                           StringComparison.Ordinal);
					string select = "SELECT [source_id], ";

					var sourceItemType = _cacheItemType.GetItemType(CriteriaType.Name, relType.ItemTypeName);
					// With a SourceId, source_type becomes a constant parameter holding the id of
					// the parent item type; otherwise the table's own [source_type] column is
					// read. The "A" prefix keeps these names apart from the property queries' "B"
					// names.
					if (!string.IsNullOrEmpty(relType.SourceId))
					{
						//polymorphic
						string itemTypeIdParamName = database.InnDatabase.GetUniqueParameterName("A", "source_type", cmdParams);
						select += itemTypeIdParamName + " AS ";
						cmdParams.Add(itemTypeIdParamName, InnovatorDataType.item_,
							_cacheItemType.GetItemType(CriteriaType.Name, relType.ParentItemTypeName).Id);
					}

					select += "[source_type], ";

					select += isFoundRelTypeEdited
						? "@true"
						: "@false";
					select += " AS [use_asterics] ";

					select += $" FROM {_permissions.GetSecuredFunctionClauseForItemType(null, sourceItemType, queryDataInfo)}" +
					          " WHERE ";

					// The item is either the relationship row itself, and its source is the user,
					// or the related item of other rows.
					select += isFoundRelTypeEdited ? "[id]" : "[related_id]";
					select += " = @id";

					allSqls.Add(select);
				}
			}

			// Property-based queries join the same union and rely on the same @false and @id
			// parameters.
			allSqls.AddRange(GetSqlsToFindWhereUsedViaProperty(database.InnDatabase, allTypeIds, cmdParams));

			// Grouping by source type id into sets removes duplicates when one item references the
			// target several ways.
			var whereUsedItems = new Dictionary<string, HashSet<string>>(allSqls.Count);

			if (allSqls.Count > 0)
			{
				// @id is added only when at least one query exists, and it is added after the
				// property queries are built, which refer to it by name.
				cmdParams.Add("@id", InnovatorDataType.item_, id);

				IInnovatorDataSet ids = database.InnDatabase.ExecuteSelectCommand(string.Join(" UNION ALL \r\n", allSqls),
					cmdParams);
				while (!ids.Eof)
				{
					string whereUsedItemId = ids.GetValue<string>("source_id");
					string whereUsedItemTypeId = ids.GetValue<string>("source_type");
					whereUsedItems.AddValueToHashSet(whereUsedItemTypeId, whereUsedItemId);
					if (Conversions.ToBoolean(ids["use_asterics", false]))
					{
						asteriksSet.Add(whereUsedItemTypeId + whereUsedItemId);
					}

					ids.MoveNext();
				}
			}

			// A fresh parameter collection starts the second pass, so no parameter from the first
			// pass is carried into it.
			allSqls = new List<string>();
			queryDataInfo = _queryDataInfoFactory.Create(itemType, new List<SelectedColumnInfo>());
			cmdParams = queryDataInfo.DbCommandParameters;
			int index = 0;
			foreach (KeyValuePair<string, HashSet<string>> itemTypeIdToUsedByIds in whereUsedItems)
			{
				ItemTypeInfo itemTypeCopy = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeIdToUsedByIds.Key);
				// Types flagged to hide their instances are dropped here, so they never reach the
				// tree.
				if (itemTypeCopy.HideItemTypeInstancesInWhereUsedAndStructure)
				{
					continue;
				}

				var criteria = new ItemCriteria(_errorLookup, "[id]", itemTypeIdToUsedByIds.Value.ToArray());
				// Suffixing by index keeps each union part's parameters distinct; for example, the
				// third group uses the id parameter name plus "2" and @itemTypeName_2.
				criteria.ParamName += Conversions.ToString(index);

				string itemTypeNameParam = "@itemTypeName_" + Conversions.ToString(index);
				//select requered properties + name itemtype
				string select =
					$"SELECT {itemTypeNameParam} AS [itemTypeName], \r\n{string.Join(",\r\n", StructureBrowser.RequiredPropertiesToSelect)}" +
					$"\r\nFROM   {_permissions.GetSecuredFunctionClauseForItemType(null, itemTypeCopy, queryDataInfo)} it " +
					$" \r\nWHERE  {criteria.SqlClause}\r\n";

				cmdParams.Add(criteria);
				cmdParams.Add(itemTypeNameParam, InnovatorDataType.string_, itemTypeCopy.Name);
				index++;
				allSqls.Add(select);
			}

			if (allSqls.Count > 0)
			{
				// ORDER BY applies to the whole union, so rows are sorted by type name, then
				// keyed_name, then generation.
				objItemsNode = database.InnDatabase.ExecuteSelectCommand(
					string.Join(" UNION ALL \r\n", allSqls) + " ORDER BY itemTypeName, keyed_name, generation",
					cmdParams);
				if (!objItemsNode.Eof)
				{
					// The array is filled in row order and then added in one AddRange call, which
					// keeps that order in the node list.
					var arrRelatedItems = new WhereUsedItem[objItemsNode.RowsNumber];
					for (int index2 = 0; index2 < objItemsNode.RowsNumber; index2++)
					{
						ItemTypeInfo itemTypeInfoItem =
							_cacheItemType.GetItemType(CriteriaType.Name, objItemsNode.GetValue<string>("itemTypeName"));
						var @object = new WhereUsedItem((InnovatorDataSet)objItemsNode)
						{
							ItemTypeName = itemTypeInfoItem.Name,
							Icon = itemTypeInfoItem.OpenIcon,
							ItemTypeLabel = itemTypeInfoItem.Label
						};
						// The key is built the same way as in the first pass: item type id
						// followed by item id.
						if (asteriksSet.Contains(itemTypeInfoItem.Id + objItemsNode.GetValue<string>("id")))
						{
							@object.ShowAsterics = true;
						}

						// Non-versionable items get a fixed revision of A and generation 1 for
						// display.
						if (!itemTypeInfoItem.IsVersionable)
						{
							@object.MajorRev = "A";
							@object.Generation = "1";
						}

						arrRelatedItems[index2] = @object;
						objItemsNode.MoveNext();
					}

					structureItem.Nodes.AddRange(arrRelatedItems);
				}
			}

			// A placeholder text is put into the element returned here, then the document text is
			// split around it and reloaded with the serialized tree in its place. This inserts the
			// tree as markup instead of escaped text. For "<a><R>{ResultDivider}</R></a>",
			// secondPart is "<a><R>" and firstPart is "</R></a>".
			var wwBorders = Soap.MakeBordersImplementation(responseDom);
			wwBorders.InnerText = @"{ResultDivider}";

			string firstPart = responseDom.OuterXml;
			string secondPart = responseDom.OuterXml;
			secondPart = secondPart.Substring(0, secondPart.IndexOf("{ResultDivider}", StringComparison.Ordinal));
			firstPart = firstPart.Substring(checked(secondPart.Length + "{ResultDivider}".Length));
			responseDom.LoadXml(string.Concat(secondPart, structureItem.ToString(true), firstPart));
		}

		/// <summary>
		/// Builds one SELECT per instance table that has item-typed properties able to point at the
		/// target; each query returns source_id, source_type and a false use_asterics. Parameters
		/// it needs are added to cmdParams.
		/// </summary>
		private IEnumerable<string> GetSqlsToFindWhereUsedViaProperty(IInnovatorDatabase connection,
			IList<string> allTypeIds, InnovatorDBCommandParameterCollection cmdParams)
		{
			IInnovatorDataSet propertyDataSource = _whereUsed.GetPropertiesByDataSource(string.Empty, allTypeIds);
			// With no candidate properties, no query is produced and the caller's union holds only
			// relationship queries.
			if (propertyDataSource.Eof)
			{
				return new List<string>();
			}

			// All three dictionaries are keyed by the instance table: its query builder, the
			// x-property storage tables already joined, and its source_type parameter name.
			var sqlQueries = new Dictionary<string, SelectQueryBuilder>();
			var fedPropJoins = new Dictionary<string, List<string>>();
			var sourceTypeIdParams = new Dictionary<string, string>();

			while (!propertyDataSource.Eof)
			{
				var itemTypeTable = (string)propertyDataSource["INSTANCE_DATA"];
				string type = (string)propertyDataSource["IMPLEMENTATION_TYPE"];
				// federated properties can exist otherwise still need to check if user has table also
				if (string.Equals("federated", type, StringComparison.OrdinalIgnoreCase) &&
				    !connection.TableExists(itemTypeTable))
				{
					propertyDataSource.MoveNext();
					continue;
				}

				// Setup runs once per table, so several properties of one table share a single
				// query.
				if (!sqlQueries.ContainsKey(itemTypeTable))
				{
					sqlQueries.Add(itemTypeTable, new SelectQueryBuilder(_errorLookup));
					fedPropJoins.Add(itemTypeTable, new List<string>());
					// Per-property WHERE conditions are joined with OR, so a row matches when any
					// of its properties holds @id.
					sqlQueries[itemTypeTable].ConditionBetweenWhereStatements = "OR";

					// source_type comes from ITEMTYPE_ID of the first row seen for this table.
					string sourceTypeIdParamName =
						connection.GetUniqueParameterName("B", "source_type", cmdParams);
					cmdParams.Add(sourceTypeIdParamName, InnovatorDataType.item_,
						(string)propertyDataSource["ITEMTYPE_ID"]);
					sourceTypeIdParams.Add(itemTypeTable, sourceTypeIdParamName);

					sqlQueries[itemTypeTable].AddSelect(connection.GetTableName(itemTypeTable) + ".[id] AS [source_id]");
					sqlQueries[itemTypeTable].AddSelect(sourceTypeIdParamName + " AS [source_type]");
					sqlQueries[itemTypeTable].AddSelect("@false AS [use_asterics]");

					sqlQueries[itemTypeTable].AddFrom(connection.GetTableName(itemTypeTable));
				}

				string sourcePropName = (string)propertyDataSource["PROP_NAME"];

				// An x-property match also requires a non-null permission column, and its values
				// come through a joined storage table.
				if (XProperties.IsXPropertyName(sourcePropName))
				{
					sqlQueries[itemTypeTable].AddWhere(connection.QuoteName(sourcePropName) +
					                                   " = @id AND " + connection.QuoteName(sourcePropName + "_$_permission") +
					                                   " IS NOT NULL");

					var sourcePropInfo =
						_cacheXProperties.GetXProperties(new[] { (string)propertyDataSource["PROP_ID"] }).Values.First();

					// The storage table join is added at most once per instance table, even when
					// several x-properties use it.
					if (!fedPropJoins[itemTypeTable].Contains(sourcePropInfo.StorageTable))
					{
						var permissionParameters = new SecuredFunctionParameters("@permType", "@identityList",
							"@identityListId", "@user_id", "NULL", "@env_attrs");
						string sJoin = XProperties.GetXPropertyValuesJoinClause(itemTypeTable,
							itemTypeTable + "_" + sourcePropInfo.StorageTable, sourcePropInfo.StorageTable,
							permissionParameters, false, sourceTypeIdParams[itemTypeTable], connection);

						sqlQueries[itemTypeTable].AddFrom(sJoin);
						fedPropJoins[itemTypeTable].Add(sourcePropInfo.StorageTable);
					}
				}
				else
				{
					sqlQueries[itemTypeTable].AddWhere(connection.QuoteName(sourcePropName) + " = @id");
				}

				propertyDataSource.MoveNext();
			}

			// The permission parameters use fixed names, so they are added once, and only when
			// some query holds an x-property join that refers to them.
			if (fedPropJoins.Values.Any(joins => joins.Count > 0))
			{
				cmdParams.Add("@permType", InnovatorDataType.string_,
					PermissionsImplementation.PermissionTypeConvert.ToString(PermissionType.CanGet).ToLowerInvariant());
				cmdParams.Add("@identityList", InnovatorDataType.string_,
					string.Join(",", _permissions.CurrentSecurityPermissions.CurrentUserIdentitiesList));
				cmdParams.Add("@identityListId", InnovatorDataType.item_,
					_permissions.CurrentSecurityPermissions.IdentityListId);
				cmdParams.Add("@user_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId);
				cmdParams.Add("@env_attrs", InnovatorDataType.string_,
					_environmentAttributeModule.SerializeEvaluatedEnvironmentAttributes());
			}

			return sqlQueries.Values.Select(sqlQuery => sqlQuery.GetResult()).ToList();
		}
	}
}
