/*
 * Copies items on the server in two independent ways. CopyItem and CopyItemExInternal work on XML:
 * they read the item with one level of relationships, give every element a new id (the old one
 * kept in donor_id), mark it for add, strip system properties, give names unique "Copy of" values,
 * and recurse into dependent related items. CopyItem2Internal works on the database:
 * CopyItemRecursive collects the new rows for each item type id in a RecursiveCopyResult, and a
 * shared CopiedItemsList maps each original id to its copy. Item references are then remapped and
 * the rows inserted, after which the queued updates, lifecycle resets, file clones, workflows and
 * history records run. Every copy must be registered in the CopiedItemsList before UpdateItemIds
 * runs, because the remapping only recognises ids found there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Files;
using Aras.Server.Workflow;
using Microsoft.Data.SqlClient;

namespace Aras.Server.Core
{
	internal class ExportImportInternal : IExportImport
	{
		/// <summary>
		/// Dependencies injected by the constructor; the class keeps no other state, so per-call
		/// data such as the CopiedItemsList and CopyItemOptions travels through method parameters.
		/// </summary>
		private readonly ICache _cache;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly IErrorLookup _errorLookup;
		private readonly IDatabase _db;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IServerEvents _serverEvents;
		private readonly IAddItem _addItem;
		private readonly IGetItem _getItem;
		private readonly IPermissions _permissions;
		private readonly IPropertyValidator _propertyValidator;
		private readonly IInternalMethodsFactory _internalMethodsFactory;
		private readonly IRevisions _revisions;
		private readonly IKeyedName _keyedName;
		private readonly IVaultFileManager _vaultFileManager;
		private readonly IGuidModule _guid;
		private readonly IXProperties _xProperties;
		private readonly IVaultTransaction _vaultTransaction;
		private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
		private readonly IActionProcessor _actionProcessor;
		private readonly IVersioningDisciplineFactory _versioningDisciplineFactory;

		public ExportImportInternal(
			IAddItem addItem,
			IDatabase db,
			ICache cache,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			ICacheRelationshipType cacheRelationshipType,
			IErrorLookup errorLookup,
			ILogonUserInfo logonUserInfo,
			IGetItem getItem,
			IPermissions permissions,
			IPropertyValidator propertyValidator,
			IInternalMethodsFactory internalMethodsFactory,
			IGuidModule guid,
			IServerEvents serverEvents,
			IRevisions revisions,
			IKeyedName keyedName,
			IVaultFileManager vaultFileManager,
			IXProperties xProperties,
			IVaultTransaction vaultTransaction,
			ITokenProtectedFunctions tokenProtectedFunctions,
			IActionProcessor actionProcessor,
			IVersioningDisciplineFactory versioningDisciplineFactory
		)
		{
			_cache = cache;
			_cacheItemType = cacheItemType;
			_cacheProperties = cacheProperties;
			_cacheRelationshipType = cacheRelationshipType;
			_errorLookup = errorLookup;
			_db = db;
			_logonUserInfo = logonUserInfo;
			_addItem = addItem;
			_getItem = getItem;
			_permissions = permissions;
			_propertyValidator = propertyValidator;
			_internalMethodsFactory = internalMethodsFactory;
			_guid = guid;
			_serverEvents = serverEvents;
			_vaultFileManager = vaultFileManager;
			_xProperties = xProperties;
			_vaultTransaction = vaultTransaction;
			_revisions = revisions;
			_keyedName = keyedName;
			_tokenProtectedFunctions = tokenProtectedFunctions;
			_actionProcessor = actionProcessor;
			_versioningDisciplineFactory = versioningDisciplineFactory;
		}

		#region // Copy Related
		/// <summary>
		/// Builds the insert rows for copies of the given ids of one item type without writing
		/// anything to the database. It recurses into private permissions, dependent related items,
		/// dependent items referenced by properties, and all relationships. Permission renames are
		/// only queued as UPDATE statements in the result. Rows whose original id is already in
		/// copiedItems are skipped, so cycles and repeated references produce one copy each.
		/// </summary>
		private RecursiveCopyResult CopyItemRecursive(ItemTypeInfo itemType, IList<string> idsToCopy, CopyItemOptions copyItemOptions, CopiedItemsList copiedItems)
		{
			// RelationshipType rows are refused before any database read happens.
			if (itemType.Name.Equals("RelationshipType", StringComparison.Ordinal))
			{
				throw new ArgumentException("RelationshipType cannot be copied", nameof(itemType));
			}

			var currentResult = new RecursiveCopyResult();

			var insertItems = new InsertItems();

			var properties = itemType.GetProperties(_cacheProperties);
			// SelectItemsByIds throws when no row matches, so the loop below always sees at least
			// one row.
			var itemsToProcess = SelectItemsByIds(itemType, idsToCopy);
			itemsToProcess.MoveFirst();

			// This list is registered under the item type id before the loop; lists that nested
			// calls build for the same type are later appended into it by MergeResults.
			currentResult.Items.Add(itemType.Id, insertItems);

			while (itemsToProcess.Eof == false)
			{
				var originalId = itemsToProcess.GetValue<string>("id");
				// This row was copied earlier in the recursion. Columns count as initialized
				// only once a processed row has set them up, so a later row still supplies them.
				if (copiedItems.ContainsKey(originalId))
				{
					insertItems.ColumnsInitialized = insertItems.Items.Count > 0;
					itemsToProcess.MoveNext();
					continue;
				}

				// An empty permission_id leaves newPermissionId null, and that null is what the
				// OnCopy context and its command parameter receive.
				var permissionId = itemsToProcess.GetValue<string>("permission_id");
				string newPermissionId = null;
				if (!string.IsNullOrEmpty(permissionId))
				{
					newPermissionId = permissionId;
					// A private permission is duplicated unless this is a versioning copy.
					// newPermissionId keeps the original id because the copy is registered in
					// copiedItems, and UpdateItemIds later rewrites permission_id to the copy's
					// id.
					if (Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(itemsToProcess["is_permission_private", false])
						&& copyItemOptions.IsVersioning == false)
					{
						var permissionCopyResult = CopyPermission(permissionId, copiedItems, currentResult);

						var permissionTableName = _db.InnDatabase.GetTableName("Permission");
						// Sets the copied permission's name to its own new id; the statement is
						// only queued here and runs in CopyItem2Internal after InsertCopiedItems
						// has created the permission row.
						var permissionUpdateStatement = string.Format(
							CultureInfo.InvariantCulture,
							"UPDATE {0} SET name=@new_perm_id WHERE id=@new_perm_id",
							permissionTableName);

						var parameters = new InnovatorDBCommandParameterCollection
						{
							{"@new_perm_id", InnovatorDataType.item_, permissionCopyResult.NewId}
						};
						currentResult.UpdateStatements.Add(new SqlWithParameters(permissionUpdateStatement, parameters));
					}
				}

				if (itemType.IsRelationship)
				{
					// For a relationship whose related type is dependent, and only when
					// CopyRelatedItem is set, the related item is copied first so its new id
					// exists in copiedItems when related_id is remapped.
					var relatedItemTypeId = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType.Id).RelatedId;
					var relatedId = itemsToProcess.GetValue<string>("related_id") ?? string.Empty;
					if (copyItemOptions.CopyRelatedItem
						&& !string.IsNullOrEmpty(relatedItemTypeId)
						&& !string.IsNullOrEmpty(relatedId))
					{
						var relatedItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relatedItemTypeId);
						if (relatedItemTypeInfo.IsDependent)
						{
							// DoLockRelated runs the update permission check when LockRelatedItem
							// is set and supplies the lockItem flag for the related copy.
							currentResult.MergeResults(CopyItem(
								copyItemOptions.CopyRelatedItem,
								copyItemOptions.LockRelatedItem,
								DoLockRelated(copyItemOptions, relatedItemTypeInfo, relatedId),
								copyItemOptions.IsVersioning,
								relatedItemTypeInfo,
								relatedId,
								copiedItems)
							);
						}
					}
				}

				// The new id is registered before any property is evaluated, so recursive calls
				// from GetPropertyValue or CopyRelationships that reach this row again find it
				// already copied.
				var newItemId = _guid.NewId();
				copiedItems.Add(originalId, new CopiedItemInfo(newItemId, itemType));

				// One context object is shared by every property's OnCopy handler for this row. A
				// handler returning false leaves that property out of the row.
				var onCopyEvent = new OnPropertyCopyEventData();
				onCopyEvent.CopiedItems = copiedItems;
				onCopyEvent.ItemType = itemType;
				onCopyEvent.NewPermissionId = newPermissionId;
				onCopyEvent.RecordSet = itemsToProcess;
				onCopyEvent.DbConnection = _db.InnDatabase;
				onCopyEvent.CommandParameter = new InnovatorDBCommandParameter("$t_new_perm_id_1", InnovatorDataType.item_, newPermissionId);

				var insertItem = new InsertItem(newItemId, originalId);

				foreach (var property in properties)
				{
					string propertyValue = null;
					// Whatever the handler writes into propertyValue is replaced by
					// GetPropertyValue on the next step.
					if (property.GetEventsInstance().OnCopy(onCopyEvent, ref propertyValue))
					{
						// Columns are recorded only while ColumnsInitialized is false, so the
						// first row processed fixes the column list used for the bulk insert.
						insertItems.SetupTableColumn(property, itemsToProcess);

						propertyValue = GetPropertyValue(property, insertItem, itemType, copyItemOptions, itemsToProcess, copiedItems, currentResult);

						insertItem.Properties.Add(property, propertyValue);
					}
				}

				insertItems.Items.Add(insertItem);

				insertItems.ColumnsInitialized = true;
				itemsToProcess.MoveNext();
			}

			// Relationships are looked up for all requested ids, including rows skipped above;
			// CopyRelationships relies on every one of them being in copiedItems.
			var criteria = new ItemCriteria(_errorLookup, idsToCopy);
			var relResult = CopyRelationships(itemType, criteria, copiedItems, copyItemOptions);
			currentResult.MergeResults(relResult);

			return currentResult;
		}

		/// <summary>
		/// Runs once the whole recursion is finished, so every copy's new id is known. Each
		/// item-typed value that names a copied original is swapped for the copy's id. Example:
		/// related_id = A, where A was copied as A2, becomes A2, while a reference to an item that
		/// was not copied stays as it is.
		/// </summary>
		private static void UpdateItemIds(RecursiveCopyResult result, CopiedItemsList copiedItems)
		{
			foreach (var insertItems in result.Items.Values)
			{
				UpdateItemIds(insertItems.Items, copiedItems);
			}
		}

		/// <summary>
		/// Only properties of data type item are examined; null values and ids absent from
		/// copiedItems are left untouched.
		/// </summary>
		private static void UpdateItemIds(IList<InsertItem> items, CopiedItemsList copiedItems)
		{
			foreach (var insertItem in items)
			{
				for (var i = 0; i < insertItem.Properties.Count; ++i)
				{
					var property = insertItem.Properties.ElementAt(i);
					if (property.Key.DataType == InnovatorDataType.item_)
					{
						var propValue = property.Value;
						if (propValue != null && copiedItems.ContainsKey(propValue))
						{
							insertItem.Properties[property.Key] = copiedItems[propValue].NewId;
						}
					}
				}
			}
		}

		/// <summary>
		/// Gives the value a new copy receives for a system property. Any other name sets
		/// isKnownPropertyName to false so the caller applies its own rules. A null return with
		/// isKnownPropertyName true means the column is written as NULL. For example, locked_by_id
		/// yields the current user only when LockItem is set.
		/// </summary>
		internal static string GetDefaultSystemPropertyValue(
			IVersioningDisciplineFactory versioningDisciplineFactory,
			string propertyName,
			string id,
			ItemTypeInfo itemType,
			CopyItemOptions copyItemOptions,
			IInnovatorDataSet itemsToProcess,
			string currentUserId,
			IRevisions revisions,
			out bool isKnownPropertyName
		)
		{
			isKnownPropertyName = true;
			switch (propertyName)
			{
				case "id":
					return id;
				case "created_on":
				case "modified_on":
				case "pending_date":
					// Timestamps are the current UTC time, formatted with invariant culture down
					// to milliseconds.
					return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
				case "release_date":
				case "effective_date":
				case "superseded_date":
					return null;
				case "modified_by_id":
				case "created_by_id":
					return currentUserId;
				case "locked_by_id":
					return copyItemOptions.LockItem
						? currentUserId
						: null;
				case "new_version":
					//ArasModules uses DB trigger the trg_copy_as_new_get_version_insert for calculate pseudo-random new_version in methods "Copy Item (2)" and
					//"GetNewVersionableItem". So for all versioning methods except "Copy Item (2)", including "PromoteItem" method, we only need keep
					//new version value from "new_version" properties.
					var newVersionValue = versioningDisciplineFactory
						.Create(itemType.IsVersionable, itemType.VersioningDisciplineType)
						.GetNewVersionValueForNewItem(copyItemOptions);
					// A discipline that answers with the literal text new_version means the source
					// row's own value is kept; any other answer is escaped and used as the value.
					if (newVersionValue.Equals("new_version", StringComparison.OrdinalIgnoreCase))
					{
						return itemsToProcess[propertyName]?.ToString();
					}

					return newVersionValue.EscapeString();
				// Each copy starts as the current item of generation 1.
				case "is_current":
				case "generation":
					return "1";
				// config_id defaults to the copy's own id, which starts a new configuration;
				// GetPropertyValue keeps the source value instead when CopyConfigId is set.
				case "config_id":
					return id;
				case "major_rev":
					// The revision is computed with null passed as the current revision.
					return revisions.GetNextRevision(itemType, null);
				// The id is a placeholder that StartDefaultLifeCycleForCopy replaces through
				// RebuildKeyedName when the type requires it.
				case "keyed_name":
					// will rebuild keyed name for copies of items in these types
					return id;
				default:
					isKnownPropertyName = false;
					return null;
			}
		}

		/// <summary>
		/// Decides one column value of a copied row, in this order. First, classification, and
		/// config_id when CopyConfigId is set, are taken from the source. Next come the system
		/// defaults, then a predefined source_id for relationships. After that the rules depend on
		/// data type: item references, sequences, unsigned big integers, and strings that are
		/// overridden or renamed. Anything else is copied unchanged from the source row.
		/// </summary>
		private string GetPropertyValue(
			PropertyInfo property,
			InsertItem insertItem,
			ItemTypeInfo itemType,
			CopyItemOptions copyItemOptions,
			IInnovatorDataSet itemsToProcess,
			CopiedItemsList copiedItems,
			RecursiveCopyResult copyResult
		)
		{
			switch (property.Name)
			{
				case "classification":
					return itemsToProcess.GetValue<string>(property.Name);
				case "config_id" when copyItemOptions.CopyConfigId:
					return itemsToProcess.GetValue<string>(property.Name);
			}

			// The user id is null when no logon info is available, so created_by_id and similar
			// columns would be written as NULL.
			var prop = GetDefaultSystemPropertyValue(
				_versioningDisciplineFactory,
				property.Name,
				insertItem.Id,
				itemType,
				copyItemOptions,
				itemsToProcess,
				_logonUserInfo?.ArasUserId,
				_revisions,
				out var knownProperty);
			if (knownProperty)
			{
				return prop;
			}

			// CopyRelationships sets PredefinedSourceId to the parent's new id, which attaches
			// relationship copies to the copied parent.
			if (itemType.IsRelationship
				&& string.Equals(property.Name, "source_id", StringComparison.Ordinal)
				&& !string.IsNullOrEmpty(copyItemOptions.PredefinedSourceId)
			)
			{
				return copyItemOptions.PredefinedSourceId;
			}

			var dataType = property.DataType;
			var propertyName = property.Name;
			if (dataType == InnovatorDataType.item_)
			{
				// A reference to the row's own original id becomes its new id at once. References
				// into a dependent type are copied once when CopyRelatedItem is set. All other
				// references keep their source value here, though UpdateItemIds may still remap
				// them.
				var propertyValue = itemsToProcess[propertyName]?.ToString();
				if (!string.IsNullOrEmpty(propertyValue))
				{
					if (propertyValue.Equals(insertItem.OriginalId, StringComparison.OrdinalIgnoreCase))
					{
						return insertItem.Id;
					}

					var dataSource = property.DataSource;
					if (!string.IsNullOrEmpty(dataSource))
					{
						var itemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Id, dataSource);
						if (itemTypeInfo is not null && itemTypeInfo.IsDependent && copyItemOptions.CopyRelatedItem)
						{
							// The guard prevents a second copy of the same target. After CopyItem
							// runs, the id is certain to be present, because CopyItemRecursive
							// registers it or throws if the row is missing.
							if (!copiedItems.ContainsKey(propertyValue))
							{
								copyResult.MergeResults(CopyItem(
									copyItemOptions.CopyRelatedItem,
									copyItemOptions.LockRelatedItem,
									false,
									copyItemOptions.IsVersioning,
									itemTypeInfo,
									propertyValue,
									copiedItems)
								);
							}

							return copiedItems[propertyValue].NewId;
						}
					}
				}

				return propertyValue;
			}

			if (dataType == InnovatorDataType.sequence_)
			{
				// The sequence name is the property's data source. Each copy draws a fresh value,
				// so sequence numbers are never duplicated from the source row.
				var seqName = _cacheProperties
					.GetPropertyInfo(itemType.Id, propertyName)
					.DataSource;

				var nextSeqVal = _db.InnDatabase.GetNextSequenceValue("id", seqName);
				// A null sequence value stops the whole copy with a general server fault.
				if (nextSeqVal == null)
				{
					var resDom = BaseXml.CreateNewXMLDocument();
					var msg = _errorLookup.Lookup("CopyItemEx2_NewSequenceValueNotCreated");
					Soap.SetErrorMessage(resDom, FaultCodes.Aras_GeneralServerFault, msg, "GetNextSequenceValue for sequence with id " + seqName + " returned Nothing");
					throw new InnovatorServerException(resDom);
				}

				return nextSeqVal;
			}

			if (dataType is InnovatorDataType.ubigint_ or InnovatorDataType.global_version_)
			{
				// The raw bytes are turned into a numeric string here; BulkInsert converts ubigint
				// values back to bytes.
				return ConvertUnsignedBigIntToNumericString(property, itemsToProcess);
			}

			string propVal = null;
			// RootItemOriginal is set only when the request carries useInputProperties='1', and it
			// is consulted only for string properties below.
			if (copyItemOptions.RootItemOriginal != null)
			{
				propVal = XmlItem.GetItemProperty(copyItemOptions.RootItemOriginal, property.Name);
			}

			if (dataType == InnovatorDataType.string_)
			{
				if (!string.IsNullOrEmpty(propVal))
				{
					// An input value overrides the source value only after it is checked against
					// the property's pattern.
					_propertyValidator.TestForPatternMistmatch(itemType, property, propVal);
					return propVal.EscapeString();
				}

				// Keyed strings with no input override get a unique "Copy of" name, for example
				// "Copy of Bolt".
				if (property.IsKeyed)
				{
					var originalPropValue = itemsToProcess[property.Name, string.Empty]?.ToString();
					return GetNewKeyedPropertyValue(originalPropValue, itemType.InstanceData, property.Name);
				}
			}

			return itemsToProcess[property.Name]?.ToString();
		}

		/// <summary>
		/// Returns null for a missing or DBNull value, so the copy stores NULL. Any other value is
		/// expected to be a byte array.
		/// </summary>
		private static string ConvertUnsignedBigIntToNumericString(PropertyInfo property, IInnovatorDataSet itemsToProcess)
		{
			var value = itemsToProcess[property.Name];
			if (value == null || Convert.IsDBNull(value))
			{
				return null;
			}

			return UBigIntConverter.ToNumericString((byte[])value);
		}

		/// <summary>
		/// Probes the item's table for a value no row uses yet, running one SELECT per attempt. It
		/// tries "Copy of X", then "Copy (2) of X", "Copy (3) of X" and so on. Example: when "Copy
		/// of Bolt" and "Copy (2) of Bolt" already exist, the result is "Copy (3) of Bolt". The
		/// result is escaped before it is returned.
		/// </summary>
		private string GetNewKeyedPropertyValue(string originalValue, string itemTypeTableName, string propertyName)
		{
			var counter = 1;
			var proposedPropertyValue = $"Copy of {originalValue}";

			var sql = string.Format(
				CultureInfo.InvariantCulture,
				"SELECT [ID] FROM {0} WHERE {1}=@name",
				_db.InnDatabase.QuoteName(itemTypeTableName),
				_db.InnDatabase.QuoteName(propertyName));
			var parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add("@name", InnovatorDataType.string_, proposedPropertyValue);
			var exists = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);
			while (!exists.Eof)
			{
				counter++;
				proposedPropertyValue = $"Copy ({counter}) of {originalValue}";
				// The same parameter object is reused; only its value changes for each new
				// proposal.
				parameters[0].Value = proposedPropertyValue;
				exists = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);
			}

			return proposedPropertyValue.EscapeString();
		}

		/// <summary>
		/// Returns true only when LockRelatedItem is set, and in that case calls the update
		/// permission check on the related item first.
		/// </summary>
		private bool DoLockRelated(CopyItemOptions copyOptions, ItemTypeInfo relatedItemTypeInfo, string relatedItemId)
		{
			var lockRelated = false;
			if (copyOptions.LockRelatedItem)
			{
				_permissions.CheckPermissions(relatedItemTypeInfo, new[] { relatedItemId }, PermissionType.CanUpdate);
				lockRelated = true;
			}
			return lockRelated;
		}

		/// <summary>
		/// Writes all rows of one item type in a single SqlBulkCopy on the current connection and
		/// transaction, so the insert belongs to the surrounding transaction. Columns come from
		/// TableColumns, which the first processed row set up. Ubigint columns are typed as byte
		/// arrays and every other column holds strings. KeepIdentity keeps any identity values
		/// supplied by the source.
		/// </summary>
		private void BulkInsert(string tableName, InsertItems insertItems)
		{
			using (var relatedIdTable = new DataTable())
			{
				relatedIdTable.Locale = CultureInfo.InvariantCulture;
				using (var sqlBulkCopy = new SqlBulkCopy(_db.InnDatabase.CurrentConnection, SqlBulkCopyOptions.KeepIdentity, _db.InnDatabase.CurrentTransaction))
				{
					foreach (var tableColumn in insertItems.TableColumns)
					{
						if (tableColumn.DataType == InnovatorDataType.ubigint_)
						{
							relatedIdTable.Columns.Add(tableColumn.Name, typeof(byte[]));
						}
						else
						{
							relatedIdTable.Columns.Add(tableColumn.Name);
						}

						sqlBulkCopy.ColumnMappings.Add(tableColumn.Name, tableColumn.Name);
					}

					foreach (var insertItem in insertItems.Items)
					{
						var row = relatedIdTable.NewRow();
						foreach (var property in insertItem.Properties)
						{
							// A null value, or the text "null" in any letter case, becomes a
							// database NULL.
							if (property.Value == null || property.Value.Equals("null", StringComparison.OrdinalIgnoreCase))
							{
								row[property.Key.Name] = DBNull.Value;
							}
							else
							{
								row[property.Key.Name] = property.Key.DataType == InnovatorDataType.ubigint_
									? UBigIntConverter.ToBytes(property.Value)
									: property.Value;
							}
						}

						relatedIdTable.Rows.Add(row);
					}

					sqlBulkCopy.DestinationTableName = tableName;
					sqlBulkCopy.WriteToServer(relatedIdTable);
				}
			}
		}

		/// <summary>
		/// Copies one item with its own options: config_id is regenerated and no source_id is
		/// predefined.
		/// </summary>
		private RecursiveCopyResult CopyItem(bool copyRelatedItem, bool lockRelated, bool lockItem, bool isVersioning, ItemTypeInfo itemType, string itemId, CopiedItemsList copiedItems)
		{
			var options = new CopyItemOptions();
			options.CopyConfigId = false;
			options.PredefinedSourceId = null;
			options.CopyRelatedItem = copyRelatedItem;
			options.LockRelatedItem = lockRelated;
			options.LockItem = lockItem;
			options.IsVersioning = isVersioning;
			return CopyItemRecursive(itemType, new[] { itemId }, options, copiedItems);
		}

		/// <summary>
		/// Reads every column of the requested rows, plus an is_permission_private flag taken from
		/// each row's permission. A NULL is_private reads as '0'. Types with md5 properties are
		/// read through a token-protected table function that receives the function protection
		/// token. When no row matches, ItemNotFoundException is thrown.
		/// </summary>
		private InnovatorDataSet SelectItemsByIds(ItemTypeInfo itemType, IList<string> idlist)
		{
			var criteria = new ItemCriteria(_errorLookup, idlist);

			var parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add(criteria.ParamName, criteria.ParamType, criteria.ParamValue);

			var tableName = _db.InnDatabase.GetTableName(itemType);
			if (itemType.GetProperties(_cacheProperties).Any(propertyInfo => propertyInfo.DataType == InnovatorDataType.md5_))
			{
				tableName = "[tokenprotected]." + tableName + "(@functionProtectionToken)";
				parameters.Add("@functionProtectionToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken);
			}

			var permissionTableName = _db.InnDatabase.GetTableName("Permission");
			criteria.ColumnName = "id";
			var queryTable = string.Format(
				CultureInfo.InvariantCulture,
				"SELECT *, (SELECT {0}(is_private,'0') FROM {1} WHERE id=t.permission_id) is_permission_private FROM {2} t WHERE {3}",
				_db.InnDatabase.sqlNull(),
				permissionTableName,
				tableName,
				criteria.SqlClause);

			var rs = _db.InnDatabase.ExecuteSelectCommand(queryTable, parameters);
			if (rs.Eof)
			{
				throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, criteria));
			}

			return rs;
		}

		/// <summary>
		/// Copies the permission without related copying, locking or versioning, then returns its
		/// entry. If it was already copied, CopyItemRecursive skips it and the existing entry comes
		/// back.
		/// </summary>
		private CopiedItemInfo CopyPermission(string permissionId, CopiedItemsList copiedItems, RecursiveCopyResult copyResult)
		{
			var permissionType = _cacheItemType.GetItemType(CriteriaType.Name, "Permission");
			copyResult.MergeResults(CopyItem(false, false, false, false, permissionType, permissionId, copiedItems));
			return copiedItems[permissionId];
		}

		/// <summary>
		/// Collects every relationship whose source is one of the copied ids across this type's
		/// relationship types, all in one UNION ALL query. The rows are grouped by source and
		/// relationship type. Each group is then copied through CopyItemRecursive with
		/// PredefinedSourceId set to the parent's new id. Relationship copies are never locked.
		/// </summary>
		private RecursiveCopyResult CopyRelationships(ItemTypeInfo itemType, ItemCriteria itemCriteria, CopiedItemsList copiedItems, CopyItemOptions copyItemOptions)
		{
			// copy all the relationships of all the items we copied
			itemCriteria.ColumnName = "source_id";
			// The ItemCriteria built from the copied ids has just been switched to source_id, so
			// the same parameter now matches the children of those ids.
			var parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add(itemCriteria.ParamName, itemCriteria.ParamType, itemCriteria.ParamValue);
			parameters.Add("@is_current", InnovatorDataType.boolean_, "1");

			var relatedReltypesList = _cacheRelationshipType.GetRelTypesList(itemType.Id, true);
			var relCopyResult = new RecursiveCopyResult();
			if (relatedReltypesList != null && relatedReltypesList.Count > 0)
			{
				var selects = new List<string>(relatedReltypesList.Count);
				for (var i = 0; i < relatedReltypesList.Count; i++)
				{
					var reltype = relatedReltypesList[i];
					var isRelationshipSourceExists = !string.IsNullOrEmpty(reltype.SourceId);
					// Relationship types without a source, and those named fr_Representation, are
					// not queried.
					var isRelationshipExists = !string.Equals(reltype.Name, "fr_Representation", StringComparison.Ordinal);
					if (isRelationshipExists && isRelationshipSourceExists)
					{
						var tableName = _db.InnDatabase.GetTableName(reltype.InstanceData);

						// Each SELECT tags its rows with @relship_idN, the relationship type's id,
						// so every union row tells which type it belongs to. Using the loop index
						// keeps parameter names distinct even when some types are skipped.
						var select = string.Format(
							CultureInfo.InvariantCulture,
							"SELECT @relship_id{0} AS [relatedtypeid], [id], [related_id], [source_id] FROM {1} WHERE {2}",
							i,
							tableName,
							itemCriteria.SqlClause);

						//One of reasons for this code is the filtering of conflict "relationships path".
						//For example, old and released SpecificationPlan with some Requirements "before" change.
						//After that, user checks out new SpecificationPlan. In this case we should copy only "released" Requirements but not directly from "old" SpecificationPlan
						//So we filter out all "old" Requirements for versionable items because only versionable items has "version-aware" relationship types from definition
						if (_cacheItemType.GetItemType(CriteriaType.Id, reltype.RelationshipId).IsVersionable)
						{
							select += " AND [IS_CURRENT] = @is_current";
						}


						selects.Add(select);
						parameters.Add("@relship_id" + i, InnovatorDataType.item_, reltype.RelationshipId);
					}
				}

				if (selects.Count > 0)
				{
					var reltypeIds = _db.InnDatabase.ExecuteSelectCommand(string.Join(" UNION ALL ", selects.ToArray()), parameters);
					var relationshipsGroupedByParentAndType = new Dictionary<string, Dictionary<string, List<string>>>();
					while (!reltypeIds.Eof)
					{
						// Groups original relationship ids first by source, then by relationship
						// type, so each group can be copied with a single recursive call.
						var sourceId = reltypeIds.GetValue<string>("source_id");
						var originalRelationshipId = reltypeIds.GetValue<string>("id");
						var relTypeId = reltypeIds.GetValue<string>("relatedtypeid");

						if (!relationshipsGroupedByParentAndType.TryGetValue(sourceId, out var relationshipsGroupedByType))
						{
							relationshipsGroupedByType = new Dictionary<string, List<string>>();
							relationshipsGroupedByParentAndType.Add(sourceId, relationshipsGroupedByType);
						}

						relationshipsGroupedByType.AddValueToList(relTypeId, originalRelationshipId);
						reltypeIds.MoveNext();
					}

					foreach (var sourceId in relationshipsGroupedByParentAndType.Keys)
					{
						var relationshipsGroupedByType = relationshipsGroupedByParentAndType[sourceId];
						foreach (var type in relationshipsGroupedByType.Keys)
						{
							var relationshipIds = relationshipsGroupedByType[type];
							// Every sourceId here is one of the ids passed in, and each of those
							// is already in copiedItems, either copied earlier in the recursion or
							// skipped as already copied.
							var relatedPropertyCopiedAs = copiedItems[sourceId].NewId;

							var relatedItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, type);
							var relationshipCopyOptions = new CopyItemOptions();
							relationshipCopyOptions.CopyConfigId = copyItemOptions.CopyConfigId;
							relationshipCopyOptions.PredefinedSourceId = relatedPropertyCopiedAs;
							relationshipCopyOptions.CopyRelatedItem = copyItemOptions.CopyRelatedItem;
							relationshipCopyOptions.LockRelatedItem = copyItemOptions.LockRelatedItem;
							relationshipCopyOptions.IsVersioning = copyItemOptions.IsVersioning;
							relationshipCopyOptions.LockItem = false;
							relCopyResult.MergeResults(CopyItemRecursive(relatedItemTypeInfo, relationshipIds, relationshipCopyOptions, copiedItems));
						}
					}
				}
			}

			return relCopyResult;
		}
		#endregion

		/// <summary>
		/// Handles the XML copy request. do_add and do_lock are on unless the attribute is exactly
		/// "0". Files are refused. The method runs onBeforeCopy, builds the copy's XML through
		/// CopyItemExInternal, and optionally sets locked_by_id. When do_add is on it sends that
		/// XML to AddItem. It finally calls OnAfterCopy with a one-entry CopiedItemsList that maps
		/// the request id to the new id.
		/// </summary>
		public void CopyItem(XmlDocument inDom, XmlDocument responseDom)
		{
			var itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			var addCopy = !"0".Equals(itemNode.GetAttribute("do_add"), StringComparison.Ordinal);
			var lockCopy = !"0".Equals(itemNode.GetAttribute("do_lock"), StringComparison.Ordinal);

			var itemType = _cacheItemType.GetItemType(itemNode);

			if (itemType.Name.Equals("File", StringComparison.Ordinal))
			{
				throw new NotSupportedException("Copy not supported for File");
			}

			var eventParams = new Dictionary<XmlDocument, object> { { inDom, null } };
			_serverEvents.Execute(itemType, "onBeforeCopy", 0, eventParams, true);

			CopyItemExInternal(inDom, responseDom);
			// A fault written into the response becomes an exception here, so no add is attempted
			// on a failed copy.
			if (Soap.HasAnyFault(responseDom))
			{
				throw new InnovatorServerException(responseDom);
			}

			var copiedItems = new CopiedItemsList();
			var copiedAs = Soap.GetNotNullResponseItem(responseDom, _errorLookup);
			// The entry is built before AddItem runs, from the id CopyItemExInternal gave the
			// copy.
			var copiedItemInfo = new CopiedItemInfo(copiedAs.GetAttribute("id"), itemType);

			if (lockCopy)
			{
				XmlItem.SetItemProperty(copiedAs, "locked_by_id", _logonUserInfo.ArasUserId);
			}

			var additionalDom = BaseXml.CreateNewXMLDocument();
			if (addCopy)
			{
				BaseXml.CopyXmlDocument(additionalDom, responseDom);

				_addItem.AddItem(additionalDom, responseDom);

				if (Soap.HasAnyFault(responseDom))
				{
					throw new InnovatorServerException(responseDom);
				}
			}

			BaseXml.CopyXmlDocument(additionalDom, responseDom);
			copiedItems.Add(itemNode.GetAttribute("id"), copiedItemInfo);
			_serverEvents.OnAfterCopy(itemType, additionalDom, responseDom, copiedItems);
		}

		/// <summary>
		/// This is the equivalent of the old "Copy Item" AML servermethod.
		/// </summary>
		public void CopyItemExInternal(XmlDocument itemDom, XmlDocument responseDom)
		{
			// Fetches the item with every non-null property, its defined extended properties and
			// one level of relationships, then rewrites the result in place. Dependent related
			// items, and the ItemType behind a RelationshipType, are copied by recursive calls
			// that reuse getItemDom and responseDom. Item references anywhere in the tree are
			// redirected to new ids through donor_id, and label or keyed strings get unique "Copy
			// of" names. On a fault the method returns with the fault left in responseDom rather
			// than throwing.
			var database = _db.InnDatabase;
			var parameters = new InnovatorDBCommandParameterCollection();

			var itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);

			var itemId = itemNode.GetAttribute("id");
			var itemTypeName = itemNode.GetAttribute("type");

			var getItemDom = BaseXml.CreateNewXMLDocument();
			var itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
			var xPropsSelect = _xProperties.GetSelectAttributeForDefinedXProperties(itemType, new[] { itemId }, "($value, @explicit, @permission_id)");
			getItemDom.LoadXml(
				"<Item type='" + itemTypeName + "' id='" + itemId + "' language='*' select='*[is_not_null()]" + (!string.IsNullOrEmpty(xPropsSelect) ? ", " + xPropsSelect : string.Empty) + "' levels='1' />");

			// GetItem of the item to copy
			_getItem.GetItem(getItemDom, responseDom);
			if (Soap.HasAnyFault(responseDom))
			{
				return;
			}

			var rootElem = Soap.GetNotNullResponseItem(responseDom, _errorLookup);

			// History relationships are removed so they are not copied.
			var historyPath = string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='History']");
			foreach (XmlElement relElem in rootElem.SelectNodes(historyPath))
			{
				relElem.ParentNode.RemoveChild(relElem);
			}

			// The root and each first-level relationship keep their old id in donor_id; later
			// steps use that attribute to redirect item references.
			rootElem.SetAttribute("donor_id", rootElem.GetAttribute("id"));
			rootElem.SetAttribute("id", _guid.NewId());

			foreach (XmlElement relElem in rootElem.SelectNodes("Relationships/Item"))
			{
				relElem.SetAttribute("donor_id", relElem.GetAttribute("id"));
				relElem.SetAttribute("id", _guid.NewId());
			}

			var nsManager = new XmlNamespaceManager(rootElem.OwnerDocument.NameTable);
			nsManager.AddNamespace("i18n", "http://www.aras.com/I18N");

			// These properties are removed from every element so that add assigns fresh values to
			// them.
			var systemProperties = new List<string>(new[]
				{
					"id",
					"config_id",
					"keyed_name",
					"created_on",
					"created_by_id",
					"modified_on",
					"modified_by_id",
					"current_state",
					"state",
					"locked_by_id",
					"is_current",
					"major_rev",
					"minor_rev",
					"is_released",
					"not_lockable",
					"css",
					"release_date",
					"effective_date",
					"superseded_date"
				});

			// Property relationships named after these or the system properties are reduced to a
			// stub.
			var relationshipProperties = new List<string>(
				new[]
				{
					"label",
					"source_id",
					"related_id",
					"behavior",
					"sort_order",
					"generation",
					"new_version"
				});

			var processProperties = new List<string>();
			processProperties.AddRange(relationshipProperties);
			processProperties.AddRange(systemProperties);

			// First get all system derived properties of the descendant releationships
			var relElements = rootElem.SelectNodes("Relationships/Item");

			// Starting at -1 runs the same processing on the root element before the relationship
			// elements.
			for (var relElementIndex = -1; relElementIndex < relElements.Count; relElementIndex++)
			{
				XmlElement relElement;
				if (relElementIndex == -1)
				{
					relElement = rootElem;
				}
				else
				{
					relElement = (XmlElement)relElements[relElementIndex];
				}

				var relElemType = relElement.GetAttribute("type");

				var relElemPropName = BaseXml.GetNodeElement(relElement, "name");
				// Views, Aliases of a User, and elements named fr_Representation are detached from
				// the tree, so they are not part of the copy.
				if (relElemType.Equals("View", StringComparison.Ordinal)
					|| relElemType.Equals("Alias", StringComparison.Ordinal) && itemTypeName.Equals("User", StringComparison.Ordinal)
					|| string.Equals(relElemPropName, "fr_Representation", StringComparison.Ordinal)
				)
				{
					relElement.ParentNode.RemoveChild(relElement);
				}
				else if (relElemType.Equals("Property", StringComparison.Ordinal)
						 && processProperties.Contains(relElemPropName)
				)
				{
					// get the system property and add it to the response
					var donorId = relElement.GetAttribute("donor_id");
					var newId = relElement.GetAttribute("id");
					var valueBuilder = new StringBuilder();
					valueBuilder.AppendFormat(
						CultureInfo.InvariantCulture,
						"<Item type='Property' id='{0}' donor_id='{1}'>",
						newId,
						donorId);
					valueBuilder.AppendFormat(CultureInfo.InvariantCulture, "<name>{0}</name>", relElemPropName);
					valueBuilder.Append("</Item>");
					var valueDom = BaseXml.CreateNewXMLDocument();
					valueDom.LoadXml(valueBuilder.ToString());
					var newElem = (XmlElement)relElement.OwnerDocument.ImportNode(valueDom.DocumentElement, true);
					relElement.ParentNode.ReplaceChild(newElem, relElement);
					relElement = newElem;
				}

				relElement.SetAttribute("action", "add");
				relElement.SetAttribute("loaded", "1");
				relElement.SetAttribute("levels", "1");
				relElement.SetAttribute("isTemp", "1");

				foreach (var propName in systemProperties)
				{
					// remove all system properties from each element
					XmlItem.RemoveItemProperty(relElement, propName);
				}

				// A nested Item under related_id means the related item came back expanded. Only a
				// dependent related item is copied, and the nested element is replaced by the
				// locked copy; any other related item keeps pointing at the original.
				if (relElement.SelectSingleNode("related_id/Item/@type") != null)
				{
					// this is the Item which hasn't been cloned yet
					string relItemTypeName = relElement.SelectSingleNode("related_id/Item/@type").InnerText;
					var relItemType = _cacheItemType.GetItemType(CriteriaType.Name, relItemTypeName);
					if (relItemType.IsDependent)
					{
						var relatedIdDonorItem = (XmlElement)relElement.SelectSingleNode("related_id/Item");
						getItemDom.LoadXml(
							"<Item type='" + relatedIdDonorItem.GetAttribute("type") + "' id='" + relatedIdDonorItem.GetAttribute("id") + "' />");

						CopyItemExInternal(getItemDom, responseDom);

						if (Soap.HasAnyFault(responseDom))
						{
							return;
						}

						XmlItem.SetItemProperty(Soap.GetNotNullResponseItem(responseDom, _errorLookup), "locked_by_id", _logonUserInfo.ArasUserId);
						relatedIdDonorItem.ParentNode.ReplaceChild(Soap.GetNotNullResponseItem(responseDom, _errorLookup).CloneNode(true), relatedIdDonorItem);
					}
				}

				// For a RelationshipType the relationship_id text is cleared and a copy of that
				// ItemType is embedded as a nested Item instead.
				if (relElemType.Equals("RelationshipType", StringComparison.Ordinal))
				{
					// Clone the source type
					var relatedSourceType = BaseXml.GetNodeElement(relElement, "relationship_id");
					var parentOfRelatedSourceElem = relElement.SelectSingleNode("relationship_id");
					parentOfRelatedSourceElem.InnerText = string.Empty;
					getItemDom.LoadXml("<Item type='ItemType' id='" + relatedSourceType + "' />");
					responseDom.LoadXml("<Item />");
					CopyItemExInternal(getItemDom, responseDom);
					if (Soap.HasAnyFault(responseDom))
					{
						return;
					}

					XmlItem.SetItemProperty(Soap.GetNotNullResponseItem(responseDom, _errorLookup), "locked_by_id", _logonUserInfo.ArasUserId);
					parentOfRelatedSourceElem.AppendChild(
						parentOfRelatedSourceElem.OwnerDocument.ImportNode(Soap.GetNotNullResponseItem(responseDom, _errorLookup), true));
				}

				// now to the properties of the original with the new ids
				itemType = _cacheItemType.GetItemType(relElement);
				var itemTypeNameCopy = itemType.Name;
				var scTableName = _db.InnDatabase.GetTableName(itemType.InstanceData);
				// A copied File records its donor id in server_id.
				if (itemTypeNameCopy.Equals("File", StringComparison.Ordinal))
				{
					XmlItem.SetItemProperty(relElement, "server_id", relElement.GetAttribute("donor_id"));
				}

				var properties = itemType.GetProperties(_cacheProperties);

				foreach (var property in properties)
				{
					// for properties of type Item SetItem
					var id = property.Name;
					var type = property.DataType;
					// An item reference whose value matches the donor_id of any element in the
					// tree is switched to that element's new id. Example: source_id = R where R is
					// the root becomes the root's new id.
					if (type == InnovatorDataType.item_)
					{
						var propVal = BaseXml.GetNodeElement(relElement, id);
						if (!string.IsNullOrEmpty(propVal))
						{
							var relatedElement = (XmlElement)rootElem.SelectSingleNode("//Item[@donor_id='" + propVal + "']");
							if (relatedElement != null)
							{
								var newPropVal = relatedElement.GetAttribute("id");
								XmlItem.SetItemProperty(relElement, id, newPropVal);
							}
						}
					}
					else if (id.Equals("label", StringComparison.Ordinal) || property.IsKeyed && !property.Name.Equals("generation", StringComparison.Ordinal) && !property.Name.Equals("classification", StringComparison.Ordinal))
					{
						XmlNode propertyNameNode;

						if (id.Equals("label", StringComparison.Ordinal) && type == InnovatorDataType.ml_string_)
						{
							// For a multilingual label the English i18n variant is preferred, with
							// the plain element as fallback.
							propertyNameNode = relElement.SelectSingleNode("i18n:" + id + "[@xml:lang = 'en']", nsManager)
											   ?? relElement.SelectSingleNode(id);
						}
						else
						{
							propertyNameNode = relElement.SelectSingleNode(id);
						}

						if (propertyNameNode != null && propertyNameNode.ChildNodes.Count <= 1)
						{
							if (property.DataType == InnovatorDataType.string_ || type == InnovatorDataType.ml_string_)
							{
								var isI18N = propertyNameNode.Prefix.Equals("i18n", StringComparison.Ordinal);
								string propVal;
								if (id.Equals("label", StringComparison.Ordinal) & isI18N)
								{
									propVal = BaseXml.GetNodeElement(relElement, "i18n:" + id + "[@xml:lang = 'en']", nsManager);
								}
								else
								{
									propVal = BaseXml.GetNodeElement(relElement, id);
								}

								// Uses the same probing as GetNewKeyedPropertyValue against this
								// element's table; for example the label Part becomes "Copy of
								// Part", or "Copy (2) of Part" when that name is taken. Here the
								// value is written into the XML unescaped.
								var tempValue = 1;
								string proposedValue = "Copy of ";

								var nameQueryTableColumnName = _db.InnDatabase.QuoteName(id);
								var nameQuery = "SELECT id FROM " + scTableName + " " + "WHERE " + nameQueryTableColumnName +
												 "=@name";
								parameters.Clear();
								parameters.Add("@name", InnovatorDataType.string_, proposedValue + propVal);
								var exists = database.ExecuteSelectCommand(nameQuery, parameters);
								while (!exists.Eof)
								{
									tempValue++;
									proposedValue = "Copy (" + tempValue + ") of ";
									nameQuery = "SELECT id FROM " + scTableName + " " + "WHERE " + nameQueryTableColumnName + "=@name";
									parameters[0].Value = proposedValue + propVal;
									exists = database.ExecuteSelectCommand(nameQuery, parameters);
								}

								if (id.Equals("label", StringComparison.Ordinal) & isI18N)
								{
									propertyNameNode.InnerText = proposedValue + propVal;
								}
								else
								{
									XmlItem.SetItemProperty(relElement, id, proposedValue + propVal);
								}
							}
						}
					}
				}

				// Extended properties are handled per element, after its own properties have been
				// rewritten.
				_xProperties.HandleCopiedXProperties(relElement, itemType);
			}

			// Nested calls reload responseDom, so the finished rootElem is imported back into the
			// response at the end.
			Soap.MakeBordersImplementation(responseDom).AppendChild(responseDom.ImportNode(rootElem, true));
		}

		/// <summary>
		/// The params dom must be an empty start element like this:
		/// <Item type='{name of the type}' id='{id}'/>
		/// </summary>
		public void CopyItem2Internal(XmlDocument itemDom, XmlDocument responseDom)
		{
			// Passes default options and a null copiedItems, which the full overload replaces with
			// a new list.
			CopyItem2Internal(itemDom, new CopyItemOptions(), null, responseDom);
		}

		/// <summary>
		/// Copies at the database level. It refuses ItemType, resolves one or many ids, and checks
		/// permissions. It then runs the before events, builds all rows recursively, copies
		/// extended-property rows, remaps ids, and inserts the rows. After that it runs the queued
		/// updates, clears caches, resets lifecycles, clones vault files, starts workflows and
		/// records history. Outside a versioning copy it reads the copies back and fires
		/// onAfterCopy. The response is either a selector for the new ids or the full item.
		/// </summary>
		public void CopyItem2Internal(XmlDocument itemDom, CopyItemOptions options, CopiedItemsList copiedItems, XmlDocument responseDom)
		{
			var itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);

			var itemType = _cacheItemType.GetItemType(itemNode);
			var itemTypeName = itemType.Name;
			if (itemTypeName.Equals("ItemType", StringComparison.Ordinal))
			{
				throw new NotImplementedException("CopyAsNew not implemented for ItemType");
			}

			var isNeedToReloadInDom = XmlItem.GetDoGetItemFlag(itemNode);

			//itemDom can contain single identifier or collection of identifiers
			string[] itemIds = _getItem.GetItemIdsByItemCriteria(itemNode, itemType);

			PermissionsInfo2AddRelationship sourceInfo = null;
			// When a relationship uses source access, the permission checks need its source id and
			// type; the type comes from the relationship type, or from the request's source_type
			// when that is empty.
			if (itemType.IsRelationshipAndUseSrcAccess)
			{
				var sourceType = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType.Id).SourceId;
				if (string.IsNullOrEmpty(sourceType))
				{
					sourceType = BaseXml.GetNodeElement(itemNode, "source_type");
				}

				sourceInfo = new PermissionsInfo2AddRelationship(BaseXml.GetNodeElement(itemNode, "source_id"),
					sourceType);
			}

			// Discover is always checked unless permissions are ignored; Get is skipped for
			// versioning copies.
			if (options.IgnorePermissions == false)
			{
				_permissions.CheckPermissions(itemType, itemIds, PermissionType.CanDiscover, sourceInfo);
				if (options.IsVersioning == false)
				{
					_permissions.CheckPermissions(itemType, itemIds, PermissionType.CanGet, sourceInfo);
				}
			}

			var eventParams = new Dictionary<XmlDocument, object> { { itemDom, null } };

			var fileContainerItemsItemTypeId = CommonFileMethods.SpecialItemTypes["FileContainerItems"];
			var isFileContainerItems = itemType.MorphaeSourceIds.Contains(fileContainerItemsItemTypeId);
			if (options.IsVersioning == false)
			{
				_serverEvents.Execute(itemType, "onBeforeCopy", 0, eventParams, true);
			}
			else if (isFileContainerItems)
			{
				//Call onBeforeAdd for FileContainerItems in order to get a new unique value for FileName, COF and GUID from FileContainer
				_internalMethodsFactory.GetMethodByType<FileContainerItemsOnBeforeAdd>().Main(itemDom, null, null);
			}


			// A caller-supplied list lets several copy calls share one mapping of original ids to
			// new ids.
			if (copiedItems == null)
			{
				copiedItems = new CopiedItemsList();
			}

			copiedItems.RootItemOriginalId = options.RootItemOriginalId;
			copiedItems.RootItemCopiedAs = options.RootItemCopiedAs;

			var copyOptions = new CopyItemOptions();
			copyOptions.CopyConfigId = options.CopyConfigId;
			copyOptions.PredefinedSourceId = options.PredefinedSourceId;
			copyOptions.CopyRelatedItem = options.CopyRelatedItem;
			copyOptions.IsVersioning = options.IsVersioning;
			copyOptions.IgnorePermissions = options.IgnorePermissions;
			// lock_related must be exactly "1". The copy is locked when do_lock is absent or "1",
			// but a File is never locked.
			copyOptions.LockRelatedItem = string.Equals(itemNode.GetAttribute("lock_related"), "1", StringComparison.Ordinal);
			copyOptions.LockItem = !itemType.Name.Equals("File", StringComparison.Ordinal) && (string.IsNullOrEmpty(itemNode.GetAttribute("do_lock")) || string.Equals(itemNode.GetAttribute("do_lock"), "1", StringComparison.Ordinal));
			//We do it for "Copy As New"\Versioning of CF because we need to preserve values of some properties,
			//whose names are equal to values from ItemType.XProperties collection, from an input XML
			if (itemNode.GetAttribute("useInputProperties") == "1")
			{
				copyOptions.RootItemOriginal = itemNode;
			}

			var allCopyResults = CopyItemRecursive(itemType, itemIds, copyOptions, copiedItems);

			//Store extra properties for copied items into the table
			foreach (string key in allCopyResults.Items.Keys)
			{
				// Extended-property rows are copied for each item type using that type's map of
				// original ids to new ids.
				_xProperties.CopyRowForItem(key, allCopyResults.Items[key].Items.ToDictionary(insertItem => insertItem.OriginalId, insertItem => insertItem.Id));
			}

			// Remapping must happen after the full recursion and before the insert, or references
			// would still name the originals.
			UpdateItemIds(allCopyResults, copiedItems);

			InsertCopiedItems(allCopyResults);

			// The queued updates run after the insert because they target the rows just created,
			// such as copied permissions.
			foreach (var updateStatement in allCopyResults.UpdateStatements)
			{
				_db.InnDatabase.CreateCommand(updateStatement.Sql, updateStatement.Parameters).ExecuteUpdater();
			}

			foreach (string copiedItemTypeId in allCopyResults.Items.Keys)
			{
				var originalItemType = _cacheItemType.GetItemType(CriteriaType.Id, copiedItemTypeId);
				// The cache is cleared by type name with an empty id list.
				_cache.ClearCachedItem(originalItemType.Name, Array.Empty<string>());
			}

			// Covers every entry in copiedItems, including entries that a caller-supplied list
			// already held.
			StartDefaultLifeCycleForCopy(copiedItems);

			for (var j = 0; j < itemIds.Length; j++)
			{
				var itemId = itemIds[j];
				var copiedItem = copiedItems[itemId];
				//if file then copy the vault stuff

				if (itemType.Name.Equals("File", StringComparison.Ordinal))
				{
					var strippedOutDom = BaseXml.CreateNewXMLDocument();
					var itemToFix = BaseXml.CreateNewXMLDocument();
					itemToFix.LoadXml(itemNode.OuterXml);
					itemToFix.DocumentElement.SetAttribute("id", copiedItem.NewId);
					itemToFix.DocumentElement.SetAttribute("oldId", itemId);
					var fileInfo = _vaultFileManager.FixFileLocated(itemToFix.DocumentElement);
					_vaultTransaction.AddFileToClone(copiedItem.NewId, fileInfo, itemId);
					if (Soap.HasAnyFault(strippedOutDom))
					{
						return;
					}
				}
			}

			for (var j = 0; j < itemIds.Length; j++)
			{
				var itemId = itemIds[j];
				var copiedItem = copiedItems[itemId];
				// Workflows are considered only for the requested items, not for the related items
				// or relationships copied with them.
				_actionProcessor.Process(new InstantiateWorkflowIfRequired(itemType, copiedItem.NewId));
			}

			// And we track each copied item as being added.
			AddHistoryRecord(allCopyResults); // for each item type in Items I create a history record

			// Includes every copy of the requested type, so copies of that same type made during
			// recursion appear in the response as well.
			var copiedIds = copiedItems
				.Where(y => y.Value.ItemType.Id == itemType.Id)
				.Select(x => x.Value.NewId)
				.ToArray();

			var ids = string.Join(",", copiedIds);

			string responseSelector;
			// A single id uses the id attribute; several ids are listed in idlist.
			if (copiedIds.Length == 1)
			{
				responseSelector =
					"<Item type='" + itemTypeName + "' id='" + ids + "' />";
			}
			else
			{
				responseSelector = "<Item type='" + itemTypeName +
									"' idlist='" + ids + "' />";
			}

			if (options.IsVersioning == false)
			{
				// then get the items back in DOM
				itemDom.LoadXml(responseSelector);

				IDisposable perms = null;
				try
				{
					// The File Administrators identity is granted only for this GetItem; the
					// returned handle is disposed in finally, even when GetItem throws.
					if (itemTypeName.Equals("File", StringComparison.Ordinal))
					{
						var fileAdminIdentity = Aras.Server.Security.Identity.GetByName("File Administrators");
						perms = _permissions.CurrentSecurityPermissions.GrantIdentity(fileAdminIdentity);
					}

					_getItem.GetItem(itemDom, responseDom);
				}
				finally
				{
					if (perms != null)
					{
						perms.Dispose();
					}
				}

				if (Soap.HasAnyFault(responseDom))
				{
					throw new InnovatorServerException(responseDom);
				}

				var onAfterCopyState = new OnAfterCopyEventArgs(copiedItems);
				var eventParameters = new Dictionary<XmlDocument, object> { { responseDom, onAfterCopyState } };
				_serverEvents.Execute(itemType, "onAfterCopy", EventSpecificData.IsCount | EventSpecificData.EventState,
					eventParameters, true);
			}

			// The FileContainerItems after-copy method runs for every copied item whose type
			// morphs into FileContainerItems. It is skipped when the root type is one of those
			// types and this is not a versioning copy.
			if (isFileContainerItems == false || options.IsVersioning)
			{
				var copiedFileContainerItems = copiedItems
					.Where(copiedItem => copiedItem.Value.ItemType.MorphaeSourceIds.Contains(fileContainerItemsItemTypeId))
					.ToDictionary(copiedItem => copiedItem.Key, copiedItem => copiedItem.Value);
				if (copiedFileContainerItems.Count > 0)
				{
					//Call onAfterCopy for FileContainerItems for copied items. This method must be called after all other server events.
					IInternalMethod method = _internalMethodsFactory.GetMethodByType<FileContainerItemsOnAfterCopy>();
					var result = new OnAfterCopyEventArgs(copiedFileContainerItems);
					method.Main(null, null, result);
				}
			}


			// Without the reload flag the response is only the selector element; with it, the full
			// item is read into the response.
			if (isNeedToReloadInDom == false)
			{
				responseDom.LoadXml(responseSelector);
				return;
			}

			_getItem.GetItem(itemDom, responseDom);
		}

		/// <summary>
		/// Issues one add-tracking action per item type, carrying all new ids of that type.
		/// </summary>
		private void AddHistoryRecord(RecursiveCopyResult copyResult)
		{
			foreach (KeyValuePair<string, InsertItems> kvp in copyResult.Items)
			{
				var ids = kvp.Value.Select(x => x.Id);
				var itemType = _cacheItemType.GetItemType(CriteriaType.Id, kvp.Key);
				_actionProcessor.Process(new TrackAddItemChange(itemType, ids.ToArray()));
			}
		}

		/// <summary>
		/// Types with md5 properties take the batched INSERT path; all others use the bulk copy.
		/// </summary>
		private void InsertCopiedItems(RecursiveCopyResult copyResult)
		{
			foreach (var (itemTypeId, insertItems) in copyResult.Items)
			{
				var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
				var copiedItemTableName = _db.InnDatabase.GetTableName(itemType.InstanceData);
				var properties = itemType.GetProperties(_cacheProperties);
				if (properties.Any(propertyInfo => propertyInfo.DataType == InnovatorDataType.md5_))
				{
					//if ItemType has Function properties we have strange SqlException "Protected entity identifiers are not supported in this context." when multi-command insert with specified identifiers is provided
					InsertItemsGroup(copiedItemTableName, insertItems);
				}
				else
				{
					BulkInsert(copiedItemTableName, insertItems);
				}
			}
		}

		/// <summary>
		/// Builds one parameterized INSERT per row and accumulates them into a batch. Column names
		/// come from each row's own properties rather than TableColumns. As soon as a row pushes
		/// the parameter count above 1500, the batch is executed and cleared. Example: with 40
		/// columns the first flush comes after row 38 (38 × 40 = 1520), and the remainder is
		/// executed at the end.
		/// </summary>
		private void InsertItemsGroup(string tableName, InsertItems insertItems)
		{
			InnovatorDatabase database = _db.InnDatabase;
			var parameters = new InnovatorDBCommandParameterCollection();

			//run sql batch in using to make sure that db resources are freed even in case of any errors
			var sql = new StringBuilder();
			foreach (var insertItem in insertItems.Items)
			{
				var propertyReferences = new List<string>();
				var quotedPropertyNames = new List<string>();
				foreach (var property in insertItem.Properties)
				{
					var propertyName = property.Key.Name;
					var propertyParameterName = parameters.AddUnique(tableName, propertyName, property.Key.DataType, property.Value);
					propertyReferences.Add(propertyParameterName);
					var quotedPropertyName = database.QuoteName(propertyName);
					quotedPropertyNames.Add(quotedPropertyName);
				}
				sql.AppendFormat(CultureInfo.InvariantCulture, "INSERT INTO {0} ({1}) VALUES ({2})", tableName, string.Join(", ", quotedPropertyNames), string.Join(", ", propertyReferences));
				sql.AppendWindowsLine();
				if (parameters.Count > 1500)
				{
					//SQL server parameters limit is 2100
					var currentSql = sql.ToString();
					using (var command = database.CreateCommand(currentSql, parameters))
					{
						command.ExecuteUpdater();
					}
					sql.Clear();
					parameters.Clear();
				}
			}

			var subSet = sql.ToString();
			if (!string.IsNullOrEmpty(subSet))
			{
				using (var command = database.CreateCommand(subSet, parameters))
				{
					command.ExecuteUpdater();
				}
			}
		}

		/// <summary>
		/// Groups the new ids by item type name and rebuilds keyed names where the type requires
		/// it. Each group is then reset to the start state of its default lifecycle map. The two
		/// XML documents are reloaded for every type, and a fault in any group throws immediately.
		/// </summary>
		private void StartDefaultLifeCycleForCopy(Dictionary<string, CopiedItemInfo> dictIDs)
		{
			var lifecycleInputDom = BaseXml.CreateNewXMLDocument();
			var responseDom = BaseXml.CreateNewXMLDocument();

			var dictItemTypeNames = new Dictionary<string, List<string>>();
			foreach (var originalId in dictIDs.Keys)
			{
				var copiedAs = dictIDs[originalId];
				var newId = copiedAs.NewId;
				var itemTypeName = copiedAs.ItemType.Name;
				dictItemTypeNames.AddValueToList(itemTypeName, newId);
			}

			foreach (var itemTypeName in dictItemTypeNames.Keys)
			{
				var ids = dictItemTypeNames[itemTypeName];
				var itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
				if (_keyedName.IsRebuildKeyedNameRequired(itemType))
				{
					_keyedName.RebuildKeyedName(itemType, ids.ToArray());
				}
				lifecycleInputDom.LoadXml("<Item type='" + itemTypeName + "' idlist='" + string.Join(",", ids.ToArray()) +
											"' />");
				responseDom.LoadXml("<Item />");

				_actionProcessor.Process(new Aras.Server.Lifecycle.Abstractions.Internal.Entrypoints.ResetLifeCycle(
					lifecycleInputDom,
					responseDom,
					ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfDefaultMap,
					doGetItem: true,
					isPromote: false));

				if (Soap.HasAnyFault(responseDom))
				{
					throw new InnovatorServerException(responseDom);
				}
			}
		}
		#region "Inner classes"
		/// <summary>
		/// Accumulates the new rows per item type id and the SQL updates to run after insertion;
		/// nested results are folded in with MergeResults.
		/// </summary>
		private class RecursiveCopyResult
		{
			internal Dictionary<string, InsertItems> Items { get; }

			internal List<SqlWithParameters> UpdateStatements { get; }

			internal RecursiveCopyResult()
			{
				Items = new Dictionary<string, InsertItems>();
				UpdateStatements = new List<SqlWithParameters>();
			}

			internal void MergeResults(RecursiveCopyResult result)
			{
				foreach (var list in result.Items)
				{
					// For a type already present the rows are appended to the existing list, whose
					// column setup is kept and used for the insert.
					if (Items.ContainsKey(list.Key))
					{
						Items[list.Key].MergeItems(list.Value);
					}
					else
					{
						Items.Add(list.Key, list.Value);
					}
				}
				UpdateStatements.AddRange(result.UpdateStatements);
			}
		}

		/// <summary>
		/// Holds the rows of one item type together with the table columns taken from the first row
		/// set up.
		/// </summary>
		private class InsertItems : IEnumerable<InsertItem>
		{
			internal List<InsertItem> Items { get; }
			internal List<InnovatorDBColumn> TableColumns { get; }

			internal bool ColumnsInitialized { get; set; }

			internal InsertItems()
			{
				Items = new List<InsertItem>();
				TableColumns = new List<InnovatorDBColumn>();
			}

			/// <summary>
			/// Once ColumnsInitialized is true further calls add nothing, so the column list is not
			/// duplicated.
			/// </summary>
			internal void SetupTableColumn(PropertyInfo property, InnovatorDataSet dataSet)
			{
				if (!ColumnsInitialized)
				{
					var column = new InnovatorDBColumn(
						GetColumnName(property.Name, dataSet),
						property.DataType)
					{
						Nullable = !property.IsRequired,
						DefaultValue = property.DefaultValue,
						Precision = property.Prec,
						Scale = property.Scale,
						StoredLength = property.StoredLength,
					};
					TableColumns.Add(column);
				}
			}

			/// <summary>
			/// Returns the result-set field name that matches the property name ignoring case, or
			/// an empty string when none matches.
			/// </summary>
			private static string GetColumnName(string propertyName, InnovatorDataSet dataSet)
			{
				var columnName = string.Empty;
				for (var i = 0; i < dataSet.FieldCount; i++)
				{
					var fieldName = dataSet.GetName(i);
					if (fieldName.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
					{
						columnName = fieldName;
						break;
					}
				}
				return columnName;
			}

			internal void MergeItems(InsertItems items)
			{
				Items.AddRange(items);
			}

			public IEnumerator<InsertItem> GetEnumerator()
			{
				return Items.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return Items.GetEnumerator();
			}
		}

		/// <summary>
		/// One row to insert: Id is the new id, OriginalId the source row's id, and Properties maps
		/// each property to its string value, where null is written as NULL.
		/// </summary>
		private class InsertItem
		{
			internal string Id { get; }
			internal string OriginalId { get; }

			internal readonly Dictionary<PropertyInfo, string> Properties;

			internal InsertItem(string id, string originalId)
			{
				Id = id;
				OriginalId = originalId;
				Properties = new Dictionary<PropertyInfo, string>();
			}
		}
		#endregion
	}
}
