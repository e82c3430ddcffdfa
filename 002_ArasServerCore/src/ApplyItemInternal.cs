/*
 * Routes one XML request item to the module that handles its action attribute, and sends any
 * action name it does not recognise to method application. ApplyItemRelationships handles the
 * nested relationship items of an item. It applies the item's own xClass relationships first, then
 * runs the xProperties after-apply hook, then applies the other relationships with Property
 * relationships ahead of the rest. Each relationship is applied in its own scratch document, and
 * the loop stops at the first fault. Unique-constraint and keyed-name rebuilds that were put off
 * during the updates run once at the end. Dependencies passed in as factories stay null until
 * Initialize runs, so Initialize must be called before any dispatch that uses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;

namespace Aras.Server.Core
{
    class ApplyItemInternal : IApplyItem
    {
        /// <summary>
        /// Set only when Initialize runs the deferred factory; null before that, like every other
        /// non-readonly module field below.
        /// </summary>
        private IAddItem _addItem;
        private readonly IApplyMethod _applyMethod;
        private IApplyUpdate _applyUpdate;
        private readonly ICacheItemType _cacheItemType;
        private ICreateItemModule _createItem;
        private readonly IDatabase _database;
        private readonly IDelete _deleteItem;
        private IEditItemModule _editItem;
        private IEmail _email;
        private readonly IErrorLookup _errorLookup;
        private IExportImport _exportImport;
        private readonly IGetItem _getItem;
        private readonly IGetItemRepeatConfigModule _getItemRepeatConfigModule;
        private IActionProcessor _actionProcessor;
        private readonly IServerConnection _iomConnection;
        private readonly IKeyedName _keyedName;
        private ILicenseManager _licenseManager;
        private ILifecycle _lifeCycle;
        private ILockUnlock _lockUnlock;
        private readonly ILogonUserInfo _logonUserInfo;
        private IMergeItemModule _mergeItem;
        private readonly IPermissions _permissions;
        private readonly IServerEvents _serverEvents;
        private ISkipItemModule _skipItem;
        private IUpdateItem _updateItem;
        private readonly IVaultServer _vaultServer;
        private readonly IVersionConfig _versionConfig;
        private IVersionItem _versionItem;
        private IWhereUsed _whereUsed;
        private IWorkflow _workflow;
        private readonly IXProperties _xProperties;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        /// <summary>
        /// Holds the factory calls from the constructor so that they run on Initialize and not
        /// during construction.
        /// </summary>
        private readonly Action _initialize;

        /// <summary>
        /// Readonly dependencies are stored at once. Each Func parameter is kept only inside the
        /// _initialize closure and is not called here.
        /// </summary>
        public ApplyItemInternal(
            Func<IAddItem> addItem,
            IApplyMethod applyMethod,
            Func<IApplyUpdate> applyUpdate,
            ICacheItemType cacheItemType,
            Func<ICreateItemModule> createItem,
            IDatabase database,
            IDelete deleteItem,
            Func<IEditItemModule> editItem,
            Func<IEmail> email,
            IErrorLookup errorLookup,
            Func<IExportImport> exportImport,
            IGetItem getItem,
            IGetItemRepeatConfigModule getItemRepeatConfigModule,
            Func<IActionProcessor> actionProcessor,
            IServerConnection iomConnection,
            IKeyedName keyedName,
            Func<ILicenseManager> licenseManager,
            Func<ILifecycle> lifeCycle,
            Func<ILockUnlock> lockUnlock,
            ILogonUserInfo logonUserInfo,
            Func<IMergeItemModule> mergeItem,
            IPermissions permissions,
            IServerEvents serverEvents,
            Func<ISkipItemModule> skipItem,
            Func<IUpdateItem> updateItem,
            IVaultServer vaultServer,
            IVersionConfig versionConfig,
            Func<IVersionItem> versionItem,
            Func<IWhereUsed> whereUsed,
            Func<IWorkflow> workflow,
            IXProperties xProperties,
            ISessionI18nProvider sessionI18NProvider)
        {
            this._applyMethod = applyMethod;
            this._cacheItemType = cacheItemType;
            this._database = database;
            this._deleteItem = deleteItem;
            this._errorLookup = errorLookup;
            this._getItem = getItem;
            this._getItemRepeatConfigModule = getItemRepeatConfigModule;
            this._iomConnection = iomConnection;
            this._keyedName = keyedName;
            this._logonUserInfo = logonUserInfo;
            this._permissions = permissions;
            this._serverEvents = serverEvents;
            this._xProperties = xProperties;
            this._vaultServer = vaultServer;
            this._sessionI18NProvider = sessionI18NProvider;
            this._versionConfig = versionConfig;
            // Each factory is called once for each call to Initialize. Calling Initialize again
            // calls every factory again and replaces the fields with what they return.
            this._initialize = () =>
            {
                this._addItem = addItem();
                this._applyUpdate = applyUpdate();
                this._createItem = createItem();
                this._editItem = editItem();
                this._email = email();
                this._exportImport = exportImport();
                this._actionProcessor = actionProcessor();
                this._licenseManager = licenseManager();
                this._lifeCycle = lifeCycle();
                this._lockUnlock = lockUnlock();
                this._mergeItem = mergeItem();
                this._skipItem = skipItem();
                this._updateItem = updateItem();
                this._versionItem = versionItem();
                this._whereUsed = whereUsed();
                this._workflow = workflow();
        };
        }

        /// <summary>
        /// Must run before ApplyItem or ApplyItemRelationships reach a factory-built module such as
        /// _addItem, _updateItem or _workflow. Until then those fields are null and the dispatch
        /// throws a NullReferenceException.
        /// </summary>
        internal void Initialize()
        {
            this._initialize();
        }

        /// <summary>
        /// Convenience overload with no add-item or unlock extra info. The ref overload may replace
        /// outDom, but that change does not reach this caller.
        /// </summary>
        public void ApplyItem(XmlDocument inDom, XmlDocument outDom)
        {
            this.ApplyItem(ref inDom, ref outDom, null, null);
        }

        /// <summary>
        /// Both postpone flags are true only for a relationship type named exactly "Property" under
        /// a source type named exactly "ItemType". The comparison is ordinal, so ("Property",
        /// "ItemType") gives true and ("property", "ItemType") gives false. Work put off this way
        /// is collected by ApplyItemRelationshipsImplementation and done once in
        /// ApplyItemRelationships.
        /// </summary>
        private static UpdateItemInstructions GetUpdateItemInstructions(string relationshipType, string sourceTypeName)
        {
            var updateItemInstructions = new UpdateItemInstructions();

            var unsafeRelationship
                = string.Equals(relationshipType, "Property", StringComparison.Ordinal)
                    && string.Equals(sourceTypeName, "ItemType", StringComparison.Ordinal);

            updateItemInstructions.PostponeUniqueConstraintModification = unsafeRelationship;
            updateItemInstructions.PostponeKeyedNameRebuilding = unsafeRelationship;

            return updateItemInstructions;
        }

        /// <summary>
        /// Wraps the same update instructions, so edit relationships follow the same postpone rules
        /// as update relationships.
        /// </summary>
        private static EditItemInstructions GetEditItemInstructions(string relationshipType, string sourceTypeName)
        {
            return new EditItemInstructions(GetUpdateItemInstructions(relationshipType, sourceTypeName));
        }

        /// <summary>
        /// Passing a null handler selects the built-in implementation that applies the
        /// relationships and stops on a fault.
        /// </summary>
        public void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom)
        {
            this.ApplyItemRelationships(itemNode, outDom, null);
        }

        /// <summary>
        /// The handler is called twice: first with the xClass relationships, then with the general
        /// ones. It returns false to stop before the next stage.
        /// </summary>
        public void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom, Func<IEnumerable<XmlElement>, bool> relationshipsHandler)
        {
            // Clears earlier content so that the fault checks below only see faults raised by
            // these relationships.
            outDom?.RemoveAll();

            var sourceItInfo = this._cacheItemType.GetItemType(itemNode);
            var sourceItemId = itemNode.GetAttribute("id");
            var sourceItemOldId = itemNode.GetAttribute("oldId");
            // Shared by both handler calls. Flags set while the xClass group runs stay set while
            // the general group runs, and both are read at the end.
            var applyItemRelsInstructions = new ApplyItemRelationshipsInstructions();

            // A caller-supplied handler never receives applyItemRelsInstructions, so only the
            // built-in handler can set the rebuild flags read at the end of this method.
            if (relationshipsHandler == null)
            {
                relationshipsHandler = rels =>
                {
                    this.ApplyItemRelationshipsImplementation(
                        sourceItemId,
                        sourceItemOldId,
                        sourceItInfo,
                        rels,
                        outDom,
                        applyItemRelsInstructions);

                    // A fault in outDom makes the handler return false, which skips the later
                    // stages and the rebuilds.
                    return !Soap.HasAnyFault(outDom);
                };
            }

            // Only Item children of the first Relationships element are taken. Relationships under
            // any later Relationships element are ignored.
            var relationships = itemNode.SelectNodes("Relationships[1]/Item");
            // Property gets rank 1 and every other type gets int.MaxValue in SortGeneralRels, so
            // Property relationships are applied before all others.
            var generalRelationshipsOrders = new Dictionary<string, int> { ["Property"] = 1 };
            List<XmlElement> xClassRels, generalRels;

            this.SplitRelationships(relationships, sourceItInfo.Name, out xClassRels, out generalRels);
            generalRels = ApplyItemInternal.SortGeneralRels(generalRels, generalRelationshipsOrders);

            // The xClass relationships must succeed before the hook and the general relationships
            // run.
            if (!relationshipsHandler(xClassRels))
            {
                return;
            }

            // Runs between the two groups. Insert parameters are built by the update module's
            // GetDBCommandParameterForInsert.
            _xProperties.XClassRelationshipsOnAfterApply(
                itemNode,
                sourceItInfo,
                _updateItem.GetDBCommandParameterForInsert);

            if (!relationshipsHandler(generalRels))
            {
                return;
            }

            // The item type is fetched from the cache again by sourceItemId after all
            // relationships are applied, and its unique constraint is rebuilt once, however many
            // updates asked for it.
            if (applyItemRelsInstructions.RebuildUniqueConstraintForItemType)
            {
                _database.RebuildUniqueConstraintOnTable(_cacheItemType.GetItemType(CriteriaType.Id, sourceItemId));
            }

            // A single keyed-name rebuild covers every relationship that put one off.
            if (applyItemRelsInstructions.RebuildKeyedNameOnItemType)
            {
                _keyedName.RebuildKeyedName(
                    new[] { _cacheItemType.GetItemType(CriteriaType.Id, sourceItemId).Name });
            }
        }

        /// <summary>
        /// A relationship counts as xClass when its item type name equals the source type name plus
        /// "_xClass", ignoring case. For source "Part", a type named "part_xclass" matches. Both
        /// lists keep document order.
        /// </summary>
        private void SplitRelationships(
            XmlNodeList relationships,
            string sourceItemTypeName,
            out List<XmlElement> xClassRelsContainer,
            out List<XmlElement> generalRelsContainer)
        {
            xClassRelsContainer = new List<XmlElement>();
            generalRelsContainer = new List<XmlElement>();

            foreach (XmlElement relNode in relationships)
            {
                if (string.Equals(
                    _cacheItemType.GetItemType(relNode).Name,
                    sourceItemTypeName + "_xClass",
                    StringComparison.OrdinalIgnoreCase))
                {
                    xClassRelsContainer.Add(relNode);
                }
                else
                {
                    generalRelsContainer.Add(relNode);
                }
            }
        }

        /// <summary>
        /// Sorts by the rank looked up from the "type" attribute, with int.MaxValue for unranked
        /// types. OrderBy is stable, so types [BOM, Property, Doc] become [Property, BOM, Doc] and
        /// unranked types keep their relative order.
        /// </summary>
        private static List<XmlElement> SortGeneralRels(
            List<XmlElement> generalRels,
            Dictionary<string, int> generalRelsOrders)
        {
            return
                generalRels.OrderBy(e =>
                                    {
                                        int orderIndex;
                                        string relType = e.GetAttribute("type");

                                        if (!generalRelsOrders.TryGetValue(relType, out orderIndex))
                                        {
                                            orderIndex = int.MaxValue;
                                        }

                                        return orderIndex;
                                    }
                ).ToList();
        }

        /// <summary>
        /// Applies the relationships one at a time, writing results into outDom. Update and edit
        /// actions OR their rebuild needs into applyItemRelsInstructions. The loop stops at the
        /// first fault, so later relationships are not applied.
        /// </summary>
        internal void ApplyItemRelationshipsImplementation(
            string sourceItemId,
            string sourceItemOldId,
            ItemTypeInfo sourceItInfo,
            IEnumerable<XmlElement> relationships,
            XmlDocument outDom,
            ApplyItemRelationshipsInstructions applyItemRelsInstructions)
        {
            // One scratch document is reused for every relationship and emptied at the start of
            // each pass.
            var tempDom = BaseXml.CreateNewXMLDocument();

            foreach (var rel in relationships)
            {
                var currentIom = rel;

                tempDom.RemoveAll();
                // A deep copy is imported, so the source_id, where and action changes below do not
                // touch the caller's item node.
                tempDom.AppendChild(tempDom.ImportNode(currentIom, true));

                currentIom = tempDom.DocumentElement;

                // Every relationship is tied to the parent item, whatever source_id it carried.
                XmlItem.SetItemProperty(currentIom, "source_id", sourceItemId);

                // The filter is scoped to the parent. With oldId "A1", id "B2" and where
                // "related_id='A1'", the result is "source_id='B2' AND (related_id='B2')". The old
                // id is only replaced where it sits inside single quotes, and single quotes in the
                // new id are doubled.
                if (currentIom.HasAttribute("where"))
                {
                    var filter = currentIom.GetAttribute("where");

                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (!String.IsNullOrEmpty(sourceItemOldId))
                        {
                            filter = filter.Replace("'" + sourceItemOldId + "'", "'" + sourceItemId.Replace("'", "''") + "'");
                        }
                        filter = "source_id='" + sourceItemId.Replace("'", "''") + "' AND (" + filter + ")";
                        currentIom.SetAttribute("where", filter);
                    }
                }

                var relActionName = currentIom.GetAttribute("action");

                // A missing action defaults to skip and is written back so that the handler
                // receiving tempDom sees it.
                if (string.IsNullOrEmpty(relActionName))
                {
                    relActionName = "skip";
                    currentIom.SetAttribute("action", relActionName);
                }

                // The relationship's own item type. Only its name is used, to choose update or
                // edit instructions.
                var relTypeInfo = _cacheItemType.GetItemType(currentIom);
                RelActionType relationshipAction;

                // Enum.TryParse is case-sensitive here and also accepts numeric strings. "exclude"
                // parses but has no case below, so such a relationship is neither applied nor
                // reported.
                if (Enum.TryParse(relActionName, out relationshipAction))
                {
                    switch (relationshipAction)
                    {
                        //basic actions
                        case RelActionType.add:
                            // Unlike the top-level add, this call also receives the source item
                            // type name.
                            _addItem.AddItemEx(tempDom, outDom, sourceItInfo.Name);
                            break;
                        case RelActionType.delete:
                            _deleteItem.DeleteItem(tempDom, outDom);
                            break;
                        case RelActionType.purge:
                            _deleteItem.PurgeItem(tempDom, outDom, new DeleteItemInstructions());
                            break;
                        case RelActionType.update:
                            {
                                var updateItemInstructions
                                    = GetUpdateItemInstructions(relTypeInfo.Name, sourceItInfo.Name);
                                _updateItem.UpdateItem(tempDom, updateItemInstructions, outDom);
                                // The flags are ORed across relationships, so one update that
                                // needs a rebuild is enough to trigger the single rebuild at the
                                // end. A keyed-name rebuild is only collected when it was
                                // postponed.
                                applyItemRelsInstructions.RebuildUniqueConstraintForItemType
                                    = applyItemRelsInstructions.RebuildUniqueConstraintForItemType
                                        || updateItemInstructions.RebuildUniqueConstraint;
                                applyItemRelsInstructions.RebuildKeyedNameOnItemType
                                    = applyItemRelsInstructions.RebuildKeyedNameOnItemType
                                      || (updateItemInstructions.PostponeKeyedNameRebuilding
                                          && updateItemInstructions.RebuildKeyedName);
                            }
                            break;
                        case RelActionType.create:
                            _createItem.CreateItem(tempDom, outDom);
                            break;
                        case RelActionType.edit:
                            {
                                var editItemInstructions = GetEditItemInstructions(relTypeInfo.Name, sourceItInfo.Name);
                                _editItem.EditItem(tempDom, editItemInstructions, outDom);
                                // Same accumulation as for update, read through the wrapped update
                                // instructions.
                                applyItemRelsInstructions.RebuildUniqueConstraintForItemType
                                    = applyItemRelsInstructions.RebuildUniqueConstraintForItemType
                                        || editItemInstructions.UpdateInstructions.RebuildUniqueConstraint;
                                applyItemRelsInstructions.RebuildKeyedNameOnItemType
                                    = applyItemRelsInstructions.RebuildKeyedNameOnItemType
                                      || (editItemInstructions.UpdateInstructions.PostponeKeyedNameRebuilding
                                          && editItemInstructions.UpdateInstructions.RebuildKeyedName);
                            }
                            break;
                        case RelActionType.merge:
                            // outDom is passed by ref, so the fault check below reads whatever
                            // document MergeItem leaves in the local variable.
                            _mergeItem.MergeItem(tempDom, ref outDom);
                            break;

                        //read only actions
                        case RelActionType.get:
                        // A relationship get is handled the same way as skip, not run as a query.
                        case RelActionType.skip:
                            _skipItem.SkipItem(tempDom, outDom);
                            break;

                        //data sync actions
                        case RelActionType.dss_syncAdd:
                        // All three data-sync actions go to method application with the scratch
                        // document.
                        case RelActionType.dss_syncUpdate:
                        case RelActionType.dss_syncPurge:
                            _applyMethod.Apply(tempDom, outDom);
                            break;
                    }
                }
                else
                {
                    // An unparsable action puts a general fault into outDom, and that fault ends
                    // the loop below.
                    var msg = _errorLookup.Lookup("ApplyItemRelationships_ActionNotSupported", relActionName);
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
                }

                // Stops at the first fault so that no later relationship is applied after a
                // failure. The default handler then returns false.
                if (Soap.HasAnyFault(outDom))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses a handler from the request item's action attribute. Most handlers read inDom and
        /// write outDom. Actions that do not parse as ActionType are sent to _applyMethod as method
        /// calls.
        /// </summary>
        public void ApplyItem(
            ref XmlDocument inDom,
            ref XmlDocument outDom,
            AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo = null,
            LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo = null)
        {
            // Fails through the error lookup when the request carries no item, so the code below
            // can assume requestItemNode exists.
            var requestItemNode = Soap.GetNotNullRequestItem(inDom, this._errorLookup);

            string action = requestItemNode.GetAttribute("action");

            // No action, or an empty one, is treated as skip.
            if (string.IsNullOrEmpty(action))
            {
                action = "skip";
            }

            // Turns alternative spellings into the enum member names. "New Workflow Map" contains
            // spaces and could not otherwise match a member.
            if (string.Equals(action, "GetItemAllVersions", StringComparison.Ordinal))
            {
                action = "getItemAllVersions";
            }
            else if (string.Equals(action, "GetItemLastVersion", StringComparison.Ordinal))
            {
                action = "getItemLastVersion";
            }
            else if (string.Equals(action, "PromoteItem", StringComparison.Ordinal))
            {
                action = "promoteItem";
            }
            else if (string.Equals(action, "New Workflow Map", StringComparison.Ordinal))
            {
                action = "New_Workflow_Map";
            }

            ActionType actionType;
            // Matching is case-sensitive, so "Get" does not parse and goes to method application.
            // Numeric strings also parse as enum values.
            if (Enum.TryParse(action, out actionType))
            {
                switch (actionType)
                {
                    case ActionType.ActivateActivity:
                        this._workflow.ActivateActivity(inDom);
                        break;
                    case ActionType.AddItem:
                    case ActionType.add:
                        this._addItem.AddItem(inDom, addItemAdditionalInfo, outDom);
                        break;
                    case ActionType.CancelWorkflow:
                        this._workflow.CancelWorkflow(inDom, outDom);
                        break;
                    case ActionType.edit:
                        this._editItem.EditItem(inDom, outDom);
                        break;
                    case ActionType.merge:
                        this._mergeItem.MergeItem(inDom, addItemAdditionalInfo, ref outDom);
                        break;
                    case ActionType.update:
                        this._updateItem.UpdateItem(inDom, outDom);
                        break;
                    case ActionType.VaultServerEvent:
                        this._vaultServer.ApplyVaultServerEvents(inDom, outDom);
                        break;
                    case ActionType.replicate:
                        // A new replication processor is built for each request. Only inDom is
                        // passed, so this branch writes nothing to outDom.
                        var requestProcessor = new Server.Replication.RequestProcessor(
                            this._errorLookup,
                            this._getItem,
                            this._iomConnection,
                            this._licenseManager,
                            this._logonUserInfo,
                            this._sessionI18NProvider,
                            this._permissions.CurrentSecurityPermissions);
                        requestProcessor.Process(inDom);
                        break;
                    case ActionType.version:
                        this._versionItem.VersionItem(inDom, outDom);
                        break;
                    case ActionType.purge:
                        this._deleteItem.PurgeItem(inDom, outDom, new DeleteItemInstructions());
                        break;
                    case ActionType.delete:
                        this._deleteItem.DeleteItem(inDom, outDom);
                        break;
                    case ActionType.get:
                        this._getItem.GetItem(inDom, outDom);
                        break;
                    // GetItemConfig and recache are both served by a plain GetItem.
                    case ActionType.GetItemConfig:
                        this._getItem.GetItem(inDom, outDom);
                        break;
                    case ActionType.GetItemRepeatConfig:
                        _getItemRepeatConfigModule.GetItemRepeatConfig(inDom, outDom);
                        break;
                    case ActionType.getRelatedItem:
                        this._getItem.GetRelatedItem(inDom, outDom);
                        break;
                    case ActionType.@lock:
                        this._lockUnlock.LockItem(inDom, outDom);
                        break;
                    case ActionType.unlock:
                        this._lockUnlock.UnlockItem(inDom, outDom, lockUnlockItemAdditionalInfo);
                        break;
                    case ActionType.recache:
                        this._getItem.GetItem(inDom, outDom);
                        break;
                    case ActionType.create:
                        this._createItem.CreateItem(inDom, addItemAdditionalInfo, outDom);
                        break;
                    case ActionType.skip:
                        _skipItem.SkipItem(inDom, outDom);
                        break;
                    case ActionType.copy:
                        this._exportImport.CopyItem(inDom, outDom);
                        break;
                    // Both copy variants share one implementation, which tells them apart from the
                    // request.
                    case ActionType.copyAsIs:
                    case ActionType.copyAsNew:
                        this._exportImport.CopyItem2Internal(inDom, outDom);
                        break;
                    case ActionType.getAffectedItems:
                        this._whereUsed.GetItemWhereUsedLegacy(inDom, outDom);
                        break;
                    case ActionType.getItemAllVersions:
                        this._getItem.GetItemAllVersions(inDom, outDom);
                        break;
                    case ActionType.getItemLastVersion:
                        this._getItem.GetItemLastVersion(inDom, outDom);
                        break;
                    case ActionType.getItemWhereUsed:
                        this._whereUsed.GetItemWhereUsed(inDom, outDom);
                        break;
                    case ActionType.getItemNextStates:
                        this._lifeCycle.GetItemNextStates(inDom, outDom);
                        break;
                    case ActionType.getItemRelationships:
                        this._getItem.GetItemRelationships(inDom, outDom);
                        break;
                    case ActionType.promoteItem:
                        this._lifeCycle.PromoteItem(inDom, outDom);
                        break;
                    case ActionType.resetLifecycle:
                        this._lifeCycle.ResetLifecycle(inDom, outDom);
                        break;
                    case ActionType.setDefaultLifecycle:
                        this._lifeCycle.SetDefaultLifecycle(inDom, outDom);
                        break;
                    case ActionType.resetItemAccess:
                    // Resetting one item's access and resetting all items' access both go to
                    // ResetItemAccess.
                    case ActionType.resetAllItemsAccess:
                        this._permissions.ResetItemAccess(inDom, outDom);
                        break;
                    case ActionType.getPermissions:
                        this._permissions.GetPermissions(inDom, outDom);
                        break;
                    case ActionType.New_Workflow_Map:
                        // Needs no request data; only the response is filled.
                        this._workflow.NewWorkflowMap(outDom);
                        break;
                    case ActionType.instantiateWorkflow:
                        this._workflow.InstantiateWorkflow(inDom, outDom);
                        break;
                    case ActionType.startWorkflow:
                        this._workflow.StartWorkflow(inDom, outDom);
                        break;
                    case ActionType.closeWorkflow:
                        this._workflow.CloseWorkflow(inDom, outDom);
                        break;
                    case ActionType.BuildProcessReport:
                        this._workflow.BuildProcessReport(inDom, outDom);
                        break;
                    case ActionType.EvaluateActivity:
                        this._workflow.EvaluateActivity(inDom, outDom);
                        break;
                    case ActionType.ValidateWorkflowMap:
                        this._workflow.ValidateWorkflowMap(inDom, outDom);
                        break;
                    case ActionType.ApplyUpdate:
                        this._applyUpdate.Apply(inDom, outDom);
                        break;
                    case ActionType.EmailItem:
                        this._email.SendEmailExternalImplementation(inDom, outDom);
                        break;
                    case ActionType.GetInheritedServerEvents:
                        // Receives the request item element rather than the whole request
                        // document.
                        this._serverEvents.GetInheritedServerEvents(requestItemNode, outDom);
                        break;
                    case ActionType.AddHistory:
                        this._actionProcessor.Process(new global::Aras.Server.Core.ApplyItem.AddHistory(inDom, outDom));
                        break;
                    case ActionType.GetUpdateInfo:
                        // Matches a SOAP Envelope and Body in the SOAP envelope namespace or in no
                        // namespace. The update message is placed at that path plus "/Result".
                        const string nonRequestPathNamespaceLiteral =
                            @"/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]"
                            + @"/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

                        this._versionConfig.IncludeUpdateMessageToDom(
                            outDom,
                            String.Format(CultureInfo.InvariantCulture, "{0}/Result", nonRequestPathNamespaceLiteral));
                        break;
                    // Members without a case, such as getHistoryItems, parse but reach this
                    // branch. They produce no output and are not passed on as method calls.
                    default:
                        break;
                }
            }
            else
            {
                this._applyMethod.Apply(inDom, outDom);
            }
        }

        /// <summary>
        /// Member names are the accepted action strings, matched exactly. A new member needs its
        /// own switch case in ApplyItem, or the request is silently ignored.
        /// </summary>
        private enum ActionType
        {
            ActivateActivity,
            AddItem,
            add,
            CancelWorkflow,
            edit,
            merge,
            update,
            VaultServerEvent,
            replicate,
            version,
            purge,
            delete,
            get,
            GetItemConfig,
            GetItemRepeatConfig,
            getRelatedItem,
            @lock,
            unlock,
            recache,
            create,
            skip,
            copy,
            copyAsIs,
            copyAsNew,
            getAffectedItems,
            getItemAllVersions,
            getItemLastVersion,
            getItemWhereUsed,
            getHistoryItems,
            getItemNextStates,
            getItemRelationships,
            promoteItem,
            resetLifecycle,
            setDefaultLifecycle,
            resetItemAccess,
            resetAllItemsAccess,
            getPermissions,
            New_Workflow_Map,
            instantiateWorkflow,
            startWorkflow,
            closeWorkflow,
            BuildProcessReport,
            EvaluateActivity,
            ValidateWorkflowMap,
            ApplyUpdate,
            EmailItem,
            AddHistory,
            GetUpdateInfo,
            GetInheritedServerEvents
        }

        /// <summary>
        /// Actions allowed on nested relationships. The same rule applies: each member needs a case
        /// in ApplyItemRelationshipsImplementation to have any effect.
        /// </summary>
        private enum RelActionType
        {
            add,
            delete,
            purge,
            update,
            create,
            edit,
            merge,
            get,
            skip,
            exclude,
            dss_syncAdd,
            dss_syncUpdate,
            dss_syncPurge
        }
    }
}
