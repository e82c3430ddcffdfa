/*
 * Locks and unlocks items by writing or clearing the LOCKED_BY_ID column of each item type's
 * table, and answers whether an item counts as locked. Locking copies the request, reads the
 * matching rows under update locks joined to their life cycle state, validates each row, and then
 * offers the work to an OnLock action from the events factory. If that action does not take over,
 * the default implementation checks permissions, runs onBeforeLock, updates, clears the cache,
 * runs onAfterLock and writes the response. Unlocking mirrors this with an OnUnlock action, a
 * version-aware UPDATE, recursive unlocking of dependent related items and removal of LockedItems
 * rows. The IsLocked checks walk from relationships and dependent items up to their source items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Holds no state of its own beyond injected services, so each call works only from its
    /// arguments, the database and the caches.
    /// </summary>
    internal class LockUnlock : ILockUnlock
    {
        private readonly IAddItem _addItem;
        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IInnovatorContext _contextII;
        private readonly IErrorLookup _errorLookup;
        private readonly IDatabase _db;
        private readonly IDelete _deleteItem;
        private readonly IGetItem _getItem;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IPermissions _permissions;
        private readonly IServerEvents _serverEvents;
        /// <summary>
        /// Together with _contextII, turns the request's SOAPACTION header into the name used for
        /// plain "Ok" response messages.
        /// </summary>
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly IVersioningDisciplineFactory _versioningDisciplineFactory;
        private readonly ICacheInnovatorUser _cacheInnovatorUser;
        /// <summary>
        /// _actionProcessor runs the OnLock and OnUnlock actions built by _eventsFactoryProvider; a
        /// true result from it means the default implementation is not run by this class.
        /// </summary>
        private readonly IActionProcessor _actionProcessor;
        private readonly IEventsFactoryProvider _eventsFactoryProvider;

        /// <summary>
        /// Only stores the injected services; nothing is validated or called here.
        /// </summary>
        public LockUnlock(
            IAddItem addItem,
            ICache cache,
            ICacheItemType cacheItemType,
            ICacheRelationshipType cacheRelationshipType,
            IInnovatorContext contextII,
            IErrorLookup errorLookup,
            IDatabase database,
            IDelete deleteItem,
            IGetItem getItem,
            IItemTypeModule itemTypeModule,
            ILogonUserInfo logonUserInfo,
            IPermissions permissions,
            IServerEvents serverEvents,
            ISoapActionNameTransformer soapActionNameTransformer,
            ISessionI18nProvider sessionI18NProvider,
            IVersioningDisciplineFactory versioningDisciplineFactory,
            ICacheInnovatorUser cacheInnovatorUser,
            IActionProcessor actionProcessor,
            IEventsFactoryProvider eventsFactoryProvider)
        {
            _addItem = addItem;
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cacheRelationshipType = cacheRelationshipType;
            _contextII = contextII;
            _errorLookup = errorLookup;
            _db = database;
            _deleteItem = deleteItem;
            _getItem = getItem;
            _itemTypeModule = itemTypeModule;
            _logonUserInfo = logonUserInfo;
            _permissions = permissions;
            _serverEvents = serverEvents;
            _soapActionNameTransformer = soapActionNameTransformer;
            _sessionI18NProvider = sessionI18NProvider;
            _versioningDisciplineFactory = versioningDisciplineFactory;
            _cacheInnovatorUser = cacheInnovatorUser;
            _actionProcessor = actionProcessor;
            _eventsFactoryProvider = eventsFactoryProvider;
        }

        /// <summary>
        /// ignoreLockSettingsOnLCState lets a caller lock items even when their current life cycle
        /// state is marked as not lockable; every other check still applies.
        /// </summary>
        public void LockItem(ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlElement inItem, XmlDocument responseDom, bool ignoreLockSettingsOnLCState)
        {
            (XmlDocument tmpInDom, XmlElement item) = GetInDom(inItem);
            (string userId, string tblName, string lcsTblName, string labelClause) = GetItemTypeData(itemType);
            (InnovatorDBCommandParameterCollection pars, string typeName, bool doGetItem, string[] idList) = GetItemsToLock(itemType, itemCriteria, ignoreLockSettingsOnLCState, labelClause, lcsTblName, tblName, item);
            // The event args carry every value computed so far plus the default implementation as
            // a delegate, so an OnLock handler can run the standard lock itself with the same
            // inputs.
            OnLockEventArgs deafulltEventArgs = new OnLockEventArgs(itemType, itemCriteria, idList, item, tmpInDom, tblName, pars, userId, typeName, LockItem_DefaultImplementation, doGetItem);
            Aras.Mediator.IAction<bool> a = _eventsFactoryProvider.GetFactory(itemType).CreateOnLockAction(itemType, tmpInDom, responseDom, EventSpecificData.OnLock, deafulltEventArgs);
            // When the processor returns true the lock is considered handled and nothing below
            // runs, including the response message and the LockedItems bookkeeping.
            if (_actionProcessor.Process(a))
            {
                return;
            }
            LockItem_DefaultImplementation(itemType, itemCriteria, idList, item, tmpInDom, tblName, pars, userId, typeName, doGetItem, responseDom);
        }

        /// <summary>
        /// ImportNode with deep set to true copies the whole request element into a new document,
        /// so the later attribute edits (idlist and where removal, per-id id attributes) change the
        /// copy and not the caller's element.
        /// </summary>
        private (XmlDocument, XmlElement) GetInDom(XmlElement inItem)
        {
            var tmpInDom = BaseXml.CreateNewXMLDocument();
            tmpInDom.AppendChild(tmpInDom.ImportNode(inItem, true));

            return (tmpInDom, Soap.GetNotNullRequestItem(tmpInDom, _errorLookup));
        }

        private (string userId, string tblName, string lcsTblName, string labelClause) GetItemTypeData(ItemTypeInfo itemType)
        {
            // The Life Cycle State item type is looked up only to get its table name for the join
            // in GetItemsToLock.
            ItemTypeInfo lcsItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Life Cycle State");
            var userId = _logonUserInfo.ArasUserId;
            string tblName = _db.InnDatabase.GetTableName(itemType);
            string lcsTblName = _db.InnDatabase.GetTableName(lcsItemType);
            // The label clause lets each row report a state label in the session language with a
            // default-language value as the second argument.
            string labelClause = GetLabelClause();

            return (userId, tblName, lcsTblName, labelClause);
        }

        private string GetLabelClause()
        {
            var session = _sessionI18NProvider.GetSessionI18nContext();
            // Builds a call of the null-handling function that sqlNull returns, with the
            // session-language label column first and the default-language label column second,
            // both quoted; the invariant culture keeps the text independent of the server culture.
            return FormattableString.Invariant($@"{_db.InnDatabase.sqlNull()}({_db.InnDatabase.QuoteName(I18NHelperStatic.GetRealColumnNm("label", session))}, {_db.InnDatabase.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", session))})");
        }

        /// <returns>
        /// Tuple, which consists from <see cref="InnovatorDBCommandParameterCollection"/> instance, 
        /// string variable which represents type name of the locking items, bool flag,
        /// which indicates that we need to retrieve modified items after locking and string array,
        /// which consist from the ids of the items to lock
        /// </returns>
        private (InnovatorDBCommandParameterCollection pars, string typeName, bool doGetItem, string[] idList) GetItemsToLock(ItemTypeInfo itemType, ItemCriteria itemCriteria, bool ignoreLockSettingsOnLCState, string labelClause, string lcsTblName, string tblName, XmlElement item)
        {
            // The CTE exposes each life cycle state's id, lockable flag, label and name. The LEFT
            // JOIN keeps items that have no matching CURRENT_STATE, whose state columns then come
            // back null. UPDLOCK makes the read take update locks on the matched rows, so a
            // concurrent transaction reading them with the same hint waits.
            string dbLocSQL = @$"WITH LCS_CTE(LCS_ID, CANNOT_LOCK, STATE_LABEL, STATE_NAME)
AS(
	SELECT
		[ID] AS [LCS_ID],
		[SET_NOT_LOCKABLE] AS [CANNOT_LOCK],
		{labelClause} AS [STATE_LABEL],
		[NAME] AS [STATE_NAME]
    FROM {lcsTblName}
)
SELECT
	[ID],
	[LOCKED_BY_ID],
	lcs.[CANNOT_LOCK],
	lcs.[STATE_LABEL],
	lcs.[STATE_NAME]
FROM {tblName} WITH(UPDLOCK)
LEFT JOIN LCS_CTE lcs ON lcs.[LCS_ID] = [CURRENT_STATE]
WHERE {itemCriteria.SqlClause}";

            // This parameter collection is reused by UpdateTableSetLocked, which adds
            // @locked_by_id to it, so the UPDATE sees the same criteria parameters as this SELECT.
            var pars = new InnovatorDBCommandParameterCollection(itemCriteria);

            var rsDbLoc = _db.InnDatabase.ExecuteSelectCommand(dbLocSQL, pars);

            // An empty result means no item matched the criteria, and the lock fails before any
            // attribute of the copied item is changed.
            if (rsDbLoc.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, itemCriteria));
            }

            // Sets the doGetItem attribute on the copy; GetDoGetItemFlag reads it back after the
            // loop to decide whether the response carries the locked items.
            _getItem.SetDoGetItemAttribute(item);

            // The copied item's selection attributes are dropped here; CallEvent later gives it
            // one id attribute per processed item.
            item.RemoveAttribute("idlist");
            item.RemoveAttribute("where");

            // Row i of the result fills idList[i], because the loop calls MoveNext exactly once
            // per iteration over RowsNumber rows.
            string[] idList = new string[rsDbLoc.RowsNumber];
            for (int i = 0; i < rsDbLoc.RowsNumber; i = checked(i + 1))
            {
                string id = rsDbLoc.GetValue<string>("id");
                string lockedById = rsDbLoc.GetValue<string>("locked_by_id");
                string labelValue = rsDbLoc.GetValue<string>("state_label");
                string nameValue = rsDbLoc.GetValue<string>("state_name");
                // A non-empty label wins and the state name is the fallback; for example, a null
                // label and the name "Released" give "Released" for the error message.
                string LockedByNameOrLabel = string.IsNullOrEmpty(labelValue) ? nameValue : labelValue;
                // The indexer takes false as its second argument for the cannot_lock column;
                // ignoreLockSettingsOnLCState skips that read and treats every row as lockable.
                bool cannotLock = ignoreLockSettingsOnLCState ? false : Conversions.ToBoolean(rsDbLoc["cannot_lock", false]);

                idList[i] = id;
                // The first row that fails a check throws. Since the UPDATE comes later, no row
                // has had LOCKED_BY_ID written by this call when that happens.
                ItemCouldBeLocked(itemType, id, lockedById, LockedByNameOrLabel, cannotLock);
                rsDbLoc.MoveNext();
            }
            bool doGetItem = XmlItem.GetDoGetItemFlag(item);

            return (pars, itemType.Name, doGetItem, idList);
        }
        /// <summary>
        /// Signature of LockItem_DefaultImplementation, so the method can be handed to
        /// OnLockEventArgs and run by an event handler.
        /// </summary>
        internal delegate void LockItemDefaultImplementation(ItemTypeInfo itemType, ItemCriteria itemCriteria, string[] idlist, XmlElement item, XmlDocument tmpInDom, string tblName, InnovatorDBCommandParameterCollection pars, string userId, string typeName, bool doGetItem, XmlDocument responseDom);
        /// <summary>
        /// The order matters: permissions, onBeforeLock, the UPDATE, cache clear, onAfterLock, and
        /// only then the response and LockedItems rows. Clearing the cache before onAfterLock lets
        /// the after-event read the new lock holder instead of a cached unlocked copy.
        /// </summary>
        private void LockItem_DefaultImplementation(ItemTypeInfo itemType, ItemCriteria itemCriteria, string[] idlist, XmlElement item, XmlDocument tmpInDom, string tblName, InnovatorDBCommandParameterCollection pars, string userId, string typeName, bool doGetItem, XmlDocument responseDom)
        {
            // Locking needs update permission on every id in the list, and this check runs before
            // any event or database write.
            _permissions.CheckPermissions(itemType, idlist, PermissionType.CanUpdate);

            CallEvent("onBeforeLock", itemType, tmpInDom, item, idlist);

            // The UPDATE reuses the original criteria clause rather than idlist, so it targets the
            // same rows the locked SELECT returned.
            UpdateTableSetLocked(itemCriteria, tblName, pars, userId);
            _cache.ClearCachedItem(typeName, idlist);

            CallEvent("onAfterLock", itemType, tmpInDom, item, idlist);

            // With doGetItem set, the response is filled with the now locked items; otherwise it
            // is an "Ok." message named after the request's SOAPACTION header.
            if (doGetItem)
            {
                _getItem.FillItem(itemType, idlist, null, null, null, null, responseDom);
            }
            else
            {
                Soap.MakeResponseMessage(responseDom, "Ok.", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
            }

            // Item types flagged to unlock on logout get one LockedItems row per locked id,
            // linking item, item type and user; UnlockAllLockedItems and UnlockOnLogout read these
            // rows.
            if (itemType.UnlockOnLogout)
            {
                RememberLockedItems(idlist, itemType.Id, userId, typeName);
            }
        }

        private void UpdateTableSetLocked(ItemCriteria itemCriteria, string tblName, InnovatorDBCommandParameterCollection pars, string userId)
        {
            string sql2 = $@"UPDATE {tblName}
SET    [LOCKED_BY_ID] = @locked_by_id 
WHERE  {itemCriteria.SqlClause}";

            // @locked_by_id is added to the collection that already holds the criteria parameters,
            // so one collection serves both the WHERE clause and the SET value.
            pars.Add("@locked_by_id", InnovatorDataType.item_, userId);

            _db.InnDatabase.ExecuteSQL(sql2, pars);
        }

        /// <summary>
        /// Adds one LockedItems item per id through AddItemEx, reusing both documents: LoadXml
        /// replaces doc's content each time and doc2 receives each add's response.
        /// </summary>
        private void RememberLockedItems(string[] idlist, string typeId, string userId, string typeName)
        {
            var doc = BaseXml.CreateNewXMLDocument();
            var doc2 = BaseXml.CreateNewXMLDocument();

            foreach (string id in idlist)
            {
                doc.LoadXml(
                    $"<Item type='LockedItems' action='add' doGetItem='0'>" +
                    "\t<source_id>" + id + "</source_id>" +
                    "\t<source_type>" + typeId + "</source_type>" +
                    "\t<related_id>" + userId + "</related_id></Item>");
                _addItem.AddItemEx(doc, doc2, typeName);
                // A fault in any add response throws and stops the loop, so ids after the failing
                // one get no LockedItems row in this call.
                if (Soap.HasAnyFault(doc2))
                {
                    throw new InnovatorServerException(doc2);
                }
            }
        }

        /// <summary>
        /// Entry point for a request document. The item type comes from the request item, the
        /// criteria come from the item's id-related attributes, and the life cycle lock settings
        /// are always honored.
        /// </summary>
        public void LockItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
            var field = new ItemCriteria(_errorLookup, "[ID]", item);
            LockItem(itemType, field, item, responseDom, false);
        }

        /// <summary>
        /// Never returns false. It either throws or returns true, so callers that test its result
        /// add every id that passes.
        /// </summary>
        private bool ItemCouldBeUnlocked(ItemTypeInfo itemType, string id, string lockedById)
        {
            // An item with no lock holder cannot be unlocked, and this throws for the first such
            // id.
            if (string.IsNullOrEmpty(lockedById))
            {
                throw ItemIsNotLockedException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, id));
            }

            // Root or admin identities may unlock items held by anyone. Other users may unlock
            // only their own locks; otherwise the item's keyed_name and the holder's keyed name
            // are read just to build the error.
            if (!_permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity() && !string.Equals(lockedById, _logonUserInfo.ArasUserId, StringComparison.Ordinal))
            {
                ItemCriteria cr = new ItemCriteria(_errorLookup, "id", id);
                var itemInfo = _getItem.GetItemInfoFromDatabase(itemType, new List<string>() { "keyed_name" }, cr);
                string itemLabel = itemInfo.GetValue<string>("keyed_name");
                UserInfo lockedByUserInfo = _cacheInnovatorUser.GetUser(lockedById);

                throw ItemIsLockedBySomeoneElseException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, id), itemType, itemLabel, lockedByUserInfo.KeyedName);
            }

            return true;
        }

        /// <summary>
        /// Throws when the item is already locked by another user, already locked by the current
        /// user, or sits in a life cycle state marked as not lockable. It returns normally only
        /// when none of these holds.
        /// </summary>
        private void ItemCouldBeLocked(ItemTypeInfo itemType, string id, string lockedById, string lifeCycleStateExistentName, bool cannotLock)
        {
            var itemTypeName = itemType.Name;
            var singularLabel = itemType.Label;
            var pluralLabel = itemType.LabelPlural;
            // Label preference is plural, then singular, then the type name; for example, an empty
            // plural label and the singular label "Part" give "Part".
            var itemTypeLabel = string.IsNullOrEmpty(pluralLabel) ? string.IsNullOrEmpty(singularLabel) ? itemTypeName : singularLabel : pluralLabel;

            // The lock-holder checks come before the state check, so an item that is both locked
            // and in a non-lockable state reports the lock error.
            if (!string.IsNullOrEmpty(lockedById))
            {
                if (!string.Equals(lockedById, _logonUserInfo.ArasUserId, StringComparison.Ordinal))
                {
                    ItemCriteria cr = new ItemCriteria(_errorLookup, "id", id);

                    var itemInfo = _getItem.GetItemInfoFromDatabase(itemType, new List<string>() { "keyed_name" }, cr);
                    string itemLabel = itemInfo.GetValue<string>("keyed_name");

                    UserInfo lockedByUserInfo = _cacheInnovatorUser.GetUser(lockedById);
                    throw ItemIsLockedBySomeoneElseException.Create(_errorLookup, new FailedItemDetails(itemTypeName, CriteriaType.Id, id), itemType, itemLabel, lockedByUserInfo.KeyedName);
                }
                throw ItemIsAlreadyLockedException.Create(_errorLookup, new FailedItemDetails(itemTypeName, CriteriaType.Id, id));
            }

            if (cannotLock)
            {
                throw new ItemCannotBeLockedException(
                    _errorLookup.Lookup("LockItem_SpecificItemCantBeLocked", lifeCycleStateExistentName, itemTypeLabel),
                    new FailedItemDetails(itemTypeName, CriteriaType.Id, id));
            }
        }

        /// <summary>
        /// Deletes the LockedItems rows of this item type whose SOURCE_ID is in idlist. There is no
        /// filter on RELATED_ID, so the rows are removed whichever user they name.
        /// </summary>
        private void UnlockOnLogout(string typeId, IReadOnlyCollection<string> idlist)
        {
            var lockedItemsIdCriteria = new ItemCriteria(_errorLookup, "[SOURCE_ID]", idlist);

            string locked_items_sql =
                $@"SELECT [ID] 
FROM   {_db.InnDatabase.GetTableName("LockedItems")}
WHERE  [SOURCE_TYPE] = @type_id
AND {lockedItemsIdCriteria.SqlClause}";
            var pars = new InnovatorDBCommandParameterCollection(lockedItemsIdCriteria);
            pars.Add("@type_id", InnovatorDataType.item_, typeId);
            var rs = _db.InnDatabase.ExecuteSelectCommand(locked_items_sql, pars);
            if (rs.Eof)
            {
                return;
            }

            // The array is sized from RowsNumber and filled by walking the cursor to its end, so
            // each selected row id lands in order.
            string[] deleteIdList = new string[rs.RowsNumber];
            int i = 0;
            while (!rs.Eof)
            {
                deleteIdList[i] = rs.GetValue<string>("id");
                i = checked(i + 1);
                rs.MoveNext();
            }
            _deleteItem.DeleteItem("LockedItems", deleteIdList);
        }

        /// <summary>
        /// Unlocks everything recorded in LockedItems for the logged-on user, grouped so that
        /// UnlockItems runs once per item type with all of that type's ids.
        /// </summary>
        public void UnlockAllLockedItems()
        {
            var lockedItemsTableName = _db.InnDatabase.GetTableName("LockedItems");
            var sql = $@"SELECT li.SOURCE_ID itemID, li.SOURCE_TYPE itemTypeId FROM {lockedItemsTableName} li
WHERE li.RELATED_ID = @id";

            // group all locked items by item type
            var pars = new InnovatorDBCommandParameterCollection();
            pars.Add("@id", InnovatorDataType.item_, _logonUserInfo.ArasUserId);
            var rs = _db.InnDatabase.ExecuteSelectCommand(sql, pars);
            var lockedItemsByItemType = new Dictionary<string, List<string>>();
            while (!rs.Eof)
            {
                var id = rs.GetValue<string>("itemID") ?? string.Empty;
                var itemTypeId = rs.GetValue<string>("itemTypeId") ?? string.Empty;
                // Rows with a null or empty item id or item type id are skipped, because the null
                // values were turned into empty strings above.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(itemTypeId))
                {
                    if (!lockedItemsByItemType.TryGetValue(itemTypeId, out var lockedItemsList))
                    {
                        lockedItemsList = new List<string>();
                        lockedItemsByItemType.Add(itemTypeId, lockedItemsList);
                    }

                    lockedItemsList.Add(id);
                }

                rs.MoveNext();
            }

            // unlock all found items
            foreach (var itemTypeId in lockedItemsByItemType.Keys)
            {
                // The item type is resolved by id from the cache and the full unlock path runs,
                // including events, dependent-item unlocking and LockedItems cleanup.
                var lockedItems = lockedItemsByItemType[itemTypeId];
                ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
                UnlockItems(itemType, lockedItems);
            }
        }

        /// <summary>
        /// Unlocks one id with the caller's document as request context and no response document.
        /// </summary>
        internal void UnlockItem(ItemTypeInfo itemType, string id, XmlDocument itemDom)
        {
            var idsToUnlock = new List<string>{id};
            UnlockItems(itemType, idsToUnlock, itemDom, null);
        }

        /// <summary>
        /// Carries one flag that UnlockItem reads to choose which FillItem call builds the
        /// response.
        /// </summary>
        internal class LockUnlockItemAdditionalInfo
        {
            internal bool FlagToIndicateThatNotRootItemIsUnlockingWhichShouldBeRemovedWhileImplementingI005256Issue;
        }
        /// <summary>
        /// Resolves the ids matching the request criteria from the database, unlocks them, then
        /// writes either the unlocked item or an "Ok." message into responseDom.
        /// </summary>
        public void UnlockItem(XmlDocument itemDom, XmlDocument responseDom, LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
        {
            var item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            var itemType = _cacheItemType.GetItemType(item);
            var itemCriteria = new ItemCriteria(_errorLookup, "[ID]", item);
            var result = _getItem.GetItemInfoFromDatabase(itemType, new string[] { "id" }, itemCriteria);
            // The HashSet drops duplicate ids returned by the criteria query before they reach
            // UnlockItems.
            var idList = new HashSet<string>(result.RowsNumber);
            while (!result.Eof)
            {
                var id = result.GetValue<string>("id");
                idList.Add(id);
                result.MoveNext();
            }
            UnlockItems(itemType, idList.ToList(), itemDom, responseDom);

            // A null info object counts as the flag being false.
            var needSkipDoGetItemOrFillItem = lockUnlockItemAdditionalInfo != null && lockUnlockItemAdditionalInfo.FlagToIndicateThatNotRootItemIsUnlockingWhichShouldBeRemovedWhileImplementingI005256Issue;

            // Only requests that select by a single id can get an item back; idlist and where
            // requests always end in the "Ok." message.
            if (itemCriteria.CriteriaType == ItemCriteriaType.Id)
            {
                // With the flag set and doGetItem off, the FillItem overload with extra arguments
                // builds the response; with doGetItem on, the other overload is used. Either way
                // the method returns before the "Ok." message.
                if (!XmlItem.GetDoGetItemFlag(item) && needSkipDoGetItemOrFillItem)
                {
                    _getItem.FillItem(itemType, new string[] { itemCriteria.ParamValue }, "id", "1", null, null, null, responseDom);
                    return;
                }

                if (XmlItem.GetDoGetItemFlag(item))
                {
                    _getItem.FillItem(itemType, new string[] { itemCriteria.ParamValue }, "1", null, null, null, responseDom);
                    return;
                }
            }

            Soap.MakeResponseMessage(responseDom, "Ok.", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Unlocks without request or response documents, as used by UnlockAllLockedItems and by
        /// the recursive unlocking of dependent related items.
        /// </summary>
        public void UnlockItems(ItemTypeInfo itemType, IList<string> idlist)
        {
            UnlockItems(itemType, idlist, null, null);
        }
        /// <summary>
        /// Signature of UnlockItem_DefaultImplementation, so it can travel inside
        /// OnUnlockEventArgs.
        /// </summary>
        internal delegate void UnlockItemDefaultImplementation(ItemTypeInfo itemType, XmlDocument itemDom, XmlElement item, List<string> idsToUnlock, InnovatorDBCommandParameterCollection pars, string tblName, string typeId);
        /// <summary>
        /// Filters the ids to those the current user may unlock, builds the request item, and
        /// offers the work to the OnUnlock action before falling back to the default
        /// implementation.
        /// </summary>
        public void UnlockItems(ItemTypeInfo itemType, IList<string> idList, XmlDocument itemDom, XmlDocument outDom)
        {
            string _ = itemType.Name;
            var tblName = _db.InnDatabase.GetTableName(itemType);
            var typeId = itemType.Id;

            // Throws on the first id that is not locked or is locked by someone else. An id with
            // no row in the table is neither checked nor unlocked.
            var (pars, idsToUnlock) = GetItemsLockedByCurrentUser(itemType, idList, tblName);
            // A null itemDom yields a new document with a bare Item element of this type;
            // otherwise the caller's item has idlist and where removed in place.
            var (item, idommDom) = GetRequestItemWithoutFilters(itemType, itemDom);

            OnUnlockEventArgs deafulltEventArgs = new OnUnlockEventArgs(itemType, idommDom, item, idsToUnlock, pars, tblName, typeId, UnlockItem_DefaultImplementation);
            Aras.Mediator.IAction<bool> a = _eventsFactoryProvider.GetFactory(itemType).CreateOnUnlockAction(itemType, idommDom, outDom, EventSpecificData.OnUnlock, deafulltEventArgs);
            // A true result skips the default implementation, including the dependent-item
            // unlocking and the LockedItems cleanup.
            if (_actionProcessor.Process(a))
            {
                return;
            }

            UnlockItem_DefaultImplementation(itemType, idommDom, item, idsToUnlock, pars, tblName, typeId);
        }

        /// <summary>
        /// Runs onBeforeUnlock, the UPDATE with its recursion into dependent items, onAfterUnlock,
        /// the cache clear and then the LockedItems cleanup for types that unlock on logout.
        /// </summary>
        private void UnlockItem_DefaultImplementation(ItemTypeInfo itemType, XmlDocument itemDom, XmlElement item, List<string> idsToUnlock, InnovatorDBCommandParameterCollection pars, string tblName, string typeId)
        {
            CallEvent("onBeforeUnlock", itemType, itemDom, item, idsToUnlock);

            UpdateTableToUnlockItem(itemType, itemDom, item, idsToUnlock, pars, tblName, typeId);

            CallEvent("onAfterUnlock", itemType, itemDom, item, idsToUnlock);

            _cache.ClearCachedItem(itemType.Name, idsToUnlock);

            if (itemType.UnlockOnLogout)
            {
                UnlockOnLogout(typeId, idsToUnlock);
            }
        }

        /// <summary>
        /// Clears the lock on the filtered ids, lets the versioning discipline add to the SET list,
        /// and then unlocks dependent related items that the current user (or, for an admin, any
        /// user) holds.
        /// </summary>
        private void UpdateTableToUnlockItem(ItemTypeInfo itemType, XmlDocument itemDom, XmlElement item, List<string> idsToUnlock, InnovatorDBCommandParameterCollection pars, string tblName, string typeId)
        {
            var idCriteria = new ItemCriteria(_errorLookup, "[ID]", idsToUnlock);
            // The collection still holds the selection criteria from GetItemsLockedByCurrentUser,
            // so it is emptied and refilled with criteria built only from the ids that passed the
            // checks.
            pars.Clear();
            pars.Add(idCriteria);
            pars.Add("@db_null", InnovatorDataType.item_, DBNull.Value);
            var resultSqlClause = " [LOCKED_BY_ID] = @db_null";
            // The versioning discipline may add its own parameters to pars and return extra SET
            // text; a non-empty result is appended after a comma, giving for example
            // "[LOCKED_BY_ID] = @db_null,<returned clause>".
            var middleVersionClause = _versioningDisciplineFactory.Create(itemType.IsVersionable, itemType.VersioningDisciplineType).GetSqlToSetNewVersionValueForUnlockedItem(pars);
            if (!string.IsNullOrEmpty(middleVersionClause))
            {
                resultSqlClause += ("," + middleVersionClause);
            }
            string sql = $@" UPDATE {tblName}
SET    {resultSqlClause}
WHERE  {idCriteria.SqlClause}";
            _db.InnDatabase.ExecuteSQL(sql, pars);

            string currentUserId = _logonUserInfo.ArasUserId;
            // The relationship type list depends only on typeId, yet it is fetched again for every
            // id; pars is reset per id so @id names the current source item.
            foreach (string id in idsToUnlock)
            {
                List<RelationshipTypeInfo> relTypesList = _cacheRelationshipType.GetRelTypesList(typeId, false);
                pars.Clear();
                pars.Add("@id", InnovatorDataType.item_, id);
                // @user_id is always added, but the admin form of the query below does not
                // reference it.
                pars.Add("@user_id", InnovatorDataType.item_, currentUserId);
                foreach (RelationshipTypeInfo relInfo in relTypesList)
                {
                    if (!string.IsNullOrEmpty(relInfo.RelatedId))
                    {
                        ItemTypeInfo relatedItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relInfo.RelatedId);
                        if (relatedItemTypeInfo != null)
                        {
                            if (relatedItemTypeInfo.IsDependent)
                            {
                                ItemTypeInfo relTypeItem = _cacheItemType.TryGetItemType(CriteriaType.Id, relInfo.RelationshipId);
                                if (relTypeItem != null)
                                {
                                    string relatedItemDataSourceName = _db.InnDatabase.GetTableName(relatedItemTypeInfo.InstanceData);
                                    string relativeItemDataSourceName = _db.InnDatabase.GetTableName(relTypeItem.InstanceData);
                                    sql = @"SELECT [ID]
FROM   {0} 
WHERE  [ID] IN (SELECT [RELATED_ID] 
FROM   {1} 
WHERE  [SOURCE_ID] = @id) 
AND [LOCKED_BY_ID] {2} ";
                                    // {0} is the related item table, {1} the relationship table
                                    // and {2} the lock test. Admins match any lock holder with IS
                                    // NOT NULL; other users match only rows locked by themselves.
                                    sql = string.Format(CultureInfo.InvariantCulture, sql, relatedItemDataSourceName, relativeItemDataSourceName, _permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity() ? "IS NOT NULL" : "= @user_id");
                                    var rsRelatedItemIds = _db.InnDatabase.ExecuteSelectCommand(sql, pars);

                                    if (!rsRelatedItemIds.Eof)
                                    {
                                        List<string> ids = new List<string>(rsRelatedItemIds.RowsNumber);
                                        while (!rsRelatedItemIds.Eof)
                                        {
                                            ids.Add(rsRelatedItemIds.GetValue<string>("id"));
                                            rsRelatedItemIds.MoveNext();
                                        }

                                        // Recursing into UnlockItems runs the full unlock path for
                                        // the related type, including its events and its own
                                        // dependent items. An id that appears in several
                                        // relationship rows is returned once by the IN subquery.
                                        UnlockItems(relatedItemTypeInfo, ids);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the rows for idList under update locks and keeps the ids that ItemCouldBeUnlocked
        /// accepts. It returns the parameter collection together with those ids.
        /// </summary>
        private (InnovatorDBCommandParameterCollection, List<string>) GetItemsLockedByCurrentUser(ItemTypeInfo itemType, IList<string> idList, string tblName)
        {
            var pars = new InnovatorDBCommandParameterCollection();

            var itemCriteria = new ItemCriteria(_errorLookup, "[ID]", idList);

            string sql = @"SELECT [ID], 
[LOCKED_BY_ID]
FROM   " + tblName + @" WITH(UPDLOCK)
WHERE  " + itemCriteria.SqlClause;

            pars.Add(itemCriteria);
            var rs = _db.InnDatabase.ExecuteSelectCommand(sql, pars);

            // Capacity is the requested count; the list may end up shorter when some ids have no
            // row.
            var idsToUnlock = new List<string>(idList.Count);

            while (!rs.Eof)
            {
                string id = rs.GetValue<string>("id");
                string lockedById = rs.GetValue<string>("locked_by_id");

                if (ItemCouldBeUnlocked(itemType, id, lockedById))
                {
                    idsToUnlock.Add(id);
                }

                rs.MoveNext();
            }

            return (pars, idsToUnlock);
        }

        /// <returns>
        /// Tuple, which consists from item which is contained by <paramref name="itemDom"/> 
        /// and is generated if item in it is null, and <see cref="XmlDocument"/> instance,
        /// which is generated if <paramref name="itemDom"/> is null
        /// </returns>
        private (XmlElement, XmlDocument) GetRequestItemWithoutFilters(ItemTypeInfo itemType, XmlDocument itemDom)
        {
            XmlElement item;
            // Without a request document the events see an Item carrying only its type. CallEvent
            // then adds the id attribute to it.
            if (itemDom == null)
            {
                itemDom = BaseXml.CreateNewXMLDocument();
                itemDom.LoadXml(@"<Item type='" + itemType.Name + @"' />");
                item = itemDom.DocumentElement;
            }
            else
            {
                // With a request document, the caller's own item element is changed, not a copy,
                // unlike the lock path.
                item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
                item.RemoveAttribute("idlist");
                item.RemoveAttribute("where");
            }

            return (item, itemDom);
        }

        /// <summary>
        /// Runs the named server event once per id, each time on the same item with its id
        /// attribute set to that id. After the loop the attribute holds the last id.
        /// </summary>
        private void CallEvent(string eventName, ItemTypeInfo itemType, XmlDocument itemDom, XmlElement item, IReadOnlyCollection<string> idsToProcess)
        {
            foreach (string idToProcess in idsToProcess)
            {
                item.SetAttribute("id", idToProcess);

                // A new dictionary is built per id, mapping the document that contains the item to
                // a null value.
                Dictionary<XmlDocument, object> doms = new Dictionary<XmlDocument, object> { { itemDom, null } };

                _serverEvents.Execute(itemType, eventName, EventSpecificData.Body__OnLockOnUnlock, doms, true);
            }
        }

        /// <summary>
        /// Resets outDom to an empty element and reports whether the current user holds the lock,
        /// either directly or through the source item.
        /// </summary>
        public bool IsLocked(string itemTypeId, string itemId, XmlDocument outDom)
        {
            outDom.LoadXml(@"<empty />");
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
            return isLocked_implementation(itemType, itemId, null);
        }
        public bool IsLocked(ItemTypeInfo itemType, string itemId, string lockedById)
        {
            return isLocked_implementation(itemType, itemId, lockedById);
        }

        /// <summary>
        /// Returns true when the logged-on user holds the item's lock. A relationship defers to its
        /// source item, and a dependent item is true when any source linked to it is held by that
        /// user. An item locked by another user, or not locked at all, returns false unless one of
        /// these rules applies.
        /// </summary>
        private bool isLocked_implementation(ItemTypeInfo itemType, string itemId, string lockedById)
        {
            string typeName = itemType.Name;
            string tblName = _db.InnDatabase.GetTableName(itemType.InstanceData);
            bool isDependent = itemType.IsDependent;
            bool isRelationship = itemType.IsRelationship;
            string sql;
            var result = default(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet);

            if (string.IsNullOrEmpty(lockedById))
            {
                // Without a known holder the lock column is read from the database; a null value
                // becomes "" and so never equals the current user id.
                result = _getItem.GetItemInfoFromDatabase(itemType, new string[] { "locked_by_id" }, new ItemCriteria(_errorLookup, "id", itemId));
                lockedById = result.GetValue<string>("locked_by_id") ?? string.Empty;
            }

            if (string.Equals(lockedById, _logonUserInfo.ArasUserId, StringComparison.Ordinal))
            {
                return true;
            }

            InnovatorDBCommandParameterCollection pars = new InnovatorDBCommandParameterCollection();
            pars.Add("@id", InnovatorDataType.item_, itemId);
            if (isRelationship)
            {
                string parentItemId;
                // For RelationshipType items the source comes from the relationship type cache,
                // and an empty source counts as locked.
                if (string.Equals(typeName, "RelationshipType", StringComparison.Ordinal))
                {
                    RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, itemId);
                    parentItemId = relTypeInfo.SourceId;
                    if (string.IsNullOrEmpty(parentItemId))
                    {
                        return true;
                    }
                }
                else
                {
                    // Other relationships read SOURCE_ID from their own table by id.
                    sql = "SELECT [SOURCE_ID] \r\nFROM   " + tblName + "\r\nWHERE  [ID] = @id ";
                    result = _db.InnDatabase.ExecuteSelectCommand(sql, pars);
                    parentItemId = result.GetValue<string>("source_id");
                }
                if (string.IsNullOrEmpty(parentItemId))
                {
                    return false;
                }
                // The parent item type name is read from the relationship type cache entry for
                // this item type; an empty name counts as locked.
                string relatedItemTypeName = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType.Id).ParentItemTypeName;
                if (string.IsNullOrEmpty(relatedItemTypeName))
                {
                    return true;
                }
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, relatedItemTypeName);
                // The parent is checked with a null holder, so its lock column is read from the
                // database and the walk can continue up further relationship levels.
                return isLocked_implementation(itemType, parentItemId, null);
            }

            // For a dependent item type, finds each relationship item type whose RelationshipType
            // has this type as its related type, and returns true as soon as any source of this
            // item through one of them passes the check.
            if (isDependent)
            {
                var pars2 = new InnovatorDBCommandParameterCollection();
                pars2.Add("@id", InnovatorDataType.item_, itemType.Id);
                sql = $@"SELECT i.[NAME]          AS [SOURCE_TYPE], 
i.[INSTANCE_DATA] AS [INSTANCE_DATA], 
i.[ID]            AS [ID] 
FROM   {_db.InnDatabase.GetTableName("ITEMTYPE")} AS i, 
{_db.InnDatabase.GetTableName("RELATIONSHIPTYPE")} AS rt 
WHERE  rt.[RELATED_ID] = @id 
AND rt.[RELATIONSHIP_ID] = i.[ID] ";
                result = _db.InnDatabase.ExecuteSelectCommand(sql, pars2);
                while (!result.Eof)
                {
                    string id = result.GetValue<string>("id");
                    string relInstanceData = result.GetValue<string>("instance_data");
                    if (AnySourceIsLocked(id, relInstanceData, itemId))
                    {
                        return true;
                    }
                    result.MoveNext();
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads every relationship row whose RELATED_ID is the item and checks each source item
        /// with isLocked_implementation; the first source that passes ends the search with true.
        /// </summary>
        private bool AnySourceIsLocked(string relationshipId, string relationshipInstanceData, string relatedItemId)
        {
            string relatedItemTypeName = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, relationshipId).ParentItemTypeName;
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, relatedItemTypeName);
            string sql = "SELECT [SOURCE_ID], \r\n[ID] \r\nFROM   " +
                         _db.InnDatabase.GetTableName(relationshipInstanceData) +
                         "\r\nWHERE  [RELATED_ID] = @related_item_id";
            InnovatorDBCommandParameterCollection pars = new InnovatorDBCommandParameterCollection();
            pars.Add("@related_item_id", InnovatorDataType.item_, relatedItemId);
            var rs = _db.InnDatabase.ExecuteSelectCommand(sql, pars);
            while (!rs.Eof)
            {
                string id = rs.GetValue<string>("source_id");
                if (isLocked_implementation(itemType, id, null))
                {
                    return true;
                }
                rs.MoveNext();
            }
            return false;
        }

        /// <summary>
        /// Reports a lock by any user. An unlocked relationship row leads to its source item and
        /// source type, and the loop repeats until a locked row, a non-relationship item or an
        /// empty source type id ends it. The empty source type id case returns true.
        /// </summary>
        public bool IsLockedByAny(string itemTypeId, string itemId)
        {
            InnovatorDBCommandParameterCollection pars;
            do
            {
                ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
                pars = new InnovatorDBCommandParameterCollection();
                pars.Add("@id", InnovatorDataType.item_, itemId);
                Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs = _getItem.GetItemInfoFromDatabase(itemTypeInfo, itemTypeInfo.IsRelationship ? new string[] { "locked_by_id", "source_id" } : new string[] { "locked_by_id" }, new ItemCriteria(_errorLookup, "id", itemId));
                if (!rs.IsNull("LOCKED_BY_ID"))
                {
                    return true;
                }
                if (!itemTypeInfo.IsRelationship)
                {
                    return false;
                }
                // The next level's item type comes from the relationship type with the same name
                // as the current item type, and the next item id comes from this row's source_id.
                RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, itemTypeInfo.Name);
                itemId = rs.GetValue<string>("source_id");
                itemTypeId = relTypeInfo.SourceId;
            } while (!string.IsNullOrEmpty(itemTypeId));

            return true;
        }

        /// <summary>
        /// Clears every lock in every item type table and is restricted to super users by the first
        /// call.
        /// </summary>
        public void UnlockAll(XmlDocument outDom)
        {
            _permissions.CurrentSecurityPermissions.ThrowErrorIfNotSuperUser(_errorLookup, "unlockAll", true);
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rsItemType = _itemTypeModule.GetAllItemTypesFromDatabase();

            // The array is indexed by result row and every branch calls MoveNext, so row i maps to
            // sqls[i]. Skipped types leave a null entry, which string.Join renders as an empty
            // string.
            string[] sqls = new string[rsItemType.RowsNumber];
            for (int i = 0; i < rsItemType.RowsNumber; i = checked(i + 1))
            {
                string instanceData = rsItemType.GetValue<string>("instance_data");
                string implType = rsItemType.GetValue<string>("implementation_type");
                // Item types stored in SECUREMESSAGE, and federated types whose table does not
                // exist, get no UPDATE.
                if (string.Equals("SECUREMESSAGE", instanceData, StringComparison.Ordinal))
                {
                    rsItemType.MoveNext();
                }
                else if (string.Equals("federated", implType, StringComparison.Ordinal) && !_db.InnDatabase.TableExists(instanceData))
                {
                    rsItemType.MoveNext();
                }
                else
                {
                    sqls[i] = "UPDATE " +
                              _db.InnDatabase.GetTableName(instanceData) +
                              "\r\nSET    LOCKED_BY_ID = NULL ";
                    rsItemType.MoveNext();
                }
            }
            // The length equals the item type row count, so all non-skipped UPDATE statements go
            // to the database in one batch whenever any item type exists.
            if (sqls.Length != 0)
            {
                _db.InnDatabase.ExecuteSQL(string.Join("\r\n", sqls));
            }
            // Writes a plain "Ok" response named after the SOAPACTION header once the batch has
            // run.
            Soap.MakeResponseMessage(outDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }
    }
}
