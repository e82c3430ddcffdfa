/*
 * Removes items and the records that depend on them from the database. Requests come in through
 * PurgeItem or the DeleteItem overloads. They are narrowed to the ids that exist and are not
 * locked by another user, then offered to the item type's OnDelete action before the default purge
 * runs. The default purge walks each id twice with PurgeItem_Implementation: a Validate pass
 * registers the items to be removed in shared tracking dictionaries and checks permissions, and a
 * Delete pass checks usages, fires server events, deletes rows and recurses into relationships,
 * dependent related items, orphaned property values, forms and relationship ItemTypes. Initialize
 * must run first, because the change tracker, permissions, transactions and version helper are
 * created only there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Aras.Mediator;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Server.Core.Utils;
using Aras.Server.Lifecycle.Abstractions.Internal.ItemPromotion;
using Aras.Server.Security;
using Aras.Server.WhereUsed;
using Aras.Server.WhereUsed.Abstractions.Internal.Entrypoints;
using Aras.Server.Core.MetaData.ItemType.Events;

#nullable disable

namespace Aras.Server.Core
{
    /// <summary>
    /// Instances carry per-purge state in the tracking dictionaries and keep _allDeletedIds for
    /// their whole life. Recursive purges within one request read and extend the same dictionaries.
    /// </summary>
    internal class Delete : IDelete
    {
        /// <summary>
        /// Passed to both BeforeAction and AfterAction of the change tracker, so the two calls for
        /// one deleted id carry the same label.
        /// </summary>
        private const string DeleteChangeName = "Delete";
        private readonly ICache _cache;
        private IChangeTracker _changeTracker;
        private readonly IErrorLookup _errorLookup;
        private readonly IDatabase _db;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IServerEvents _serverEvents;
        /// <summary>
        /// Used as a set of ids removed in a Delete pass. Values are always null, and no entry is
        /// ever removed, so IsIdDeleted also answers for earlier calls on this instance.
        /// </summary>
        private readonly Dictionary<string, string> _allDeletedIds = new();
        /// <summary>
        /// Keys are the ids scheduled in the current top-level purge. The value is empty for items
        /// registered directly; for an exclusively dependent related item it lists the relationship
        /// ids that point at it. The field is null between top-level purges, and a non-null value
        /// marks a nested call.
        /// </summary>
        private Dictionary<string, List<string>> _itemsToDeleteIDs;
        /// <summary>
        /// Maps each scheduled id to the keyed name of its item type, which is the input for
        /// DeletePackageElements. It is filled and reset together with _itemsToDeleteIDs.
        /// </summary>
        private Dictionary<string, string> _itemIDsWithTypeToDelete;
        private ITransaction _transaction;
        private IPermissions _permissions;
        private IInnovatorContext _contextII;
        private ILogonUserInfo _logonUserInfo;
        private IVersionItem _versionItem;
        private II18NHelper _i18NHelper;
        private IXProperties _xProperties;
        private IGetItem _getItem;
        private IVaultTransaction _vaultTransaction;
        private ITokenProtectedFunctions _tokenProtectedFunctions;
        /// <summary>
        /// Until Initialize invokes this closure, _changeTracker, _permissions, _transaction,
        /// _vaultTransaction and _versionItem stay null, and the purge path cannot use them.
        /// </summary>
        private readonly System.Action _initialize;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        private readonly IActionProcessor _actionProcessor;
        private readonly ICacheInnovatorUser _cacheInnovatorUser;
        private readonly IEventsFactoryProvider _eventsFactoryProvider;

        public Delete(
            ICache cache,
            IErrorLookup errorLookup,
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            ICacheXProperties cacheXProperties,
            ICacheRelationshipType cacheRelationshipType,
            IInnovatorContext contextII,
            ILogonUserInfo logonUserInfo,
            Func<IChangeTracker> changeTracker,
            IServerEvents serverEvents,
            Func<ITransaction> transaction,
            Func<IPermissions> permissions,
            Func<IVersionItem> versionItem,
            II18NHelper i18NHelper,
            IXProperties xProperties,
            IGetItem getItem,
            Func<IVaultTransaction> vaultTransaction,
            ITokenProtectedFunctions tokenProtectedFunctions,
            ISoapActionNameTransformer soapActionNameTransformer,
            ICacheInnovatorUser cacheInnovatorUser,
            IActionProcessor actionProcessor,
            IEventsFactoryProvider eventsFactoryProvider)
        {
            _cache = cache;
            _errorLookup = errorLookup;
            _db = database;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _cacheXProperties = cacheXProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _contextII = contextII;
            _logonUserInfo = logonUserInfo;
            _serverEvents = serverEvents;
            _i18NHelper = i18NHelper;
            _xProperties = xProperties;
            _getItem = getItem;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _soapActionNameTransformer = soapActionNameTransformer;
            _actionProcessor = actionProcessor;
            _cacheInnovatorUser = cacheInnovatorUser;
            _eventsFactoryProvider = eventsFactoryProvider;

            // The Func arguments are not called here; they are captured so that building a Delete
            // does not create those services.
            _initialize = () =>
            {
                _changeTracker = changeTracker();
                _permissions = permissions();
                _transaction = transaction();
                _vaultTransaction = vaultTransaction();
                _versionItem = versionItem();
            };
        }

        /// <summary>
        /// Must run before PurgeItem or DeleteItem. Calling it again assigns the five services
        /// again from their factories.
        /// </summary>
        internal void Initialize() => _initialize();

        /// <summary>
        /// Reports whether a Delete pass of this instance removed the id, including ids removed in
        /// earlier calls.
        /// </summary>
        public bool IsIdDeleted(string id)
        {
            return _allDeletedIds.ContainsKey(id);
        }

        /// <summary>
        /// Moves workflow processes still running on the purged items to Cancelled before their
        /// rows go away. Processes are reached through WORKFLOW rows whose SOURCE_ID is a purged id
        /// and whose RELATED_ID is the process. Closed and Cancelled processes are left alone.
        /// </summary>
        private void CancelWorkflowProcessesOnPurgeItem(IList<string> idsToDelete)
        {
            var criteria = new ItemCriteria(_errorLookup, "w.[SOURCE_ID]", idsToDelete);

            var sql = "SELECT wp.[ID] " +
                      $"FROM   {_db.InnDatabase.GetTableName("WORKFLOW_PROCESS")} wp " +
                      $"INNER JOIN {_db.InnDatabase.GetTableName("WORKFLOW")} w " +
                      "ON w.RELATED_ID = wp.ID " +
                      "WHERE  wp.[STATE] <> @closed " +
                      "AND wp.[STATE] <> @cancelled " +
                      $"AND {criteria.SqlClause}";

            var p = new InnovatorDBCommandParameterCollection
            {
                criteria,
                { "@closed", InnovatorDataType.string_, "Closed" },
                { "@cancelled", InnovatorDataType.string_, "Cancelled" }
            };
            var ids = _db.InnDatabase.ExecuteSelectCommand(sql, p);
            // No open process was found, so there is nothing to promote.
            if (ids.Eof)
            {
                return;
            }

            // Copies the ids row by row, advancing the data set cursor with MoveNext.
            var workflowProcesses = new string[ids.RowsNumber];
            for (var i = 0; i < ids.RowsNumber; i++)
            {
                workflowProcesses[i] = (string)ids["id"];
                ids.MoveNext();
            }

            // A single promotion request covers all processes found, with Cancelled as the target
            // state.
            _actionProcessor.Process(new PromoteItemByIdList("Workflow Process", workflowProcesses, "Cancelled"));
        }

        /// <summary>
        /// Returns the ids matching the criteria, or null when none match. Throws on the first row
        /// locked by a user other than the logged-on one; rows locked by the current user, or not
        /// locked at all, pass.
        /// </summary>
        internal string[] CheckItemsLockStatusOnPurge(ItemTypeInfo itemType, ItemCriteria itemCriteria)
        {
            // The FORCESEEK table hint is added only when the criteria are an id or id-list
            // equality on [ID].
            var sql = " SELECT [ID], \n        [LOCKED_BY_ID] \n FROM   " +
                      _db.InnDatabase.GetTableName(itemType) +
                      (itemCriteria.IsIdOrIdlistEqualCriteriaForColumn("[ID]") ? " WITH(FORCESEEK)" : string.Empty) + " WHERE  " +
                      itemCriteria.SqlClause;

            var p = new InnovatorDBCommandParameterCollection(itemCriteria);
            IInnovatorDataSet ids = _db.InnDatabase.ExecuteSelectCommand(sql, p);
            if (ids.Eof)
            {
                return null;
            }

            var res = new string[ids.RowsNumber];
            for (var i = 0; i < ids.RowsNumber; i++)
            {
                string id = ids.GetValue<string>("id");
                // An unlocked row has a null LOCKED_BY_ID, which is read as empty so the check
                // below lets it pass.
                string lockedByUserId = ids.GetValue<string>("locked_by_id") ?? string.Empty;
                var lockedByUser = _cacheInnovatorUser.GetUser(lockedByUserId);

                if (!string.IsNullOrEmpty(lockedByUserId) &&
                    !string.Equals(lockedByUserId, _logonUserInfo.ArasUserId, StringComparison.Ordinal))
                {
                    // The keyed name is read only to build the error message. The loop ends with
                    // the throw, so reusing ids here does not affect later rows.
                    var itemCriteria1 = new ItemCriteria(_errorLookup, "id", id);
                    ids = _getItem.GetItemInfoFromDatabase(itemType, new List<string> { "keyed_name" }, itemCriteria1);
                    string itemName = ids.GetValue<string>("keyed_name");
                    throw ItemIsLockedBySomeoneElseException.Create(
                        _errorLookup,
                        new FailedItemDetails(itemType.Name, CriteriaType.Id, id),
                        itemType,
                        itemName,
                        lockedByUser.KeyedName);
                }

                res[i] = id;

                ids.MoveNext();
            }

            return res;
        }

        /// <summary>
        /// Reads the request item, its item type and the id criteria from inDom, and hands them to
        /// PurgeItemInternal together with the caller's instructions.
        /// </summary>
        public void PurgeItem(XmlDocument inDom, XmlDocument outDom, DeleteItemInstructions instructions)
        {
            XmlElement reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(reqItem);
            var itemCriteria = new ItemCriteria(_errorLookup, "[ID]", reqItem);

            PurgeItemInternal(itemType, itemCriteria, inDom, outDom, instructions);
        }

        /// <summary>
        /// Shared path for purge and delete. The Ok response is written first, so a request
        /// matching no rows still answers Ok. The item type's OnDelete action then gets the first
        /// chance before the default purge runs.
        /// </summary>
        internal void PurgeItemInternal(ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlDocument inDom, XmlDocument outDom, DeleteItemInstructions instructions)
        {
            Soap.MakeResponseMessage(outDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);

            // Throws before any event runs if an item is locked by another user. Null means no row
            // matched, and the call ends with the Ok response already written.
            string[] idsToDelete = CheckItemsLockStatusOnPurge(itemType, itemCriteria);

            if (idsToDelete == null)
            {
                return;
            }

            // Callers such as DeleteItem(string, IList) pass no request, so one is built here. For
            // ids a and b of type Part it reads <Item type='Part' idlist='a,b' />.
            if (inDom == null)
            {
                inDom = BaseXml.CreateNewXMLDocument("<Item type='" + itemType.Name + "' idlist='" + String.Join(",", idsToDelete) + "' />");
            }

            // The event arguments carry PurgeItem_DefaultImplementation as a delegate, so an
            // OnDelete handler can still run the default purge itself.
            var eventArgs = new OnDeleteEventArgs(idsToDelete, itemType, itemCriteria, inDom, PurgeItem_DefaultImplementation, instructions);
            ICoreItemTypeEventsActionFactory factory = _eventsFactoryProvider.GetFactory(itemType);
            var actionResult = _actionProcessor.Process<bool>(factory.CreateOnDeleteAction(itemType, inDom, outDom, EventSpecificData.EventTypeDelete, eventArgs));
            // A true result means the action handled the delete, and the default purge is skipped.
            if (actionResult)
            {
                return;
            }

            // This path passes false for forceIgnorePermissions, so each top-level id gets its
            // CanDelete check.
            PurgeItem_DefaultImplementation(idsToDelete, itemType, itemCriteria, inDom, outDom, false, instructions);
        }

        /// <summary>
        /// Matches the signature of PurgeItem_DefaultImplementation, so that method can be passed
        /// inside OnDeleteEventArgs.
        /// </summary>
        internal delegate void PurgeItemDefaultImplementation(string[] idsToDelete, ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlDocument inDom, XmlDocument outDom, bool forceIgnorePermissions, DeleteItemInstructions instructions);

        /// <summary>
        /// The two passes of PurgeItem_Implementation: Validate registers and checks the whole
        /// tree, and Delete removes it.
        /// </summary>
        internal enum PurgeItemMode : byte
        {
            Validate = 0,
            Delete
        }


        /// <summary>
        /// Runs the custom before-handler, cancels running workflows and removes user preferences
        /// for User items. Each id is then purged with a Validate pass followed by a Delete pass,
        /// and the custom after-handler runs last.
        /// </summary>
        private void PurgeItem_DefaultImplementation(string[] idsToDelete, ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlDocument inDom, XmlDocument outDom, bool forceIgnorePermissions, DeleteItemInstructions instructions)
        {
            instructions.RunCustomOnBeforeDeleteEventHandler?.Invoke(itemType, idsToDelete);
            CancelWorkflowProcessesOnPurgeItem(idsToDelete);
            if (string.Equals(itemType.Name, "User", StringComparison.Ordinal))
            {
                // Preferences tied to the users' alias identities are purged first, each through
                // its own PurgeItemInternal call.
                DeletePreferences(idsToDelete, outDom);
            }

            for (var i = 0; i < idsToDelete.Length; i++)
            {
                var id = idsToDelete[i];
                var isTopLevelItemToDelete = false;
                // A null dictionary means no purge is in progress, so this id starts a top-level
                // purge. A non-null one means this call runs inside another purge and joins its
                // tracking.
                if (_itemsToDeleteIDs is null)
                {
                    _itemsToDeleteIDs = new();
                    isTopLevelItemToDelete = true;
                }

                if (_itemIDsWithTypeToDelete is null)
                {
                    _itemIDsWithTypeToDelete = new();
                }

                // Validate walks the whole tree first, so every item due for removal is in
                // _itemsToDeleteIDs before the Delete pass. The usage and where-used checks of
                // that pass receive this tracking.
                PurgeItem_Implementation(itemType: itemType, id: id, inDom: inDom, parentId: string.Empty, relatedId: string.Empty, mode: PurgeItemMode.Validate, instructions, forceIgnorePermissions: forceIgnorePermissions);
                PurgeItem_Implementation(itemType: itemType, id: id, inDom: inDom, parentId: string.Empty, relatedId: string.Empty, mode: PurgeItemMode.Delete, instructions, forceIgnorePermissions: forceIgnorePermissions);
                // Extended property values of the id are removed after both passes.
                _xProperties.DeleteXPropertiesForItems(itemType, new List<string> { id });
                // A top-level call sends the collected ids and their type names to
                // DeletePackageElements, then clears both dictionaries so the next id starts
                // fresh.
                if (isTopLevelItemToDelete)
                {
                    _actionProcessor.Process(new DeletePackageElements(_itemIDsWithTypeToDelete));
                    _itemsToDeleteIDs = null;
                    _itemIDsWithTypeToDelete = null;
                }
            }

            // In a nested call the dictionaries still belong to the outer purge when this runs.
            _actionProcessor.Process(new DeletePackageElements(_itemIDsWithTypeToDelete));
            instructions.RunCustomOnAfterDeleteEventHandler?.Invoke(itemType, idsToDelete);
        }

        /// <summary>
        /// Deletes without a caller response; the overload below creates a throwaway response
        /// document.
        /// </summary>
        public void DeleteItem(XmlDocument passedItemDom)
        {
            DeleteItem(passedItemDom, null);
        }

        /// <summary>
        /// Rejects a null request and creates a response when none is given. It then resolves the
        /// item type and id criteria from the request item.
        /// </summary>
        public void DeleteItem(XmlDocument inDom, XmlDocument outDom)
        {
            if (inDom == null)
                throw new ArgumentNullException(nameof(inDom));

            if (outDom == null)
                outDom = BaseXml.CreateNewXMLDocument();

            Soap.MakeResponseMessage(outDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);

            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(requestItem);
            var itemCriteria = new ItemCriteria(_errorLookup, "[ID]", requestItem);

            DeleteItem(itemType, itemCriteria, inDom, outDom);
        }

        /// <summary>
        /// Deletes ids of a type given by name. No request document is passed, so PurgeItemInternal
        /// builds one from the ids.
        /// </summary>
        public void DeleteItem(string itemTypeName, IList<string> ids)
        {
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            var itemCriteria = new ItemCriteria(_errorLookup, "[ID]", ids);
            DeleteItem(itemType, itemCriteria, null, BaseXml.CreateNewXMLDocument());
        }

        /// <summary>
        /// Non-versionable items are purged directly. For versionable ones, every generation that
        /// shares the CONFIG_ID of a matched row is purged together with IsActionDelete set, so no
        /// earlier generation is made current again.
        /// </summary>
        internal void DeleteItem(ItemTypeInfo itemTypeInfo, ItemCriteria itemCriteria, XmlDocument inDom, XmlDocument outDom)
        {
            if (!itemTypeInfo.IsVersionable)
            {
                PurgeItemInternal(itemTypeInfo, itemCriteria, inDom, outDom, new DeleteItemInstructions { IsActionDelete = true });
                return;
            }

            var p = new InnovatorDBCommandParameterCollection(itemCriteria);
            // Versionable rows are read from the instance data table of the item type.
            string tableName = _db.InnDatabase.GetTableName(itemTypeInfo.InstanceData);
            string sql = "SELECT [ID] \r\n" +
                         "FROM   " + tableName + "\r\nWHERE  " + itemCriteria.SqlClause;

            // Rows removed by an earlier iteration yield no generations, so a configuration
            // matched by several rows is purged once.
            var ds = _db.InnDatabase.ExecuteSelectCommand(sql, p);
            while (!ds.Eof)
            {
                p.Clear();
                p.Add("@id", InnovatorDataType.item_, ds.GetValue<string>("id"));
                // Example: a matched id with generations 1, 2 and 3 under one CONFIG_ID returns
                // all three ids, which go to a single PurgeItemInternal call.
                sql = "SELECT [ID] \r\n" +
                      $"FROM   {tableName}\r\n" +
                      $"WHERE  [CONFIG_ID] = (SELECT [CONFIG_ID] \r\n" +
                      $"FROM   {tableName}\r\n" +
                      "WHERE  [ID] = @id) ";
                var generationsDs = _db.InnDatabase.ExecuteSelectCommand(sql, p);
                if (!generationsDs.Eof)
                {
                    var generationIds = new string[generationsDs.RowsNumber];
                    for (var i = 0; i < generationsDs.RowsNumber; i++)
                    {
                        generationIds[i] = generationsDs.GetValue<string>("id");
                        generationsDs.MoveNext();
                    }

                    PurgeItemInternal(itemTypeInfo, new ItemCriteria(_errorLookup, "[ID]", generationIds), inDom, outDom, new DeleteItemInstructions()
                    {
                        IsActionDelete = true,
                    });
                }

                ds.MoveNext();
            }
        }


        /// <summary>
        /// For each user id, purges the Preference items whose IDENTITY_ID is one of that user's
        /// alias identities.
        /// </summary>
        private void DeletePreferences(IEnumerable<string> idlist, XmlDocument outDom)
        {
            ItemTypeInfo preferenceItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "Preference");
            foreach (string id in idlist)
            {
                var aliasIdentityCollectionProvider = new AliasIdentityCollectionProvider(_db.InnDatabase, id);
                string[] element = aliasIdentityCollectionProvider.GetAliasIdentitiesCollection();
                var itemCriteria = new ItemCriteria(_errorLookup, "[IDENTITY_ID]", element);
                PurgeItemInternal(preferenceItemTypeInfo, itemCriteria, null, outDom, new DeleteItemInstructions { IsActionDelete = true });

                // outDom is shared by every call in the loop, so a fault written by any preference
                // purge stops the user deletion.
                if (Soap.HasAnyFault(outDom))
                {
                    throw new InnovatorServerException(outDom);
                }
            }
        }

        /// <summary>
        /// Throws DeleteItem_ItemIsUsed when GetFirstItemUsage reports a usage. The message places
        /// the three parts of that usage as Item1.Item3 Item2.
        /// </summary>
        internal void CheckIfItemUsedSomewhere(ItemTypeInfo itemToCheckItemType, string itemIdToCheck, Dictionary<string, List<string>> itemsToDeleteIDs)
        {
            var itemUsage = _actionProcessor.Process(new GetFirstItemUsage(itemToCheckItemType, itemIdToCheck, itemsToDeleteIDs));
            if (itemUsage != null)
            {
                var errorDom = BaseXml.CreateNewXMLDocument();
                Soap.SetErrorMessage(errorDom, FaultCodes.DeleteItem_ItemIsUsed, _errorLookup.Lookup("PurgeItemEx2_FailedDeleteIsUsed4params", new object[] { itemToCheckItemType.Name, itemUsage.Value.Item1, itemUsage.Value.Item3, itemUsage.Value.Item2 }), "ItemMethods: PurgeItemEx2: " + itemToCheckItemType.Name + " cannot be deleted. It is used in " + itemUsage.Value.Item1 + "." + itemUsage.Value.Item3 + " " + itemUsage.Value.Item2);
                throw new InnovatorServerException(errorDom);
            }
        }

        /// <summary>
        /// Returns the forms reached through View rows of the given item types that no other item
        /// type reaches through its own View rows. Forms shared with other types therefore survive.
        /// </summary>
        private List<string> GetFormIdsToDelete(IList<string> itemTypeIds)
        {
            var formIds = new List<string>();
            string viewTableName = _db.InnDatabase.GetTableName("Form");
            string formTableName = _db.InnDatabase.GetTableName("View");

            ItemCriteria itemCriteria = new ItemCriteria(_errorLookup, "source_id", itemTypeIds);

            var sqlSelectViewsForItemType = " SELECT [RELATED_ID] "
                                                + " FROM " + formTableName
                                                + " WHERE " + itemCriteria.SqlClause;

            // The first clause text is captured before this call, with the equal condition; the
            // second is built after it and matches View rows of other item types. Both use the
            // parameters of the same criteria.
            itemCriteria.SetCriteriaCondition(ItemCriteriaCondition.NotEqual);

            var sqlSelectViewsForOtherItemTypes = " SELECT [RELATED_ID] "
                                                  + " FROM " + formTableName
                                                  + " WHERE  [RELATED_ID] IN (" + sqlSelectViewsForItemType + ") " +
                                                  " AND " + itemCriteria.SqlClause;

            // Example: a form linked from item types A and B is kept when only A is deleted,
            // because it falls in the second set. A form linked only from A is returned.
            string sql = " SELECT [ID] "
                         + " FROM " + viewTableName
                         + " WHERE [ID] IN (" + sqlSelectViewsForItemType + ")  " +
                         "AND [ID] NOT IN (" + sqlSelectViewsForOtherItemTypes + ")";


            var p = new InnovatorDBCommandParameterCollection(itemCriteria);
            IInnovatorDataSet ds = _db.InnDatabase.ExecuteSelectCommand(sql, p);
            while (!ds.Eof)
            {
                formIds.Add((string)ds["id", string.Empty]);
                ds.MoveNext();
            }

            return formIds;
        }

        /// <summary>
        /// Throws when a list or sequence is used by an item type that is not itself scheduled for
        /// deletion.
        /// </summary>
        private void CheckWhereUsedForListAndSequences(string itemTypeName, string id)
        {
            var dependencies = _actionProcessor.Process(new GetItemTypesWhereListOrSequenceUsed(itemTypeName, id));
            foreach (var dependency in dependencies)
            {
                // if there is no item with this usage
                if (!_itemsToDeleteIDs.ContainsKey(dependency.Item2))
                {
                    var errorDom = BaseXml.CreateNewXMLDocument();
                    Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("PurgeItemEx2_FailedDeleteIsUsed3Params", itemTypeName, dependency.Item1, dependency.Item3), "ItemMethods: PurgeItemEx2: " + itemTypeName + " cannot be deleted. It is used in " + dependency.Item1 + "." + dependency.Item3);
                    throw new InnovatorServerException(errorDom);
                }
            }
        }

        /// <summary>
        /// Recursive worker for one id in one mode. parentId is empty for top-level ids and holds
        /// the id of the item that led here for nested ones; relatedId is a related item id the
        /// caller already knows. The method registers and checks in Validate and removes in Delete,
        /// and both modes descend into the same dependents.
        /// </summary>
        private void PurgeItem_Implementation(ItemTypeInfo itemType, string id, XmlDocument inDom, string parentId, string relatedId, PurgeItemMode mode, DeleteItemInstructions instructions, bool forceIgnorePermissions)
        {
            // Empty ids come from missing related or property values, and they end the branch.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            var itemTypeName = itemType.Name;
            var itemTypeId = itemType.Id;
            // True for RelationshipType items, whose relationship ItemType is purged as well
            // further down.
            var isItemType = string.Equals(itemTypeName, "RelationshipType", StringComparison.Ordinal);
            string instanceDataTableName = _db.InnDatabase.GetTableName(itemType.InstanceData);
            var isVersionable = itemType.IsVersionable;
            var isRelationShip = itemType.IsRelationship;

            InnovatorDatabase db = _db.InnDatabase;
            IInnovatorDataSet ds;
            var sql = string.Empty;
            var parameters = new InnovatorDBCommandParameterCollection();
            if (mode == PurgeItemMode.Validate)
            {
                // The id may already be present as an exclusively dependent related item with a
                // list of relationship ids; that list is kept.
                if (!_itemsToDeleteIDs.ContainsKey(id))
                {
                    _itemsToDeleteIDs.Add(id, new List<string>());
                    _itemIDsWithTypeToDelete.Add(id, itemType.KeyedName);
                }

                // Only top-level ids are checked for CanDelete. Nested items, reached with a
                // parentId, depend on the check of the item above them, and forceIgnorePermissions
                // skips even that check.
                if (!forceIgnorePermissions && string.IsNullOrEmpty(parentId))
                {
                    _permissions.CheckPermissions(
                        itemType,
                        new[] { id },
                        PermissionType.CanDelete);
                }

                // Removing an allowed permission row queues its parent permission, found in its
                // SOURCE_ID, for a permission check in the transaction.
                if (string.Equals(itemTypeName, "Allowed Permission", StringComparison.Ordinal))
                {
                    sql = "SELECT [SOURCE_ID] \r\n" +
                          "FROM   " + _db.InnDatabase.GetTableName("ALLOWED_PERMISSION") +
                          "\r\nWHERE  [ID] = @id ";

                    parameters.Add("@id", InnovatorDataType.item_, id);

                    ds = db.ExecuteSelectCommand(sql, parameters);
                    string permissionId = ds.GetValue<string>("source_id");

                    // source_id is permission item itself
                    _transaction.TransactionAddPermissionToCheck(permissionId, "0");
                }
            }


            List<string> formIdsToDelete = null;
            // get forms to be removed with ItemType; need before db changes, so it's executed here
            if (string.Equals(itemTypeName, "ItemType", StringComparison.Ordinal))
            {
                // Computed in both passes, before this pass changes the View rows, and consumed at
                // the end of the method.
                formIdsToDelete = GetFormIdsToDelete(new[] { id });
            }

            IActionState actionState = null;
            if (mode == PurgeItemMode.Delete)
            {
                // Opens a change-tracking action; AfterAction below closes it with this state once
                // the row is gone.
                actionState = _changeTracker.BeforeAction(
                    DeleteChangeName,
                    ChangeType.Delete,
                    itemType,
                    new[] { id });

                // The request item is narrowed to this single id, with where and idlist dropped,
                // so OnBeforeDelete handlers see only the item being deleted.
                XmlElement element = Soap.GetNotNullRequestItem(inDom, _errorLookup);
                element.SetAttribute("id", id);
                element.RemoveAttribute("where");
                element.RemoveAttribute("idlist");

                _serverEvents.OnBeforeDelete(itemType, inDom, new[] { id }, instructions.RunOnBeforeDeleteServerEvent);

                // Skipping the usage check is allowed only for root or admin identities; anyone
                // else gets DeleteItem_SkipCheckItemUsageError.
                if (element.GetAttribute("skipCheckItemUsage") == "1")
                {
                    if (!_permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity())
                    {
                        throw new InnovatorServerException(_errorLookup.Lookup("DeleteItem_SkipCheckItemUsageError", itemType.Name));
                    }
                }
                else
                {
                    CheckIfItemUsedSomewhere(itemType, id, _itemsToDeleteIDs);
                }

                if (string.Equals(itemTypeName, "File", StringComparison.Ordinal))
                {
                    // File content is handed to the vault transaction for removal.
                    _vaultTransaction.AddFileToDelete(id);
                }

                // Both checks run before any row of this item is removed, and both consult the
                // deletion tracking.
                CheckWhereUsedForListAndSequences(itemTypeName, id);
                _actionProcessor.Process(new CheckIfItemTypeUsedAsRelated(itemType, id, _itemsToDeleteIDs));
            }

            // The history of an ItemType is deleted in the Validate pass, before any Delete pass
            // starts.
            if (mode == PurgeItemMode.Validate && string.Equals(itemTypeName, "ItemType", StringComparison.Ordinal))
            {
                DeleteHistory(new[] { id });
            }

            // relationship props begin
            var parentItemId = string.Empty;
            var relTypId = string.Empty;
            var relTypIsDependent = false;
            var generation = 0;
            if (isRelationShip)
            {
                // Relationship handling runs in both passes, so UpdateParent touches the parent's
                // MODIFIED_ON in each of them when configured.
                RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.TryGetRelTypeInfo(
                    CriteriaForRelationshipType.ItemTypeId,
                    itemTypeId);

                if (relTypeInfo.UpdateParentOnDelete)
                {
                    // Runs before the relationship row is deleted, because without a parentId
                    // UpdateParent finds the parent through this row's SOURCE_ID.
                    UpdateParent(id, itemType.InstanceData, relTypeInfo.ParentInstanceData, parentId);
                }

                string relatedTypeId = relTypeInfo.RelatedId;
                var relIsExclusiveDependent = relTypeInfo.RelatedIsDependent;
                // A relationship type without a SourceId skips the generic recursion into this
                // item's own relationships below.
                relTypIsDependent = string.IsNullOrEmpty(relTypeInfo.SourceId);

                // if deleted relationship is dependent and if related item should be deleted with relationship
                if (!string.IsNullOrEmpty(relatedTypeId) && relIsExclusiveDependent)
                {
                    // do a check if related item used too
                    parentItemId = string.Empty;
                    relTypId = relatedTypeId;

                    // When the source item's recursion passed the related id, no lookup is needed.
                    if (!string.IsNullOrEmpty(relatedId))
                    {
                        parentItemId = relatedId;
                    }
                    else
                    {
                        // select related id to perform check and delete for it
                        parameters.Clear();

                        parameters.Add("@id", InnovatorDataType.item_, id);

                        sql = "SELECT [RELATED_ID] \r\n" +
                              "FROM   " + instanceDataTableName +
                              "\r\nWHERE  [ID] = @id ";

                        var parentItemRelTypeIdArray = db.ExecuteSelectCommand(sql, parameters);

                        if (!parentItemRelTypeIdArray.Eof)
                        {
                            parentItemId = parentItemRelTypeIdArray.GetValue<string>("related_id") ?? string.Empty;
                        }
                    }

                    if (!string.IsNullOrEmpty(parentItemId))
                    {
                        parameters.Clear();
                        parameters.Add("@id", InnovatorDataType.item_, parentItemId);

                        // Counts every reference to the related item across all relationship types
                        // that use its type as related.
                        List<RelationshipTypeInfo> wayRelTypes = _cacheRelationshipType.GetUsedasRelTypesList(relTypId);
                        if (wayRelTypes != null)
                        {
                            var relTypeCount = new string[wayRelTypes.Count];
                            for (var i = 0; i < wayRelTypes.Count; i++)
                            {
                                relTypeInfo = wayRelTypes[i];

                                sql = "SELECT COUNT(*) AS [COUNTER] \r\n" +
                                "FROM   " + _db.InnDatabase.GetTableName(relTypeInfo.InstanceData) +
                                "\r\nWHERE  [RELATED_ID] = @id ";

                                relTypeCount[i] = sql;
                            }
                            // Example: two such types give SELECT SUM([COUNTER]) FROM (q1 UNION
                            // ALL q2) AS [A], a single row whose total becomes generation.
                            sql = "SELECT SUM([COUNTER]) FROM (" + String.Join(" UNION ALL ", relTypeCount) + ") AS [A]";

                            ds = db.ExecuteSelectCommand(sql, parameters);
                            generation = Conversions.ToInteger(ds[0]);

                            if (mode == PurgeItemMode.Delete)
                            {
                                // In the Delete pass, the related item may go only if the number
                                // of relationships recorded for it equals the number of references
                                // found. Example: three references with two recorded relationships
                                // leave generation at 3, and the check below stops the related
                                // item from being purged.
                                if (_itemsToDeleteIDs.TryGetValue(parentItemId, out List<string> anotherParentRelIds)
                                    && anotherParentRelIds.Count == generation)
                                {
                                    // if all other rel ids with same parent also marked for delete

                                    // 1 -> confirmed
                                    // 2 -> we have ids to delete, but they are not confirmed to actually exist
                                    // should not be 0, cause there is transaction and we will have the same value as before check
                                    generation = 1;

                                    // check if all ids are confirmed
                                    for (var i = 0; i < anotherParentRelIds.Count; i++)
                                    {
                                        // ... or they are probably to-delete, but have deeper relation
                                        if (!_itemsToDeleteIDs.ContainsKey(anotherParentRelIds[i])) { generation = 2; }
                                    }

                                    // With every reference confirmed, RELATED_ID is cleared in all
                                    // relationship tables that point at the related item, so its
                                    // row can then be deleted.
                                    if (generation == 1)
                                    {
                                        parameters.Clear();

                                        for (var i = 0; i < wayRelTypes.Count; i++)
                                        {
                                            relTypeInfo = wayRelTypes[i];

                                            sql = " UPDATE " + _db.InnDatabase.GetTableName(relTypeInfo.InstanceData)
                                            + " SET [RELATED_ID] = NULL "
                                            + " WHERE [RELATED_ID] = @related_id";

                                            parameters.Clear();
                                            parameters.Add("@related_id", InnovatorDataType.item_, parentItemId);

                                            db.ExecuteSQL(sql, parameters);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // In the Validate pass, records this relationship under the
                                // related item. The first time the related item is seen, it is
                                // registered with its type's keyed name.
                                bool isElementAlreadyExist = false;
                                bool isRelationshipToBeDeleted = false;

                                if (!_itemsToDeleteIDs.TryGetValue(parentItemId, out List<string> anotherParentRelIds))
                                {
                                    // this is first child id for current parent
                                    anotherParentRelIds = new List<string> { id };
                                    _itemsToDeleteIDs.Add(parentItemId, anotherParentRelIds);
                                    ItemTypeInfo parentTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relTypId);
                                    _itemIDsWithTypeToDelete.Add(parentItemId, parentTypeInfo.KeyedName);
                                    isRelationshipToBeDeleted = true;
                                }
                                // if not exists add child rel id to the list of rel ids of same parent
                                else if (!anotherParentRelIds.Contains(id))
                                {
                                    anotherParentRelIds.Add(id);
                                }
                                else // if already exists
                                {
                                    isElementAlreadyExist = true;
                                }

                                // if it will be zero relationship ids to be deleted, mark them all as confirmed
                                if (anotherParentRelIds.Count == generation && !isElementAlreadyExist || isRelationshipToBeDeleted)
                                {
                                    // Example: the first relationship seen for a related item sets
                                    // isRelationshipToBeDeleted and yields generation 1 here, even
                                    // if the item has two references. A repeated relationship id
                                    // yields 2.
                                    generation = 1;
                                    for (var i = 0; i < anotherParentRelIds.Count; i++)
                                    {
                                        // ... or they are probably to-delete, but have deeper relation
                                        if (!_itemsToDeleteIDs.ContainsKey(anotherParentRelIds[i]))
                                        {
                                            generation = 2;
                                        }
                                    }
                                }
                                else
                                {
                                    generation = 2;
                                }
                            }

                            // ds still holds the SUM result. With generation above 1, relTypId and
                            // parentItemId are cleared, so the related item is not descended into
                            // below.
                            if (!ds.Eof && generation > 1)
                            {
                                // another references found, do not check if parent should be deleted too
                                relTypId = null;
                                parentItemId = null;
                            }
                        }
                    }
                }
            }
            // relationship props end

            // we need to remove relationship if the current item is relationship item
            DeleteIsDependentNestedItemsIfTheyOrphaned(itemType, id, mode, instructions, forceIgnorePermissions);

            string sourceId = string.Empty;
            // Item-type-specific cleanup runs in both passes and may set sourceId.
            itemType.PurgeSpecificDependencies(mode, _db, _errorLookup, _cache, _i18NHelper, parentId, _itemsToDeleteIDs, id, ref sourceId);

            parameters.Clear();

            // generic/recursive part
            if (!relTypIsDependent)
            {
                // Builds one SELECT per relationship type that has this item as source. The
                // constant @nameN column carries the relationship type name, which is read back by
                // column index 0.
                List<RelationshipTypeInfo> relTypesList = _cacheRelationshipType.GetRelTypesList(itemTypeId, true);

                if (relTypesList is { Count: > 0 })
                {
                    var recursiveCriterias = new string[relTypesList.Count];
                    for (var i = 0; i < relTypesList.Count; i++)
                    {
                        RelationshipTypeInfo relTypeInfo = relTypesList[i];

                        recursiveCriterias[i] =
                            $"SELECT @name{i}, \r\n[ID], \r\n" +
                            $"[RELATED_ID] \r\nFROM   {_db.InnDatabase.GetTableName(relTypeInfo.InstanceData)}\r\nWHERE  [SOURCE_ID] = @id\r\n";

                        parameters.Add("@name" + i, InnovatorDataType.string_, relTypeInfo.Name);
                    }

                    parameters.Add("@id", InnovatorDataType.item_, id);
                    ds = db.ExecuteSelectCommand(String.Join("UNION ALL \r\n", recursiveCriterias), parameters);

                    // One request document is reused for every child row; its type, id and
                    // related_id are overwritten for each row before the recursive call.
                    var element = BaseXml.CreateNewXMLDocument();
                    element.LoadXml(string.Format(
                        CultureInfo.InvariantCulture,
                        "<Item action='delete'><source_id>{0}</source_id></Item>",
                        id));

                    while (!ds.Eof)
                    {
                        string relationshipRelatedId = ds.GetValue<string>("related_id");
                        element.DocumentElement.SetAttribute("type", ds.GetValue<string>(0));
                        element.DocumentElement.SetAttribute("id", ds.GetValue<string>("id"));
                        XmlItem.SetItemProperty(element.DocumentElement, "related_id", relationshipRelatedId);

                        // Children receive this id as parentId, which skips their CanDelete check,
                        // and their related id, which saves a lookup in the relationship branch.
                        PurgeItem_Implementation(_cacheItemType.GetItemType(CriteriaType.Name, ds.GetValue<string>(0)), ds.GetValue<string>("id"), element, id, relationshipRelatedId, mode, instructions, forceIgnorePermissions);
                        ds.MoveNext();
                    }
                }
            }
            // recursion part

            // begin rel type only
            var relationshipIdForRelationshipType = string.Empty;
            if (isItemType)
            {
                // For a RelationshipType, the id of its relationship ItemType is kept so that
                // ItemType can be purged after the RelationshipType itself.
                relationshipIdForRelationshipType = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, id).RelationshipId;
            }
            // end rel type only

            // this is a conclusion part after validation and recursion
            // it will execute differently depending on item type, but prefer execution flow, rather than execution pipeline based for performance purposes
            if (mode == PurgeItemMode.Delete)
            {
                var sqlCommand2 = string.Empty;
                string versionConfigId = null;
                string configIdReferencedItemType = null;
                var parametersCommand2 = new InnovatorDBCommandParameterCollection();

                #region versionable

                // Generation data is read for relationships and for versionable items removed by a
                // purge. A delete action removes every generation, so no earlier generation needs
                // to become current.
                if ((isVersionable && !instructions.IsActionDelete) || isRelationShip)
                {
                    // Missing values are read as generation 1 and IS_CURRENT 0.
                    sql = $"SELECT {_db.InnDatabase.sqlNull()}([GENERATION], @int_one)   AS [GENERATION], " +
                          $"{_db.InnDatabase.sqlNull()}([IS_CURRENT], @str_zero) AS [IS_CURRENT], " +
                          "[CONFIG_ID], " +
                          "[PERMISSION_ID]";

                    if (isRelationShip)
                    {
                        sql += ", " + "[SOURCE_ID] " + "" + "";
                    }

                    sql = sql +
                          "FROM   " + instanceDataTableName +
                          "\r\nWHERE  [ID] = @id ";

                    parameters.Clear();
                    parameters.Add("@id", InnovatorDataType.item_, id);
                    parameters.Add("@int_one", InnovatorDataType.integer_, 1);
                    parameters.Add("@str_zero", InnovatorDataType.string_, "0");

                    ds = db.ExecuteSelectCommand(sql, parameters);
                    if (!ds.Eof)
                    {
                        var deletedGeneration = Conversions.ToInteger(ds["generation"]);

                        configIdReferencedItemType = ds.GetValue<string>("config_id");

                        if (isRelationShip)
                        {
                            sourceId = ds.GetValue<string>("source_id") ?? string.Empty;
                        }

                        if (isVersionable)
                        {
                            // A follow-up update is prepared only when the removed generation is
                            // current; it hands IS_CURRENT to the highest remaining generation.
                            if (Conversions.ToBoolean(ds["is_current", false]))
                            {
                                // Example: generations 1, 2 and 3, with 3 current. Purging 3 sets
                                // IS_CURRENT on generation 2, the largest below 3, and clears its
                                // uniqueness helper.
                                sqlCommand2 =
                                    "UPDATE " + instanceDataTableName + "\r\n" +
                                    "SET    [IS_CURRENT] = @is_current, " +
                                    "[ARAS:UNIQUENESS_HELPER] = NULL " +
                                    "\r\nWHERE  [CONFIG_ID] = @config_id \r\n" +
                                    $"AND {_db.InnDatabase.sqlNull()}([GENERATION], @int_one) = (SELECT MAX({_db.InnDatabase.sqlNull()}([GENERATION], @int_one)) " +
                                    "\r\nFROM   " + instanceDataTableName + "\r\n" +
                                    "WHERE  [CONFIG_ID] = @config_id \r\n" +
                                    $"AND {_db.InnDatabase.sqlNull()}([GENERATION], @int_one) < @deleted_generation) ";

                                versionConfigId = configIdReferencedItemType;

                                parametersCommand2.Add("@config_id", InnovatorDataType.item_, versionConfigId);
                                parametersCommand2.Add("@deleted_generation", InnovatorDataType.integer_, deletedGeneration);
                                parametersCommand2.Add("@is_current", InnovatorDataType.boolean_, "1");
                                parametersCommand2.Add("@int_one", InnovatorDataType.integer_, 1);
                            }
                        }
                    }
                }

                #endregion

                // Removing an ItemType also drops its instance table and the permission and
                // token-protected functions built for that table.
                if (string.Equals(itemTypeName, "ItemType", StringComparison.Ordinal))
                {
                    sql = "SELECT instance_data FROM " + db.GetTableName("ITEMTYPE") +
                          "WHERE  [ID] = @id ";

                    parameters.Clear();
                    parameters.Add("@id", InnovatorDataType.item_, id);

                    ds = db.ExecuteSelectCommand(sql, parameters);
                    var dataTableName = ds.GetValue<string>("instance_data");
                    if (!string.IsNullOrEmpty(dataTableName))
                    {
                        db.DropTable(dataTableName);

                        _permissions.ItemTypePermissionController.DropSecuredFunction(dataTableName, false);
                        _tokenProtectedFunctions.DropTokenProtectedFunction(dataTableName);
                    }
                }

                sql = "DELETE FROM " + instanceDataTableName +
                      "\r\nWHERE  [ID] = @id ";
                parameters.Clear();
                parameters.Add("@id", InnovatorDataType.item_, id);

                db.ExecuteSQL(sql, parameters);
                _cache.ClearCachedItem(itemTypeName, new[] { id });

                if (!string.IsNullOrEmpty(sqlCommand2))
                {
                    // When a previous generation became current, the float references of the new
                    // current row are moved to the latest generations.
                    if (db.ExecuteSQL(sqlCommand2, parametersCommand2) > 0)
                    {
                        var ItemReferencedRequestPars = new InnovatorDBCommandParameterCollection();
                        ItemReferencedRequestPars.Add("@config_id", InnovatorDataType.item_, configIdReferencedItemType);
                        ItemReferencedRequestPars.Add("@is_current", InnovatorDataType.boolean_, "1");

                        UpdateReferencesToVersionableItems(itemType, "config_id=@config_id AND is_current=@is_current", ItemReferencedRequestPars);
                    }
                }

                // if relationship, need to check again, if configId has changed
                if (isRelationShip)
                {
                    RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemTypeId);
                    // sourceId holds the relationship's SOURCE_ID read above, or the value set by
                    // PurgeSpecificDependencies.
                    _transaction.TransactionAddRelToCheckIfNeed(relTypeInfo, ref sourceId);
                }

                // Recorded for IsIdDeleted.
                _allDeletedIds[id] = null;

                _changeTracker.AfterAction(
                    DeleteChangeName,
                    ChangeType.Delete,
                    itemType,
                    new[] { id }, null,
                    actionState);
            }

            // Purges the relationship ItemType unless the request's root element asks to keep it
            // with preserveItemType='1'.
            if (isItemType && !string.Equals(inDom.DocumentElement.GetAttribute("preserveItemType"), "1", StringComparison.Ordinal))
            {
                XmlDocument element = BaseXml.CreateNewXMLDocument();
                element.LoadXml("<Item type='ItemType' id='" + relationshipIdForRelationshipType + "' this-is-very-special-attribute-to-prevent-getitem-during-onbeforedelete-event-handling='1' />");
                ItemTypeInfo itemTypeInfoForItemType = _cacheItemType.GetItemType(CriteriaType.Name, "ItemType");
                PurgeItem_Implementation(itemTypeInfoForItemType, relationshipIdForRelationshipType, element, string.Empty, string.Empty, mode, instructions, forceIgnorePermissions);
            }

            // Descends into the exclusively dependent related item. In Validate this happens
            // whenever one remains after the count checks; in Delete, only when generation is at
            // most 1. This id is passed as parentId.
            if (!string.IsNullOrEmpty(relTypId)
                && ((mode == PurgeItemMode.Delete && generation <= 1)
                    || mode == PurgeItemMode.Validate))
            {
                ItemTypeInfo relItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relTypId);
                XmlDocument element = BaseXml.CreateNewXMLDocument();
                element.LoadXml(string.Format(
                    CultureInfo.InvariantCulture,
                    "<Item id='{0}' type='{1}' typeId='{2}' />",
                    parentItemId,
                    relItemTypeInfo.Name,
                    relItemTypeInfo.Id));

                PurgeItem_Implementation(relItemTypeInfo, parentItemId, element, id, string.Empty, mode, instructions, forceIgnorePermissions);
            }

            // cleanup Forms, which are not in the view anymore; need after db changes, so it's executed here
            if (string.Equals(itemTypeName, "ItemType", StringComparison.Ordinal))
            {
                ItemTypeInfo viewItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Form");

                // formIdsToDelete was filled above for ItemType items in this same call.
                foreach (string deleteViewId in formIdsToDelete)
                {
                    XmlDocument element = BaseXml.CreateNewXMLDocument();
                    element.LoadXml(string.Format(
                        CultureInfo.InvariantCulture,
                        "<Item id='{0}' type='{1}' typeId='{2}' />",
                        deleteViewId,
                        viewItemType.Name,
                        viewItemType.Id));

                    PurgeItem_Implementation(viewItemType, deleteViewId, element, string.Empty, string.Empty, mode, instructions, forceIgnorePermissions);
                }
            }

            if (mode == PurgeItemMode.Delete)
            {
                // The after-delete event fires once the row and the dependents of this id have
                // been handled.
                _serverEvents.OnAfterDelete(itemType, inDom, id, instructions.RunOnAfterDeleteServerEvent);
            }
        }

        /// <summary>
        /// Follows item properties of this item that point at dependent item types, and purges the
        /// referenced item when no other row references the same value. In Validate every such
        /// orphan is descended into; in Delete, only those registered as their own item during
        /// Validate.
        /// </summary>
        private void DeleteIsDependentNestedItemsIfTheyOrphaned(ItemTypeInfo itemType, string id, PurgeItemMode mode, DeleteItemInstructions instructions, bool forceIgnorePermissions)
        {
            string fileTypeId = _cacheItemType.GetItemType(CriteriaType.Name, "File").Id;

            foreach (var propInfo in itemType.GetProperties(_cacheProperties))
            {
                var propName = propInfo.Name;
                // Skips non-item properties and system properties, except system properties that
                // point at File other than related_id.
                if (propInfo.DataType != InnovatorDataType.item_
                    || propInfo.IsSystem && (!string.Equals(propInfo.DataSource, fileTypeId, StringComparison.Ordinal) || string.Equals(propName, "related_id", StringComparison.Ordinal)))
                {
                    continue;
                }

                ItemTypeInfo dataSourceITI = propInfo.GetDataSourceItemType(_cacheItemType, _cacheProperties);

                if (!dataSourceITI.IsDependent)
                {
                    continue;
                }

                // Reads this item's value of the property; no row means there is nothing to
                // follow.
                IInnovatorDataSet ds = _getItem.GetItemInfoFromDatabase(
                    itemType,
                    new[] { propName },
                    new ItemCriteria(_errorLookup, "id", id),
                    false,
                    true);

                if (ds.Eof)
                {
                    continue;
                }

                string propValue = ds[propName, string.Empty]?.ToString();

                // Finds every property, in any item type, whose data source is the dependent type,
                // apart from properties named id, together with the instance table that holds it.
                string sql =
                    $"SELECT pr.[NAME], \r\n" +
                    $"it.[INSTANCE_DATA] \r\n" +
                    $"FROM   {_db.InnDatabase.GetTableName("PROPERTY")} AS pr \r\n" +
                    $"INNER JOIN {_db.InnDatabase.GetTableName("ITEMTYPE")} it \r\n" +
                    "ON pr.[SOURCE_ID] = it.[ID] \r\n" +
                    "WHERE  pr.[DATA_SOURCE] = @id \r\n" +
                    "AND pr.[NAME] <> @name ";
                var dataSourceItemTypeId = dataSourceITI.Id;
                var dataSourceItemTypeName = dataSourceITI.Name;
                var p = new InnovatorDBCommandParameterCollection
                {
                    { "@id", InnovatorDataType.item_, dataSourceItemTypeId },
                    { "@name", InnovatorDataType.string_, "id" }
                };
                ds = _db.InnDatabase.ExecuteSelectCommand(sql, p);
                sql = string.Empty;
                p.Clear();
                p.Add("@id", InnovatorDataType.item_, id);

                while (!ds.Eof)
                {
                    string propname = ds.GetValue<string>("name");
                    string quotedPropname = _db.InnDatabase.QuoteName(propname);

                    // System property names are left out of the count; each remaining property is
                    // compared with the value held by this item, excluding this item's own row.
                    // Properties of the same name in several ItemTypes share one parameter.
                    if (!Constants.SystemProperties.IsMatch(propname))
                    {
                        // Example: properties named part_ref in two item types give two COUNT
                        // subqueries joined by UNION ALL, sharing the parameter @part_ref.
                        sql = sql + " SELECT COUNT(*) AS [COUNTER]  FROM " + _db.InnDatabase.GetTableName(ds.GetValue<string>("instance_data")) +
                              " WHERE " + quotedPropname + "=@" + propname + "  AND [ID] <> @id UNION ALL ";
                        if (p["@" + propname] == null)
                        {
                            p.Add("@" + propname, InnovatorDataType.item_, propValue);
                        }
                    }

                    ds.MoveNext();
                }

                if (!string.IsNullOrEmpty(sql))
                {
                    // Removes the trailing ' UNION ALL ', which is 11 characters, before the
                    // subqueries are wrapped in a SUM.
                    sql = sql.Substring(0, sql.Length - 11);
                    sql = " SELECT SUM([COUNTER]) AS [CNT]  FROM (" + sql + ") AS [A]";
                }

                ds = _db.InnDatabase.ExecuteSelectCommand(sql, p);

                // No row or a zero total means no other item references the value, so the
                // referenced item is an orphan.
                if (ds.Eof || Conversions.ToInteger(ds["cnt"]) == 0)
                {
                    List<string> info;
                    // In Delete, an empty list means the id was registered as its own item during
                    // Validate, not only as the related item of relationships.
                    if (mode != PurgeItemMode.Delete ||
                        (_itemsToDeleteIDs.TryGetValue(propValue, out info) && info.Count == 0))
                    {
                        XmlDocument element = BaseXml.CreateNewXMLDocument(
                            "<Item type='" + dataSourceItemTypeName + "' id='" + Conversions.ToString(propValue) + "' />");
                        PurgeItem_Implementation(
                            _cacheItemType.GetItemType(CriteriaType.Name, dataSourceItemTypeName),
                            propValue,
                            element,
                            id,
                            string.Empty,
                            mode,
                            instructions,
                            forceIgnorePermissions);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the History rows held by the History_Container rows of the given item types,
        /// then the containers themselves, in one batch.
        /// </summary>
        private void DeleteHistory(IList<string> itemTypeIds)
        {
            string historyTableName = _db.InnDatabase.GetTableName("History");
            string historyContainerTableName = _db.InnDatabase.GetTableName("History_Container");
            ItemCriteria itemCriteria = new ItemCriteria(_errorLookup, "itemtype_id", itemTypeIds);

            var sql = $"DELETE FROM {historyTableName}\r\n" +
                      $"WHERE  [SOURCE_ID] IN (SELECT [ID] \r\n" +
                      $"FROM   {historyContainerTableName}\r\n" +
                      "WHERE  [ITEMTYPE_ID] = @id);\r\n" +
                      $"DELETE FROM {historyContainerTableName}\r\n" +
                      $"WHERE  {itemCriteria.SqlClause}";

            var p = new InnovatorDBCommandParameterCollection(itemCriteria);
            _db.InnDatabase.ExecuteSQL(sql, p);
        }

        /// <summary>
        /// Sets the parent's MODIFIED_ON to the current UTC time. With a parentId the parent row is
        /// updated directly; without one, the parent is found through the SOURCE_ID of the
        /// relationship row, which must still exist.
        /// </summary>
        private void UpdateParent(string id, string instanceData, string parentData, string parentId)
        {
            string sql;
            var p = new InnovatorDBCommandParameterCollection();
            if (!string.IsNullOrEmpty(parentId))
            {
                p.Add("@id", InnovatorDataType.item_, parentId);
                sql = "UPDATE " + _db.InnDatabase.GetTableName(parentData) +
                      "\r\nSET    [MODIFIED_ON] = @utcNow \r\n" +
                      "WHERE  [ID] = @id";
            }
            else
            {
                p.Add("@id", InnovatorDataType.item_, id);
                sql = "UPDATE " + _db.InnDatabase.GetTableName(parentData) +
                      "\r\nSET    [MODIFIED_ON] = @utcNow \r\n" +
                      "WHERE  [ID] = " +
                      "(SELECT [SOURCE_ID] " +
                      "\r\nFROM   " + _db.InnDatabase.GetTableName(instanceData) +
                      "\r\nWHERE  [ID] = @id) ";
            }

            p.Add("@utcNow", InnovatorDataType.date_, DateTime.UtcNow);
            _db.InnDatabase.ExecuteSQL(sql, p);
        }

        // This method should be executed after main delete loop.
        // Cause if the ItemType is referenced only by link vers. property, it will be processed before and there will be
        // no needed items.
        private void UpdateReferencesToVersionableItems(ItemTypeInfo itemType, string whereClause, InnovatorDBCommandParameterCollection pars)
        {
            // Finds properties that float to the latest version and reads the rows selected by
            // whereClause. For each row not being deleted, it moves stale references to the
            // current generation, then repeats for the current rows of that row's relationships.
            PropertiesList itemTypeProps = itemType.GetProperties(_cacheProperties);
            IEnumerable<PropertyInfo> allTypeProps;
            var dependentXPropertyStorageTables = new List<string>();

            // Extended properties are added only for item types whose MorphaeSourceIds contain
            // this id; @itemtype_id feeds the extended-property joins below.
            if (itemType.MorphaeSourceIds.Contains("2073428E99384916938E3519AF1C0A44"))
            {
                IEnumerable<PropertyInfo> xPropInfo = _xProperties.GetAllowedXProperties(itemType.Id, false);
                pars.Add("@itemtype_id", InnovatorDataType.item_, itemType.Id);

                allTypeProps = xPropInfo == null ?
                    itemTypeProps :
                    itemTypeProps.Concat(xPropInfo);
            }
            else
            {
                allTypeProps = itemTypeProps;
            }

            // Find references among props
            var idPropList = new List<PropertyInfo>();
            // Keeps item-typed properties, other than id, config_id and a relationship's
            // source_id, that point at a versionable type and float.
            foreach (PropertyInfo curProp in allTypeProps)
            {
                if (curProp.DataType != InnovatorDataType.item_)
                {
                    continue;
                }

                var curPropName = curProp.Name;

                if (string.Equals(curPropName, "id", StringComparison.Ordinal)
                    || string.Equals(curPropName, "config_id", StringComparison.Ordinal))
                {
                    continue;
                }

                if (
                    string.Equals(curPropName, "source_id", StringComparison.Ordinal)
                    && itemType.IsRelationship)
                {
                    continue;
                }

                ItemTypeInfo curPropItemTypeInfo = curProp.GetDataSourceItemType(_cacheItemType, _cacheProperties);

                if (curPropItemTypeInfo == null || !curPropItemTypeInfo.IsVersionable)
                {
                    continue;
                }

                // A relationship's related_id counts as floating here; its behavior column decides
                // row by row further down.
                bool isReferenceToFloat = curProp.DoFloatToTheLatestVersion || string.Equals(curPropName, "related_id", StringComparison.Ordinal) && itemType.IsRelationship;

                if (!isReferenceToFloat)
                {
                    // This is not item-type (or relationship under item-type).
                    // We do not need to process this prop.
                    continue;
                }

                idPropList.Add(curProp);
                // Extended properties live in their own storage tables, and each table is joined
                // once.
                if (XProperties.IsXPropertyName(curPropName) && !dependentXPropertyStorageTables.Contains(curProp.StorageTable))
                {
                    dependentXPropertyStorageTables.Add(curProp.StorageTable);
                }
            }

            // With no floating reference there is nothing to update and no recursion.
            if (idPropList.Count == 0)
            {
                return;
            }

            var itemAlias = "item";

            var selectItemsToFloat = new StringBuilder();

            // Example: properties a and related_id on a relationship give columns item.id, then a,
            // related_id and behavior from the item alias. Extended properties are read from their
            // storage table instead.
            selectItemsToFloat.Append(FormattableString.Invariant($"SELECT {itemAlias}.id"));

            for (var i = 0; i < idPropList.Count; i++)
            {
                PropertyInfo curProp = idPropList[i];
                string curPropName = curProp.Name;
                string quotedCurPropName = _db.InnDatabase.QuoteName(curProp.Name);

                selectItemsToFloat.Append(", ");

                selectItemsToFloat.Append(XProperties.IsXPropertyName(curPropName)
                    ? FormattableString.Invariant($"{curProp.StorageTable}.{quotedCurPropName}")
                    : FormattableString.Invariant($"{itemAlias}.{quotedCurPropName}"));

                if (string.Equals(curPropName, "related_id", StringComparison.Ordinal) && itemType.IsRelationship)
                {
                    selectItemsToFloat.Append(FormattableString.Invariant($", {itemAlias}.behavior"));
                }
            }

            selectItemsToFloat.AppendWindowsLine();
            selectItemsToFloat.Append("FROM ");
            selectItemsToFloat.AppendWindowsLine(itemType.TableName(_db.InnDatabase) + " as " + itemAlias);
            foreach (var xPropStorageTable in dependentXPropertyStorageTables)
            {
                // Each extended-property storage table is joined through the @itemtype_id
                // parameter added above.
                selectItemsToFloat.AppendWindowsLine(XProperties.GetXPropertyValuesJoinClause(itemAlias, xPropStorageTable, xPropStorageTable, null, existsInDB: true, "@itemtype_id", _db.InnDatabase));
            }

            selectItemsToFloat.Append("WHERE ");
            selectItemsToFloat.Append(whereClause);

            IInnovatorDataSet idRows = _db.InnDatabase.ExecuteSelectCommand(
                selectItemsToFloat.ToString(),
                pars);

            while (!idRows.Eof)
            {
                var srcId = idRows.GetValue<string>("id");

                // if we have this item in the list with a sequence, we do not need float logic, cause it will be deleted
                if (_itemsToDeleteIDs.ContainsKey(srcId))
                {
                    idRows.MoveNext();
                    continue;
                }

                // Groups this row's stale references by referenced item type, so FloatItems runs
                // once per type.
                Dictionary<ItemTypeInfo, InfoRequiredToPerformFloat> infoToFloat = new();
                for (var i = 0; i < idPropList.Count; i++)
                {
                    PropertyInfo curProp = idPropList[i];
                    var curPropName = curProp.Name;

                    ItemTypeInfo refsItemTypeInfo =
                        curProp.GetDataSourceItemType(_cacheItemType, _cacheProperties);

                    var needFloat = true;

                    if (string.Equals(curPropName, "related_id", StringComparison.Ordinal) && itemType.IsRelationship)
                    {
                        // For related_id, only the float and hard_float behaviors move; any other
                        // value leaves the reference as it is.
                        var behavior = idRows.GetValue<string>("behavior");

                        // We do not need to process out-of-date behaviors.
                        needFloat = string.Equals(behavior, "float", StringComparison.Ordinal)
                                    || string.Equals(behavior, "hard_float", StringComparison.Ordinal);
                    }

                    // A null reference is skipped.
                    var refId = idRows[curPropName, null]?.ToString();

                    if (refId == null)
                    {
                        continue;
                    }

                    string idWithLatestGeneration = null;
                    var doThrowError = false;

                    if (needFloat)
                    {
                        // A reference that differs from the current generation's id is stale and
                        // is collected for floating; doThrowError holds that result.
                        idWithLatestGeneration = _getItem.GetIsCurrentItemId(refsItemTypeInfo, refId);

                        doThrowError = !string.Equals(refId, idWithLatestGeneration ?? string.Empty, StringComparison.Ordinal);
                    }

                    if (!doThrowError)
                    {
                        continue;
                    }
                    if (!infoToFloat.TryGetValue(refsItemTypeInfo, out var infoForRefsItemType))
                    {
                        infoForRefsItemType = new InfoRequiredToPerformFloat();
                        infoToFloat.Add(refsItemTypeInfo, infoForRefsItemType);
                    }

                    infoForRefsItemType.PropsToFloat.Add(curProp.Name);
                    infoForRefsItemType.AllGenerationIds.Add(refId);
                    // Both the stale id and the current id are passed to FloatItems as generation
                    // ids.
                    infoForRefsItemType.AllGenerationIds.Add(idWithLatestGeneration);
                }

                foreach (ItemTypeInfo infoX in infoToFloat.Keys)
                {
                    InfoRequiredToPerformFloat infoReqX = infoToFloat[infoX];
                    IList<string> floatPropList = infoReqX.PropsToFloat;
                    IList<string> allIdList = infoReqX.AllGenerationIds;

                    _versionItem.FloatItems(
                        versionedItemType: infoX,
                        itemTypeToFloat: itemType,
                        propertiesToUpdate: floatPropList,
                        allGenerationsIds: allIdList,
                        idsToUpdate: new[] { srcId });
                }

                // The current relationship rows of the source item get the same treatment,
                // recursively, through their relationship item types.
                List<RelationshipTypeInfo> relTypesList = _cacheRelationshipType.GetRelTypesList(itemType.Id, false);

                for (var i = 0; i < relTypesList.Count; i++)
                {
                    RelationshipTypeInfo relInfoX = relTypesList[i];
                    ItemTypeInfo relItemType = _cacheItemType.GetItemType(CriteriaType.Id, relInfoX.RelationshipId);

                    var relsPars = new InnovatorDBCommandParameterCollection
                    {
                        { "@source_id", InnovatorDataType.item_, srcId },
                        { "@is_current", InnovatorDataType.boolean_, "1" }
                    };
                    UpdateReferencesToVersionableItems(relItemType, "source_id=@source_id AND is_current=@is_current", relsPars);
                }

                idRows.MoveNext();
            }
        }

        /// <summary>
        /// Holds, for one referenced item type, the property names to float and the generation ids
        /// involved.
        /// </summary>
        private class InfoRequiredToPerformFloat
        {
            internal readonly List<string> PropsToFloat = new List<string>();
            internal readonly List<string> AllGenerationIds = new List<string>();
        }

        #region Obsolete

        /// <summary>
        /// Forwards only the request; responseDom is not written.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void DeleteItem(ref XmlDocument passedItemDom, ref XmlDocument responseDom)
        {
            DeleteItem(passedItemDom);
        }
        #endregion
    }
}
