using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ExtendedClassification;
using Aras.Server.Core.ExtendedClassification.DataMigration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;
using IAddItem = Aras.Server.Core.Abstractions.Internal.IAddItem;

namespace Aras.Server.Core
{
	internal partial class XProperties : IXProperties
	{
		#region Public
		#region Public members

		public bool IsXPropertiesSupported
		{
			get
			{
				// Looks up the xPropertyDefinition item type once and caches the result. Later
				// calls never re-query, even if that type is added afterwards.
				bool value = _isXPropertiesSupported
					?? (bool)(_isXPropertiesSupported = _cacheItemType.TryGetItemType(CriteriaType.Name,
						XPropertyDefinitionName) != null);
				return value;
			}
		}

		#endregion

		#region Public methods

		public XTreeMigrationModel XTreePrepareForMigration(string treeId)
		{
			return new XTreeMigrationModel(treeId, _cacheXProperties, _errorLookup);
		}

		public string GetContainerItemContextId(string itemId, string itemtypeId)
		{
			// Example: item type "T1" with item "I1" gives "xContainerItem_T1_I1".
			return string.Format(CultureInfo.InvariantCulture, "xContainerItem_{0}_{1}", itemtypeId, itemId);
		}

		#endregion
		#endregion

		#region Internal
		#region Ctors

		public XProperties(IDatabase database, ICacheItemType cacheItemType, ICacheXProperties cacheXProperties,
			ICacheProperties cacheProperties, ICacheRelationshipType cacheRelationshipType, IGuidModule guid,
			Func<IGetItem> getItemProxy, Func<IAddItem> addItemProxy, Func<IEditItemModule> editItem,
			Func<IDelete> deleteItem, IErrorLookup errorLookup, ILogonUserInfo logonUserInfo,
			ISecurityPermissions securityPermissions, IEnvironmentAttributeModule environmentAttributeModule,
			IServerEnvironment serverEnvironment, Func<IItemTypePermissionController> itemTypePermissionController)
		{
			_database = database;
			_cacheItemType = cacheItemType;
			_cacheXProperties = cacheXProperties;
			_cacheProperties = cacheProperties;
			_cacheRelationshipType = cacheRelationshipType;
			_guid = guid;
			_errorLookup = errorLookup;
			_logonUserInfo = logonUserInfo;
			_environmentAttributeModule = environmentAttributeModule;
			_serverEnvironment = serverEnvironment;
			_securityPermissions = securityPermissions;
			// Resolving these services is deferred until Initialize, which must run before any
			// member that uses them.
			_initialize = () =>
			{
				_getItem = getItemProxy();
				_editItem = editItem();
				_deleteItem = deleteItem();
				_addItem = addItemProxy();
				_itemTypePermissionController = itemTypePermissionController();
			};
		}

		#endregion

		#region Internal members

		private const int CountOfServiceColumnsInXPropertyValuesTable = 3;
		internal const short MaxCountOfXPropertiesInTable = 100;
		internal const string XPropertiesTableSchema = "xp";
		internal const string XPropertyValuesTableBase = "xPropertyValues";
		internal const string ClassXPropertyFlattenMatrixBase = "XCLASS_XPROPERTY_FLATTEN_MATRIX";
		internal const string XTreeContextKey = "XTreeBeforeUpdateInfo";
		internal const string XPropContainerContextKey = "XPropContainerItemUpdateInfo";

		internal void Initialize()
		{
			_initialize();
		}

		internal static bool IsXPropertyName(string propertyName)
		{
			return XPropertyNamePattern.IsMatch(propertyName);
		}

		private static string GetXPropertyName(string columnName)
		{
			return XPropertyNamePattern.Match(columnName).Value;
		}
		#endregion
		#endregion

		#region Private
		#region Fields

		private bool? _isXPropertiesSupported;
		private readonly IDatabase _database;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheXProperties _cacheXProperties;
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly IGuidModule _guid;
		private IGetItem _getItem;
		private IEditItemModule _editItem;
		private IDelete _deleteItem;
		private IAddItem _addItem;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IEnvironmentAttributeModule _environmentAttributeModule;
		private readonly IErrorLookup _errorLookup;
		private readonly ISecurityPermissions _securityPermissions;
		private IItemTypePermissionController _itemTypePermissionController;
		private readonly Action _initialize;
		private readonly IServerEnvironment _serverEnvironment;

		#endregion

		#region const
		internal const string ItemTypeXPropertyDefinitionName = "ItemType_xPropertyDefinition";
		internal const string ItemTypeAllowedXPropertyDefinitionName = "xItemTypeAllowedProperty";
		internal const string XPropertyDefinitionName = "xPropertyDefinition";
		internal const string XClassXPropertyRelShipName = "XCLASS_XPROPERTYDEFINITION";
		internal const string XClassificationTreeName = "xClassificationTree";
		internal const string XClassTableName = "XClass";
		internal const string XClassXPropFlatten = "xClass_xProperty_Flatten";
		internal const string XClassificationTreeToItemTypeName = "xClassificationTree_ItemType";
		internal const string XClassifiableItemXClassName = "xClassifiableItem_xClass";
		internal const string XClassClassificationPermName = "xClass_Classification_Perm";
		internal const string XClassPropValuePermName = "xClass_xPropValue_Perm";
		internal const string XPropertiesContainerItemId = "2073428E99384916938E3519AF1C0A44";
		internal const string XClassifiableItemXClassId = "930ACA5CE9AC49708F730EEDFE9AB885";
		internal const string XClassRelShipTypeId = "903F54E4E13D41528A561CD01BAF31F6";
		internal const string XClassificationTreeId = "BE722B4824314594AA4AFC3CC9A18CCA";
		internal const int MaxParametersPerSqlRequest = 1500;
		private const short MaxColumnsInSelectQuery = 4000;
		#endregion

		#region static
		internal static Regex XPropertyNamePattern;
		internal static readonly InnovatorDataType[] UnsupportedDataTypes;

		internal static string[] AdditionalXPropertyColumns { get; }
		#endregion
		/// <summary>
		/// Lists base tables in the xp schema whose names start with xPropertyValues. The LIKE
		/// pattern also matches any table that merely shares that prefix.
		/// </summary>
		internal virtual string[] GetNamesOfXPropertyValueTables()
		{
			var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@xp", InnovatorDataType.String, XPropertiesTableSchema },
					{ "@xPropertyValues", InnovatorDataType.String, XPropertyValuesTableBase + "%" }
				};

			var queryResult = _database.InnDatabase.ExecuteSelectCommand(@"SELECT TABLE_NAME
				FROM INFORMATION_SCHEMA.TABLES
				WHERE [TABLE_TYPE] = 'BASE TABLE' AND [TABLE_SCHEMA] = @xp AND [TABLE_NAME] LIKE @xPropertyValues", parameters);

			var result = new string[queryResult.RowsNumber];
			// Assumes the cursor starts on the first row and RowsNumber equals the number of rows
			// returned.
			for (var i = 0; i < queryResult.RowsNumber; i++)
			{
				result[i] = queryResult.Value("TABLE_NAME").ToString();
				queryResult.MoveNext();
			}
			return result;
		}

		/// <summary>
		/// Returns the total column count of each value table, service columns included. Table
		/// names are the keys, so each table appears once thanks to GROUP BY.
		/// </summary>
		internal Dictionary<string, int> GetCountOfColumnsPerXPropertyValuesTable()
		{
			var result = new Dictionary<string, int>();

			var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@schema", InnovatorDataType.String, XPropertiesTableSchema },
					{ "@tableName", InnovatorDataType.String, XPropertyValuesTableBase + "%" }
				};

			using (var queryResult =
					_database.InnDatabase.ExecuteSelectCommand(@"
SELECT cols.TABLE_NAME, COUNT(cols.COLUMN_NAME) AS COLUMNS_COUNT
FROM INFORMATION_SCHEMA.COLUMNS cols
WHERE TABLE_SCHEMA = @schema AND TABLE_NAME LIKE @tableName
GROUP BY cols.TABLE_NAME", parameters))
			{
				while (!queryResult.Eof)
				{
					result.Add((string)queryResult["TABLE_NAME"], Convert.ToInt32(queryResult["COLUMNS_COUNT"], CultureInfo.InvariantCulture));
					queryResult.MoveNext();
				}
			}

			return result;
		}

		internal ICollection<AllowedXProperty> GetPolymorphicProperties(string itemTypeId)
		{
			// XPropertiesContainer is polymorphic for extended classification and for scheme independent xProperties implementation.
			// So we should return union of polymorphic xPropertyDef and classification xProperties in such case.
			if (itemTypeId.Equals(XPropertiesContainerItemId, StringComparison.OrdinalIgnoreCase))
			{
				var query = @"
SELECT
	[ID],NAME
FROM
	innovator.XPROPERTYDEFINITION
WHERE
	[ID] IN (
		SELECT
			DISTINCT RELATED_ID
		FROM
			innovator.[ITEMTYPE_XPROPERTYDEFINITION]
		UNION
		SELECT
			DISTINCT xClassPropDef.related_id
		FROM
			innovator.[XCLASS_XPROPERTYDEFINITION] xClassPropDef
			INNER JOIN innovator.[XCLASS] xClass ON xClass.id = xClassPropDef.source_id
			INNER JOIN innovator.[XCLASSIFICATIONTREE] xTree ON xTree.id = xClass.source_id
			INNER JOIN innovator.[XCLASSIFICATIONTREE_ITEMTYPE] xTreeItemType ON xTreeItemType.source_id = xTree.id
)";
				var queryResult = _database.InnDatabase.ExecuteSelectCommand(query, null);
				var allXPropsFromMetadata = new List<string>(queryResult.RowsNumber);
				while (!queryResult.Eof)
				{
					allXPropsFromMetadata.Add((string)queryResult["id"]);
					queryResult.MoveNext();
				}

				// The database query only selects ids. Property data comes from the cache, and
				// anything the cache does not return is dropped.
				return _cacheXProperties.GetXProperties(allXPropsFromMetadata).Values.Select(x => new AllowedXProperty(x)).OrderBy(x => x.Name).ToArray();
			}

			return _cacheXProperties.GetPolymorphicXProperties(itemTypeId).ToArray();
		}

		private IEnumerable<AllowedXProperty> GetAllowedXPropertiesInternal(string itemTypeId, bool withoutInactive = false)
		{
			var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);

			// Polymorphic types take the union of their morphae's properties instead of the class
			// and explicit merge below.
			if (itemType.ImplementationType == ImplementationType.Polymorphic)
			{
				return GetPolymorphicProperties(itemTypeId);
			}

			// Only item types whose morphae sources include the xProperties container can carry
			// xProperties. Others get an empty list.
			if (!itemType.MorphaeSourceIds.Contains(XPropertiesContainerItemId))
			{
				return new List<AllowedXProperty>();
			}

			// The unordered forms are requested because the merged list is sorted once at the end.
			var classProps = GetClassAllowedXProperties(itemTypeId, withoutInactive, true);

			var explicitProps = GetExplicitlyAllowedXProperties(itemTypeId, true);

			//result props sort
			var allowedXProps = new List<AllowedXProperty>(classProps);
			foreach (AllowedXProperty explicitXProp in explicitProps)
			{
				// SingleOrDefault throws if two class properties share a name case-insensitively.
				// A name match that is not a MergedAllowedXProperty is neither added nor changed.
				var itemTypeProp = allowedXProps.SingleOrDefault(prop => string.Equals(prop.Name, explicitXProp.Name, StringComparison.OrdinalIgnoreCase)) as MergedAllowedXProperty;

				if (itemTypeProp == null)
				{
					allowedXProps.Add(explicitXProp);
				}
				else
				{
					// An explicit assignment overrides inactivity inherited from classification,
					// so the merged property stays active.
					itemTypeProp.IsInactive = false;
				}
			}
			return allowedXProps.OrderBy(propertyInfo => propertyInfo.Name);
		}

		public virtual ICollection<PropertyInfo> GetAllowedXProperties(string itemTypeId, bool withoutInactive = false)
		{
			return GetAllowedXPropertiesInternal(itemTypeId, withoutInactive).ToArray();
		}

		internal virtual ICollection<ExplicitAllowedXProperty> GetExplicitlyAllowedXProperties(string itemTypeId, bool withoutOrdering = false)
		{
			var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
			if (!itemType.MorphaeSourceIds.Contains(XPropertiesContainerItemId))
			{
				return new List<ExplicitAllowedXProperty>();
			}

			var result = itemType.GetExplicitXProperties(_cacheXProperties);

			if (withoutOrdering)
			{
				return result.ToArray();
			}

			//sort
			return result.OrderBy(propertyInfo => propertyInfo.Name).ToArray();
		}

		internal virtual IEnumerable<MergedAllowedXProperty> GetClassAllowedXProperties(string itemTypeId, bool withoutInactive,
				bool withoutOrdering = false)
		{
			if (!_cacheItemType.GetItemType(CriteriaType.Id, itemTypeId).MorphaeSourceIds.Contains(XPropertiesContainerItemId))
			{
				return new List<MergedAllowedXProperty>();
			}

			var allXClassificationTreeIds = GetAllowedXClassificationTreeIds(itemTypeId, _cacheXProperties);
			var trees = _cacheXProperties.GetXClassificationTrees(allXClassificationTreeIds).Values;

			var mergedProps = new Dictionary<string, MergedAllowedXProperty>();
			foreach (var tree in trees)
			{
				foreach (var xClass in tree.GetXClasses(_cacheXProperties))
				{
					foreach (var xClassProp in xClass.GetClassPropertiesFlatten(_cacheXProperties).Values)
					{
						if (withoutInactive && xClassProp.IsInactive)
						{
							continue;
						}
						MergedAllowedXProperty xPropToFill;
						// A property reached through several trees or classes is keyed by id and
						// merged into one entry.
						if (mergedProps.TryGetValue(xClassProp.Id, out xPropToFill))
						{
							xPropToFill.Merge(xClassProp);
						}
						else
						{
							mergedProps.Add(xClassProp.Id, new MergedAllowedXProperty(xClassProp));
						}
					}
				}
			}

			if (mergedProps.Count == 0)
			{
				return new List<MergedAllowedXProperty>();
			}

			if (withoutOrdering)
			{
				return mergedProps.Values;
			}
			//ordering
			return mergedProps.Values.OrderBy(propertyInfo => propertyInfo.Name);
		}

		/// <summary>
		/// Throws InsufficientPermissionsException unless the current user holds permType on every
		/// property in xProps for every item in itemIds. Checks that the properties can answer
		/// without the database skip the query. Only the CheckInDb ones go to SQL.
		/// </summary>
		private void CheckExplicitDefinePermissions(ExplicitDefinePermissionType permType, List<ExplicitAllowedXProperty> xProps, ItemTypeInfo itemType, IList<string> itemIds)
		{
			var denSecurityAllowedXPropsDependingOnIdentities = new Dictionary<AllowedXProperty, List<string>>();
			var notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities = new Dictionary<AllowedXProperty, List<string>>();
			var xPropSecurityNeedCheckInDb = new Dictionary<string, AllowedXProperty>();

			foreach (var xProp in xProps)
			{
				// Failures decided without the database apply to all items in itemIds, so each
				// gets a copy of the full id list.
				DependentPermissionCheck permCheck = xProp.HasExplicitDefinePermission(permType, _securityPermissions);
				if (permCheck.PermissionCheckResult != PermissionCheckResult.HasPermissions)
				{
					if (permCheck.PermissionCheckResult == PermissionCheckResult.CheckInDb)
					{
						xPropSecurityNeedCheckInDb.Add(xProp.Id, xProp);
					}
					else if (string.Equals(permCheck.PermissionType, ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly.ToString(),
							StringComparison.OrdinalIgnoreCase))
					{
						denSecurityAllowedXPropsDependingOnIdentities.Add(xProp, new List<string>(itemIds));
					}
					else
					{
						notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities.Add(xProp, new List<string>(itemIds));
					}
				}
			}

			//need to check in db
			if (xPropSecurityNeedCheckInDb.Count > 0)
			{
				var itemCriteria = new ItemCriteria(_errorLookup, "item.id", itemIds);
				// The suffixes keep the two criteria's SQL parameter names distinct within one
				// command.
				itemCriteria.ParamName += "_items";
				var xPropCriteria = new ItemCriteria(_errorLookup, "it_xpd.related_id", xPropSecurityNeedCheckInDb.Keys.ToList());
				xPropCriteria.ParamName += "_props";
				var parameters = new InnovatorDBCommandParameterCollection(itemCriteria)
				{
					xPropCriteria,
					{ "@identity_list", InnovatorDataType.String, string.Join(",", _securityPermissions.CurrentUserIdentitiesList) },
					{ "@cur_user_id", InnovatorDataType.Item, _logonUserInfo.ArasUserId },
					{ "@type", InnovatorDataType.String, permType.ToString().ToLowerInvariant() },
					{ "@itemtype_id", InnovatorDataType.Item, itemType.Id }
				};

				var selectQuery = new SelectQueryBuilder(_errorLookup);

				selectQuery.AddSelect("item.id as item_id");
				selectQuery.AddSelect("it_xpd.related_id as prop_id");

				selectQuery.AddSelect("perm.p as perm");

				selectQuery.AddFrom(string.Format(CultureInfo.InvariantCulture, "{0} item", _database.InnDatabase.GetTableName(itemType.InstanceData)));
				selectQuery.AddFrom(string.Format(CultureInfo.InvariantCulture, "INNER JOIN {0} it_xpd ON it_xpd.source_id = @itemtype_id", _database.InnDatabase.GetTableName(ItemTypeXPropertyDefinitionName)));

				// Builds, per item row, the comma-separated identity list used for the permission
				// check. It is the current user's identities plus creator, manager and owner
				// identities that depend on the item, plus team roles and the team identity when
				// the user belongs to the item's team. FOR XML PATH('') concatenates the rows into
				// one string.
				selectQuery.AddFrom(
@"	OUTER APPLY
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

				// ISNULL maps a missing evaluation result to 0, so a property with no matching
				// permission row is treated as not permitted.
				selectQuery.AddFrom(@"
CROSS APPLY
(
	SELECT ISNULL(p, 0) as p FROM [innovator].[EvaluatePermissionExplicitDefine](@type, it_xpd.related_id, @itemtype_id, dynamicIdentityResolved.identity_list)
) as perm");

				selectQuery.AddWhere(itemCriteria.SqlClause);
				selectQuery.AddWhere(xPropCriteria.SqlClause);

				// For any permission other than Can_Get_IsDefined_Explicitly, the get permission
				// is evaluated too. A user who may not even see that a property is explicitly
				// defined is reported under that permission instead.
				if (permType != ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly)
				{
					selectQuery.AddSelect("perm_get_isdefined_explicitly.p as perm_get_isdefined_explicitly");
					selectQuery.AddFrom(
@"
CROSS APPLY
(
	SELECT ISNULL(p, 0) as p FROM [innovator].[EvaluatePermissionExplicitDefine]('can_get_isdefined_explicitly', it_xpd.related_id, @itemtype_id, dynamicIdentityResolved.identity_list)
) as perm_get_isdefined_explicitly");
				}

				using (var queryResult = _database.InnDatabase.ExecuteSelectCommand(selectQuery.GetResult(), parameters))
				{
					// No rows, or a row count other than the number of properties needing a
					// database check, is treated as a failed check and throws rather than silently
					// granting access.
					if (queryResult.Eof || queryResult.RowsNumber != xPropSecurityNeedCheckInDb.Count)
					{
						throw new InnovatorServerException(_errorLookup.Lookup("xPxC_PermissionCheckFailed"));
					}

					// Each row is one (item, property) pair with a property-level result, so
					// missing or extra rows would leave pairs unclassified. The earlier row-count
					// check equates rows with properties, so it matches only when one item id is
					// checked.
					while (!queryResult.Eof)
					{
						var itemId = (string)queryResult["item_id"];
						var xPropId = (string)queryResult["prop_id"];
						var xProp = xPropSecurityNeedCheckInDb[xPropId];

						// A missing perm value defaults to NoPermissions, so null is treated as
						// denied.
						if ((PermissionCheckResult)queryResult["perm", (int)PermissionCheckResult.NoPermissions] != PermissionCheckResult.HasPermissions)
						{
							List<string> itemIdentities;
							if (!notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities.TryGetValue(xProp, out itemIdentities))
							{
								notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities.Add(xProp, itemIdentities = new List<string>());
							}
							itemIdentities.Add(itemId);
						}
						else if (permType != ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly &&
								(PermissionCheckResult)queryResult["perm_get_isdefined_explicitly", (int)PermissionCheckResult.NoPermissions] == PermissionCheckResult.NoPermissions)
						{
							List<string> itemIdentities;
							if (!denSecurityAllowedXPropsDependingOnIdentities.TryGetValue(xProp, out itemIdentities))
							{
								denSecurityAllowedXPropsDependingOnIdentities.Add(xProp, itemIdentities = new List<string>());
							}
							itemIdentities.Add(itemId);
						}

						queryResult.MoveNext();
					}
				}
			}


			// The requested permission is reported first. The Can_Get_IsDefined_Explicitly
			// failures are thrown only when every property passed the requested permission.
			if (notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities.Count > 0)
			{
				throw CreateInsufficientPermissionsException(permType.ToString(), notDenSecurityNotDefinedAllowedXPropsDependingOnIdentities, "xProperty_InsufficientPermissions");
			}

			if (denSecurityAllowedXPropsDependingOnIdentities.Count > 0)
			{
				throw CreateInsufficientPermissionsException(ExplicitDefinePermissionType.Can_Get_IsDefined_Explicitly.ToString(), denSecurityAllowedXPropsDependingOnIdentities, "xProperty_InsufficientPermissions");
			}
		}

		private InsufficientPermissionsException CreateInsufficientPermissionsException(string permType, Dictionary<AllowedXProperty, List<string>> failedPropsInfo, string errorLookupKey)
		{
			// Properties are sorted by name so the message text is stable. The label is used when
			// present, else the name.
			var failedAllowedXpropsDetails = "\r\n" + string.Join(",\r\n", failedPropsInfo.OrderBy(pair => pair.Key.Name).Select(pair =>
				_errorLookup.Lookup("xProperty_InsufficientPermissions_Details",
					pair.Key.Label ?? pair.Key.Name, string.Join("', '", pair.Value))));
			// Strips the first four characters of the permission name, e.g.
			// "Can_Get_IsDefined_Explicitly" becomes "get_isdefined_explicitly" for the message.
			var action = permType.Substring(4).ToLowerInvariant();
			return new InsufficientPermissionsException(_errorLookup.Lookup(errorLookupKey,
				action, failedAllowedXpropsDetails));
		}

		#endregion
	}
}
