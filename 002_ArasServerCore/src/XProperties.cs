using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using IServerEnvironment = Aras.Server.Core.Abstractions.Internal.IServerEnvironment;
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

		/// <summary>
		/// The part of the GetItemTypeForClient request that fetches the xProperties the item type
		/// allows and the ones it holds; empty where xProperties are not supported.
		/// </summary>
		public string ExtendGetItemTypeForClientByXProperties()
		{
			if (!IsXPropertiesSupported)
			{
				return string.Empty;
			}

			const string xPropertyDefinitionAml = "<related_id><Item type='" + XPropertyDefinitionName + "' action='get' select='name,label,data_type,data_source,class_path,category_by,column_alignment,column_width,default_search,default_value,foreign_property,help_text,help_tooltip,is_hidden,is_hidden2,is_indexed,is_keyed,is_multi_valued,is_required,item_behavior,keyed_name_order,max_range,min_range,order_by,pattern,prec,range_inclusive,readonly,scale,sort_order,stored_length,source_id' isCriteria='0'/></related_id>";
			return "<Item type='" + ItemTypeAllowedXPropertyDefinitionName + "' action='get' isCriteria='0'>" + xPropertyDefinitionAml + "</Item>"
				+ "<Item type='" + ItemTypeXPropertyDefinitionName + "' action='get' isCriteria='0'>" + xPropertyDefinitionAml + "</Item>";
		}

		/// <summary>
		/// The parentheses after an xProperty name in a select name the parts of it to read, e.g.
		/// xp-size($value,@explicit,@defined_as,@permission_id); without them only the value is
		/// read. The parts become the select flags of the entry, which then has no sub-select left.
		/// </summary>
		/// <exception cref="ArgumentException">A part is none of these.</exception>
		public void ProcessPropsToSelect(IList<SubSelect> props2Select, ItemTypeInfo itemType)
		{
			for (int i = 0; i < props2Select.Count; i++)
			{
				SubSelect subSelect = props2Select[i];
				if (!subSelect.Name.StartsWith("xp-", StringComparison.Ordinal) || string.IsNullOrEmpty(subSelect.Subselect))
				{
					continue;
				}

				XPropertySelectFlags flags = 0;
				foreach (string part in subSelect.Subselect.Split(','))
				{
					switch (part)
					{
						case "$value":
							flags |= XPropertySelectFlags.Value;
							break;
						case "@explicit":
							flags |= XPropertySelectFlags.Explicit;
							break;
						case "@defined_as":
							flags |= XPropertySelectFlags.DefinedAs;
							break;
						case "@permission_id":
							flags |= XPropertySelectFlags.PermissionId;
							break;
						default:
							throw new ArgumentException(_errorLookup.Lookup("xPxC_InvalidAttributeValue", "select", subSelect.Subselect));
					}
				}

				props2Select[i] = new SubSelect(subSelect.Name) { Functions = subSelect.Functions, XPropertySelectFlags = flags };
			}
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
					{ "@xp", InnovatorDataType.string_, XPropertiesTableSchema },
					{ "@xPropertyValues", InnovatorDataType.string_, XPropertyValuesTableBase + "%" }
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
					{ "@schema", InnovatorDataType.string_, XPropertiesTableSchema },
					{ "@tableName", InnovatorDataType.string_, XPropertyValuesTableBase + "%" }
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
					{ "@identity_list", InnovatorDataType.string_, string.Join(",", _securityPermissions.CurrentUserIdentitiesList) },
					{ "@cur_user_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId },
					{ "@type", InnovatorDataType.string_, permType.ToString().ToLowerInvariant() },
					{ "@itemtype_id", InnovatorDataType.item_, itemType.Id }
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
					// No rows, or a row count other than the number of item and property pairs
					// needing a database check, is treated as a failed check and throws rather than
					// silently granting access.
					if (queryResult.Eof || queryResult.RowsNumber != xPropSecurityNeedCheckInDb.Count * itemIds.Distinct(StringComparer.OrdinalIgnoreCase).Count())
					{
						throw new InnovatorServerException(_errorLookup.Lookup("xPxC_PermissionCheckFailed"));
					}

					// Each row is one (item, property) pair with a property-level result, so
					// missing or extra rows would leave pairs unclassified. The earlier row-count
					// check equates rows with item and property pairs.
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

		#region xProperty value rows

		static XProperties()
		{
			// An xProperty name starts with "xp-"; the match stops before the "$" of its companion
			// columns, so "xp-size$IS_DEFINED" gives "xp-size".
			XPropertyNamePattern = new Regex(@"^xp-[^$]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			// The data types an xPropertyDefinition cannot take: those without an xProperty data
			// type, and the ones whose value the server computes.
			UnsupportedDataTypes = new[]
			{
				InnovatorDataType.image_,
				InnovatorDataType.md5_,
				InnovatorDataType.sequence_,
				InnovatorDataType.filter_list_,
				InnovatorDataType.formatted_text_,
				InnovatorDataType.foreign_,
				InnovatorDataType.global_version_,
				InnovatorDataType.ubigint_,
				InnovatorDataType.ansi_string_,
				InnovatorDataType.ansi_text_
			};
			// The companion columns of each value column, named <property>$<suffix>.
			AdditionalXPropertyColumns = new[] { "PERMISSION_ID", "IS_DEFINED", "FLAGS" };
		}

		/// <summary>
		/// An inactive xProperty is no longer filled in by users, so it may stay required only when
		/// it has a default value to take.
		/// </summary>
		internal static void ValidateXPropertyInactiveFlag(string defaultValue, bool isRequired, PropertyInfo propInfo, bool isInactive, IErrorLookup errorLookup)
		{
			if (isInactive && isRequired && string.IsNullOrEmpty(defaultValue))
			{
				throw new ArgumentException(errorLookup.Lookup("xClassValidation_InactiveRequiredXPropertyWithoutDefaultValue", propInfo.Name));
			}
		}

		/// <summary>
		/// Joins the xProperty value table storageTable, under the alias xPropertyAlias, to the
		/// item table itemAlias by item id and item type id. With secured function parameters and
		/// existsInDB false the secured function of the table is joined instead, which also gives
		/// the &lt;name&gt;_$_permission column of each xProperty.
		/// </summary>
		internal static string GetXPropertyValuesJoinClause(string itemAlias, string xPropertyAlias, string storageTable,
			SecuredFunctionParameters property, bool existsInDB, string itemTypeIdParamName, IInnovatorDatabase innovatorDatabase)
		{
			string source;
			if (property == null || existsInDB)
			{
				source = innovatorDatabase.QuoteName(XPropertiesTableSchema) + "." + innovatorDatabase.GetTableName(storageTable);
			}
			else
			{
				source = string.Format(CultureInfo.InvariantCulture, "[secured].{0}({1}, {2}, {3}, {4}, {5}, {6})",
					DBClasses.SqlQueryHelper.GetSafeDbObjectName(GetSecuredFunctionName(storageTable)),
					property.PermissionType,
					property.IdentityList,
					property.IdentityListId,
					property.UserId,
					property.AllowedPermissions,
					property.EnvironmentAttributes);
			}

			return string.Format(CultureInfo.InvariantCulture, "LEFT OUTER JOIN {0} {1} ON {1}.item_id = {2}.id AND {1}.itemtype_id = {3}",
				source, xPropertyAlias, itemAlias, itemTypeIdParamName);
		}

		/// <summary>
		/// The secured function of a value table is named after it: xPropertyValues2 gives
		/// xPropertyValues2_SECURED.
		/// </summary>
		private static string GetSecuredFunctionName(string storageTable)
		{
			return storageTable + "_SECURED";
		}

		/// <summary>
		/// The class flatten matrix table of a value table takes its numeric suffix:
		/// xPropertyValues gives XCLASS_XPROPERTY_FLATTEN_MATRIX, XPROPERTYVALUES2 gives
		/// XCLASS_XPROPERTY_FLATTEN_MATRIX2.
		/// </summary>
		private static string GetClassXPropertyFlattenMatrixName(string xPropertyValuesTableName)
		{
			ushort postfix = GetPostfixUShort(xPropertyValuesTableName, XPropertyValuesTableBase);
			return postfix == 0
				? ClassXPropertyFlattenMatrixBase
				: ClassXPropertyFlattenMatrixBase + postfix.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The ids of the classification trees that allow the item type.
		/// </summary>
		private static IEnumerable<string> GetAllowedXClassificationTreeIds(string itemTypeId, ICacheXProperties cacheXProperties)
		{
			return cacheXProperties.GetXClassificationTreeItemTypeRelationships(itemTypeId)
				.Select(treeItemType => treeItemType.TreeId)
				.ToList();
		}

		/// <summary>
		/// The relationship from an item type to its classes is the item type named
		/// &lt;item type&gt;_xClass; it exists once a classification tree allows the item type.
		/// </summary>
		private bool TryGetXClassRelationshipForItemType(string itemTypeId, out ItemTypeInfo relationshipItemTypeInfo)
		{
			var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
			relationshipItemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Name, itemType.Name + "_xClass");
			return relationshipItemTypeInfo != null;
		}

		/// <summary>
		/// The set attribute of an xProperty node names what the request sets, joined by "|":
		/// value, explicit, permission_id. A missing node or attribute sets nothing.
		/// </summary>
		/// <exception cref="ArgumentException">A part is none of these.</exception>
		private XPropertySetOperation GetRequiredSetOperations(System.Xml.XmlElement propDom)
		{
			var result = XPropertySetOperation.None;
			string setAttribute = propDom?.GetAttribute("set");
			if (string.IsNullOrEmpty(setAttribute))
			{
				return result;
			}

			foreach (string part in setAttribute.Split('|'))
			{
				if (!Enum.TryParse(part.Trim(), true, out XPropertySetOperation operation) || operation == XPropertySetOperation.None)
				{
					throw new ArgumentException(_errorLookup.Lookup("xPxC_InvalidAttributeValue", "set", setAttribute));
				}

				result |= operation;
			}

			return result;
		}

		/// <summary>
		/// One $IS_DEFINED parameter a property: its value is the bit to set, or the bit to remove
		/// as a negative number (see UpdateRowForItem). BitwiseColumnOperation.None leaves the
		/// property out.
		/// </summary>
		private Dictionary<PropertyInfo, IDictionary<string, InnovatorDBCommandParameter>> GenerateSQLRequestDataForDefineXProperties(
			Dictionary<PropertyInfo, Tuple<IsDefinedState, BitwiseColumnOperation>> propsToProcess,
			BaseGetDbCommandParameterArgs getDbCommandParameterArgs,
			Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc)
		{
			var result = new Dictionary<PropertyInfo, IDictionary<string, InnovatorDBCommandParameter>>();
			int paramIndex = 0;
			foreach (var propToProcess in propsToProcess)
			{
				int bit = (int)propToProcess.Value.Item1;
				switch (propToProcess.Value.Item2)
				{
					case BitwiseColumnOperation.SetBit:
						break;
					case BitwiseColumnOperation.RemoveBit:
						bit = -bit;
						break;
					default:
						continue;
				}

				string paramName = "@xp_defined" + (paramIndex++).ToString(CultureInfo.InvariantCulture);
				result.Add(propToProcess.Key, new Dictionary<string, InnovatorDBCommandParameter>(StringComparer.OrdinalIgnoreCase)
				{
					{ propToProcess.Key.Name + "$IS_DEFINED", new InnovatorDBCommandParameter(paramName, InnovatorDataType.integer_, bit) }
				});
			}

			return result;
		}

		/// <summary>
		/// The value and permission id parameters of each property, as its set attribute asks: the
		/// value is made by getDbCommandParameterFunc, the permission id is taken from the
		/// permission_id attribute (empty clears it). A property the request does not set is left
		/// out.
		/// </summary>
		private IDictionary<AllowedXProperty, IDictionary<string, InnovatorDBCommandParameter>> GenerateSQLRequestDataForUpdateXProperties(
			Dictionary<AllowedXProperty, Tuple<IsDefinedState, BitwiseColumnOperation>> propsToProcess,
			BaseGetDbCommandParameterArgs getDbCommandParameterArgs,
			Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc)
		{
			var result = new Dictionary<AllowedXProperty, IDictionary<string, InnovatorDBCommandParameter>>();
			int paramIndex = 0;
			foreach (var prop in propsToProcess.Keys)
			{
				var propDom = (System.Xml.XmlElement)getDbCommandParameterArgs.Item?.SelectSingleNode(prop.Xpath);
				var setOperations = GetRequiredSetOperations(propDom);
				var columns = new Dictionary<string, InnovatorDBCommandParameter>(StringComparer.OrdinalIgnoreCase);

				if (setOperations.HasFlag(XPropertySetOperation.Value))
				{
					getDbCommandParameterArgs.PropDescr = prop;
					var valueParameter = getDbCommandParameterFunc(getDbCommandParameterArgs);
					if (valueParameter != null)
					{
						// xProperty names hold "-", which a parameter name cannot.
						valueParameter.Name = "@xp_value" + (paramIndex++).ToString(CultureInfo.InvariantCulture);
						columns.Add(prop.Name, valueParameter);
					}
				}

				if (setOperations.HasFlag(XPropertySetOperation.Permission_Id))
				{
					string permissionId = propDom.GetAttribute("permission_id");
					columns.Add(prop.Name + "$PERMISSION_ID", new InnovatorDBCommandParameter(
						"@xp_permission" + (paramIndex++).ToString(CultureInfo.InvariantCulture),
						InnovatorDataType.item_,
						string.IsNullOrEmpty(permissionId) ? DBNull.Value : permissionId));
				}

				if (columns.Count > 0)
				{
					result.Add(prop, columns);
				}
			}

			return result;
		}

		/// <summary>
		/// Gives the new item a row in every value table, with the columns of sqlRequestData that
		/// live in that table; a negative $IS_DEFINED value (a bit to remove) leaves it empty.
		/// </summary>
		private void InsertRowForItem(string itemTypeId, string itemId, IDictionary<PropertyInfo, IDictionary<string, InnovatorDBCommandParameter>> sqlRequestData)
		{
			foreach (string tableName in GetNamesOfXPropertyValueTables())
			{
				var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@id", InnovatorDataType.item_, _guid.NewId() },
					{ "@item_id", InnovatorDataType.item_, itemId },
					{ "@itemtype_id", InnovatorDataType.item_, itemTypeId }
				};
				var columns = new List<string> { "id", "item_id", "itemtype_id" };
				var values = new List<string> { "@id", "@item_id", "@itemtype_id" };
				foreach (var propData in sqlRequestData.Where(data => string.Equals(data.Key.StorageTable, tableName, StringComparison.OrdinalIgnoreCase)))
				{
					foreach (var column in propData.Value)
					{
						if (column.Key.EndsWith("$IS_DEFINED", StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(column.Value.Value, CultureInfo.InvariantCulture) <= 0)
						{
							continue;
						}

						columns.Add(_database.InnDatabase.QuoteName(column.Key));
						values.Add(column.Value.Name);
						parameters.Add(column.Value);
					}
				}

				_database.InnDatabase.ExecuteSQL(string.Format(CultureInfo.InvariantCulture, "INSERT INTO {0}.{1} ({2}) VALUES ({3})",
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableName),
					string.Join(", ", columns),
					string.Join(", ", values)), parameters);
			}
		}

		/// <summary>
		/// Writes the columns of sqlRequestData into the item's rows, one UPDATE a value table.
		/// With isDefineRequest a $IS_DEFINED value is a bit: a positive one is set, a negative one
		/// removed, and no bit left makes the column NULL; other columns take their values.
		/// </summary>
		private void UpdateRowForItem(string itemTypeId, string itemId, IDictionary<PropertyInfo, IDictionary<string, InnovatorDBCommandParameter>> sqlRequestData, bool isDefineRequest)
		{
			foreach (var tableData in sqlRequestData.GroupBy(data => data.Key.StorageTable, StringComparer.OrdinalIgnoreCase))
			{
				var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@item_id", InnovatorDataType.item_, itemId },
					{ "@itemtype_id", InnovatorDataType.item_, itemTypeId }
				};
				var setParts = new List<string>();
				foreach (var column in tableData.SelectMany(data => data.Value))
				{
					string columnName = _database.InnDatabase.QuoteName(column.Key);
					string paramName = column.Value.Name;
					if (isDefineRequest && column.Key.EndsWith("$IS_DEFINED", StringComparison.OrdinalIgnoreCase))
					{
						setParts.Add(string.Format(CultureInfo.InvariantCulture,
							"{0} = NULLIF(CASE WHEN {1} > 0 THEN ISNULL({0}, 0) | {1} ELSE ISNULL({0}, 0) & ~(-{1}) END, 0)",
							columnName, paramName));
					}
					else
					{
						setParts.Add(columnName + " = " + paramName);
					}

					parameters.Add(column.Value);
				}

				if (setParts.Count == 0)
				{
					continue;
				}

				_database.InnDatabase.ExecuteSQL(string.Format(CultureInfo.InvariantCulture, "UPDATE {0}.{1} SET {2} WHERE item_id = @item_id AND itemtype_id = @itemtype_id",
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableData.Key),
					string.Join(", ", setParts)), parameters);
			}
		}

		public void DeleteXPropertiesForItems(ItemTypeInfo itemType, List<string> itemIds)
		{
			if (!IsXPropertiesSupported || itemIds.Count == 0)
			{
				return;
			}

			foreach (string tableName in GetNamesOfXPropertyValueTables())
			{
				var criteria = new ItemCriteria(_errorLookup, "item_id", itemIds);
				var parameters = new InnovatorDBCommandParameterCollection(criteria)
				{
					{ "@itemtype_id", InnovatorDataType.item_, itemType.Id }
				};
				_database.InnDatabase.ExecuteSQL(string.Format(CultureInfo.InvariantCulture, "DELETE FROM {0}.{1} WHERE itemtype_id = @itemtype_id AND {2}",
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableName),
					criteria.SqlClause), parameters);
			}
		}

		/// <summary>
		/// Copies the value rows of each source item to its copy, with all columns but id and
		/// item_id as they are; rows the copy got when it was added are replaced.
		/// </summary>
		public void CopyRowForItem(string itemTypeId, Dictionary<string, string> oldIdsNewIds)
		{
			if (!IsXPropertiesSupported || oldIdsNewIds.Count == 0)
			{
				return;
			}

			var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
			if (!itemType.MorphaeSourceIds.Contains(XPropertiesContainerItemId))
			{
				return;
			}

			foreach (string tableName in GetNamesOfXPropertyValueTables())
			{
				var columnsToCopy = GetXPropertyValueTableColumns(tableName)
					.Where(column => !column.Equals("id", StringComparison.OrdinalIgnoreCase) && !column.Equals("item_id", StringComparison.OrdinalIgnoreCase))
					.Select(column => _database.InnDatabase.QuoteName(column))
					.ToList();
				string sql = string.Format(CultureInfo.InvariantCulture,
					"DELETE FROM {0}.{1} WHERE item_id = @new_item_id AND itemtype_id = @itemtype_id;\r\n" +
					"INSERT INTO {0}.{1} (id, item_id, {2}) SELECT @id, @new_item_id, {2} FROM {0}.{1} WHERE item_id = @old_item_id AND itemtype_id = @itemtype_id",
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableName),
					string.Join(", ", columnsToCopy));
				foreach (var oldIdNewId in oldIdsNewIds)
				{
					var parameters = new InnovatorDBCommandParameterCollection
					{
						{ "@id", InnovatorDataType.item_, _guid.NewId() },
						{ "@new_item_id", InnovatorDataType.item_, oldIdNewId.Value },
						{ "@old_item_id", InnovatorDataType.item_, oldIdNewId.Key },
						{ "@itemtype_id", InnovatorDataType.item_, itemTypeId }
					};
					_database.InnDatabase.ExecuteSQL(sql, parameters);
				}
			}
		}

		private List<string> GetXPropertyValueTableColumns(string tableName)
		{
			var parameters = new InnovatorDBCommandParameterCollection
			{
				{ "@schema", InnovatorDataType.string_, XPropertiesTableSchema },
				{ "@tableName", InnovatorDataType.string_, tableName }
			};
			var result = new List<string>();
			using (var queryResult = _database.InnDatabase.ExecuteSelectCommand(
				"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @tableName", parameters))
			{
				while (!queryResult.Eof)
				{
					result.Add((string)queryResult["COLUMN_NAME"]);
					queryResult.MoveNext();
				}
			}

			return result;
		}

		/// <summary>
		/// The item type's own property of that name, else the xProperty of that name allowed for
		/// it; null when there is neither.
		/// </summary>
		public PropertyInfo GetPropertyInfoForItemType(string itemTypeId, string propName)
		{
			var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
			var property = itemType.GetProperty(_cacheProperties, propName);
			if (property != null || !IsXPropertyName(propName))
			{
				return property;
			}

			return GetAllowedXPropertiesInternal(itemTypeId)
				.FirstOrDefault(xProperty => string.Equals(xProperty.Name, propName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The id of the xClass node and the ids of all classes below it in its tree.
		/// </summary>
		public IEnumerable<string> GetxClassAndAllDescendants(System.Xml.XmlElement xClassNode)
		{
			string classId = xClassNode.GetAttribute("id");
			var xClassInfo = _cacheXProperties.GetXClassInfo(classId);
			var tree = _cacheXProperties.GetXClassificationTreeInfo(xClassInfo.SourceId);
			return tree.GetChildClassesIdsAndSelf(classId, tree.GetParsedHierarchy(_cacheXProperties));
		}

		/// <summary>
		/// The select of the xProperties defined on any of the items, each followed by modifier,
		/// e.g. "xp-size[is_not_null()],xp-color[is_not_null()]"; empty when none is defined.
		/// </summary>
		public string GetSelectAttributeForDefinedXProperties(ItemTypeInfo itemType, IList<string> idList, string modifier)
		{
			if (!IsXPropertiesSupported || idList.Count == 0)
			{
				return string.Empty;
			}

			var definedNames = new List<string>();
			foreach (var tableProps in GetAllowedXPropertiesInternal(itemType.Id).GroupBy(prop => prop.StorageTable, StringComparer.OrdinalIgnoreCase))
			{
				var props = tableProps.ToList();
				var criteria = new ItemCriteria(_errorLookup, "item_id", idList);
				var parameters = new InnovatorDBCommandParameterCollection(criteria)
				{
					{ "@itemtype_id", InnovatorDataType.item_, itemType.Id }
				};
				string sql = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}.{2} WHERE itemtype_id = @itemtype_id AND {3}",
					string.Join(", ", props.Select((prop, i) => string.Format(CultureInfo.InvariantCulture, "MAX(ISNULL({0}, 0)) AS d{1}",
						_database.InnDatabase.QuoteName(prop.Name + "$IS_DEFINED"), i))),
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableProps.Key),
					criteria.SqlClause);
				using (var queryResult = _database.InnDatabase.ExecuteSelectCommand(sql, parameters))
				{
					if (queryResult.Eof)
					{
						continue;
					}

					for (int i = 0; i < props.Count; i++)
					{
						if (Convert.ToInt32(queryResult["d" + i.ToString(CultureInfo.InvariantCulture), 0], CultureInfo.InvariantCulture) > 0)
						{
							definedNames.Add(props[i].Name);
						}
					}
				}
			}

			return string.Join(",", definedNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Select(name => name + modifier));
		}

		/// <summary>
		/// A copy is read with the value, explicit and permission id of each defined xProperty;
		/// the set attribute makes the add of the copy set them all again.
		/// </summary>
		public void HandleCopiedXProperties(System.Xml.XmlElement copiedItem, ItemTypeInfo itemType)
		{
			foreach (System.Xml.XmlElement propertyNode in copiedItem.ChildNodes.OfType<System.Xml.XmlElement>().Where(node => IsXPropertyName(node.LocalName)))
			{
				var setParts = new List<string> { "value" };
				if (propertyNode.HasAttribute("explicit"))
				{
					setParts.Add("explicit");
				}

				if (propertyNode.HasAttribute("permission_id"))
				{
					setParts.Add("permission_id");
				}

				propertyNode.SetAttribute("set", string.Join("|", setParts));
			}
		}

		/// <summary>
		/// After the item's class relationships are applied: each class added must be allowed for
		/// the item type and classifying needs Can_Classify (unclassifying Can_Unclassify); the
		/// properties of the item's classes are marked defined from the class, those no class
		/// gives any more lose that mark; then the xProperty values of the request are written.
		/// </summary>
		public void XClassRelationshipsOnAfterApply(System.Xml.XmlElement itemNode, ItemTypeInfo sourceItemType,
			Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc,
			bool ignorePermissions)
		{
			if (!IsXPropertiesSupported || !sourceItemType.MorphaeSourceIds.Contains(XPropertiesContainerItemId))
			{
				return;
			}

			string itemId = itemNode.GetAttribute("id");
			if (TryGetXClassRelationshipForItemType(sourceItemType.Id, out var relationshipItemType))
			{
				bool classRemoved = false;
				foreach (System.Xml.XmlElement relationship in itemNode.SelectNodes("Relationships[1]/Item"))
				{
					if (!string.Equals(_cacheItemType.GetItemType(relationship).Id, relationshipItemType.Id, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					string action = relationship.GetAttribute("action");
					string classId = XmlItem.GetItemProperty(relationship, "related_id");
					if (string.Equals(action, "add", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(classId))
					{
						if (!IsXClassAllowedForItemType(classId, sourceItemType.Id))
						{
							throw new ArgumentException(_errorLookup.Lookup("xPxC_InvalidAttributeValue", "related_id", classId));
						}

						if (!ignorePermissions)
						{
							CheckClassificationPermissions(XClassificationPermissionType.Can_Classify, classId, itemId, sourceItemType);
						}

						DefineClassSpecificXProperties(classId, itemId, sourceItemType, getDbCommandParameterFunc);
					}
					else if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase) || string.Equals(action, "purge", StringComparison.OrdinalIgnoreCase))
					{
						if (!ignorePermissions && !string.IsNullOrEmpty(classId))
						{
							CheckClassificationPermissions(XClassificationPermissionType.Can_Unclassify, classId, itemId, sourceItemType);
						}

						classRemoved = true;
					}
				}

				if (classRemoved)
				{
					var stillGiven = new HashSet<string>(GetXClassSpecificPropertiesForItem(itemId, sourceItemType).Select(prop => prop.Id), StringComparer.OrdinalIgnoreCase);
					var propsToUndefine = GetClassAllowedXProperties(sourceItemType.Id, false, true)
						.Where(prop => !stillGiven.Contains(prop.Id))
						.ToDictionary(prop => (PropertyInfo)prop, prop => new Tuple<IsDefinedState, BitwiseColumnOperation>(IsDefinedState.ImplicitFromXClass, BitwiseColumnOperation.RemoveBit));
					if (propsToUndefine.Count > 0)
					{
						var args = new UpdateGetDbCommandParameterArgs { ItemType = sourceItemType, Item = itemNode, ItemId = itemId };
						UpdateRowForItem(sourceItemType.Id, itemId, GenerateSQLRequestDataForDefineXProperties(propsToUndefine, args, getDbCommandParameterFunc), true);
					}
				}
			}

			UpdateXPropertyValues(itemNode, sourceItemType, getDbCommandParameterFunc, ignorePermissions);
		}

		#endregion

		#region xProperty definition and assignment events

		/// <summary>
		/// Brings the columns of an xProperty in line with its changed definition: a new name
		/// renames the value column and its companions, a new type or size alters the value
		/// column, and the index and the required rule follow the definition.
		/// </summary>
		public void XPropertyDefinitionAfterUpdate(PropertyInfo oldItem, XPropertyColumn xPropertyColumnNew)
		{
			string storageTable = oldItem.StorageTable;
			bool isRenamed = !string.Equals(oldItem.Name, xPropertyColumnNew.Name, StringComparison.Ordinal);
			bool isColumnChanged = oldItem.DataType != xPropertyColumnNew.InnovatorDataType
				|| oldItem.StoredLength != xPropertyColumnNew.StoredLength
				|| oldItem.Prec != xPropertyColumnNew.Precision
				|| oldItem.Scale != xPropertyColumnNew.Scale;

			// The index and the required constraint refer to the value column, so they go before
			// the column is renamed or altered and come back after.
			if (isRenamed || isColumnChanged)
			{
				DropConstraintForXPropertyValueColumn(oldItem.Name, storageTable);
				if (oldItem.IsIndexed)
				{
					DropIndex(storageTable, oldItem.Name);
				}
			}
			else if (oldItem.IsIndexed && !xPropertyColumnNew.IsIndexed)
			{
				DropIndex(storageTable, oldItem.Name);
			}

			if (isRenamed)
			{
				RenameXPropertyDefinitionColumns(oldItem, xPropertyColumnNew);
			}

			if (isColumnChanged)
			{
				UpdateXColumnsInDb(oldItem, xPropertyColumnNew);
			}

			if (isRenamed || isColumnChanged)
			{
				CreateConstraintForXPropertyValueColumn(xPropertyColumnNew.Name, storageTable);
			}

			if (xPropertyColumnNew.IsIndexed && (isRenamed || isColumnChanged || !oldItem.IsIndexed))
			{
				AddIndexForXPropInDb(xPropertyColumnNew.Name, storageTable);
			}

			if (oldItem.IsRequired != xPropertyColumnNew.IsRequired)
			{
				UpdateIsRequiredFlagInDb(storageTable, xPropertyColumnNew.Name, xPropertyColumnNew.IsRequired);
			}

			if (isRenamed)
			{
				RebuildSecuredFunction(storageTable);
			}
		}

		/// <summary>
		/// The item type may now carry the xProperty: every item of it gets its value rows.
		/// </summary>
		public void XPropertyToItemTypeAfterAdd(string propertyId, string itemtypeId)
		{
			CreateMissingRowsForItemType(_cacheItemType.GetItemType(CriteriaType.Id, itemtypeId));
		}

		/// <summary>
		/// The items of every item type the xProperty is assigned to get their value rows.
		/// </summary>
		public void XPropertyToItemTypeAfterUpdate(string propertyId)
		{
			var criteria = new ItemCriteria(_errorLookup, "related_id", propertyId);
			var parameters = new InnovatorDBCommandParameterCollection(criteria);
			var itemTypeIds = new List<string>();
			using (var queryResult = _database.InnDatabase.ExecuteSelectCommand(string.Format(CultureInfo.InvariantCulture,
				"SELECT source_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName(ItemTypeXPropertyDefinitionName), criteria.SqlClause), parameters))
			{
				while (!queryResult.Eof)
				{
					itemTypeIds.Add((string)queryResult["source_id"]);
					queryResult.MoveNext();
				}
			}

			foreach (string itemTypeId in itemTypeIds.Distinct(StringComparer.OrdinalIgnoreCase))
			{
				CreateMissingRowsForItemType(_cacheItemType.GetItemType(CriteriaType.Id, itemTypeId));
			}
		}

		/// <summary>
		/// The xProperty is no longer assigned to the item type: its items lose the explicit
		/// definition of it, and where nothing defines it any more its value, permission and
		/// flags are cleared.
		/// </summary>
		public void XPropertyToItemTypeAfterDelete(string sourceId, PropertyInfo xPropertyInfo)
		{
			RemoveDefinedBitForItemType(sourceId, xPropertyInfo, IsDefinedState.Explicit);
		}

		/// <summary>
		/// A classification tree now allows the item type (relatedId): every item of it gets its
		/// value rows.
		/// </summary>
		public void XTreeToItemTypeAfterAdd(string relatedId)
		{
			CreateMissingRowsForItemType(_cacheItemType.GetItemType(CriteriaType.Id, relatedId));
		}

		/// <summary>
		/// The tree sourceId no longer allows the item type: the properties its classes gave, and
		/// no class of another tree allowing the item type gives, are no longer defined from a
		/// class on its items.
		/// </summary>
		public void XTreeToItemTypeAfterDelete(string sourceId, ItemTypeInfo relItemTypeInfo)
		{
			var tree = _cacheXProperties.GetXClassificationTreeInfo(sourceId);
			var treeProps = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
			foreach (var xClass in tree.GetXClasses(_cacheXProperties))
			{
				foreach (var classProp in xClass.GetClassPropertiesFlatten(_cacheXProperties).Values)
				{
					treeProps[classProp.Id] = classProp;
				}
			}

			var otherTreesProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var otherTreeIds = GetAllowedXClassificationTreeIds(relItemTypeInfo.Id, _cacheXProperties)
				.Where(treeId => !string.Equals(treeId, sourceId, StringComparison.OrdinalIgnoreCase));
			foreach (var otherTree in _cacheXProperties.GetXClassificationTrees(otherTreeIds).Values)
			{
				foreach (var xClass in otherTree.GetXClasses(_cacheXProperties))
				{
					otherTreesProps.UnionWith(xClass.GetClassPropertiesFlatten(_cacheXProperties).Values.Select(prop => prop.Id));
				}
			}

			foreach (var treeProp in treeProps.Where(prop => !otherTreesProps.Contains(prop.Key)))
			{
				RemoveDefinedBitForItemType(relItemTypeInfo.Id, treeProp.Value, IsDefinedState.ImplicitFromXClass);
			}
		}

		/// <summary>
		/// Gives each item of the item type that has none a row in every value table.
		/// </summary>
		private void CreateMissingRowsForItemType(ItemTypeInfo itemType)
		{
			if (!IsXPropertiesSupported || string.IsNullOrEmpty(itemType.InstanceData))
			{
				return;
			}

			foreach (string tableName in GetNamesOfXPropertyValueTables())
			{
				var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@itemtype_id", InnovatorDataType.item_, itemType.Id }
				};
				_database.InnDatabase.ExecuteSQL(string.Format(CultureInfo.InvariantCulture, @"INSERT INTO {0}.{1} (id, item_id, itemtype_id)
SELECT {2}, item.id, @itemtype_id
FROM {3} item
WHERE NOT EXISTS (SELECT 1 FROM {0}.{1} pv WHERE pv.item_id = item.id AND pv.itemtype_id = @itemtype_id)",
					_database.InnDatabase.QuoteName(XPropertiesTableSchema),
					_database.InnDatabase.GetTableName(tableName),
					_database.InnDatabase.sqlNewId(),
					_database.InnDatabase.GetTableName(itemType.InstanceData)), parameters);
			}
		}

		/// <summary>
		/// Removes one defined bit of the xProperty on all items of the item type; an item left
		/// with no bit loses the value, permission and flags of the property.
		/// </summary>
		private void RemoveDefinedBitForItemType(string itemTypeId, PropertyInfo xProperty, IsDefinedState bit)
		{
			var innovator = _database.InnDatabase;
			var parameters = new InnovatorDBCommandParameterCollection
			{
				{ "@itemtype_id", InnovatorDataType.item_, itemTypeId },
				{ "@bit", InnovatorDataType.integer_, (int)bit }
			};
			string table = innovator.QuoteName(XPropertiesTableSchema) + "." + innovator.GetTableName(xProperty.StorageTable);
			string isDefined = innovator.QuoteName(xProperty.Name + "$IS_DEFINED");
			innovator.ExecuteSQL(string.Format(CultureInfo.InvariantCulture,
				"UPDATE {0} SET {1} = NULLIF(ISNULL({1}, 0) & ~@bit, 0) WHERE itemtype_id = @itemtype_id AND {1} IS NOT NULL",
				table, isDefined), parameters);
			innovator.ExecuteSQL(string.Format(CultureInfo.InvariantCulture,
				"UPDATE {0} SET {2} = NULL, {3} = NULL, {4} = NULL WHERE itemtype_id = @itemtype_id AND {1} IS NULL",
				table,
				isDefined,
				innovator.QuoteName(xProperty.Name),
				innovator.QuoteName(xProperty.Name + "$PERMISSION_ID"),
				innovator.QuoteName(xProperty.Name + "$FLAGS")), parameters);
		}

		/// <summary>
		/// Creates again the secured function of a value table (of every value table when
		/// specificTable is null). It gives the rows of the table with each xProperty's
		/// &lt;name&gt;_$_permission: 9 when the property has no permission of its own, else what
		/// the current identities get from that permission; the value is hidden when that is 0.
		/// Identities that depend on the item (creator, manager, owner, team) are not resolved
		/// here.
		/// </summary>
		public void RebuildSecuredFunction(string specificTable)
		{
			if (!IsXPropertiesSupported)
			{
				return;
			}

			var tableNames = specificTable == null ? GetNamesOfXPropertyValueTables() : new[] { specificTable };
			var innovator = _database.InnDatabase;
			foreach (string tableName in tableNames)
			{
				var selectParts = new List<string> { "pv.id", "pv.item_id", "pv.itemtype_id" };
				var applyParts = new List<string>();
				int i = 0;
				// The xProperties are read from the columns of the table, so the function follows
				// columns added or dropped in this transaction.
				foreach (string xPropertyName in GetXPropertyValueTableColumns(tableName).Where(column => IsXPropertyName(column) && column.IndexOf('$') < 0))
				{
					string permissionAlias = "perm" + (i++).ToString(CultureInfo.InvariantCulture);
					string permissionId = "pv." + innovator.QuoteName(xPropertyName + "$PERMISSION_ID");
					applyParts.Add(string.Format(CultureInfo.InvariantCulture, @"OUTER APPLY
(
	SELECT CASE WHEN {0} IS NULL THEN 9
		ELSE ISNULL((SELECT p FROM innovator.EvaluatePermissions(@type, {0}, NULL, NULL, NULL, NULL, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C')), 0)
	END AS p
) {1}", permissionId, permissionAlias));
					selectParts.Add(string.Format(CultureInfo.InvariantCulture, "CASE WHEN {0}.p > 0 THEN pv.{1} END AS {1}", permissionAlias, innovator.QuoteName(xPropertyName)));
					foreach (string additionalColumn in AdditionalXPropertyColumns)
					{
						selectParts.Add("pv." + innovator.QuoteName(xPropertyName + "$" + additionalColumn));
					}

					selectParts.Add(string.Format(CultureInfo.InvariantCulture, "{0}.p AS {1}", permissionAlias, innovator.QuoteName(xPropertyName + "_$_permission")));
				}

				string body = string.Format(CultureInfo.InvariantCulture, "SELECT {0}\r\nFROM {1}.{2} pv\r\n{3}",
					string.Join(",\r\n\t", selectParts),
					innovator.QuoteName(XPropertiesTableSchema),
					innovator.GetTableName(tableName),
					string.Join("\r\n", applyParts));
				string functionName = GetSecuredFunctionName(tableName);
				_itemTypePermissionController.DropSecuredFunction(functionName, false);
				_itemTypePermissionController.CreateSecuredFunction(functionName, body);
			}
		}

		/// <summary>
		/// A where attribute may name xProperties of the item type; the value tables that hold
		/// them are joined to the query, under the aliases the property query builders use.
		/// </summary>
		public void HandleWhereClause(string whereClause, ItemTypeInfo itemType, QueryDataInfo queryDataInfo, bool ignorePermissions)
		{
			if (string.IsNullOrEmpty(whereClause) || whereClause.IndexOf("xp-", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return;
			}

			foreach (var xProperty in GetAllowedXPropertiesInternal(itemType.Id))
			{
				if (whereClause.IndexOf(xProperty.Name, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					xProperty.GetSqlQueryBuilderInstance()
						.AddJoinForXPropertyValuesTable(itemType.InstanceData, queryDataInfo, ignorePermissions, _database.InnDatabase);
				}
			}
		}

		#endregion

		#region xClassification tree migration

		/// <summary>
		/// After a classification tree is saved (id) compares it with the tree as it was before
		/// (oldTreeInfo, null for a new tree) and applies the changes to the stored class data:
		/// the flattened properties of added and changed classes, the permissions the classes
		/// share with the root class, and the required flag of properties whose class made it
		/// required or not. A deleted tree (id null) takes its classes with it, so nothing is left
		/// to migrate.
		/// </summary>
		public void XTreeProcessMigration(XTreeMigrationModel oldTreeInfo, string id, LanguagesList languagesList)
		{
			if (id == null)
			{
				return;
			}

			var newTreeInfo = XTreePrepareForMigration(id);
			var migration = new XClassificationMigrationModel(oldTreeInfo, newTreeInfo, _errorLookup);
			migration.ProcessingChanges(_cacheXProperties);

			var migrationResult = new XClassificationMigrationResult();
			migrationResult.Merge(XClassificationMigrationAmlBuilder.GenerateAmlForUpdateFlattenOfAddedOrUpdatedXClasses(id, migration.AddedClasses, true));
			migrationResult.Merge(XClassificationMigrationAmlBuilder.GenerateAmlForUpdateFlattenOfAddedOrUpdatedXClasses(id, migration.UpdatedClasses, false));
			migrationResult.Merge(XClassificationMigrationAmlBuilder.GenerateAmlForUpdatePermission(migration.GetXClassesToUpdatePermissions(), newTreeInfo.RootXClass, id));

			// Deletes go first, so an entry that is replaced is gone before it is added again.
			ApplyMigrationAmls(migrationResult.AmlsWithDeleteAction, (inDom, outDom) => _deleteItem.DeleteItem(inDom, outDom));
			ApplyMigrationAmls(migrationResult.AmlsWithAddAction, (inDom, outDom) => _addItem.AddItem(inDom, outDom));
			ApplyMigrationAmls(migrationResult.AmlsWithEditAction, (inDom, outDom) => _editItem.EditItem(inDom, outDom));

			foreach (var updatedClass in migration.UpdatedClasses)
			{
				foreach (var xProperty in updatedClass.PropertiesWithUpdatedIsRequired)
				{
					var xPropertyInfo = _cacheXProperties.GetXProperties(new[] { xProperty.Id }).Values.First();
					UpdateIsRequiredFlagForClassInDb(xPropertyInfo.StorageTable, updatedClass.Id, xPropertyInfo.Name, xProperty.IsRequired);
				}
			}
		}

		/// <remarks>A fault of any request stops the migration with that fault.</remarks>
		private static void ApplyMigrationAmls(IEnumerable<string> amls, Action<System.Xml.XmlDocument, System.Xml.XmlDocument> apply)
		{
			foreach (string aml in amls)
			{
				var inDom = BaseXml.CreateNewXMLDocument(aml);
				var outDom = BaseXml.CreateNewXMLDocument();
				apply(inDom, outDom);
				if (Soap.HasAnyFault(outDom))
				{
					throw new InnovatorServerException(outDom);
				}
			}
		}

		#endregion

		#endregion
	}
}
