/*
 * Checks permissions for, and writes, extended-property (xProperty) values and classification
 * assignments on items. A classification check first asks a cached class descriptor. If that is
 * undecided, a SQL query resolves the caller's dynamic identities for the item (creator, manager,
 * owner, team) and evaluates the permission in the database. Define paths build a map from
 * property to defined-state and bit operation, either from an "explicit" attribute or from a
 * class, turn it into SQL request data, and insert or update the item's row. The update path
 * merges type-attached properties with those from the item's classes, optionally checks update and
 * change-access rights, and then updates the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.PermissionsImplementation;

namespace Aras.Server.Core
{
	internal partial class XProperties : IXProperties
	{
		/// <summary>
		/// Returns silently when the permission is granted and throws
		/// InsufficientPermissionsException when it is not. The cached class answer is used when it
		/// is final. Only a CheckInDb answer triggers the per-item database query.
		/// </summary>
		public void CheckClassificationPermissions(XClassificationPermissionType permType, string classId, string sourceItemId, ItemTypeInfo itemType)
		{
			var xClassInfo = _cacheXProperties.GetXClassInfo(classId);
			var dependentPermissionCheck = xClassInfo.HasClassificationPermission(permType, itemType.Id, _securityPermissions);
			if (dependentPermissionCheck.PermissionCheckResult == PermissionCheckResult.HasPermissions)
			{
				return;
			}

			if (dependentPermissionCheck.PermissionCheckResult == PermissionCheckResult.CheckInDb)
			{
				var localCriteria = new ItemCriteria(_errorLookup, "item.id", sourceItemId);
				localCriteria.ParamName = localCriteria.ParamName + "_items";
				var parameters = new InnovatorDBCommandParameterCollection(localCriteria)
				{
					{"@identity_list", InnovatorDataType.string_, string.Join(",", _securityPermissions.CurrentUserIdentitiesList)},
					{"@cur_user_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId },
					{"@type", InnovatorDataType.string_, permType.ToString().ToLowerInvariant()},
					{"@itemtype_id", InnovatorDataType.item_, itemType.Id},
					{"@class_id", InnovatorDataType.item_, classId}
				};
				var stringBuilder = new SelectQueryBuilder(_errorLookup);
				stringBuilder.AddSelect("item.id as item_id");
				stringBuilder.AddSelect("perm.p as perm");
				// The item table is aliased "item" so the APPLY blocks below can refer to
				// item.created_by_id, item.team_id and the other columns of the same row.
				stringBuilder.AddFrom(string.Format(CultureInfo.InvariantCulture, "{0} item", _database.InnDatabase.GetTableName(itemType.InstanceData)));
				// Builds one comma-joined identity string per row. It holds the caller's
				// identities, plus the Creator, Manager or Owner identity when the row matches the
				// caller, plus team roles where one of the caller's identities is a team member,
				// plus the Team identity once if any membership exists. FOR XML PATH('')
				// concatenates the UNION rows, and CHARINDEX does a substring search in the comma
				// list.
				stringBuilder.AddFrom(@"	OUTER APPLY
	(
		SELECT CAST(
		(
			SELECT iden_list.iden + ',' FROM (
				SELECT @identity_list + ',' +
					(CASE
						WHEN item.created_by_id = @cur_user_id
						THEN (/*Creator*/ '8FE5430B42014D94AE83246F299D9CC4')
						ELSE ''
					END) + ',' +
					(CASE
						WHEN CHARINDEX(item.managed_by_id COLLATE Latin1_General_BIN2, @identity_list) > 0
						THEN (/*Manager*/ '9200A800443E4A5AAA80D0BCE5760307')
						ELSE ''
					END) + ',' +
					(CASE
						WHEN CHARINDEX(item.owned_by_id COLLATE Latin1_General_BIN2, @identity_list) > 0
						THEN (/*Owner*/ '538B300BB2A347F396C436E9EEE1976C')
						ELSE ''
					END) as iden
				UNION ALL
				SELECT [TEAM_ROLE] as iden 
				FROM innovator.[TEAM_IDENTITY] 
				WHERE [SOURCE_ID] = item.team_id 
					AND (CHARINDEX([RELATED_ID] COLLATE Latin1_General_BIN2, @identity_list) > 0)
				UNION ALL
				SELECT top 1 /*Team*/ '275764859FDE49AF817571E8BFD8CBB5' 
				FROM innovator.[TEAM_IDENTITY] 
				WHERE [SOURCE_ID] = item.team_id 
					AND (CHARINDEX([RELATED_ID] COLLATE Latin1_General_BIN2, @identity_list) > 0)
			) as iden_list
			FOR XML PATH ('')
		)
		AS VARCHAR(max)) as identity_list
	) as dynamicIdentityResolved");
				// Evaluates the requested permission against the resolved identity list; ISNULL
				// turns a missing result into 0.
				stringBuilder.AddFrom(@"
CROSS APPLY
(
	SELECT ISNULL(p, 0) as p FROM [innovator].[EvaluatePermissionItemClassification](@type, @class_id, dynamicIdentityResolved.identity_list, @itemtype_id)
) as perm");
				stringBuilder.AddWhere(localCriteria.SqlClause);
				// For every permission other than get-isclassified, that permission is evaluated
				// too, because a granted result is overridden below when get-isclassified is
				// denied.
				if (permType != XClassificationPermissionType.Can_Get_IsClassified)
				{
					stringBuilder.AddSelect("perm_get_isclassified.p as perm_get_isclassified");
					stringBuilder.AddFrom(@"
CROSS APPLY
(
	SELECT ISNULL(p, 0) as p FROM [innovator].[EvaluatePermissionItemClassification]('can_get_isclassified', @class_id, dynamicIdentityResolved.identity_list, @itemtype_id)
) as perm_get_isclassified");
				}

				using (var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(stringBuilder.GetResult(), parameters))
				{
					// Exactly one row is expected for the single item ID. No row, or more than
					// one, raises PermissionCheckFailed.
					if (innovatorDataSet.Eof || innovatorDataSet.RowsNumber > 1)
					{
						throw new InnovatorServerException(_errorLookup.Lookup("xPxC_PermissionCheckFailed"));
					}
					// The integer from the database replaces the CheckInDb state, so the check
					// below sees a final answer.
					dependentPermissionCheck.PermissionCheckResult = (PermissionCheckResult)innovatorDataSet["perm", 0];
					dependentPermissionCheck.PermissionType = permType.ToString();
					// Example: Can_Update evaluates as granted but can_get_isclassified as denied.
					// The result becomes NoPermissions with type Can_Get_IsClassified, so the
					// error names the get permission rather than update.
					if (dependentPermissionCheck.PermissionCheckResult == PermissionCheckResult.HasPermissions
						&& permType != XClassificationPermissionType.Can_Get_IsClassified
						&& (PermissionCheckResult)innovatorDataSet["perm_get_isclassified", 0] == PermissionCheckResult.NoPermissions)
					{
						dependentPermissionCheck.PermissionCheckResult = PermissionCheckResult.NoPermissions;
						dependentPermissionCheck.PermissionType = XClassificationPermissionType.Can_Get_IsClassified.ToString();
					}
				}
			}

			// Reached both by a NoPermissions answer from the cache and by one from the query. For
			// a type string such as Can_Get_IsClassified, Substring(4) leaves Get_IsClassified,
			// and the message shows get_isclassified.
			if (dependentPermissionCheck.PermissionCheckResult == PermissionCheckResult.NoPermissions)
			{
				throw new InsufficientPermissionsException(_errorLookup.Lookup("xClass_InsufficientPermissions", dependentPermissionCheck.PermissionType.Substring(4).ToLowerInvariant(), sourceItemId, classId));
			}
		}

		/// <summary>
		/// Returns without querying when the list is empty or the user has the root identity.
		/// Otherwise one SELECT over the item's row joins each needed storage table and reads two
		/// columns per property: its defined state and its computed permission. Not-defined errors
		/// are raised before permission errors.
		/// </summary>
		private void CheckXPropertyValuePermissions(PermissionType permType, List<AllowedXProperty> xProps, string itemId, ItemTypeInfo itemTypeInfo)
		{
			if (xProps.Count == 0 || _securityPermissions.UserHasRootIdentity())
			{
				return;
			}
			var stringBuilder1 = new SelectQueryBuilder(_errorLookup);
			stringBuilder1.AddFrom(string.Format(CultureInfo.InvariantCulture, "innovator.{0} {0}", _database.InnDatabase.GetTableName(itemTypeInfo.InstanceData)));
			var stringList1 = new List<string>();
			var parameters = new InnovatorDBCommandParameterCollection
			{
				{"@permType", InnovatorDataType.string_, PermissionTypeConvert.ToString(permType).ToLowerInvariant()},
				{"@identityList", InnovatorDataType.string_, string.Join(",", _securityPermissions.CurrentUserIdentitiesList)},
				{"@identityListId", InnovatorDataType.item_, _securityPermissions.IdentityListId},
				{"@user_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId },
				{"@env_attrs", InnovatorDataType.string_, _environmentAttributeModule.SerializeEvaluatedEnvironmentAttributes()},
				{"@item_id", InnovatorDataType.item_, itemId}
			};
			string str;
			// For polymorphic item types, the item type is taken from each row's ITEMTYPE column.
			// For other types, the item type ID is bound as a parameter. The chosen expression is
			// handed to the join clause builder.
			if (itemTypeInfo.ImplementationType == ImplementationType.Polymorphic)
			{
				str = itemTypeInfo.InstanceData + ".ITEMTYPE";
			}
			else
			{
				str = "@itemtype_id";
				parameters.Add("@itemtype_id", InnovatorDataType.item_, itemTypeInfo.Id);
			}
			var securedFunctionParameters = new SecuredFunctionParameters("@permType", "@identityList", "@identityListId", "@user_id", "NULL", "@env_attrs");

			foreach (var xProp in xProps)
			{
				stringBuilder1.AddSelect(_database.InnDatabase.QuoteName(xProp.Name + "$IS_DEFINED"));
				stringBuilder1.AddSelect(_database.InnDatabase.QuoteName(xProp.Name + "_$_permission"));
				// stringList1 records storage tables already joined, so several properties stored
				// in one table add a single join.
				if (!stringList1.Contains(xProp.StorageTable))
				{
					stringBuilder1.AddFrom(GetXPropertyValuesJoinClause(itemTypeInfo.InstanceData, xProp.StorageTable, xProp.StorageTable, securedFunctionParameters, false, str, _database.InnDatabase));
					stringList1.Add(xProp.StorageTable);
				}
			}
			stringBuilder1.AddWhere(string.Format(CultureInfo.InvariantCulture, "{0}.id=@item_id", _database.InnDatabase.GetTableName(itemTypeInfo.InstanceData)));
			var result = stringBuilder1.GetResult();
			var dictionary1 = new Dictionary<AllowedXProperty, List<string>>();
			var dictionary2 = new Dictionary<AllowedXProperty, List<string>>();
			using (var dataSet = _database.InnDatabase.ExecuteSelectCommand(result, parameters))
			{
				// An empty result means no row matched the item ID, which is reported as a failed
				// permission check rather than treated as allowed.
				if (dataSet.Eof)
				{
					throw new InnovatorServerException(_errorLookup.Lookup("xPxC_PermissionCheckFailed"));
				}
				while (!dataSet.Eof)
				{
					foreach (var xProp in xProps)
					{
						// A defined state of zero puts the property in the not-defined list, keyed
						// by property with the item ID.
						if ((IsDefinedState)dataSet[xProp.Name + "$IS_DEFINED", 0] == 0)
						{
							dictionary1.Add(xProp, new List<string>
							{
								itemId
							});
						}
						// A permission column value below 9 puts the property in the
						// insufficient-permissions list.
						if ((int)dataSet[xProp.Name + "_$_permission", 0] < 9)
						{
							dictionary2.Add(xProp, new List<string>
							{
								itemId
							});
						}
					}
					dataSet.MoveNext();
				}
			}
			// When both lists are non-empty, only the not-defined exception is thrown.
			if (dictionary1.Count > 0)
			{
				throw CreateInsufficientPermissionsException(PermissionTypeConvert.ToString(permType), dictionary1, "xProperty_OperationAgainstNotDefined");
			}
			if (dictionary2.Count > 0)
			{
				throw CreateInsufficientPermissionsException(PermissionTypeConvert.ToString(permType), dictionary2, "xProperty_InsufficientPermissions");
			}
		}

		/// <summary>
		/// Keys are permission IDs and values are the names of the properties referencing them. If
		/// the table returns fewer rows than there are keys, the found IDs are removed and each
		/// missing ID is reported once per property name, sorted. Example: keys A (x, y) and B (z)
		/// with only A found give one detail line, for z and B.
		/// </summary>
		private void CheckXPropertyValuePermissionsExist(IDictionary<string, List<string>> propertiesToCheckIsPermissionExists, string itemId, ItemTypeInfo itemType)
		{
			var elementCriteria = new ItemCriteria(_errorLookup, "id", propertiesToCheckIsPermissionExists.Keys.ToList());
			var parameters = new InnovatorDBCommandParameterCollection(elementCriteria);
			var commandText = string.Format(CultureInfo.InvariantCulture, @"SELECT id
				FROM {0}
				WHERE {1}", _database.InnDatabase.GetTableName("PERMISSION_PROPERTYVALUE"), elementCriteria.SqlClause);
			using (var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(commandText, parameters))
			{
				if (innovatorDataSet.RowsNumber < propertiesToCheckIsPermissionExists.Count)
				{
					var stringList = new List<string>(propertiesToCheckIsPermissionExists.Keys);

					while (!innovatorDataSet.Eof)
					{
						stringList.Remove((string)innovatorDataSet["id"]);
						innovatorDataSet.MoveNext();
					}

					var detailedMessage = "\r\n" + string.Join(",\r\n", stringList.SelectMany(permId =>
						propertiesToCheckIsPermissionExists[permId].OrderBy(propertyName => propertyName)
							.Select(propertyName => _errorLookup.Lookup("ItemCannotBeSaved_PermissionPropertyValueDoesntExist_Detail", propertyName, permId))));
					throw new InnovatorServerException(_errorLookup.Lookup("ItemCannotBeSaved_PermissionPropertyValueDoesntExist", itemType.GetLabelForDisplay(), itemId, detailedMessage));
				}
			}
		}

		/// <summary>
		/// Works out the explicit define and undefine requests for this one item ID from the
		/// request DOM, then delegates to the overload below.
		/// </summary>
		public virtual void DefineExplicitXProperties(BaseGetDbCommandParameterArgs getDbCommandParameterArgs, Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc, bool isAddRequest)
		{
			var itemType = getDbCommandParameterArgs.ItemType;
			var item = getDbCommandParameterArgs.Item;

			var propsToProcess = GetExplicitPropertiesToProcess(itemType, item, new[] { getDbCommandParameterArgs.ItemId });
			DefineExplicitXProperties(propsToProcess, getDbCommandParameterArgs, getDbCommandParameterFunc, isAddRequest);
		}

		public virtual void DefineExplicitXProperties(Dictionary<PropertyInfo, Tuple<IsDefinedState, BitwiseColumnOperation>> propsToProcess, BaseGetDbCommandParameterArgs getDbCommandParameterArgs, Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc, bool isAddRequest)
		{
			var itemType = getDbCommandParameterArgs.ItemType;
			// Proceeds when there is something to process, or on an add for an item type whose
			// MorphaeSourceIds contains XPropertiesContainerItemId. So an add still inserts a row
			// with no properties, while an update with an empty map does nothing.
			if (propsToProcess.Count > 0 || (isAddRequest && itemType.MorphaeSourceIds.Contains(XPropertiesContainerItemId)))
			{
				var sqlRequestData = GenerateSQLRequestDataForDefineXProperties(propsToProcess, getDbCommandParameterArgs, getDbCommandParameterFunc);
				var itemId = getDbCommandParameterArgs.ItemId;
				if (isAddRequest)
				{
					InsertRowForItem(itemType.Id, itemId, sqlRequestData);
				}
				else if (propsToProcess.Count > 0)
				{
					UpdateRowForItem(itemType.Id, itemId, sqlRequestData, true);
				}
			}
		}

		/// <summary>
		/// For each explicitly allowed property, reads the "explicit" attribute of its node. "0"
		/// maps to RemoveBit, "1" to SetBit, any other non-empty value throws ArgumentException,
		/// and an absent or empty attribute is skipped. A null itemDom yields no node for any
		/// property.
		/// </summary>
		public Dictionary<PropertyInfo, Tuple<IsDefinedState, BitwiseColumnOperation>> GetExplicitPropertiesToProcess(ItemTypeInfo itemType, XmlElement itemDom, IList<string> itemIds)
		{
			var propertiesToProcess = new Dictionary<PropertyInfo, Tuple<IsDefinedState, BitwiseColumnOperation>>();

			var itemTypeAllowedXProperties = GetExplicitlyAllowedXProperties(itemType.Id, true);
			if (itemTypeAllowedXProperties.Count > 0)
			{
				var explicitlyDefinedPropToProcess = new List<ExplicitAllowedXProperty>();
				var explicitlyUndefinedPropToProcess = new List<ExplicitAllowedXProperty>();
				foreach (ExplicitAllowedXProperty prop in itemTypeAllowedXProperties)
				{
					var propDom = (XmlElement)itemDom?.SelectSingleNode(prop.Xpath);
					var setOp = GetRequiredSetOperations(propDom);
					if (setOp.HasFlag(XPropertySetOperation.Explicit))
					{
						var attrVal = propDom?.GetAttribute("explicit");
						if (!string.IsNullOrEmpty(attrVal))
						{
							if (attrVal.Equals("0", StringComparison.Ordinal))
							{
								propertiesToProcess[prop] = new Tuple<IsDefinedState, BitwiseColumnOperation>(IsDefinedState.Explicit, BitwiseColumnOperation.RemoveBit);
								explicitlyUndefinedPropToProcess.Add(prop);
							}
							else if (attrVal.Equals("1", StringComparison.Ordinal))
							{
								propertiesToProcess[prop] = new Tuple<IsDefinedState, BitwiseColumnOperation>(IsDefinedState.Explicit, BitwiseColumnOperation.SetBit);
								explicitlyDefinedPropToProcess.Add(prop);
							}
							else
							{
								throw new ArgumentException(_errorLookup.Lookup("xPxC_InvalidAttributeValue", "explicit", attrVal));
							}
						}
					}
				}

				// Both permission checks run against every item ID passed in, even when their
				// property list is empty.
				CheckExplicitDefinePermissions(ExplicitDefinePermissionType.Can_Define_Explicitly, explicitlyDefinedPropToProcess, itemType, itemIds);
				CheckExplicitDefinePermissions(ExplicitDefinePermissionType.Can_Undefine_Explicitly, explicitlyUndefinedPropToProcess, itemType, itemIds);
			}

			return propertiesToProcess;
		}

		/// <summary>
		/// Marks every flattened property of the class as implicitly defined from the class with
		/// SetBit. The empty &lt;Item /&gt; element means the update carries no property values
		/// from a request.
		/// </summary>
		public void DefineClassSpecificXProperties(string classId, string itemId, ItemTypeInfo itemType, Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc)
		{
			var xClassInfo = _cacheXProperties.GetXClassInfo(classId);
			var propertiesToProcess = new Dictionary<PropertyInfo, Tuple<IsDefinedState, BitwiseColumnOperation>>();
			foreach (var classAllowedXProperty in xClassInfo.GetClassPropertiesFlatten(_cacheXProperties).Values)
			{
				propertiesToProcess.Add(classAllowedXProperty, new Tuple<IsDefinedState, BitwiseColumnOperation>(IsDefinedState.ImplicitFromXClass, BitwiseColumnOperation.SetBit));
			}
			if (propertiesToProcess.Count > 0)
			{
				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml("<Item />");
				var getDbCommandParameterArgs = new UpdateGetDbCommandParameterArgs
				{
					ItemType = itemType,
					Item = xmlDocument.DocumentElement,
					ItemId = itemId,
					IsRelationshipId = false
				};
				var sqlRequestData = GenerateSQLRequestDataForDefineXProperties(propertiesToProcess, getDbCommandParameterArgs, getDbCommandParameterFunc);
				UpdateRowForItem(itemType.Id, itemId, sqlRequestData, true);
			}
		}

		/// <summary>
		/// Compares case-insensitively against the allowed item types of the classification tree
		/// that owns the class (its SourceId).
		/// </summary>
		public bool IsXClassAllowedForItemType(string classId, string itemTypeId)
		{
			var xClassInfo = _cacheXProperties.GetXClassInfo(classId);
			return _cacheXProperties.GetXClassificationTreeInfo(xClassInfo.SourceId).AllowedItemTypes
				.Any(allowedItemType => string.Equals(allowedItemType.ItemTypeId, itemTypeId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Returns at once when the item type has no attached xProperties. Otherwise the properties
		/// are combined with those of the item's current classes. Values are written with
		/// BitwiseColumnOperation.None, so definition bits are left as they are.
		/// </summary>
		internal void UpdateXPropertyValues(XmlElement item, ItemTypeInfo itemType, Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc, bool ignorePermissions)
		{
			var typeAttachedProps = GetAllowedXPropertiesInternal(itemType.Id, false)
				.ToList();

			if (!typeAttachedProps.Any())
				return;

			var itemId = item.GetAttribute("id");
			var itemClassXProperties = GetXClassSpecificPropertiesForItem(itemId, itemType);
			var xPropsCalculated = GetCalculatedAllowedXProperties(typeAttachedProps, itemClassXProperties);
			var propertiesToProcess = xPropsCalculated.ToDictionary(allowedXProperty => allowedXProperty, allowedXProperty => new Tuple<IsDefinedState, BitwiseColumnOperation>(IsDefinedState.Explicit, BitwiseColumnOperation.None));

			var getDbCommandParameterArgs = new UpdateGetDbCommandParameterArgs
			{
				ItemType = itemType,
				Item = item,
				ItemId = itemId,
				IsRelationshipId = false
			};
			var sqlRequestData = GenerateSQLRequestDataForUpdateXProperties(propertiesToProcess, getDbCommandParameterArgs, getDbCommandParameterFunc);

			// Permission checks use the generated request data, so only columns actually present
			// in the request are checked.
			if (!ignorePermissions)
				CheckXPropertyPermissionsOnUpdate(sqlRequestData, itemId, itemType);

			// The keys are cast back to PropertyInfo because UpdateRowForItem takes that key type.
			UpdateRowForItem(itemType.Id, itemId, sqlRequestData.ToDictionary(x => (PropertyInfo)x.Key, x => x.Value), false);
		}

		/// <summary>
		/// Left outer join on Id. A type property with a class match returns the class version,
		/// inactive only if both are inactive. Example: inactive on the type but active on a class
		/// gives active. A type property without a match is returned unchanged, and class-only
		/// properties are dropped.
		/// </summary>
		private static IEnumerable<AllowedXProperty> GetCalculatedAllowedXProperties(ICollection<AllowedXProperty> typeClassXProperties, ICollection<MergedAllowedXProperty> itemClassXProperties)
		{
			return typeClassXProperties
				.GroupJoin(itemClassXProperties,
					typeClassXProperty => typeClassXProperty.Id,
					itemClassXProperty => itemClassXProperty.Id,
					(typeClassXProperty, itemClassXPropertyOrNullSet) => new { typeClassXProperty, itemClassXPropertyOrNullSet })
				.SelectMany(a => a.itemClassXPropertyOrNullSet.DefaultIfEmpty(),
					(a, itemClassXPropertyOrNull) =>
					{
						if (itemClassXPropertyOrNull != null)
						{
							return itemClassXPropertyOrNull.UpdateIsInactive(itemClassXPropertyOrNull.IsInactive && a.typeClassXProperty.IsInactive);
						}
						return a.typeClassXProperty;
					});
		}

		/// <summary>
		/// Inactive properties are skipped. A parameter named like the property needs CanUpdate.
		/// One named property + "$PERMISSION_ID" needs CanChangeAccess, and its non-null value is
		/// also collected so the referenced permission can be checked for existence. Change access
		/// is checked before update.
		/// </summary>
		private void CheckXPropertyPermissionsOnUpdate(IDictionary<AllowedXProperty, IDictionary<string, InnovatorDBCommandParameter>> updateParameters, string itemId, ItemTypeInfo itemType)
		{
			var list1 = new List<AllowedXProperty>();
			var list2 = new List<AllowedXProperty>();

			var entryCandidates = new Dictionary<string, List<string>>();

			foreach (var allowedXProperty in updateParameters.Keys)
			{
				if (allowedXProperty.IsInactive) continue;

				foreach (var str in updateParameters[allowedXProperty].Keys)
				{
					if (str.Equals(allowedXProperty.Name, StringComparison.OrdinalIgnoreCase))
					{
						list1.Add(allowedXProperty);
					}
					else if (str.Equals(allowedXProperty.Name + "$PERMISSION_ID", StringComparison.OrdinalIgnoreCase))
					{
						list2.Add(allowedXProperty);

						// DBNull is read as null, so clearing a permission ID adds no existence
						// check.
						var value = updateParameters[allowedXProperty][str].Value == DBNull.Value
							? null
							: (string)updateParameters[allowedXProperty][str].Value;

						if (value != null)
						{
							if (!entryCandidates.TryGetValue(value, out var values))
							{
								entryCandidates.Add(value, values = new List<string>());
							}

							values.Add(allowedXProperty.Name);
						}
					}
				}
			}
			CheckXPropertyValuePermissions(PermissionType.CanChangeAccess, list2, itemId, itemType);
			CheckXPropertyValuePermissions(PermissionType.CanUpdate, list1, itemId, itemType);

			// The existence query runs only when at least one non-null permission ID was assigned.
			if (entryCandidates.Count > 0)
			{
				CheckXPropertyValuePermissionsExist(entryCandidates, itemId, itemType);
			}
		}

		/// <summary>
		/// Returns an empty list when the item type has no classification relationship type.
		/// Otherwise it reads the related class IDs of the item's relationship rows, fetches those
		/// classes from the cache, and flattens their properties. Properties sharing an Id across
		/// classes are merged into one MergedAllowedXProperty.
		/// </summary>
		private ICollection<MergedAllowedXProperty> GetXClassSpecificPropertiesForItem(string itemId, ItemTypeInfo itemTypeInfo)
		{
			if (!TryGetXClassRelationshipForItemType(itemTypeInfo.Id, out var relationshipItemTypeInfo))
			{
				return new List<MergedAllowedXProperty>();
			}

			var criteria = new ItemCriteria(_errorLookup, " item_xclass.source_id", itemId);
			var parameters = new InnovatorDBCommandParameterCollection(criteria);
			var commandText = System.FormattableString.Invariant($@"
SELECT    item_xclass.related_id as class_id
FROM      {_database.InnDatabase.QuoteName(relationshipItemTypeInfo.InstanceData)} item_xclass
WHERE     {criteria.SqlClause}");

			var classIds = new List<string>();
			using (var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(commandText, parameters))
			{
				while (!innovatorDataSet.Eof)
				{
					var classId = (string)innovatorDataSet["class_id"];
					classIds.Add(classId);
					innovatorDataSet.MoveNext();
				}
			}

			var actualXClassInfos = _cacheXProperties.GetXClasses(classIds).Values;

			var itemClassXProps = new List<ClassAllowedXProperty>();

			foreach (var xClassInfo in actualXClassInfos)
			{
				itemClassXProps.AddRange(xClassInfo.GetClassPropertiesFlatten(_cacheXProperties).Values);
			}

			var calculatedItemClassXProperties = new Dictionary<string, MergedAllowedXProperty>();

			foreach (var itemClassXProperty in itemClassXProps)
			{
				// The first occurrence of an Id creates the merged entry, and later occurrences
				// from other classes are merged into it.
				if (calculatedItemClassXProperties.TryGetValue(itemClassXProperty.Id, out var classXProperty))
				{
					classXProperty.Merge(itemClassXProperty);
				}
				else
				{
					calculatedItemClassXProperties.Add(itemClassXProperty.Id, new MergedAllowedXProperty(itemClassXProperty));
				}
			}

			return calculatedItemClassXProperties.Values;
		}
	}
}
