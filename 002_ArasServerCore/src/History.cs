/*
 * Writes history records for items around an action in two phases that share a HistoryActionState.
 * BeforeAction reads each item's state, config id, keyed name and history container, then groups
 * the items by history template (the lifecycle state's template, else the item type's). It creates
 * missing History Container items and can optionally snapshot the values of tracked properties.
 * AfterAction must then be called with the same state, action and ids: it takes the stored entries
 * out, reads the values again, and turns the before/after difference into a History item added
 * under the HistoryDaemon identity. Finally it refreshes the containers' keyed names. A
 * per-instance tick counter keeps created_on_tick strictly increasing across History items made by
 * this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.History;
using Aras.Server.Core.MetaDataInfo.PropertyInfo.PropertyValueToHistoryValueConverters;
using System.Xml;
using System.Linq;

namespace Aras.Server.Core
{
    internal class History : IHistory
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheLifecycle _cacheLifecycle;
        private readonly ICacheHistory _cacheHistory;
        private readonly ICacheProperties _cacheProperties;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IAddItem _addItem;
        private readonly IGuidModule _guid;
        private readonly IXProperties _xProperties;
        private readonly ISecurityPermissions _secPermissions;
        private readonly IActionProcessor _actionProcessor;
        // this value is used to correct selection of assembly history with correct order
        private long _lastHistoryCreatedOnTick = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Hands items from BeforeAction to AfterAction. Keys join the item id and the action name
        /// with a comma, so each entry can only be found again with the same action name.
        /// </summary>
        internal class HistoryActionState : IActionState
        {
            public Dictionary<string, BeforeActionHandledItem> HistoryStorage { get; } = new Dictionary<string, BeforeActionHandledItem>();
        }

        /// <summary>
        /// Comment variable of a promotion: {comments}, the comments given with the promotion.
        /// </summary>
        internal class PromoteParams : ChangeTracker.ActionCommentParams
        {
            internal PromoteParams(string comments) : base("comments", comments)
            {
            }
        }

        /// <summary>
        /// Comment variables of a reset of the lifecycle state: {old_state} and {new_state}, the names
        /// of the states.
        /// </summary>
        internal class ResetLifeCycleStateParams : ChangeTracker.ActionCommentParams
        {
            internal ResetLifeCycleStateParams(string oldState, string newState) : base("old_state", oldState, "new_state", newState)
            {
            }
        }

        /// <summary>
        /// Comment variables of a change of the lifecycle map: {old_lifecycle} and {new_lifecycle}, the
        /// names of the maps.
        /// </summary>
        internal class SetDefaultLifecycle : ChangeTracker.ActionCommentParams
        {
            internal SetDefaultLifecycle(string oldLifecycle, string newLifecycle) : base("old_lifecycle", oldLifecycle, "new_lifecycle", newLifecycle)
            {
            }
        }

        /// <summary>
        /// Per-item record that is filled in stages. The constructor takes the values from the
        /// select in PopulateBeforeActionItems. BeforeAction sets ActionId and HistoryTemplateId.
        /// AddHistoryContainers fills an empty HistoryContainerId, and GetInfoFromDb sets
        /// Properties and one value array per phase.
        /// </summary>
        internal class BeforeActionHandledItem
        {
            internal readonly string ItemId;
            internal string ActionId;
            internal readonly string ConfigId;
            internal readonly string ItemKeyedName;
            internal string HistoryTemplateId;
            internal string HistoryContainerId;
            /// <summary>
            /// Holds values in the same index order as Properties, so index i in both arrays refers
            /// to Properties[i].
            /// </summary>
            internal Array AfterActionItem;
            internal Array BeforeActionItem;
            /// <summary>
            /// Stays empty until GetInfoFromDb assigns the filtered property list.
            /// </summary>
            internal PropertyInfo[] Properties = new PropertyInfo[0];
            internal Dictionary<string, string> BeforeActionKeyedNames = new Dictionary<string, string>();
            internal Dictionary<string, string> AfterActionKeyedNames = new Dictionary<string, string>();

            internal BeforeActionHandledItem(string itemId, string configId, string itemKeyedName, string historyContainerId)
            {
                ItemId = itemId;
                ConfigId = configId;
                ItemKeyedName = itemKeyedName;
                HistoryContainerId = historyContainerId;
            }

            /// <summary>
            /// Kept through the property filter even when history tracking is off for them.
            /// GetDifference copies their after-values into the History item.
            /// </summary>
            internal static readonly string[] StdPropNames = new[] { "state", "major_rev", "generation", "id" };

            /// <summary>
            /// Parallel to StdPropNames by index: "state" maps to "item_state", "major_rev" to
            /// "item_major_rev", "generation" to "item_version" and "id" to "item_id".
            /// </summary>
            internal static readonly string[] StdPropNamesPropNamesInHistory = new[] { "item_state", "item_major_rev", "item_version", "item_id" };
        }

        /// <summary>
        /// Tells GetInfoFromDb which snapshot to fill on each item.
        /// </summary>
        private enum BeforeAfterActionType : byte
        {
            Before,
            After
        }

        public History(
            ICacheItemType cacheItemType,
            ICacheHistory cacheHistory,
            ICacheLifecycle cacheLifecycle,
            ICacheProperties cacheProperties,
            IDatabase db,
            IErrorLookup errorLookup,
            IAddItem addItem,
            IGuidModule guid,
            IXProperties xProperties,
            ISecurityPermissions secPermissions,
            IActionProcessor actionProcessor)
        {
            _cacheItemType = cacheItemType;
            _cacheHistory = cacheHistory;
            _cacheLifecycle = cacheLifecycle;
            _cacheProperties = cacheProperties;
            _database = db;
            _errorLookup = errorLookup;
            _addItem = addItem;
            _guid = guid;
            _xProperties = xProperties;
            _secPermissions = secPermissions;
            _actionProcessor = actionProcessor;
        }

        /// <summary>
        /// Returns an empty state when the item type has no history template or there are no ids.
        /// AfterAction then also returns early, because it runs the same check. Items are stored
        /// even when the template does not track this action, so AfterAction can still find them.
        /// </summary>
        public IActionState BeforeAction(string action, ItemTypeInfo itemType, IList<string> idlist, bool doGetInfoFromDb)
        {
            if (itemType == null)
            {
                throw new ArgumentNullException(nameof(itemType));
            }

            var historyActionState = new HistoryActionState();
            if (!ActionCouldBeRun(itemType, idlist))
            {
                return historyActionState;
            }

            // Throws ItemNotFoundException when none of the ids match a row.
            var itemsForHistoryAction = PopulateBeforeActionItems(itemType, idlist);

            foreach (var historyTamplateIdToItemTypeInfoPair in itemsForHistoryAction)
            {
                string historyTemplateId = historyTamplateIdToItemTypeInfoPair.Key;
                HistoryTemplateInfo historyTemplate = _cacheHistory.GetHistoryTemplateInfo(historyTemplateId);
                // Empty when the template does not track this action; in that case no snapshot is
                // taken and no container is created for the group.
                string actionId = historyTemplate.ActionIDIfRelated(action);
                List<BeforeActionHandledItem> items = historyTamplateIdToItemTypeInfoPair.Value;

                var itemsDictionary = new Dictionary<string, BeforeActionHandledItem>(items.Count);
                var itemsWithoutHistoryContainer = new Dictionary<string, BeforeActionHandledItem>(items.Count);

                for (var i = 0; i < items.Count; i++)
                {
                    BeforeActionHandledItem item = items[i];
                    string id = item.ItemId;
                    item.ActionId = actionId;
                    item.HistoryTemplateId = historyTemplateId;

                    // Both dictionaries are keyed by item id, so an id that appears twice in one
                    // template group makes Add throw.
                    itemsDictionary.Add(id, item);
                    if (string.IsNullOrEmpty(item.HistoryContainerId))
                    {
                        itemsWithoutHistoryContainer.Add(id, item);
                    }

                    // Example: id "A1" with action "update" gives the key "A1,update".
                    // GetItemsFromStorage builds the same string to find the entry.
                    string key = id + "," + action;
                    historyActionState.HistoryStorage.Add(key, item);
                }

                if (!string.IsNullOrEmpty(actionId))
                {
                    // Without this snapshot, BeforeActionItem stays null until AfterAction decides
                    // what to compare against.
                    if (doGetInfoFromDb)
                    {
                        GetInfoFromDb(itemType, historyTemplate, itemsDictionary, BeforeAfterActionType.Before);
                    }

                    // Runs after the snapshot and only for items whose LEFT JOIN found no
                    // container. It fills HistoryContainerId, which GetDifference later writes as
                    // source_id.
                    AddHistoryContainers(itemType, itemsWithoutHistoryContainer);
                }
            }

            return historyActionState;
        }

        /// <summary>
        /// Reads each item once, with a LEFT JOIN on config_id to its History Container, and groups
        /// the rows by history template id. Example: item a is in a state whose lifecycle sets
        /// template T1, and item b has no state; the result is {T1: [a],
        /// itemType.HistoryTemplateId: [b]}.
        /// </summary>
        private Dictionary<string, List<BeforeActionHandledItem>> PopulateBeforeActionItems(ItemTypeInfo itemType, IList<string> idlist)
        {
            IInnovatorDatabase cmdSet = _database.InnDatabase;

            var criteria = new ItemCriteria(_errorLookup, "i.[ID]", idlist);
            var sqlBldr =
                $@"
SELECT i.current_state current_state, 
       i.config_id     config_id, 
       i.id            id, 
       i.keyed_name    item_keyed_name, 
       hc.id           hc_id 
FROM   {itemType.TableName(cmdSet)} i 
       LEFT JOIN {cmdSet.GetTableName("History_Container")} hc 
         ON i.config_id = hc.item_config_id 
WHERE  {criteria.SqlClause}";

            var cmdParams = new InnovatorDBCommandParameterCollection(criteria);
            IInnovatorDataSet rs = cmdSet.ExecuteSelectCommand(sqlBldr, cmdParams);
            // Throws only when no id matches at all. Ids that match no row are simply missing from
            // the result.
            if (rs.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemType.Name, criteria));
            }

            var result = new Dictionary<string, List<BeforeActionHandledItem>>(rs.RowsNumber);
            while (!rs.Eof)
            {
                // A null state is turned into an empty string so the lifecycle lookup is skipped.
                string currentLCS = rs.GetValue<string>("current_state") ?? string.Empty;
                LifeCycleStateInfo lifecycle = null;
                if (!string.IsNullOrEmpty(currentLCS))
                {
                    lifecycle = _cacheLifecycle.GetLCSInfo(currentLCS);
                }

                // The lifecycle state's own template wins; the item type's template is the
                // fallback.
                string historyTemplateId = lifecycle != null && !string.IsNullOrEmpty(lifecycle.HistoryTemplate) ? lifecycle.HistoryTemplate : itemType.HistoryTemplateId;

                if (!result.TryGetValue(historyTemplateId, out List<BeforeActionHandledItem> items))
                {
                    items = new List<BeforeActionHandledItem>();
                    result.Add(historyTemplateId, items);
                }

                // Null config id, keyed name or container id become empty strings. An empty
                // HistoryContainerId is what marks the item for AddHistoryContainers.
                items.Add(
                    new BeforeActionHandledItem(
                        rs.GetValue<string>("id"),
                        rs.GetValue<string>("config_id") ?? string.Empty,
                        rs.GetValue<string>("item_keyed_name") ?? string.Empty,
                        rs.GetValue<string>("hc_id") ?? string.Empty));
                // Without MoveNext the loop would never reach Eof.
                rs.MoveNext();
            }

            return result;
        }

        /// <summary>
        /// Adds one History Container per item, under the HistoryDaemon identity, and stops at the
        /// first SOAP fault by throwing InnovatorServerException.
        /// </summary>
        private void AddHistoryContainers(ItemTypeInfo itemType, Dictionary<string, BeforeActionHandledItem> items)
        {
            // One result document receives the output of every add in the loop, and it is checked
            // for faults after each add.
            XmlDocument itemWithNamespaces = BaseXml.CreateNewXMLDocument();

            using (_secPermissions.GrantIdentity(SysIdentities.HistoryDaemon))
            {
                foreach (KeyValuePair<string, BeforeActionHandledItem> itemIdToItemInfoPair in items)
                {
                    BeforeActionHandledItem item = itemIdToItemInfoPair.Value;
                    // The id is made here and stored on the item before the add, so the item
                    // points at its new container even though doGetItem="0" returns no item.
                    string newItemId = _guid.NewId();
                    item.HistoryContainerId = newItemId;

                    XmlDocument itemDoc = BaseXml.CreateNewXMLDocument();
                    XmlElement el = BaseXml.AppendNewNode(itemDoc, "Item");
                    el.SetAttribute("type", "History Container");
                    el.SetAttribute("action", "add");
                    el.SetAttribute("doGetItem", "0");
                    el.SetAttribute("id", newItemId);
                    XmlItem.SetItemProperty(el, "item_config_id", item.ConfigId);
                    XmlItem.SetItemProperty(el, "item_keyed_name", item.ItemKeyedName);
                    XmlItem.SetItemProperty(el, "itemtype_id", itemType.Id);

                    _addItem.AddItem(itemDoc, itemWithNamespaces);

                    if (Soap.HasAnyFault(itemWithNamespaces))
                    {
                        throw new InnovatorServerException(itemWithNamespaces);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one SELECT over the item table, joins each storage table of extended properties
        /// and, where wanted, the keyed-name tables. Each row's values are stored as the before or
        /// after snapshot of the matching item.
        /// </summary>
        private void GetInfoFromDb(ItemTypeInfo itemType, HistoryTemplateInfo historyTemplate, Dictionary<string, BeforeActionHandledItem> items, BeforeAfterActionType beforeOrAfter)
        {
            IInnovatorDatabase cmdSet = _database.InnDatabase;

            PropertiesList propertiesInDB = itemType.GetProperties(_cacheProperties);
            var staticXProperties = _xProperties.GetAllowedXProperties(itemType.Id, true);
            List<PropertyInfo> allpropertiesInDB = propertiesInDB.Concat(staticXProperties).ToList();
            var itemProperties = new List<PropertyInfo>(allpropertiesInDB.Count);
            for (var i = 0; i < allpropertiesInDB.Count; i++)
            {
                PropertyInfo property = allpropertiesInDB[i];
                // Foreign and federated properties are always left out of the query.
                if (property.DataType != InnovatorDataType.foreign_ && !property.IsFederated)
                {
                    // && binds tighter than ||, so a standard name such as "state" is kept even
                    // when the template's PropertyHistory is off.
                    if (historyTemplate.PropertyHistory && property.TrackHistory || Array.IndexOf(BeforeActionHandledItem.StdPropNames, property.Name) > -1)
                    {
                        itemProperties.Add(property);
                    }
                }
            }

            // Lets each extended-property storage table be joined only once, however many of its
            // properties are selected.
            var processedStorageTables = new List<string>();

            string propSql = cmdSet.GetTableName(itemType);

            var criteria = new ItemCriteria(_errorLookup, propSql + ".[ID]", items.Keys.ToArray());
            var cmdParams = new InnovatorDBCommandParameterCollection(criteria);
            // Used by the join clause for extended properties.
            cmdParams.Add("@itemtype", InnovatorDataType.item_, itemType.Id);

            IInnovatorDatabase innDatabase = _database.InnDatabase;

            var sqlBuilder = new SelectQueryBuilder(_errorLookup);
            sqlBuilder.AddFrom(propSql);

            var itemPropsWithKeyedName = new List<PropertyInfo>();
            // Gives each keyed-name join its own alias: kn_0, kn_1, and so on.
            int keyedNameAliasIndex = 0;

            foreach (PropertyInfo prop in itemProperties)
            {
                if (prop.IsExtended)
                {
                    sqlBuilder.AddSelect(innDatabase.GetTableName(prop.StorageTable) + "." + innDatabase.QuoteName(prop.Name));
                    if (!processedStorageTables.Contains(prop.StorageTable))
                    {
                        string xPropQry = XProperties.GetXPropertyValuesJoinClause(itemType.InstanceData, prop.StorageTable, prop.StorageTable, property: null, existsInDB: true, itemTypeIdParamName: "@itemtype", innDatabase);
                        sqlBuilder.AddFrom(xPropQry);
                        processedStorageTables.Add(prop.StorageTable);
                    }
                }
                else
                {
                    sqlBuilder.AddSelect(propSql + "." + innDatabase.QuoteName(prop.Name));
                }

                // A keyed-name join is added only when the template shows keyed names, the
                // property is tracked and item-typed, has a data source, and the target item type
                // is found in the cache.
                if (historyTemplate.ShowItemKeyedNames && prop.TrackHistory && (prop.DataType == InnovatorDataType.item_) && !string.IsNullOrEmpty(prop.DataSource))
                {
                    ItemTypeInfo targetItemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Id, prop.DataSource);
                    if (targetItemTypeInfo != null)
                    {
                        //result X.*, targetItemTable.keyed_name AS X_keyed_name
                        string kntableName = "kn_" + keyedNameAliasIndex;
                        string targetTableName = innDatabase.GetTableName(targetItemTypeInfo.InstanceData);
                        string sourceColumn = prop.IsExtended
                            ? innDatabase.GetTableName(prop.StorageTable) + "." + innDatabase.QuoteName(prop.Name)
                            : (propSql + "." + innDatabase.QuoteName(prop.Name));
                        // A LEFT JOIN keeps the row when the reference is null or points nowhere;
                        // the keyed name then reads as null.
                        sqlBuilder.AddFrom($@"LEFT JOIN {targetTableName} {kntableName} ON {sourceColumn} = {kntableName}.id");
                        // The alias is the property name plus "_keyed_name", for example
                        // "owned_by_id_keyed_name". ExtractKeyedNames reads that column.
                        sqlBuilder.AddSelect(kntableName + ".keyed_name AS " + innDatabase.QuoteName(prop.Name + "_keyed_name"));
                        itemPropsWithKeyedName.Add(prop);
                        keyedNameAliasIndex++;
                    }
                }
            }

            sqlBuilder.AddWhere(criteria.SqlClause);

            IInnovatorDataSet rs = innDatabase.ExecuteSelectCommand(sqlBuilder.GetResult(), cmdParams);
            while (!rs.Eof)
            {
                // The "id" column is present because "id" is one of the standard names the filter
                // keeps.
                BeforeActionHandledItem item = items[rs.GetValue<string>("id")];
                // Set on both passes from the same filtered list, so the before and after arrays
                // line up index by index.
                item.Properties = itemProperties.ToArray();

                var propValueArray = new object[itemProperties.Count];
                for (int i = 0; i < itemProperties.Count; i++)
                {
                    // Read by property name, which matches the quoted column names in the select
                    // list.
                    propValueArray[i] = rs.GetValue<object>(itemProperties[i].Name);
                }

                if (beforeOrAfter == BeforeAfterActionType.Before)
                {
                    item.BeforeActionItem = propValueArray;
                    ExtractKeyedNames(rs, itemPropsWithKeyedName, item.BeforeActionKeyedNames);
                }
                else
                {
                    item.AfterActionItem = propValueArray;
                    ExtractKeyedNames(rs, itemPropsWithKeyedName, item.AfterActionKeyedNames);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Copies each keyed-name column into the dictionary under the property name, turning null
        /// into an empty string. The indexer overwrites any earlier value.
        /// </summary>
        private static void ExtractKeyedNames(IInnovatorDataSet rs, List<PropertyInfo> itemPropsWithKeyedName, Dictionary<string, string> targetDictionary)
        {
            foreach (PropertyInfo prop in itemPropsWithKeyedName)
            {
                var knPropValue = rs.GetValue<string>(prop.Name + "_keyed_name") ?? string.Empty;
                targetDictionary[prop.Name] = knPropValue;
            }
        }

        private static bool ActionCouldBeRun(ItemTypeInfo itemType, ICollection<string> idlist)
        {
            // Requires a template id on the item type and at least one id; a null list counts as
            // empty.
            return !string.IsNullOrEmpty(itemType.HistoryTemplateId) && idlist != null && idlist.Count > 0;
        }

        /// <summary>
        /// Takes each id's entry for this action out of the state and regroups the entries by
        /// template id. Throws ArgumentException if BeforeAction did not store that id for the same
        /// action name.
        /// </summary>
        private static Dictionary<string, Dictionary<string, BeforeActionHandledItem>> GetItemsFromStorage(string actionName, string[] idlist, HistoryActionState historyActionState)
        {
            var templateIdToItems = new Dictionary<string, Dictionary<string, BeforeActionHandledItem>>(idlist.Length);
            for (var i = 0; i < idlist.Length; i++)
            {
                string id = idlist[i];
                string key = id + "," + actionName;

                if (!historyActionState.HistoryStorage.TryGetValue(key, out BeforeActionHandledItem item))
                {
                    throw new ArgumentException("BeforeAction method was not called (but it is a must) for itemID, action: " + key);
                }

                // Removing the entry means a second AfterAction for the same id and action throws.
                historyActionState.HistoryStorage.Remove(key);

                string historyTemplateId = item.HistoryTemplateId;

                if (!templateIdToItems.TryGetValue(historyTemplateId, out Dictionary<string, BeforeActionHandledItem> items))
                {
                    items = new Dictionary<string, BeforeActionHandledItem>();
                    templateIdToItems.Add(historyTemplateId, items);
                }

                items.Add(item.ItemId, item);
            }

            return templateIdToItems;
        }

        /// <summary>
        /// Takes the after snapshot, writes one History item per item whose template tracks the
        /// action, then refreshes the keyed names of the containers. isItemTheSame keeps the before
        /// values as the after values. isItemNew compares against empty values instead.
        /// </summary>
        public void AfterAction(string action, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState, bool isItemNew, bool isItemTheSame)
        {
            if (itemType == null)
            {
                throw new ArgumentNullException(nameof(itemType));
            }

            if (actionState == null)
            {
                throw new ArgumentNullException(nameof(actionState));
            }

            if (!ActionCouldBeRun(itemType, idlist))
            {
                return;
            }

            if (isItemNew & isItemTheSame)
            {
                throw new ArgumentException("isItemNew and isItemTheSame cannot be both true");
            }

            // The cast needs the state object returned by this class's BeforeAction; any other
            // IActionState throws InvalidCastException.
            var historyActionState = (HistoryActionState)actionState;
            IInnovatorDatabase cmdSet = _database.InnDatabase;
            // The History item type describes the shape of every History item built in
            // GetDifference.
            ItemTypeInfo historyItemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Name, "History");
            string actName = action;

            // All entries are taken out of the state here, including those of templates skipped
            // below.
            var templateIdToItems = GetItemsFromStorage(action, idlist, historyActionState);
            foreach (KeyValuePair<string, Dictionary<string, BeforeActionHandledItem>> historyTamplateIdToItemTypeInfoPair in templateIdToItems)
            {
                HistoryTemplateInfo historyTemplate = _cacheHistory.GetHistoryTemplateInfo(historyTamplateIdToItemTypeInfoPair.Key);
                if (string.IsNullOrEmpty(historyTemplate.ActionIDIfRelated(action)))
                {
                    continue;
                }

                // The after snapshot is always read for a tracked action, whatever doGetInfoFromDb
                // was in BeforeAction.
                GetInfoFromDb(itemType, historyTemplate, historyTamplateIdToItemTypeInfoPair.Value, BeforeAfterActionType.After);

                foreach (KeyValuePair<string, BeforeActionHandledItem> itemIdToItemInfoPair in historyTamplateIdToItemTypeInfoPair.Value)
                {
                    BeforeActionHandledItem beforeActionItemInfo = itemIdToItemInfoPair.Value;

                    // this can be the situation when we need to create assembly history (its state changing on New then). We already have History about state changing to current one - so we do not need any other history (even if there is state changing from current one to most recent current)  
                    if (isItemTheSame)
                    {
                        // With identical arrays, no property shows as changed, so the History item
                        // carries only the action comment and the standard fields.
                        beforeActionItemInfo.AfterActionItem = beforeActionItemInfo.BeforeActionItem;
                    }

                    // In case of end-point-item (for history on unlinking) we do not need all changes in properties (all item will be marked as change) - so we do not need BeforeAction item to get diff
                    if (isItemNew)
                    {
                        // Every slot becomes null, so each tracked property whose converted value
                        // differs from that of null gets a comment line.
                        beforeActionItemInfo.BeforeActionItem = new object[beforeActionItemInfo.AfterActionItem.Length];
                    }

                    XmlDocument res = BaseXml.CreateNewXMLDocument();
                    XmlDocument historyItem = GetDifference(historyItemTypeInfo, actName, beforeActionItemInfo, actParams, historyTemplate);

                    // The History item is added under the HistoryDaemon identity, as the container
                    // adds are.
                    using (_secPermissions.GrantIdentity(SysIdentities.HistoryDaemon))
                    {
                        _addItem.AddItem(historyItem, res);
                    }

                    if (Soap.HasAnyFault(res))
                    {
                        throw new InnovatorServerException(res);
                    }
                }
            }

            // Copies the item's current keyed_name into every container whose item_config_id
            // matches the config_id of one of the given items. The update is skipped when the item
            // is unchanged.
            if (!isItemTheSame)
            {
                // compensate Trigger - update the item_keyed_name with the new keyed_name in the 'History_Container' table. We need to move this out from tigger to avoid Primary or Unique Constraint problems
                string historyContainerTableName = cmdSet.GetTableName("History_Container");
                var criteria = new ItemCriteria(_errorLookup, "p.id", idlist);
                var query =
                    $@"
UPDATE {historyContainerTableName}
SET    [item_keyed_name] = p.keyed_name 
FROM   {cmdSet.GetTableName(itemType)} AS p 
       INNER JOIN {historyContainerTableName} h 
         ON p.config_id = h.item_config_id 
WHERE  {criteria.SqlClause}";
                var updateCmdPrms = new InnovatorDBCommandParameterCollection(criteria);
                cmdSet.ExecuteSQL(query, updateCmdPrms);
            }
        }

        /// <summary>
        /// Builds a new History item: the action comment filled with actParams, then one line per
        /// tracked property that changed. It sets action, source_id, sort_order and
        /// created_on_tick, and copies the standard properties into their History fields.
        /// </summary>
        private XmlDocument GetDifference(ItemTypeInfo historyItemTypeInfo, string actionName, BeforeActionHandledItem beforeActionItemInfo, Dictionary<string, string> actParams, HistoryTemplateInfo historyTemplate)
        {
            bool addLine = false;
            var comments = new StringBuilder(1024);

            HistoryActionInfo actData = _cacheHistory.GetHistoryActionInfo(beforeActionItemInfo.ActionId);

            if (actParams != null)
            {
                // The comment pattern is filled only when actParams is given. An empty result
                // leaves addLine false, so the first property line gets no separator.
                string parametrizedComment = _actionProcessor.Process(new ApplyParametersToPattern(actParams, actData.CommentText));
                if (!string.IsNullOrEmpty(parametrizedComment))
                {
                    comments.Append(parametrizedComment);
                    addLine = true;
                }
            }
            XmlDocument resXML = BaseXml.CreateNewXMLDocument();

            PropertiesList propertiesInDB = historyItemTypeInfo.GetProperties(_cacheProperties);
            // CreateNewItem makes the item root; resXML.DocumentElement is read from it next.
            XmlItem.CreateNewItem(resXML, historyItemTypeInfo, propertiesInDB, _guid);

            XmlElement _history = resXML.DocumentElement;
            XmlItem.SetItemProperty(_history, "action", actionName);
            XmlItem.SetItemProperty(_history, "source_id", beforeActionItemInfo.HistoryContainerId);
            XmlItem.SetItemProperty(_history, "sort_order", "0");

            // this value is used to correct selection of assembly history with correct order
            var dtNow = DateTime.UtcNow.Ticks;
            // Example: last 1000 and now 1000 gives 1001; now 1005 gives 1005. The value only ever
            // grows, even when several History items are created within one tick.
            if (_lastHistoryCreatedOnTick >= dtNow)
            {
                _lastHistoryCreatedOnTick++;
            }
            else
            {
                _lastHistoryCreatedOnTick = dtNow;
            }

            XmlItem.SetItemProperty(_history, "created_on_tick", _lastHistoryCreatedOnTick.ToString(CultureInfo.InvariantCulture));

            Array after = beforeActionItemInfo.AfterActionItem;
            Array before = beforeActionItemInfo.BeforeActionItem;

            // The factory picks a converter for each property's data type, and both values go
            // through that same converter.
            var propertyValueToHistoryValueConverterFactory = new PropertyValueToHistoryValueConverterFactory();

            for (var i = 0; i < beforeActionItemInfo.Properties.Length; i++)
            {
                PropertyInfo propInfo = beforeActionItemInfo.Properties[i];

                IPropertyValueToHistoryValueConverter propertyValueToHistoryValueConverter = propertyValueToHistoryValueConverterFactory.Create(propInfo.DataType);
                string valbefore = propertyValueToHistoryValueConverter.Convert(before.GetValue(i));
                string valafter = propertyValueToHistoryValueConverter.Convert(after.GetValue(i));

                // TrackHistory is checked again because standard properties pass the filter
                // without it. They still fill their History fields below, but add no comment line.
                if (propInfo.TrackHistory && !string.Equals(valbefore, valafter, StringComparison.Ordinal))
                {
                    if (addLine)
                    {
                        // Puts a Windows line break between entries, so none appears before the
                        // first one or after the last one.
                        comments.AppendWindowsLine();
                    }

                    var label = propInfo.Label;
                    // A translation property shows the label of its multilingual property, found
                    // in the same Properties list by MlPropName.
                    if (propInfo.IsTranslation)
                    {
                        label = beforeActionItemInfo.Properties.FirstOrDefault(p => p.Name == propInfo.MlPropName && p is MultiLingualStringPropertyInfo).Label;
                    }

                    // Example: label "Name" on property "name" gives "Name (name): "; with no
                    // label the line starts with "name: ".
                    comments.Append(string.IsNullOrEmpty(label) ? propInfo.Name + ": " : label + " (" + propInfo.Name + "): ");

                    string beforeValue = valbefore;
                    string afterValue = valafter;

                    // Example: before id A named "Part 1" and after id B named "Part 2" gives
                    // "\"Part 1\" > \"Part 2\" (A > B)". With an empty before value, it gives
                    // "\"Part 2\" (B)".
                    if (historyTemplate.ShowItemKeyedNames && propInfo.DataType == InnovatorDataType.item_ && !string.IsNullOrEmpty(propInfo.DataSource))
                    {
                        // When no keyed name was recorded for the property, the raw value is used
                        // instead.
                        string oldKeyedName = beforeActionItemInfo.BeforeActionKeyedNames.TryGetValue(propInfo.Name, out string knValue) ? knValue : valbefore;
                        string newKeyedName = beforeActionItemInfo.AfterActionKeyedNames.TryGetValue(propInfo.Name, out knValue) ? knValue : valafter;

                        if (!string.IsNullOrEmpty(oldKeyedName))
                        {
                            comments.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\" > ", oldKeyedName);
                        }

                        comments.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", newKeyedName);

                        if (!string.IsNullOrEmpty(valbefore) && !string.IsNullOrEmpty(valafter))
                        {
                            comments.AppendFormat(CultureInfo.InvariantCulture, " ({0} > {1})", valbefore, valafter);
                        }
                        else if (!string.IsNullOrEmpty(valafter))
                        {
                            comments.AppendFormat(CultureInfo.InvariantCulture, " ({0})", valafter);
                        }
                    }
                    else
                    {
                        // Example: "1" to "2" gives "\"1\" > \"2\""; with an empty before value,
                        // only "\"2\"" is written.
                        if (!string.IsNullOrEmpty(beforeValue))
                        {
                            comments.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\" > ", beforeValue);
                        }

                        comments.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", afterValue);
                    }

                    addLine = true;
                }

                // Standard fields take the after value whether it changed or not. For example, the
                // "generation" value is written to "item_version".
                int stdPropIndex = Array.IndexOf(BeforeActionHandledItem.StdPropNames, propInfo.Name);
                if (stdPropIndex > -1)
                {
                    XmlItem.SetItemProperty(_history, BeforeActionHandledItem.StdPropNamesPropNamesInHistory[stdPropIndex], valafter);
                }
            }

            // The comments property is set only when the text is not empty.
            if (comments.Length > 0)
            {
                XmlItem.SetItemProperty(_history, "comments", comments.ToString());
            }

            return resXML;
        }
    }
}
