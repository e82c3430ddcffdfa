/*
 * Updates stored items described by an XML request item. It resolves the matching ids and lets an
 * event-factory action take over; otherwise a default path handles each matching row in turn. For
 * each row it copies the request, checks lock, classification, lifecycle and permission rules,
 * runs a parameterised UPDATE and applies nested relationships. After the row loop it rebuilds
 * keyed names, fires after-update events, optionally unlocks and fills the response.
 * RelationshipType and Property updates also change database schema before their own row is
 * written. Four collaborators are resolved only by Initialize, and a session-variable stack marks
 * ItemType updates in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.I18NUtils;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.Server.Lifecycle.Abstractions.Internal.ItemStateSetting;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core {
    /// <summary>
    /// Update service whose own state is its injected collaborators. Per-request data lives in
    /// locals, in the caller's UpdateItemInstructions (which the Property schema branch writes
    /// flags into and AfterPropertyUpdate reads back) and in the session variable holding the
    /// ItemType processing stack.
    /// </summary>
    internal class UpdateItemInternal : IUpdateItem {
        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheLifecycle _cacheLifecycle;
        private readonly ICacheList _cacheList;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IDatabase _db;
        /// <summary>
        /// Null until Initialize runs; read only by the non-direct path of
        /// UpdateDataSourceForProperty.
        /// </summary>
        private IEditItemModule _editItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly ILockUnlock _lockUnlock;
        private readonly IAddItem _addItem;
        private readonly IApplyItem _applyItem;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly IVariables _variables;
        private readonly IPermissions _permissions;
        private readonly IChangeTracker _changeTracker;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IServerEvents _serverEvents;
        /// <summary>
        /// Null until Initialize runs; VersionOnUpdate calls it when the versioning discipline asks
        /// for a new version instead of an in-place update.
        /// </summary>
        private IVersionItem _versionItem;
        private readonly IDelete _deleteItem;
        private ITransaction _transaction;
        private readonly II18NHelper _i18NHelper;
        private readonly IRevisions _revisions;
        private readonly IKeyedName _keyedName;
        private readonly IGuidModule _guid;
        private readonly IPropertyValidator _propertyValidator;
        /// <summary>
        /// Null until Initialize runs; handed to the multi-value list conversion when an mv_list
        /// parameter is built.
        /// </summary>
        private ISkipItemModule _skipItem;
        private readonly IXProperties _xProperties;
        /// <summary>
        /// Deferred assignment of the four factory-supplied fields, captured by the constructor and
        /// run by Initialize.
        /// </summary>
        private readonly Action _initialize;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IVersioningDisciplineFactory _versioningDisciplineFactory;
        private readonly IActionProcessor _actionProcessor;
        private readonly IEventsFactoryProvider _eventsFactoryProvider;

        /// <summary>
        /// Stores the collaborators as given without invoking any of them. The version, edit,
        /// transaction and skip modules arrive as factory delegates and are captured unevaluated in
        /// _initialize, so their fields stay null until Initialize is called; Initialize must
        /// therefore run before any path that reaches those fields.
        /// </summary>
        public UpdateItemInternal(
			ICache cache, 
			IDatabase db,
            ICacheItemType cacheItemType,
            ICacheLifecycle cacheLifecycle,
            ICacheList cacheList,
            ICacheProperties cacheProperties,
            ICacheRelationshipType cacheRelationshipType,
            IErrorLookup errorLookup,
            IGetItem getItem,
            ILockUnlock lockUnlock,
            IAddItem addItem,
            IApplyItem applyItem,
            IItemTypeModule itemTypeModule,
            IVariables variables,
            IPermissions permissions,
            IChangeTracker changeTracker,
            ILogonUserInfo logonUserInfo,
            Func<IVersionItem> versionItem,
            II18NHelper i18NHelper,
            IGuidModule guid,
            IPropertyValidator propertyValidator,
            Func<IEditItemModule> editItem,
            IServerEvents serverEvents,
            IDelete deleteItem,
            Func<ITransaction> transaction,
            IRevisions revisions,
            IKeyedName keyedName,
            Func<ISkipItemModule> skipItem,
            IXProperties xProperties,
            ITokenProtectedFunctions tokenProtectedFunctions,
            ISessionI18nProvider sessionI18NProvider,
            IServerEnvironment serverEnvironment,
            IVersioningDisciplineFactory versioningDisciplineFactory,
			IActionProcessor actionProcessor,
			IEventsFactoryProvider eventsFactoryProvider)
        {
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cacheLifecycle = cacheLifecycle;
            _cacheList = cacheList;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _db = db;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _addItem = addItem;
            _applyItem = applyItem;
            _itemTypeModule = itemTypeModule;
            _deleteItem = deleteItem;
            _changeTracker = changeTracker;
            _logonUserInfo = logonUserInfo;
            _keyedName = keyedName;
            _lockUnlock = lockUnlock;
            _variables = variables;
            _guid = guid;
            _propertyValidator = propertyValidator;
            _permissions = permissions;
            _revisions = revisions;
            _i18NHelper = i18NHelper;
            _serverEvents = serverEvents;
            _xProperties = xProperties;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _sessionI18NProvider = sessionI18NProvider;
            _serverEnvironment = serverEnvironment;
            _versioningDisciplineFactory = versioningDisciplineFactory;
        	_actionProcessor = actionProcessor;
			_eventsFactoryProvider = eventsFactoryProvider;

			_initialize = () =>
            {
                _editItem = editItem();
                _transaction = transaction();
                _skipItem = skipItem();
                _versionItem = versionItem();
            };
			}

        /// <summary>
        /// Resolves the four deferred collaborators; each call invokes the factories again and
        /// replaces the stored instances.
        /// </summary>
        internal void Initialize()
        {
            _initialize();
        }
        /// <summary>
        /// Convenience overload that runs the full update with a new, default-constructed
        /// UpdateItemInstructions object.
        /// </summary>
        public void UpdateItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            UpdateItem(itemDom, new UpdateItemInstructions(), responseDom);
        }

        /// <summary>
        /// Runs a name-clash guard for polymorphic ItemType requests, then hands the resolved ids
        /// to UpdateItem_Implementation. For an ItemType request whose implementation_type is
        /// polymorphic, each target id is checked: if the stored ItemType is already polymorphic
        /// under the same name it passes, otherwise an existing List with the requested name stops
        /// the whole update with a fault before any row is touched. Example: request name Part,
        /// stored type table, a List named Part exists, so the response gets the fault and the
        /// method returns.
        /// </summary>
        public void UpdateItem(XmlDocument itemDom, UpdateItemInstructions instructions, XmlDocument responseDom)
        {
            var item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            var itemType = _cacheItemType.GetItemType(item);

            // Ids are resolved from the request's criteria once, so the guard and the update both
            // work on the same id array.
            var idsToUpdate = _getItem.GetItemIdsByItemCriteria(item, itemType);

            for (var i = 0; i < idsToUpdate.Length; i++)
            {
                var id = idsToUpdate[i];
                // The request item and its name are the same for every id, so the guard only
                // varies with the stored record each id points to.
                if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal) &&
                    string.Equals(item.GetNodeElement("implementation_type"), "polymorphic", StringComparison.Ordinal))
                {
                    string name = item.GetNodeElement("name");
                    // Reads just name and implementation_type of the stored ItemType to decide
                    // whether the polymorphic switch or the name is new for this record.
                    var itemTypeResult = _getItem.GetItemByCriteria(itemType.Name, CriteriaType.Id, id, "name, implementation_type");
                    var itemResult = Soap.GetNotNullResponseItem(itemTypeResult, _errorLookup);
                    string nameRes = itemResult.GetNodeElement("name");
                    if (string.Equals(itemResult.GetNodeElement("implementation_type"), "polymorphic", StringComparison.Ordinal) && string.Equals(nameRes, name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // A List lookup by the requested name; a fault in its result is taken as no
                    // such List, so this id passes the guard.
                    var userListResult = _getItem.GetItemByCriteria("List", CriteriaType.Name, name, "id");
                    if (Soap.HasAnyFault(userListResult))
                    {
                        continue;
                    }
                    var message = "List with name " + name + " already exists.";
                    Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, message);
                    // Returning here leaves every id un-updated, including those that passed the
                    // check on earlier iterations.
                    return;
                }
            }

            UpdateItem_Implementation(itemDom, responseDom, instructions, idsToUpdate);
        }

        /// <summary>
        /// Public entry that validates arguments, reads the request flags, normalises legacy class
        /// properties and lets the item type's event factory supply an action that can replace the
        /// default update. The default implementation is packed into the event args as a delegate,
        /// so a replacing action can still run it. When Process returns false, the default path
        /// runs here with the same flags.
        /// </summary>
        public void UpdateItem_Implementation(XmlDocument itemDom, XmlDocument responseDom, UpdateItemInstructions instructions, string[] idsToUpdate)
        {
            if (instructions == null)
            {
                throw new ArgumentNullException("instructions");
            }

            // A fresh document is used when none is given, so later steps in this call still have
            // a document to write faults and results into.
            if (responseDom == null)
            {
                responseDom = BaseXml.CreateNewXMLDocument();
            }

            var item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);

            var itemType = _cacheItemType.GetItemType(item);
            // Unlock happens only for the exact attribute value 1; any other value or a missing
            // attribute leaves the lock in place.
            var doUnlock = string.Equals(item.GetAttribute("unlock"), "1", StringComparison.Ordinal);
            var doGetItem = XmlItem.GetDoGetItemFlag(item);
            // Server events run by default: only the exact value 0 turns them off, so a missing
            // serverEvents attribute yields true.
            var doRunServerEvents = !string.Equals(item.GetAttribute("serverEvents"), "0", StringComparison.Ordinal);
            // Starts false; only the released-item branch of the default implementation sets it,
            // and there it suppresses the change-access permission check.
            var resetPermission = false;

            // Class-related properties are rewritten into their current form before the
            // classification is validated or any parameter is built from them.
            ClassStructureLegacy.ConvertPropertyItemTypeClassStructureForCompatibility(item);
            ClassStructureLegacy.ConvertClassSpecificProperty(item, "class_path");
            ClassStructureLegacy.ConvertClassSpecificProperty(item, "form_classification");

            // Bundles the request, the resolved ids, the flags and
            // UpdateItem_DefaultImplementation, so an event handler has everything needed to
            // reproduce or wrap the default update.
            var onUpdateEventArgs = new OnUpdateEventArgs(itemDom, 
                instructions, 
                idsToUpdate, 
                item, 
                itemType, 
                doRunServerEvents, 
                resetPermission,
                doGetItem,
                doUnlock,
                UpdateItem_DefaultImplementation);

            var getAction = _eventsFactoryProvider.GetFactory(itemType)
				.CreateOnUpdateAction(itemType, itemDom, responseDom, EventSpecificData.BeforeExecutingDefaultUpdateImplementation, onUpdateEventArgs);
            
            // A true result means the action handled the update, so the default path is skipped
            // and nothing else is written here.
            if (_actionProcessor.Process(getAction))
            {
                return;
            }

            UpdateItem_DefaultImplementation(itemDom, responseDom, instructions, idsToUpdate, item, itemType, doRunServerEvents, resetPermission, doGetItem, doUnlock);
        }

        /// <summary>
        /// Default update path. It loads the current database rows for the target ids, checks
        /// update permission once for the whole set, then loops over the rows: each gets its own
        /// copy of the request, lock and lifecycle checks, an UPDATE built from the property
        /// descriptors, x-property writes and relationship application. After the loop come
        /// keyed-name rebuild, after-update events, optional unlock, change tracking and the
        /// response. A fault in the response or a version-on-update ends the method early, and the
        /// finally block keeps the ItemType processing stack balanced.
        /// </summary>
        private void UpdateItem_DefaultImplementation(XmlDocument itemDom, XmlDocument responseDom,
            UpdateItemInstructions instructions, string[] idsToUpdate, XmlElement item, ItemTypeInfo itemType,
            bool doRunServerEvents, bool resetPermission, bool doGetItem, bool doUnlock)
        {
             // Sets the doGetItem attribute on the request item before it is copied per row, so
             // every copy carries the same setting.
             _getItem.SetDoGetItemAttribute(item);
            var itemCriteria = new ItemCriteria(_errorLookup, idsToUpdate);
            var updatedIds = new string[0];
            // Reads the rows to update; it throws ItemNotFoundException when none match and
            // replaces updatedIds with the ids in the returned row order. updatedIds then feeds
            // change tracking, the permission check and the custom before-update handler, while
            // idsToUpdate is still used for server events, keyed names, unlocking and the
            // response.
            var allUpItemInfoModelFromDb = GetUpdatedItemsInfo(itemType, itemCriteria, ref updatedIds);

            // The returned state must be handed back to AfterAction after the loop; an early
            // return or exception means that call is not made.
            var changeTrackerState = _changeTracker.BeforeAction("Update", ChangeType.Modify, itemType, updatedIds);

            // Checked for the whole id set before the first row is written, unless the
            // instructions ask to ignore permissions.
            if (!instructions.IgnorePermissions)
            {
                _permissions.CheckPermissions(itemType, updatedIds, PermissionType.CanUpdate);
            }

            var properties = itemType.GetProperties(_cacheProperties);

            // Multilingual properties are not written by the column loop
            // (IsPropertyDataTypeSupportUpdate rejects ml_string), so their request nodes are
            // processed here by the session i18n context instead.
            foreach (var prop in properties)
            {
                if (prop.DataType == InnovatorDataType.ml_string_)
                {
                    _sessionI18NProvider.GetSessionI18nContext().MoveMLPropNdToRequiredTranslationPropNd(item, prop.Name, properties);
                }
            }

            // A Stack<bool> in the session variables counts nested ItemType updates. This call
            // pushes one entry and records that it did, so exactly one pop follows: either the
            // explicit pop after the loop or the one in finally. Property updates test for this
            // variable to skip regenerating permission functions while an ItemType update is under
            // way.
            var processingFlagPushed = false;
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
            {
                Stack<bool> _processingFlagStack;

                if (!_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    _processingFlagStack = new Stack<bool>();
                    _variables.SessionVariables.Add("ItemTypeProcessingFlags", _processingFlagStack);
                }
                else
                {
                    _processingFlagStack = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
                }
                _processingFlagStack.Push(true);
                processingFlagPushed = true;
            }

            try
            {
            // Computed once for all rows and replayed for each row after its UPDATE has run.
            var explicitPropertiesToProcess = _xProperties.GetExplicitPropertiesToProcess(itemType, item, updatedIds);

            // Maps each item-typed property name to the inner XML of its node as it stood after
            // the first row's parameter was built. The first row stores an empty placeholder,
            // fills it in after its parameter is created, and every later row has its node
            // replaced with that XML, so all rows receive the same processed content.
            var propsToDoGetItem = new Dictionary<string, string>();
            
            // Without a mapping from the caller, each id maps to itself; for ids A and B this is
            // {A:A, B:B}, which OnAfterUpdate receives.
            var oldIdsNewIds = instructions.OldIdsNewIds ?? allUpItemInfoModelFromDb.ToDictionary(p => p.id, p => p.id);
            
            var eventsFactory = _eventsFactoryProvider.GetFactory(itemType);

            foreach (var itemInfoModel in allUpItemInfoModelFromDb)
            {
                var currItemId = itemInfoModel.id;
                // Each row works on a deep copy of the request, so per-row edits (id, resolved
                // properties, lifecycle changes) do not leak into the request or into other rows.
                // Removing where and idlist makes the copy address exactly this id.
                var innItem = BaseXml.CreateNewXMLDocument();
                innItem.AppendChild(innItem.ImportNode(item, true));
                var innItemElt = innItem.DocumentElement;
                innItemElt.SetAttribute("id", currItemId);
                innItemElt.RemoveAttribute("where");
                innItemElt.RemoveAttribute("idlist");

                foreach (var prop in from prop in properties where prop.DataType == InnovatorDataType.item_ select prop)
                {
                    var propName = prop.Name;
                    var propNode = innItemElt.SelectSingleNode(propName);

                    // ignore cases where there is no node yet
                    if (propNode == null)
                    {
                        continue;
                    }

                    var origPropVal = string.Empty;

                    // The first row reaching this property records an empty placeholder; later
                    // rows reuse the captured XML only when the first row managed to capture a
                    // non-empty value.
                    if (!propsToDoGetItem.ContainsKey(propName))
                    {
                        propsToDoGetItem.Add(propName, origPropVal);
                    }
                    else if (propsToDoGetItem.TryGetValue(propName, out origPropVal) && !string.IsNullOrEmpty(origPropVal))
                    {
                        propNode.InnerXml = origPropVal;
                    }
                }

                // The instructions' custom handler runs before the server events and receives the
                // full list of ids read from the database.
                instructions.RunCustomOnBeforeUpdateEventHandler?.Invoke(itemType, innItem, currItemId, updatedIds);

                // Server before-update events receive the per-row copy, so any change made to that
                // copy reaches the UPDATE built below.
                _serverEvents.OnBeforeUpdate(itemType, innItem, currItemId, idsToUpdate, doRunServerEvents);

                // Old values come from the row loaded before the loop, not re-read, so they
                // reflect the state at the start of this update.
                var oldPermId = itemInfoModel.permission_id;
                var oldTeamId = itemInfoModel.team_id;
                var oldOwnedById = itemInfoModel.owned_by_id;
                var oldManagedById = itemInfoModel.managed_by_id;
                var oldLockedById = itemInfoModel.locked_by_id;
                var oldCurrentStateId = itemInfoModel.current_state;
                var setIsReleasedOld = itemInfoModel.set_is_released;

                var isPermissionChanged = false;
                string permissionId = null;

                var propsChanged = new Dictionary<string, string>();
                var isLcMapChanged = false;
                var isClassificationChanged = false; // there could be the same classification in different classes => try to get lifecycle even if classification is the same
                
                // Default lifecycle map id stored for the row; null or empty means there is no old
                // map to compare against.
                var lCMapID_old = itemInfoModel.old_default_lcm_id;
                LifeCycleMapInfo defaultLcMapOld = null;
                if (!string.IsNullOrEmpty(lCMapID_old))
                {
                    defaultLcMapOld = _cacheLifecycle.GetLcMap(lCMapID_old);
                }
                // Lock is not required here for checkin event 

                if (!instructions.AllowUpdateWithoutLock && !_lockUnlock.IsLocked(itemType, currItemId, oldLockedById))
                {
                    // Unless the caller allows it, the row must pass the lock check; this
                    // exception is thrown after earlier rows in the loop have already had their
                    // UPDATE executed.
                    throw ItemIsNotLockedException.Create(_errorLookup, new FailedItemDetails(itemType.Name, CriteriaType.Id, currItemId));
                }

                // Returns the classification to use for this row; the classification and lifecycle
                // block below is skipped when it is null. The default map is looked up for that
                // classification in any case.
                var newClassification = _itemTypeModule.ValidateClassification(itemType, innItemElt);
                var defaultLcMapNew = itemType.GetDefaultLcMap(_actionProcessor, newClassification);

                if (newClassification != null)
                {
	                bool isChanged;
                    if (instructions.ResetLifeCycleMapForChangedClassification)
                    {
                        // Compares the old and new default lifecycle maps by id. Examples: old M1
                        // and new M2 give true; M1 and M1 give false; no old map and new M2 give
                        // true; neither map gives false.
                        isChanged = (defaultLcMapOld != null && defaultLcMapNew != null) ? !Equals(defaultLcMapOld.Id, defaultLcMapNew.Id) : (defaultLcMapOld != null || defaultLcMapNew != null);
                    }
                    else
                    {
                        // With the reset option off, a classification change never moves the item
                        // to another lifecycle map.
                        isChanged = false;
                    }
                    isLcMapChanged = isChanged;
                    
                    // check that we can changed item's lifecyclemap - this can be done only if item still in start state
                    ValidateIfClassificationCanBeChanged(isLcMapChanged, newClassification, itemType, defaultLcMapOld, innItemElt,
                        currItemId, oldCurrentStateId);

                    // Compared separately from the map: the stored classification from the row
                    // snapshot is checked against the new one by full class name.
                    isClassificationChanged = IsClassificationChanged(itemType, newClassification, itemInfoModel.classification);

                    // check that user can add item in new classification in case of default lifecycle map or classification changed    
                    if (isLcMapChanged || isClassificationChanged)
                    {
                        // Add rights in the new classification are checked whenever the class or
                        // its lifecycle map changes; an unchanged classification and map need no
                        // such check.
                        itemType.HasCanAdd(_errorLookup, _getItem, innItemElt, newClassification, true, _permissions.CurrentSecurityPermissions);
                    }

                    // When the map changes to one with a start state, that state's permission
                    // becomes the item's new permission, overriding any permission_id in the
                    // request because isPermissionChanged is now set.
                    if (isLcMapChanged && defaultLcMapNew != null && !string.IsNullOrEmpty(defaultLcMapNew.StartStateID))
                    {
                        LifeCycleStateInfo lcsStart = _cacheLifecycle.GetLCSInfo(defaultLcMapNew.StartStateID);

                        // idStartState can't be null here. When LC started,  then lcmapCheckIntegrity does not allow set classification
                        //     with "state does not have operation start" ... 
                        if (lcsStart != null && !string.IsNullOrEmpty(lcsStart.StatePermissionId))
                        {
                            permissionId = lcsStart.StatePermissionId;
                            isPermissionChanged = true;
                        }
                    }
                }
                // released items cannot be modified.
                if (!itemType.IsVersionable && setIsReleasedOld)
                {
	                //Mantis 115852: if lifecycle is changed and item is already released, item should behave as non-released wnen update states.
	                if (isLcMapChanged)
	                {
		                // A non-versionable released item that also changes lifecycle map is
		                // treated as not released, so the new map's start state is applied as for
		                // an unreleased item.
		                setIsReleasedOld = false;
	                }
	                else
	                {
		                // Otherwise a released item outside its old map's start state is sent back
		                // to that start state: the old map becomes the target and, if its start
		                // state has a permission, that permission is applied with resetPermission
		                // set, which later skips the change-access check. Example: an item in a
		                // non-start state of map M, updated without a map change, returns to M's
		                // start state.
		                if (defaultLcMapOld != null && defaultLcMapOld.StartStateID != oldCurrentStateId)
		                {
			                isLcMapChanged = true;
			                defaultLcMapNew = defaultLcMapOld;
			                if (defaultLcMapNew.StartState.StatePermissionId != null)
			                {
				                permissionId = defaultLcMapNew.StartState.StatePermissionId;
				                resetPermission = true;
				                isPermissionChanged = true;
			                }
		                }
	                }
                }

                // Set only for relationships when the instructions ask for floating; it later
                // decides whether related_id is redirected to the current generation of the
                // related item.
                var isNegativeRelationship = false;

                UpdatableRelationshipInfo updatableRelInfo = null;
                if (itemType.IsRelationship)
                {
                    // For relationship item types the row snapshot is the relationship subtype
                    // carrying the stored behavior and related_id.
                    updatableRelInfo = (UpdatableRelationshipInfo)itemInfoModel;
                    if (instructions.FloatRelatedItemOnRelationship)
                    {
                        var oldBehaviour = updatableRelInfo.behavior;
                        var newBehaviour = innItemElt.GetNodeElement("behavior");
                        // A missing behavior in the request falls back to the stored one.
                        // Examples: stored float and no behavior sent gives true; stored fixed and
                        // hard_float sent gives true; stored float and fixed sent gives false.
                        isNegativeRelationship = (string.IsNullOrEmpty(newBehaviour) && (string.Equals(oldBehaviour, "float", StringComparison.Ordinal) || string.Equals(oldBehaviour, "hard_float", StringComparison.Ordinal))
                                                  || string.Equals(newBehaviour, "float", StringComparison.Ordinal) || string.Equals(newBehaviour, "hard_float", StringComparison.Ordinal));
                    }
                }

                if (instructions.AllowDoVersion)
                {
	                // The versioning discipline for the item type decides from the stored row and
	                // the request whether this update must create a new version instead.
	                bool doVersionOnUpdate = _versioningDisciplineFactory.Create(itemType.IsVersionable,  itemType.VersioningDisciplineType).DoVersionOnUpdate(itemInfoModel, innItemElt);
	                if (doVersionOnUpdate)
	                {
		                // Versioning replaces the rest of the update: the method returns at once,
		                // so remaining rows, keyed-name rebuild, after events, unlock and change
		                // tracking are not run here, while the finally block still pops the
		                // processing flag. The new instance is locked when the stored row had a
		                // locker.
		                VersionOnUpdate(itemDom, !string.IsNullOrEmpty(itemInfoModel.locked_by_id), responseDom, idsToUpdate, new[] { itemInfoModel});
		                return;
	                }
                }

                // Without a lifecycle-driven permission, the request's permission_id is used, and
                // an explicit null or empty value keeps the stored one. Example: stored P1 and
                // request P2 marks a change; stored P1 and request empty keeps P1.
                if (!isPermissionChanged)
                {
                    // use permission id of old version if temporary permission not defined.
                    permissionId = innItemElt.GetNodeElement("permission_id");
                    if (innItemElt.IsItemPropertyNull("permission_id") || string.IsNullOrEmpty(permissionId))
                    {
                        permissionId = oldPermId;
                    }
                    else if (!string.Equals(permissionId, oldPermId, StringComparison.Ordinal))
                    {
                        isPermissionChanged = true;
                    }
                }
                // Changing access rights needs CanChangeAccess, except when the change comes from
                // the released-item reset or goes with a classification change.
                if (!resetPermission && isPermissionChanged && !isClassificationChanged)
                {
                    _permissions.CheckPermissions(itemType, new[] { currItemId }, PermissionType.CanChangeAccess);
                }

                // The item type's event factory may supply an extra before-update action for this
                // row; null means there is none.
                var onBeforeUpdateByEventFactoryAction = eventsFactory.CreateBeforeUpdateAction(itemType, instructions, innItemElt, itemInfoModel);
                if (onBeforeUpdateByEventFactoryAction != null)
                {
                    _actionProcessor.Process(onBeforeUpdateByEventFactoryAction);
                }

                // Schema changes for RelationshipType and Property items happen before their own
                // row is updated, so request-copy edits they make are what the UPDATE then reads.
                if (string.Equals(itemType.Name, "RelationshipType", StringComparison.Ordinal))
                {
                    BeforeRelationshipTypeUpdate(innItemElt, currItemId);
                }
                else if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal))
                {
                    BeforePropertyUpdate(itemType, innItemElt, currItemId, instructions);
                }

                var ibDbCmd = new InnovatorDBCommandParameterCollection();
                // Properties outside the item's class path are cleared from the copy before any
                // parameter is built from it.
                ClassStructureLegacy.ClearPropsWithWrongClassPath(innItemElt, properties, itemType.ClassStructure, _sessionI18NProvider.GetSessionI18nContext());
                // Collects computed SQL sub-clauses (from floating item references) that are
                // appended to the SET list after the plain parameters.
                var columnsSQLClauses = new ArrayList();
                // One args object is reused for every property; only PropDescr and
                // IsRelationshipId change per iteration, while PropsChanged and ColumnsSQLClauses
                // accumulate across the loop.
                var updateGetDbCommandParameterArgs = new UpdateGetDbCommandParameterArgs 
                { 
                    ItemType = itemType, 
                    Item = innItemElt, 
                    ItemId = currItemId,
                    ResponseDom = responseDom,
                    UpdatableRelationshipInfo = updatableRelInfo, 
                    NewPermissionId = permissionId,
                    OldTeamId = oldTeamId,
                    PropsChanged = propsChanged,
                    OldOwnedById = oldOwnedById,
                    OldManagedById = oldManagedById,
                    IsRelationshipAndBehaviorFloat = isNegativeRelationship,
                    ColumnsSQLClauses = columnsSQLClauses,
                    OverrideValueForSpecialProperties = instructions.OverrideValueForSpecialProperties
                };
                foreach (var propDescr in properties)
                {
                    var isRelationshipId = string.Equals(propDescr.Name, "relationship_id", StringComparison.Ordinal);
                    // The instructions can supply their own predicate; otherwise only modified_on
                    // and modified_by_id are writable despite being marked not updatable.
                    var isPropertyValueCanBeUpdated = instructions.IsPropertyValueCanBeUpdated == null
                        ? IsPropertyValueCanBeUpdated(propDescr.Name)
                        : instructions.IsPropertyValueCanBeUpdated(propDescr.Name);
                    // don't handle the id property and other copied properties that can't be updated
                    if (!IsPropertyDataTypeSupportUpdate(propDescr) || propDescr.NotUpdatable && !isRelationshipId && !isPropertyValueCanBeUpdated
                        || innItemElt.SelectSingleNode(propDescr.Xpath + "[@is_null='0' and string(propXPath)='']") != null)
                    {
                        // A property is skipped when its type is federated, foreign or ml_string;
                        // when it is not updatable and is neither relationship_id nor allowed by
                        // the predicate (&& binds tighter than ||); or when the XPath test selects
                        // a node.
                        continue;
                    }
                    updateGetDbCommandParameterArgs.PropDescr = propDescr;
                    updateGetDbCommandParameterArgs.IsRelationshipId = isRelationshipId;
                    var propName = propDescr.Name;
                    // Returns null when the column is left unchanged, and may also write a fault
                    // into responseDom before returning null.
                    var dbParameter = GetDBCommandParameterForInsert(updateGetDbCommandParameterArgs);

                    // A fault ends the whole method, leaving later rows and all after-loop steps
                    // undone; rows already written in earlier iterations stay written.
                    if (Soap.HasAnyFault(responseDom))
                    {
                        return;
                    }

                    if (dbParameter != null)
                    {
                        string origPropVal;
                        // Only the first row's value is captured, after parameter building has
                        // processed the node.
                        if (propsToDoGetItem.TryGetValue(propName, out origPropVal) && string.IsNullOrEmpty(origPropVal))
                        {
                            propsToDoGetItem[propName] = innItemElt.SelectSingleNode(propName)?.InnerXml;
                        }

                        // Listed relationship types must keep a related item, so a null related_id
                        // for them is rejected with a lookup-based error.
                        if (itemType.IsRelationship && propDescr.Name == "related_id" && dbParameter.Value == DBNull.Value && Constants.RelationshipTypesThatMustHaveRelatedId.Contains(itemType.Name))                            {
                            throw new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.RelatedIdRequiredForRelType", itemType.Name));
                        }
                        ibDbCmd.Add(dbParameter);
                    }
                }
                var typechParameter = ibDbCmd["@instance_data"];
                if (typechParameter != null)
                {
                    // we need this parameter only when we creating item, when we updating item, this parameter will be null
                    ibDbCmd.Remove(typechParameter);
                }

                // When a Property item's data_type is being set to ml_string, the helper adjusts
                // the parameter list; it is told whether the sort-direction property exists in
                // this database.
                if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) && ibDbCmd["@data_type"] != null && string.Equals(Conversions.ToString(ibDbCmd["@data_type"].Value), "ml_string", StringComparison.Ordinal))
                {
                    I18NHelperStatic.HandleUnchangebleProps(ibDbCmd, _db.IsSortDirectionPropertyExists);
                }

                // We need to check changes for effective_date and release_date when we update versionable item.
                if (instructions.HandleReleaseAndEffectiveDate)
                {
                    var oldVersionId = innItem.DocumentElement.GetAttribute("oldId");
                    // Both handlers only edit the parameter collection, so they must run before
                    // the SQL text is generated from it.
                    HandleReleaseDateProperty(oldVersionId, ibDbCmd);
                    HandleEffectiveDateProperty(oldVersionId, ibDbCmd, itemType, currItemId, innItemElt, setIsReleasedOld);
                }

                // Each parameter name minus its leading @ gives the column. Example: parameters
                // @name and @modified_on give UPDATE <table> SET [name]=@name,
                // [modified_on]=@modified_on.
                var sqlCmdBuf = new StringBuilder("UPDATE ");
                sqlCmdBuf.Append(_db.InnDatabase.GetTableName(itemType.InstanceData));
                sqlCmdBuf.Append(" SET");

                var needComma = false;
                for (var j = 0; j <ibDbCmd.Count; j++)
                {
                    if (needComma)
                        sqlCmdBuf.Append(',');

                    needComma = true;
                    sqlCmdBuf.AppendFormat(CultureInfo.InvariantCulture, " {0}={1}", "[" + ibDbCmd[j].Name.Substring(1) + "]", ibDbCmd[j].Name);
                }

                // Column clauses become subquery assignments such as [ref]=(SELECT ...). Their
                // parameters are added only after the SET list has been written from the
                // collection, so they are bound without becoming columns themselves.
                foreach (InnovatorDBColumnClause columnsSQLClause in columnsSQLClauses)
                {
                    if (needComma)
                        sqlCmdBuf.Append(',');
                    needComma = true;
                    sqlCmdBuf.AppendFormat(CultureInfo.InvariantCulture, " {0}=({1})", "[" + columnsSQLClause.ColumnName + "]", columnsSQLClause.SQLClause);
                    for (var iParam = 0; iParam < columnsSQLClause.SQLClauseParameters.Count; iParam++)
                    {
                        var curParam = columnsSQLClause.SQLClauseParameters[iParam];
                        ibDbCmd.Add(curParam.Name, curParam.DataType, curParam.Value);
                    }
                }

                // @id is added last for the same reason: it must be bound but must not appear in
                // the SET list.
                sqlCmdBuf.Append(" WHERE [id]=@id");
                ibDbCmd.Add("@id", InnovatorDataType.item_, currItemId);

                // Database errors for this row are translated by the normalizer, which is given
                // the row's id, item type and request copy.
                var currentExNorm = new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig, _permissions.CurrentSecurityPermissions, currItemId, itemType, innItemElt, _cacheProperties, _getItem, _db.InnDatabase, _xProperties);
                _db.InnDatabase.ExecuteSQL(sqlCmdBuf.ToString(), ibDbCmd, currentExNorm);

                // cached value of this item is outdated by now
                _cache.ClearCachedItemById(itemType.Name, currItemId);

                // P A R T   3:
                // ------------
                // cycle for xProperties

                var ibssDbCmd = new UpdateGetDbCommandParameterArgs
                { 
                    ItemType = itemType, 
                    Item = innItemElt, 
                    ItemId = currItemId, 
                    IsRelationshipId = false
                };

                // X-properties are written through the same parameter builder, passed as a
                // callback with per-row args whose IsRelationshipId is false.
                _xProperties.DefineExplicitXProperties(explicitPropertiesToProcess, ibssDbCmd, GetDBCommandParameterForInsert, false);

                // Relationships are applied from a clone so the doGetItem markers added below do
                // not change the copy the rest of the loop uses.
                var it = (XmlElement)innItemElt.CloneNode(true);
                if (!doGetItem)
                {
                    // When no result item is wanted, nested relationship items without their own
                    // doGetItem are told not to return data either.
                    foreach (XmlElement relItem in it.SelectNodes("Relationships/Item[not(@doGetItem)]"))
                    {
                        relItem.SetAttribute("doGetItem", "0");
                    }
                }

                // run this after all so that we clear the cached item first - applying relationships of linked items can fail if 
                // they refer to this item whose relationship item list hasn't been updated in a cache
                // another approach, that might do away with ID swapping hacks, would be to apply item relationships first, and
                // then try updating this item
                _applyItem.ApplyItemRelationships(it, responseDom, instructions.IgnorePermissions);
                if (Soap.HasAnyFault(responseDom))
                {
                    return;
                }

                // Permission, team, owner or manager changes collected while building parameters
                // are pushed to the item's relationships.
                if (isPermissionChanged || propsChanged.Count > 0)
                {
                    _permissions.UpdateRelationshipsPerms(itemType.Id, new [] { currItemId }, permissionId, true, propsChanged);
                }

                if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal))
                {
                    // Clears the owning ItemType's cache entry, optionally rebuilds keyed names
                    // and adds secured-string protection requested earlier by
                    // BeforePropertyUpdate.
                    AfterPropertyUpdate(itemType, currItemId, instructions);
                }
                if (isLcMapChanged)
                {
                    // Moves the row to the start state of the chosen map; the action gets the old
                    // state, old map id and the release flag computed above.
                    _actionProcessor.Process(new SetLifeCycleMapStartState(
                        itemType, currItemId, oldCurrentStateId, setIsReleasedOld, lCMapID_old, defaultLcMapNew));
                }
            }

            // Keyed names are rebuilt once for all request ids after every row has been written.
            _keyedName.RebuildKeyedName(itemType, idsToUpdate);

            _serverEvents.OnAfterUpdate(itemType, oldIdsNewIds, doRunServerEvents);

            instructions.RunCustomOnAfterUpdateEventHandler?.Invoke(itemType, idsToUpdate);

            // Unlock covers the request ids and runs after the after-update events.
            if (doUnlock)
            {
                _lockUnlock.UnlockItems(itemType, idsToUpdate);
            }

            _changeTracker.AfterAction("Update", ChangeType.Modify, itemType, idsToUpdate, null, changeTrackerState);

            // Without doGetItem the response lists only type and id per item; otherwise the
            // response is cleared, filled with the items read back, then ordered like idsToUpdate.
            if (!doGetItem)
            {
                UpdateItem_GenerateResult(itemType, idsToUpdate, responseDom);
            }
            else
            {
                responseDom.RemoveAll();
                _getItem.FillItem(itemType, idsToUpdate, doRunServerEvents ? "1" : "0", null, null, null, responseDom);
                GetItemInternal.OrderResult(itemType, idsToUpdate, responseDom);
            }

            // An after-update action from the factory, if any, runs after the response has been
            // filled.
            var onUpdateEventFactoryAction = eventsFactory.CreateAfterUpdateAction(idsToUpdate);
            if (onUpdateEventFactoryAction != null)
            {
                _actionProcessor.Process(onUpdateEventFactoryAction);
            }

            // For ItemType updates this pops the entry pushed before the loop and clears
            // processingFlagPushed so finally does not pop again; the variable is removed when the
            // stack empties. Then each updated ItemType that is not polymorphic gets its secured
            // and token-protected functions regenerated.
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
            {
                if (_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    var _processingFlagStack = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
                    _processingFlagStack.Pop();
                    processingFlagPushed = false;
                    if (_processingFlagStack.Count == 0)
                    {
                        _variables.SessionVariables.Remove("ItemTypeProcessingFlags");
                    }
                }

                itemCriteria = new ItemCriteria(_errorLookup, "id", idsToUpdate);
                var dbCmd = new InnovatorDBCommandParameterCollection(itemCriteria);
                var queryText = "SELECT implementation_type, id FROM " + _db.InnDatabase.GetTableName("ITEMTYPE") + " WHERE " + itemCriteria.SqlClause;

                var ids = _db.InnDatabase.ExecuteSelectCommand(queryText, dbCmd);

                while (!ids.Eof)
                {
                    var implType = (string)ids["implementation_type"];
                    var id = (string)ids["id"];
                    // The polymorphic test here ignores case, unlike the ordinal comparisons
                    // elsewhere in this class.
                    if (!string.Equals(implType, "polymorphic", StringComparison.OrdinalIgnoreCase))
                    {
                        var permission = _permissions.ItemTypePermissionFactory.GetPermissionById(id);
                        _permissions.ItemTypePermissionController.RegenerateSecuredFunction(
                            permission,
                            RegenerationStrategy.All, RegenerationMode.Force);
                        _tokenProtectedFunctions.RegenerateTokenProtectedFunction(permission);
                    }
                    ids.MoveNext();
                }

            }
            else if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) && !_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
            {
                // Property updates regenerate functions for their owning ItemTypes only when no
                // ItemType update is in progress in the session; DISTINCT makes an owner with
                // several updated properties regenerate once.
                itemCriteria = new ItemCriteria(_errorLookup, "id", idsToUpdate);
                var dbCmd = new InnovatorDBCommandParameterCollection(itemCriteria);
                var queryText = "SELECT DISTINCT it.id, it.implementation_type FROM " 
                                + _db.InnDatabase.GetTableName("PROPERTY") 
                                + " p INNER JOIN "
                                + _db.InnDatabase.GetTableName("ITEMTYPE")
                                + " it ON p.source_id = it.id WHERE p." + itemCriteria.SqlClause;

                var ids = _db.InnDatabase.ExecuteSelectCommand(queryText, dbCmd);

                while (!ids.Eof)
                {
                    var implType = (string)ids["implementation_type"];
                    var id = (string)ids["id"];
                    if (!string.Equals(implType, "polymorphic", StringComparison.OrdinalIgnoreCase))
                    {
                        var permission = _permissions.ItemTypePermissionFactory.GetPermissionById(id);
                        _permissions.ItemTypePermissionController.RegenerateSecuredFunction(
                            permission,
                            RegenerationStrategy.All, RegenerationMode.Force);
                        _tokenProtectedFunctions.RegenerateTokenProtectedFunction(permission);
                    }
                    ids.MoveNext();
                }
            }
            }
            finally
            {
                // Pops only when this call pushed and the pop after the loop did not run, which
                // covers exceptions and early returns.
                if (processingFlagPushed && _variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    var processingFlagStack = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
                    processingFlagStack.Pop();
                    if (processingFlagStack.Count == 0)
                    {
                        _variables.SessionVariables.Remove("ItemTypeProcessingFlags");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the SQL parameter for one property, or returns null to leave the column
        /// untouched. It reads the value from the request (resolving item references), applies
        /// overrides for system properties, records team, owner and manager changes, redirects
        /// floating references, then normalises and validates by data type. The final value maps to
        /// DBNull, a DateTime, double, decimal, byte array or string; a null value not marked as
        /// null yields no parameter. The x-property writer also calls it as a callback with
        /// PropValue preset.
        /// </summary>
        public InnovatorDBCommandParameter GetDBCommandParameterForInsert(BaseGetDbCommandParameterArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // The cast means callers must pass UpdateGetDbCommandParameterArgs; any other args
            // type raises InvalidCastException.
            var processedArgs = (UpdateGetDbCommandParameterArgs)args;

            // Foreign properties have no column of their own, so they never produce a parameter.
            if (processedArgs.PropDescr.DataType == InnovatorDataType.foreign_)
            {
                return null;
            }

            var propDescr = processedArgs.PropDescr;
            var itemInfo = processedArgs.ItemType;
            var responseDom = processedArgs.ResponseDom;
            var item = processedArgs.Item;
            var itemId = processedArgs.ItemId;
            var oldTeamId = processedArgs.OldTeamId;
            var propsChanged = processedArgs.PropsChanged;
            var oldOwnedById = processedArgs.OldOwnedById;
            var oldManagedById = processedArgs.OldManagedById;
            InnovatorDBCommandParameter newParam = null;
            var parameterDataType = propDescr.DataType;
            var propName = propDescr.Name;
            var propPath = propDescr.Xpath;
            var isDate = false;
            DateTime date = default;
            var isNumber = false;
            double floatNumber = 0;
            var isDecimal = false;
            decimal decimalNumber = 0;
            var isBytes = false;
            byte[] bytesArray = null;
            // Starts from a preset value supplied by the caller; a node found in the request
            // overrides it.
            string valueObj = args.PropValue;
            // An explicit null in the request is tracked apart from an absent value, because only
            // an explicit null becomes DBNull.
            var isPropValueNull = item.IsItemPropertyNull(propPath);

            if (!isPropValueNull)
            {
                if (parameterDataType == InnovatorDataType.item_)
                {
                    if (!processedArgs.IgnorePropertyNode)
                    {
                        // For item properties the id is resolved from the node through the get
                        // module, unless the caller asked to ignore the node.
                        valueObj = _getItem.GetRelId(item, propName);
                    }

                    // A RelationshipType's relationship_id cannot change: the stored value is
                    // read, and a different value writes a fault and returns null, which the
                    // caller detects through HasAnyFault.
                    if (string.Equals(itemInfo.Name, "RelationshipType", StringComparison.Ordinal) && processedArgs.IsRelationshipId)
                    {
                        XmlElement item_relt2 = (XmlElement)_getItem.GetItemByCriteria(itemInfo.Name, CriteriaType.Id, itemId, propName).SelectSingleNode("//Item");
                        if (item_relt2 != null)
                        {
                            var oldRelationshipId = item_relt2.GetNodeElement(propName);
                            if (valueObj != null && !string.Equals(oldRelationshipId, valueObj, StringComparison.Ordinal))
                            {
                                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, "relationship_id property cannot be modified");
                                return null;
                            }
                        }
                    }
                }
                else if (!processedArgs.IgnorePropertyNode)
                {
                    // Non-item values are read from the property's XPath; a missing node keeps the
                    // preset value.
                    valueObj = item.GetNodeElement(propPath) ?? valueObj;
                }
            }

            // Instructions may replace the override logic entirely. When an override is returned
            // its value replaces the current one: IsUnknown yields a null value that is not marked
            // null (so no parameter), otherwise a null override value counts as an explicit null.
            // Example: modified_by_id becomes the user id and is not null.
            var overrideValue = processedArgs.OverrideValueForSpecialProperties != null 
                                ? processedArgs.OverrideValueForSpecialProperties(valueObj, isPropValueNull, processedArgs) 
                                : OverrideValueForSpecialProperties(valueObj, isPropValueNull, processedArgs);
            if (overrideValue != null)
            {
                valueObj = overrideValue.IsUnknown ? null : overrideValue.Value;
                isPropValueNull = !overrideValue.IsUnknown && overrideValue.Value == null;
            }
            
            // return here so that is_current, major_rev remain unchanged.
            if (parameterDataType == InnovatorDataType.item_ && (isPropValueNull || valueObj != null))
            {
                // Changed team, owner and manager values are recorded under upper-case keys, empty
                // values as null, for UpdateRelationshipsPerms. Example: stored team T1 and
                // request empty gives TEAM_ID mapped to null.
                if (string.Equals(propName, "team_id", StringComparison.Ordinal) && !string.Equals(valueObj, oldTeamId, StringComparison.Ordinal))
                {
                    var newValue = string.IsNullOrEmpty(valueObj) ? null : valueObj;
                    propsChanged.Add("TEAM_ID", newValue);
                }

                if (string.Equals(propName, "owned_by_id", StringComparison.Ordinal) && !string.Equals(valueObj, oldOwnedById, StringComparison.Ordinal))
                {
                    var newValue = string.IsNullOrEmpty(valueObj) ? null : valueObj;
                    propsChanged.Add("OWNED_BY_ID", newValue);
                }

                if (string.Equals(propName, "managed_by_id", StringComparison.Ordinal) && !string.Equals(valueObj, oldManagedById, StringComparison.Ordinal))
                {
                    var newValue = string.IsNullOrEmpty(valueObj) ? null : valueObj;
                    propsChanged.Add("MANAGED_BY_ID", newValue);
                }

                // An empty id is treated as an explicit null for item properties.
                if (string.IsNullOrEmpty(valueObj))
                {
                    valueObj = null;
                    isPropValueNull = true;
                }

                // May replace the value with null after queuing a subquery clause that selects the
                // current generation.
                valueObj = ComputePropertyDependingOnItemBehavior(valueObj, isPropValueNull, processedArgs);
            }

            // type check
            if (valueObj != null)
            {
                if (parameterDataType == InnovatorDataType.boolean_)
                {
                    // Any boolean other than the exact string 1 is stored as 0; for example true
                    // or yes become 0.
                    if (!string.Equals(
                            valueObj,
                            "1",
                            StringComparison.Ordinal))
                    {
                        valueObj = "0";
                    }
                }
                else
                {
                    if (parameterDataType == InnovatorDataType.color_)
                    {
                        // server format is just string
                    }
                    else if (parameterDataType == InnovatorDataType.color_list_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.date_)
                    {
                        // Dates accept __now(), stored as the current UTC time, or text parsed in
                        // the session's time zone; empty text becomes null.
                        isDate = true;
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            date = default;
                            isPropValueNull = true;
                        }
                        else if (string.Equals(valueObj, "__now()", StringComparison.Ordinal))
                        {
                            date = DateTime.UtcNow;
                        }
                        else
                        {
                            // A value explicitly marked null is not parsed; the null flag wins
                            // when the final value is chosen.
                            if (!isPropValueNull)
                            {
                                try
                                {
                                    date = DateTimeConverter.ParseFromLocal(_sessionI18NProvider.GetSessionI18nContext().GetTimeZone(), valueObj);
                                }
                                catch (FormatException ex)
                                {
                                    throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException),
                                        itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                                }
                            }
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.decimal_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                        else
                        {
                            try
                            {
                                // Parsed with invariant culture, so the decimal separator is a
                                // dot. Example: 12.50 gives 12.50m, abc raises
                                // PropertyValueFormatException, and a value beyond decimal range
                                // raises PropertyValueOverflowException.
                                decimalNumber = Convert.ToDecimal(valueObj, NumberFormatInfo.InvariantInfo);
                                isDecimal = true;
                            }
                            catch (FormatException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                            catch (OverflowException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.filter_list_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.float_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                        else
                        {
                            try
                            {
                                // Text such as 1e400 that parses to infinity is turned into an
                                // overflow, so it is reported like any out-of-range number.
                                var doubleValue = Convert.ToDouble(valueObj, NumberFormatInfo.InvariantInfo);
                                if (double.IsInfinity(doubleValue))
                                {
                                    throw new OverflowException("Value was either too large or too small for a Double.");
                                }
                                floatNumber = doubleValue;
                                isNumber = true;
                            }
                            catch (FormatException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                            catch (OverflowException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.global_version_)
                    {
                        // we can only do conversion on the server side.      
                    }
                    else if (parameterDataType == InnovatorDataType.item_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.integer_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                        else
                        {
                            try
                            {
                                // Integers are only validated; the original text is kept as the
                                // value. Example: 2147483648 exceeds Int32 and raises
                                // PropertyValueOverflowException.
                                Convert.ToInt32(valueObj, NumberFormatInfo.InvariantInfo);
                            }
                            catch (FormatException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                            catch (OverflowException ex)
                            {
                                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException),
                                    itemInfo.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemInfo.Id, propName), valueObj, item, ex, _getItem);
                            }
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.list_)
                    {
                        // behavior is checked against the allowed pattern, and an invalid value
                        // writes a fault and returns null. Unlike other list properties, an empty
                        // behavior is not turned into null.
                        if (string.Equals(propName, "behavior", StringComparison.Ordinal))
                        {
                            if (!string.IsNullOrEmpty(valueObj))
                            {
                                if (!Constants.PossibleRelationshipBehaviors.IsMatch(valueObj))
                                {
                                    var message = _errorLookup.Lookup("UpdateItemEx_BehaviorPropInvalid",
                                        itemInfo.Name);
                                    Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, message,
                                        "UpdateItem: UpdateItemEx: Wrong behavior is specified for " + itemInfo.Name + ".behavior : \"" + valueObj + "\"");
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(valueObj))
                            {
                                valueObj = null;
                                isPropValueNull = true;
                            }
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.ml_string_)
                    {
                        if (string.IsNullOrEmpty(valueObj))
                        {
                            valueObj = null;
                            isPropValueNull = true;
                        }
                    }
                    else if (parameterDataType == InnovatorDataType.text_)
                    {
                        // we don;t need real type checking here.
                        // server and client treat string as an opaque object
                    }
                    else if (parameterDataType == InnovatorDataType.string_)
                    {
                        // Strings are checked against the property's pattern and stored length by
                        // the validator, which raises on a mismatch.
                        _propertyValidator.TestForPatternMistmatch(itemInfo, propDescr, valueObj);
                        _propertyValidator.ValidateStringLength(itemInfo, propDescr, valueObj);
                    }
                    else if (parameterDataType == InnovatorDataType.md5_)
                    {
                    }
                    else
                    {
                        if (parameterDataType == InnovatorDataType.mv_list_)
                        {
                            // A multi-value list is null only when both the text and the child
                            // Item nodes are empty; otherwise the cached list converts the
                            // property's XML to its stored form, keeping the text if conversion
                            // yields null.
                            var nodeList = item.SelectNodes(propPath + "/Item");
                            if (string.IsNullOrEmpty(valueObj) && nodeList.Count == 0)
                            {
                                valueObj = null;
                                isPropValueNull = true;
                            }
                            else
                            {
                                if (!processedArgs.IgnorePropertyNode)
                                {
                                    valueObj = _cacheList.GetList(propDescr.DataSource, CriteriaType.Id).MVList.ConvertToSaveInDB(
                                        XmlItem.XmlElement(propDescr, item, false, _sessionI18NProvider.GetSessionI18nContext()), _getItem, _skipItem) ?? valueObj;
                                }
                            }
                        }
                        else if (parameterDataType == InnovatorDataType.ubigint_)
                        {
                            // Empty text marks an explicit null; otherwise the value is converted
                            // to bytes, with format and overflow errors raised as property-value
                            // exceptions.
                            if (string.IsNullOrEmpty(valueObj))
                            {
                                isPropValueNull = true;
                            }
                            else
                            {
                                isBytes = true;
                                bytesArray = ConvertPropertyValueToBytes(itemInfo, item, itemId, propName, valueObj);
                            }
                        }
                    }
                }
            }

            // set the value of the parameter and add it to the SQL cmd object
            var addParameter = true;
            // Precedence is explicit null, date, float, decimal, bytes, then text. A null value
            // without the null flag adds no parameter, so the column keeps its stored value.
            var iValue = (object)DBNull.Value;
            if (isPropValueNull)
            {
                iValue = DBNull.Value;
            }
            else if (isDate)
            {
                iValue = date;
            }
            else if (isNumber)
            {
                iValue = floatNumber;
            }
            else if (isDecimal)
            {
                iValue = decimalNumber;
            }
            else if (isBytes)
            {
                iValue = bytesArray;
            }
            else if (valueObj != null)
            {
                iValue = valueObj;
            }
            else
            {
                addParameter = false;
            }

            if (addParameter)
            {
                // The @ prefix ties the parameter to its column when the UPDATE text strips it
                // again.
                newParam = new InnovatorDBCommandParameter("@" + propName, parameterDataType, iValue);
            }

            return newParam;
        }

        /// <summary>
        /// Converts unsigned big-integer text through UBigIntConverter and reports format or
        /// overflow failures as property-value exceptions naming this item and property.
        /// </summary>
        private byte[] ConvertPropertyValueToBytes(ItemTypeInfo itemType, XmlElement item,
            string itemId, string propName, string propValue)
        {
            try
            {
                return UBigIntConverter.ToBytes(propValue);
            }
            catch (FormatException ex)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof (PropertyValueFormatException),
                    itemType.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemType.Id, propName),
                    propValue, item, ex, _getItem);
            }
            catch (OverflowException ex)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof (PropertyValueOverflowException),
                    itemType.Name, itemId, _xProperties.GetPropertyInfoForItemType(itemType.Id, propName),
                    propValue, item, ex, _getItem);
            }
        }

        /// <summary>
        /// Default overrides for system properties, applied in order so later checks see earlier
        /// changes: major_rev is validated by the revisions module, an omitted related_id keeps its
        /// stored value, a sent permission_id is replaced by the permission chosen for the row,
        /// modified_on becomes __now() and modified_by_id the logged-on user. Returns null when
        /// none apply, leaving the request value in force.
        /// </summary>
        private Property<string> OverrideValueForSpecialProperties(string propValue, bool isPropValueSetToNull, UpdateGetDbCommandParameterArgs updateArgs)
        {
            var propName = updateArgs.PropDescr.Name;
            var itemType = updateArgs.ItemType;
            var parameterDataType = updateArgs.PropDescr.DataType;
            var isValueChanged = false;
            if (string.Equals(propName, "major_rev", StringComparison.Ordinal) && propValue != null)
            { 
                propValue = _revisions.ValidateRevision(itemType, propValue);
                isValueChanged = true;
            }

            // Applies only when the request gave no related_id value and did not mark it null.
            if ((propValue == null) && itemType.IsRelationship && string.Equals(propName, "related_id", StringComparison.Ordinal) && !isPropValueSetToNull)
            {
                // relationship can refer to this item, so we cannot replace its related_id with new ID. 
                // we just save the same value.
                propValue = updateArgs.UpdatableRelationshipInfo.related_id;
                isValueChanged = true;
            }

            // permission_id is rewritten only when the request sent it or marked it null; an
            // omitted permission_id gets no parameter here.
            if (parameterDataType == InnovatorDataType.item_ && (isPropValueSetToNull || propValue != null))
            {
                if (string.Equals(propName, "permission_id", StringComparison.Ordinal))
                {
                    propValue = updateArgs.NewPermissionId;
                    isValueChanged = true;
                }
            }
            
            if (string.Equals(propName, "modified_on", StringComparison.Ordinal))
            {
                // The date branch turns this marker into the current UTC time, so modified_on is
                // refreshed on each row written.
                propValue = "__now()";
                isValueChanged = true;
            }

            if (string.Equals(propName, "modified_by_id", StringComparison.Ordinal))
            {
                propValue = _logonUserInfo.ArasUserId;
                isValueChanged = true;
            }
            
            return isValueChanged
                ? new Property<string>(true, typeof(string)) { Value = propValue }
                : null;
        }

        /// <summary>
        /// Turns the request into a version action and delegates to the version module with the row
        /// info read earlier; a fault left in the response is raised as a server exception carrying
        /// that response.
        /// </summary>
        private void VersionOnUpdate(XmlDocument inDom, bool lockNewInstanceOnVersion, XmlDocument responseDom, string[] idsToProcess, UpdatedItemInfoFromDb[] itemsInfo)
        {
            var item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            item.SetAttribute("action", "version");
            var optns = new VersionItemOptions();
            optns.LockNewInstanceOnVersion = lockNewInstanceOnVersion;
            _versionItem.VersionItem(inDom, optns, responseDom, idsToProcess, itemsInfo);

            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }
        }

        /// <summary>
        /// Throws only when the lifecycle map changes and the item is not in the old map's start
        /// state. Example: old map start state S1 and current state S3 give the exception; current
        /// state S1 lets the change go ahead.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "respDoc should be returned")]
        private void ValidateIfClassificationCanBeChanged(bool isLcMapChanged, string classification, ItemTypeInfo itemType, LifeCycleMapInfo defaultLcMapOld, XmlElement item, string itemId, string currentState)
        {
            if (isLcMapChanged && defaultLcMapOld != null && !string.Equals(defaultLcMapOld.StartStateID, currentState, StringComparison.Ordinal))  
            { 
                throw ServerExceptionFactory.Create(_errorLookup, typeof(ClassificationCannotBeChangedException), new FailedItemDetails(itemType.Name,  CriteriaType.Id, itemId , new []{new FailedPropertyDetails(_cacheProperties.GetPropertyInfo(itemType.Id, "classification"), classification)} , item), _getItem);
            }
        }

        /// <summary>
        /// Looks the new class up in the item type's class structure and the old one in the
        /// structure held by LCMapIDs, then compares full class names; an old class that cannot be
        /// found counts as changed.
        /// </summary>
        private static bool IsClassificationChanged(ItemTypeInfo itemType, string classification, string classificationOld)
        {
            var newStructure = itemType.ClassStructure.Item(classification);
            var oldStructure = itemType.LCMapIDs.ClassStructure.Item(classificationOld);
            return oldStructure == null || !string.Equals(newStructure.ClassFullName, oldStructure.ClassFullName, StringComparison.Ordinal);
        }


        /// <summary>
        /// Redirects a floating item reference to the current generation of the referenced item.
        /// For a relationship's related_id the float flag comes from the computed behavior,
        /// otherwise from the property. It acts only with a versionable data source and a value not
        /// marked null: x-properties resolve the current id now, plain columns get a subquery
        /// clause and a null return so no plain parameter is added.
        /// </summary>
        private string ComputePropertyDependingOnItemBehavior(string propValue, bool isPropValueSetToNull, UpdateGetDbCommandParameterArgs updateArgs)
        {
            var propDescr = updateArgs.PropDescr;
            var itemType = updateArgs.ItemType;
            var isRelationshipAndBehaviourIsFloat = updateArgs.IsRelationshipAndBehaviorFloat;
            var columnsSQLClauses = updateArgs.ColumnsSQLClauses;
            var propName = propDescr.Name;
            var doFloatToTheLatestVersion = propDescr.DoFloatToTheLatestVersion;
            if (itemType.IsRelationship && string.Equals(propName, "related_id", StringComparison.Ordinal))
            {
                doFloatToTheLatestVersion = isRelationshipAndBehaviourIsFloat;
            }
            if (doFloatToTheLatestVersion && !string.IsNullOrEmpty(propDescr.DataSource))
            {
                // item's behaviour is float and data_source is defined.
                var dataSrcItemType = propDescr.GetDataSourceItemType(_cacheItemType, _cacheProperties);
                if (dataSrcItemType.IsVersionable && !isPropValueSetToNull)
                {
                    // if datasource item's the latest version, we can't override the property
                    // set float in the latest version is meaningless
                    if (XProperties.IsXPropertyName(propDescr.Name))
                    {
                        propValue = _getItem.GetIsCurrentItemId(dataSrcItemType, propValue);
                    }
                    else
                    {
                        // The subquery picks the row sharing config_id with the sent id and
                        // flagged current. Example for property ref: [ref]=(SELECT [ID] FROM
                        // <table> WHERE [CONFIG_ID]=(SELECT [CONFIG_ID] FROM <table> WHERE
                        // [ID]=@ref) AND [IS_CURRENT]=@is_current_ref).
                        var isCurrentColumnCmd = string.Format(CultureInfo.InvariantCulture, "SELECT [ID] FROM {0} WHERE [CONFIG_ID]=(SELECT [CONFIG_ID] FROM {0} WHERE [ID]=@{1}) AND [IS_CURRENT]=@is_current_{1}",  dataSrcItemType.TableName(_db.InnDatabase),propName);
                        var addedClauseIndex = columnsSQLClauses.Add(new InnovatorDBColumnClause(propName,isCurrentColumnCmd, new InnovatorDBCommandParameterCollection()));
                        ((InnovatorDBColumnClause)columnsSQLClauses[addedClauseIndex]).SQLClauseParameters.Add("@" + propName, InnovatorDataType.item_, propValue);
                        ((InnovatorDBColumnClause)columnsSQLClauses[addedClauseIndex]).SQLClauseParameters.Add("@is_current_" + propName, InnovatorDataType.boolean_, "1");
                        
                        // Null without the null flag means no plain @propName parameter is added;
                        // the column gets its value from the queued clause instead.
                        propValue =  null;
                    }
                }
            }
            return propValue;
        }

        /// <summary>
        /// When the request names an old version id (oldId non-empty), release_date is removed from
        /// the parameters, so that column is not written.
        /// </summary>
        private static void HandleReleaseDateProperty(string oldVersionId, InnovatorDBCommandParameterCollection newValues)
        {
            var releaseDateParamater = newValues["@release_date"];
            if (oldVersionId.Length > 0 && releaseDateParamater != null)
            {
                newValues.Remove(releaseDateParamater);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "respDoc should be returned")]
        private void HandleEffectiveDateProperty(string oldVersionId, InnovatorDBCommandParameterCollection newValues, ItemTypeInfo itemType, string itemId, XmlElement item, bool setIsReleased)
        {
            var ibDbCmd = new InnovatorDBCommandParameterCollection();
            var respDoc = BaseXml.CreateNewXMLDocument();
            var effDateParamater = newValues["@effective_date"];
            if (effDateParamater != null)
            {
                var effDateIsDate = false;
                DateTime effDate = default;
                if (!Convert.IsDBNull(effDateParamater.Value))
                {
                    effDate = Conversions.ToDate(effDateParamater.Value);
                    effDateIsDate = true;
                }
                
                if (oldVersionId.Length > 0)
                {
                    // Updating via UpdateItem
                    var sqlCmd = "SELECT [major_rev], \r\n[effective_date] \r\nFROM   " + _db.InnDatabase.GetTableName(itemType.InstanceData) + "\r\nWHERE  [id] = @id ";

                    ibDbCmd.Clear();
                    ibDbCmd.Add("@id", InnovatorDataType.item_, oldVersionId);

                    var innDs = _db.InnDatabase.ExecuteSelectCommand(sqlCmd, ibDbCmd);
                    if (innDs.Eof)
                    {
                        var message = _errorLookup.Lookup("UpdateItemEx_SpecificItemTypeGetFailed", itemType.Name);
                        Soap.SetErrorMessage(respDoc, FaultCodes.Aras_GeneralServerFault, message,
                            "UpdateItem: UpdateItemEx: " + itemType.Name + " not found");
                        return;
                    }
                    var oldMajorRev = innDs["major_rev", string.Empty]?.ToString();
                    var oldEffDateIsSet = !innDs.IsNull("effective_date");

                    var oldEffectiveDateV = default(DateTime);
                    if (oldEffDateIsSet)
                    {
                        oldEffectiveDateV = Conversions.ToDate(innDs["effective_date"]);
                        // Milliseconds are dropped so the comparison with the new date works at
                        // second precision.
                        oldEffectiveDateV = oldEffectiveDateV.AddMilliseconds(0 - oldEffectiveDateV.Millisecond); // don't need milliseconds

                    }

                    string newMajorRev = null;
                    var newMajorRevParameter = newValues["@major_rev"];
                    if (newMajorRevParameter != null && !Convert.IsDBNull(newMajorRevParameter.Value))
                    {
                        newMajorRev = newMajorRevParameter.Value.ToString();
                    }

                    var canChangeEffectiveDate = false;
                    // Example: old revision A, new revision B and the same date on both: the
                    // parameter is removed and the column is not written. Same revision, or a
                    // different date: the date may change.
                    if (!string.Equals(newMajorRev, oldMajorRev, StringComparison.Ordinal) && ((!oldEffDateIsSet && !effDateIsDate) || (oldEffDateIsSet && effDateIsDate && oldEffectiveDateV == effDate)))
                    {
                        newValues.Remove(effDateParamater);
                    }
                    else
                    {
                        canChangeEffectiveDate = true;
                    }

                    if (canChangeEffectiveDate)
                    {
                        //if new version is not released yet, do not update effective_date.
                        sqlCmd = $"SELECT {_db.InnDatabase.sqlNull()}([is_released], @str_0) AS [is_released] FROM {_db.InnDatabase.GetTableName(itemType.InstanceData)} WHERE id=@id";
                        ibDbCmd.Clear();
                        ibDbCmd.Add("@str_0", InnovatorDataType.string_, "0");
                        ibDbCmd.Add("@id", InnovatorDataType.item_, itemId);
                        innDs = _db.InnDatabase.ExecuteSelectCommand(sqlCmd, ibDbCmd);
                        if (innDs.Eof)
                        {
                            var message = _errorLookup.Lookup("UpdateItemEx_SpecificItemTypeGetFailed", itemType.Name);
                            Soap.SetErrorMessage(respDoc, FaultCodes.Aras_GeneralServerFault, message);
                            return;
                        }
                        if (Conversions.ToString(innDs["is_released"]).Equals("1", StringComparison.Ordinal))
                        {
                            if (!effDateIsDate)
                            {
                                // A released row cannot keep a null effective date, so it is set
                                // to the current UTC time.
                                effDateParamater.Value = DateTime.UtcNow;
                            }
                            else if (effDate < DateTime.UtcNow.Date)
                            {
                                throw InvalidEffectiveDateValueException.Create(_errorLookup,
                                    InvalidEffectiveDateValueException.FailureReason.LessThanToday, effDate,
                                    new FailedItemDetails(item), _sessionI18NProvider.GetSessionI18nContext());
                            }
                        }
                    }
                }
                else if (setIsReleased)
                {
					VerifyIsReleasedConditions(itemType, item, itemId, effDate, effDateIsDate);
                }
            }
        }

        /// <summary>
        /// Checks a new effective date for an item in a releasing state. Without a release date it
        /// must not be before today's UTC date; with a release date, a changed effective date must
        /// not be before it.
        /// </summary>
        private void VerifyIsReleasedConditions(ItemTypeInfo itemType, XmlElement item, string itemId, DateTime newEffectiveDateUtc, bool newEffectiveDateIsNotNull)        
        {
            var releaseAndEfectiveDate = _getItem.GetItemInfoFromDatabase(itemType,new[]{"release_date","effective_date"}, new ItemCriteria(_errorLookup,"id", itemId));

            // make ms == 0 because we don't need them and SQL Server also sets ms == 0
            var isReleaseDateNull = releaseAndEfectiveDate.IsNull("release_date");
            var oldEffectiveDate = Conversions.ToDate(releaseAndEfectiveDate["effective_date", null]);
            oldEffectiveDate = oldEffectiveDate.AddMilliseconds(0 - oldEffectiveDate.Millisecond);

            // is_released item that has EffectiveDate = null is violation.
            // Actually this condition can never be true and is checked just for info ...
            if (!newEffectiveDateIsNotNull)
            {
                throw new NotImplementedException("Item is in \"is_released\" state and new effective_date value is NULL");                    
            }
            // continue the check
            var triggerException = false;
            var failReason = InvalidEffectiveDateValueException.FailureReason.LessThanReleaseDate;

            if (isReleaseDateNull)
            {
                if (newEffectiveDateUtc < DateTime.UtcNow.Date)
                {
                    triggerException = true;
                    failReason = InvalidEffectiveDateValueException.FailureReason.LessThanToday;
                }
            }
            else
            {
                var releaseDate = Conversions.ToDate(releaseAndEfectiveDate["release_date"]);
                releaseDate = releaseDate.AddMilliseconds(0 - releaseDate.Millisecond);
                // An unchanged effective date passes even when earlier than the release date.
                // Example: release on day 10 and old effective date day 8; resending day 8 passes,
                // day 9 throws LessThanReleaseDate.
                if (newEffectiveDateUtc != oldEffectiveDate && newEffectiveDateUtc < releaseDate)
                {
                    triggerException = true;
                    failReason = InvalidEffectiveDateValueException.FailureReason.LessThanReleaseDate;
                }
            }

            if (triggerException)
            {
                throw InvalidEffectiveDateValueException.Create(_errorLookup,
                    failReason, newEffectiveDateUtc, new FailedItemDetails(item), _sessionI18NProvider.GetSessionI18nContext());
            }
        }

        /// <summary>
        /// Writes one Item element per id in list order, carrying only type and id, inside the SOAP
        /// body created by MakeBordersImplementation.
        /// </summary>
        private static void UpdateItem_GenerateResult(ItemTypeInfo itemType, IList<string> idlist, XmlDocument responseDom)
        {
            if (responseDom == null)
            {
                responseDom = BaseXml.CreateNewXMLDocument();
            }

            var bordersElt = Soap.MakeBordersImplementation(responseDom);

            for (var i = 0; i < idlist.Count; i++)
            {
                var curItemElt = responseDom.CreateElement("Item");
                bordersElt.AppendChild(curItemElt);
                curItemElt.SetAttribute("type", itemType.Name);
                curItemElt.SetAttribute("id", idlist[i]);
            }
        }

        /// <summary>
        /// For Property items only, reads the stored data_type, name and owning table, then
        /// compares the stored type with the requested one to set secured-string flags. Leaving md5
        /// for another known type asks for protection removal; entering md5 asks for protection to
        /// be added. Example: stored md5 and request string gives removal; a request without
        /// data_type gives undefined and no flag. The owning table name is held in
        /// propertyDataType.
        /// </summary>
        private void GetSecuredStringPermission(
            ItemTypeInfo itemType, XmlNode item, string propertyId, ref UpdateItemInstructions.SecuredStringData securedStringParams)
        {
            if (!string.Equals(itemType.Name, "Property", StringComparison.Ordinal))
            {
                return;
            }

            var database = _db.InnDatabase;

            var queryP = string.Format(@"SELECT pt.data_type     data_type, 
pt.data_source   data_source, 
pt.name          name, 
it.instance_data tableName 
FROM   {0} pt, 
{1} it 
WHERE  pt.id = @id 
AND it.id = pt.source_id ", database.GetTableName("PROPERTY"), database.GetTableName("ITEMTYPE"));

            var ibQueryP = new InnovatorDBCommandParameterCollection();
            ibQueryP.Add("@id", InnovatorDataType.item_, propertyId);

            var innDSqp = database.ExecuteSelectCommand(queryP, ibQueryP);

            var oldDataType = DataTypesConverter.StringToInnDataTypes(innDSqp.GetValue<string>("data_type") ?? string.Empty);

            var propertyDataType = innDSqp.GetValue<string>("tableName");

            var newDataType = DataTypesConverter.StringToInnDataTypes(item.GetNodeElement("data_type"));

            securedStringParams.ParentItemTypeTableName = propertyDataType;
            var propertyName = item.GetNodeElement("name");
            // A request without a name falls back to the stored property name.
            securedStringParams.PropertyName = string.IsNullOrEmpty(propertyName) ? innDSqp.GetValue<string>("name") : propertyName;

            if (oldDataType == InnovatorDataType.md5_ && newDataType != InnovatorDataType.undefined &&
                newDataType != InnovatorDataType.md5_)
            {
                securedStringParams.NeedToRemoveSecuredStringColumnProtection = true;
            }
            else if (newDataType == InnovatorDataType.md5_ && oldDataType != InnovatorDataType.md5_)
            {
                securedStringParams.NeedToAddSecuredStringColumnProtection = true;
            }
        }

        /// <summary>
        /// When an old value is given and the table has a foreign key on related_id, that key is
        /// dropped and recreated under the same name against the instance table of the item type
        /// whose id is oldPropertyValue.
        /// </summary>
        private void AlterConstraintIfRequired(string oldPropertyValue, string oldTableName)
        {
            if (!string.IsNullOrEmpty(oldPropertyValue))
            {
                var database = _db.InnDatabase;
                var fkName = database.GetExistentFKName(oldTableName, "related_id");
                var ittablename = database.GetTableName("ITEMTYPE");
                if (!string.IsNullOrEmpty(fkName))
                {
                    // obtain IT's instance table name
                    var queryI2 = " SELECT instance_data "
                                  + " FROM " + ittablename
                                  + " WHERE id = @id";

                    var ibQueryI2 = new InnovatorDBCommandParameterCollection();
                    ibQueryI2.Add("@id", InnovatorDataType.item_, oldPropertyValue);
                    var innDsI2 = database.ExecuteSelectCommand(queryI2, ibQueryI2);
                    var relType = database.GetTableName(innDsI2.GetValue<string>("instance_data"));

                    queryI2 =
                        "ALTER TABLE " + database.GetTableName(oldTableName) + " DROP CONSTRAINT " + fkName;
                    var str = " ALTER TABLE " + database.GetTableName(oldTableName) + " ADD CONSTRAINT " + fkName +
                              " FOREIGN KEY (related_id) REFERENCES " + relType + "(id)";
                    database.ExecuteDDL(queryI2, ref str);
                }
            }
        }

        /// <summary>
        /// Returns the instance table name of an ItemType by id, throwing ItemNotFoundException
        /// when no row exists.
        /// </summary>
        private string GetInstanceData(string itemTypeId)
        {
            var database = _db.InnDatabase;
            var ittablename = _db.InnDatabase.GetTableName("ITEMTYPE");

            var queryI2 = " SELECT instance_data " + " FROM " + ittablename + " WHERE id = @id";

            var ibQueryI2 = new InnovatorDBCommandParameterCollection();
            ibQueryI2.Add("@id", InnovatorDataType.item_, itemTypeId);
            var innDsI2 = database.ExecuteSelectCommand(queryI2, ibQueryI2);
            if (innDsI2.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails("ItemType", CriteriaType.Id, itemTypeId));
            }
            return innDsI2.GetValue<string>("instance_data");
        }

        /// <summary>
        /// Applies a RelationshipType change to the schema. It reads the stored ends and
        /// relationship item type, resolves the new ends from the request and writes them back into
        /// it. A changed end is checked for rows the new table cannot satisfy, its foreign key is
        /// moved, and data sources and the RelationshipType row are updated; a changed name renames
        /// the relationship table and rebuilds secured functions. The ItemType cache entry is
        /// cleared when anything changed.
        /// </summary>
        private void BeforeRelationshipTypeUpdate(XmlElement item, string itemId)
        {
            var respDom = BaseXml.CreateNewXMLDocument();

            var ittablename = _db.InnDatabase.GetTableName("ITEMTYPE");
            var rttablename = _db.InnDatabase.GetTableName("RELATIONSHIPTYPE");

            var database = _db.InnDatabase;
            var query = " SELECT it.name name, it.instance_data instance_data, it.id itID, " +
                        "       rt.source_id source_id, rt.related_id related_id " + " FROM " + ittablename + " it, " +
                        rttablename + " rt" + "  WHERE rt.id=@id AND it.id=rt.relationship_id";

            var ibQuery = new InnovatorDBCommandParameterCollection();
            ibQuery.Add("@id", InnovatorDataType.item_, itemId);
            var innDs = database.ExecuteSelectCommand(query, ibQuery);

            var relType = innDs.GetValue<string>("name");
            // table that holds relationships
            var relTableId = innDs.GetValue<string>("instance_data");
            var relTableItemId = innDs.GetValue<string>("itID");
            // old source_id (ID of an ItemType of which this IT is a data source)
            var oldSource = innDs.GetValue<string>("source_id") ?? string.Empty;
            // old related_id (ID of data source)
            var oldRelated = innDs.GetValue<string>("related_id") ?? string.Empty;

            // is_null gives an empty source; otherwise the resolved id is used, and a null
            // resolution keeps the stored source.
            var newSource = item.IsItemPropertyNull("source_id")
                ? string.Empty
                : _getItem.GetRelId(item, "source_id") ?? oldSource;

            // Writes the resolved value back into the request, so the row update built later reads
            // it.
            item.SetItemProperty("source_id", newSource);

            var nrelated = item.IsItemPropertyNull("related_id")
                ? string.Empty
                : _getItem.GetRelId(item, "related_id") ?? oldRelated;

            item.SetItemProperty("related_id", nrelated);

            var needAlter = false;
            // first check source_id
            if (!string.Equals(newSource, oldSource, StringComparison.Ordinal))
            {
                // The existing key is moved first, through AlterConstraintIfRequired, before the
                // new source is checked.
                AlterConstraintIfRequired(oldSource, relTableId);
                // before changing source_id, we need to drop the existing FK constraint,
                // but only if the new source_id is not empty
                if (!string.IsNullOrEmpty(newSource))
                {
                    var newDataSource = GetInstanceData(newSource);
                    // in new data source table, we need to create foreign key based on ID column
                    query = " SELECT COUNT(*) " + " FROM (SELECT s.id FROM " + database.GetTableName(relTableId) +
                            " f " + " LEFT OUTER JOIN " + database.GetTableName(newDataSource) +
                            " s ON f.source_id = s.id) o " + " WHERE id IS NULL ";

                    // Counts relationship rows whose source_id has no matching id in the new
                    // source table. Example: two rows pointing to items absent from the new table
                    // give 2, and the update fails with a fault.
                    innDs = database.ExecuteSelectCommand(query);
                    if (Conversions.ToInteger(innDs[0]) > 0)
                    {
                        var message = _errorLookup.Lookup("BeforeRelationshipTypeUpdate_OldDataSourceUsed", relType);
                        Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message,
                            "UpdateItem: BeforeRelationshipTypeUpdate: There are items of type " + relType +
                            " which use old source_id data_source");
                        throw new InnovatorServerException(respDom);
                    }
                    _db.InnDatabase.AddForeignKeyConstraint(relTableId, newDataSource, "source_id");
                }

                // update all properties with DataSource=relTableItemId
                // since at define time, relTableItemId may not know its instance data yet.
                // we need to find all the properties with DataType='item', DataSource=relTableItemId, SourceId=newSource
                // and update the datasource value to newDataSource.
                UpdateDataSourceForProperty(relTableItemId, "source_id", newSource, true);

                // An empty new source is stored as null rather than as an empty string.
                query = " UPDATE " + rttablename + " SET source_id=@source_id " + " WHERE id=@id";
                ibQuery.Clear();
                ibQuery.Add("@id", InnovatorDataType.item_, itemId);
                if (string.IsNullOrEmpty(newSource))
                {
                    ibQuery.Add("@source_id", InnovatorDataType.item_, null);
                }
                else
                {
                    ibQuery.Add("@source_id", InnovatorDataType.item_, newSource);
                }

                database.ExecuteSQL(query, ibQuery);

                // Going from no source to a source deletes the hidden source_type property when a
                // get finds it; going from a source to none adds it when the get returns a fault,
                // meaning none was found. Its data source is the id of the ItemType item type held
                // in javaCoreServicesId.
                if (string.IsNullOrEmpty(oldSource))
                {
                    // determine clearing dataSource query
                    var queryStr =
                        "<Item type='Property' action='get' select='name' >" + "  <source_id>" + relTableItemId +
                        "</source_id>" + "  <name>source_type</name></Item>";
                    var propsQ = BaseXml.CreateNewXMLDocument();
                    var propsR = BaseXml.CreateNewXMLDocument();
                    propsQ.LoadXml(queryStr);
                    _getItem.GetItem(propsQ, propsR);
                    if (!Soap.HasAnyFault(propsR))
                    {
                        // we need to clear source_type property from database

                        var deleteForSource =
                            "<Item type=\"Property\" action=\"delete\" where=\"Property.name='source_type' AND Property.source_id='" +
                            relTableItemId + "'\" doGetItem=\"0\"/>";
                        var delPropDomQ = BaseXml.CreateNewXMLDocument();
                        delPropDomQ.LoadXml(deleteForSource);

                        _deleteItem.DeleteItem(delPropDomQ, respDom);

                        if (Soap.HasAnyFault(respDom))
                        {
                            throw new InnovatorServerException(respDom);
                        }
                    }
                }
                else if (string.IsNullOrEmpty(newSource))
                {
                    // determine necessity to add 'source_type' property query
                    var queryStr =
                        "<Item type='Property' action='get' select='name' >" + "  <source_id>" + relTableItemId +
                        "</source_id>" + "  <name>source_type</name></Item>";
                    var propsQ = BaseXml.CreateNewXMLDocument();
                    var propsR = BaseXml.CreateNewXMLDocument();
                    propsQ.LoadXml(queryStr);
                    _getItem.GetItem(propsQ, propsR);

                    if (Soap.HasAnyFault(propsR))
                    {
                        // we need to add source_type property to database

                        var javaCoreServicesIdResult = _cacheItemType.GetItemType(CriteriaType.Name, "ItemType");

                        var javaCoreServicesId = javaCoreServicesIdResult.Id;

                        var queryStr2 =
                            "<Item type='Property' action='add' doGetItem='0'>" + "<is_hidden>1</is_hidden>"
                            + "<is_hidden2>1</is_hidden2>" + "<name>source_type</name>" + "<data_type>item</data_type>" + "<data_source>" +
                            javaCoreServicesId + "</data_source>" + "<source_id>" + relTableItemId + "</source_id>" +
                            "</Item>";
                        var propsQ2 = BaseXml.CreateNewXMLDocument();
                        propsQ2.LoadXml(queryStr2);
                        _addItem.AddItem(propsQ2, respDom);
                        if (Soap.HasAnyFault(respDom))
                        {
                            throw new InnovatorServerException(respDom);
                        }
                    }
                }

                needAlter = true;
            }

            // now check related_id 
            if (!string.Equals(nrelated, oldRelated, StringComparison.Ordinal))
            {
                AlterConstraintIfRequired(oldRelated, relTableId);

                // before changing related_id, we need to drop the existing FK constraint,
                // but only if the new related_id is not empty
                if (!string.IsNullOrEmpty(nrelated))
                {
                    var newDataSource = GetInstanceData(nrelated);

                    // in new data source table, we need to create foreign key based on ID column
                    query = " SELECT COUNT(*) " + " FROM (SELECT s.id FROM " + database.GetTableName(relTableId) + " f " +
                            " LEFT OUTER JOIN " + database.GetTableName(newDataSource) +
                            " s ON f.related_id = s.id " + " WHERE f.related_id IS NOT NULL) o " + " WHERE id IS NULL ";

                    // Unlike the source check, rows with a null related_id are excluded, so
                    // relationships without a related item never block the change.
                    innDs = database.ExecuteSelectCommand(query);
                    if (Conversions.ToInteger(innDs[0]) > 0)
                    {
                        var message = _errorLookup.Lookup("BeforeRelationshipTypeUpdate_OldRelDataSourceUsed", relType);
                        Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message,
                            "UpdateItem: BeforeRelationshipTypeUpdate: There are items of type " + relType +
                            " which use old related_id data_source");
                        throw new InnovatorServerException(respDom);
                    }
                    _db.InnDatabase.AddForeignKeyConstraint(relTableId, newDataSource, "related_id");
                }

                UpdateDataSourceForProperty(relTableItemId, "related_id", nrelated, true);

                query = " UPDATE " + rttablename + " SET related_id = @related_id " + " WHERE id = @id";
                ibQuery.Clear();
                ibQuery.Add("@id", InnovatorDataType.item_, itemId);
                if (string.IsNullOrEmpty(nrelated))
                {
                    ibQuery.Add("@related_id", InnovatorDataType.item_, null);
                }
                else
                {
                    ibQuery.Add("@related_id", InnovatorDataType.item_, nrelated);
                }
                database.ExecuteSQL(query, ibQuery);

                needAlter = true;
            }

            // An absent name keeps the stored name, so only an explicit different name renames the
            // table.
            var nrelType = item.GetNodeElement("name") ?? relType;

            // if name is changed, we need to rename the table as well
            if (!string.Equals(nrelType, relType, StringComparison.Ordinal))
            {
                // The table is renamed and the old secured and token functions dropped before the
                // ItemType row gets the new name and table.
                var relTypeTableName = _db.GenerateTableName(nrelType);

                database.RenameTable(relTableId, relTypeTableName);

                var itemtypePermId = _permissions.ItemTypePermissionFactory.GetPermissionById(relTableItemId);
                _permissions.ItemTypePermissionController.DropSecuredFunction(itemtypePermId.InstanceData, false);
                _tokenProtectedFunctions.DropTokenProtectedFunction(itemtypePermId.InstanceData);

                query = " UPDATE " + ittablename + " SET [instance_data]=@instance_data, [name]=@name" + " WHERE [id]=@id";
                ibQuery.Clear();
                ibQuery.Add("@instance_data", InnovatorDataType.string_, relTypeTableName);
                ibQuery.Add("@name", InnovatorDataType.string_, nrelType);
                ibQuery.Add("@id", InnovatorDataType.item_, relTableItemId);
                database.ExecuteSQL(query, ibQuery);

                needAlter = true;
            }

            if (needAlter)
            {
                // clear cache, e.g., ItemType item changed, so Innovator clear all cached aml queries for such ItemType
                _cache.ClearCachedItemById("ItemType", relTableItemId);
            }

            // Secured and token functions for the renamed table are created only after the
            // ItemType row and the cache are updated, so they are built from the new name.
            if (!string.Equals(nrelType, relType, StringComparison.Ordinal))
            {
                var itemtypePermId = _permissions.ItemTypePermissionFactory.GetPermissionById(relTableItemId);
                _permissions.ItemTypePermissionController.CreateSecuredFunction(itemtypePermId);
                _tokenProtectedFunctions.CreateTokenProtectedFunction(itemtypePermId);
            }
            
        }

        /// <summary>
        /// Points the data_source of a named property of an item type to a new value, null when
        /// empty, after the validator's check. Direct mode runs an UPDATE on the property table;
        /// otherwise an edit request is built with a where clause in which single quotes are
        /// doubled (a'b becomes 'a''b'), and a fault in its response is thrown.
        /// </summary>
        public void UpdateDataSourceForProperty(string sourceId, string propertyName, string newValue, bool directlyInDB)
        {
            _propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(newValue, sourceId);
            
            if (directlyInDB)
            {
                var database = _db.InnDatabase;
                var propertyUpdate = " UPDATE " + database.GetTableName("PROPERTY") + " SET data_source = @data_source "
                                  + " WHERE source_id = @id AND name = @prop_name";
                var ibQuery = new InnovatorDBCommandParameterCollection
                {
                    { "@id", InnovatorDataType.item_, sourceId },
                    { "@prop_name", InnovatorDataType.string_, propertyName }
                };
                if (string.IsNullOrEmpty(newValue))
                {
                    ibQuery.Add("@data_source", InnovatorDataType.item_, null);
                }
                else
                {
                    ibQuery.Add("@data_source", InnovatorDataType.item_, newValue);
                }

                database.ExecuteSQL(propertyUpdate, ibQuery);
            }
            else
            {
                var propertyDom = BaseXml.CreateNewXMLDocument();
                propertyDom.LoadXml("<Item />");
                var propertyElem = propertyDom.DocumentElement;
                propertyElem.SetAttribute("type", "Property");
                propertyElem.SetAttribute("where", "[NAME]='" + (propertyName ?? string.Empty).Replace("'", "''") + "' and [SOURCE_ID]='" + (sourceId ?? string.Empty).Replace("'", "''") + "'");
                propertyElem.SetAttribute("doGetItem", "0");
                if (string.IsNullOrEmpty(newValue))
                {
                    propertyElem.SetItemPropertyNull("data_source", true);
                }
                else
                {
                    propertyElem.SetItemProperty("data_source", newValue);
                }
                var propertyDummyDom = BaseXml.CreateNewXMLDocument();

                _editItem.EditItem(propertyDom, propertyDummyDom);
                if (Soap.HasAnyFault(propertyDummyDom))
                {
                    throw new InnovatorServerException(propertyDummyDom);
                }
            }
        }

        /// <summary>
        /// Either changes the unique constraint at once or, when postponed, only flags the
        /// instructions so a later rebuild takes care of it.
        /// </summary>
        private void HandleUniqueConstraintChange(UpdateItemInstructions instructions, bool doAdd, string ItemTypeID, string tableName, string propID, string columnName)
        {
            // This if block represents actions that should be accomplished only in case of editing from the Import Utility or adding by the administrator.
            if (instructions.PostponeUniqueConstraintModification)
            {
                instructions.RebuildUniqueConstraint = true;
            }
            else
            {
                if (doAdd)
                {
                    _db.AddToUniqueConstraint(ItemTypeID, tableName, propID, columnName);
                }
                else
                {
                    _db.RemoveFromUniqueConstraint(ItemTypeID, tableName, propID);
                }
            }
        }

        // This method is also called in Import Utility along with UpdateItem during import.
        private void BeforePropertyUpdate(ItemTypeInfo itemType, XmlElement item, string id, UpdateItemInstructions instructions)
        {
            // Runs before a Property row is written and changes the schema of the owning table to
            // match. It sets secured-string flags, reads the stored property, realigns
            // relationship keys for source_id and related_id, merges the request into new property
            // info and validates it. It then takes one path: becoming a real column, becoming
            // federated or foreign, ending as ml_string, or a plain column change. Database errors
            // pass through the exception normalizer.
            GetSecuredStringPermission(itemType, item, id, ref instructions.SecuredStringParams);

            // Protection is removed before the type change; adding protection waits until
            // AfterPropertyUpdate, after the row is written.
            if (instructions.SecuredStringParams.NeedToRemoveSecuredStringColumnProtection)
            {
                _db.InnDatabase.RemoveSecuredStringColumnProtection(instructions.SecuredStringParams.ParentItemTypeTableName, instructions.SecuredStringParams.PropertyName, _tokenProtectedFunctions.FunctionProtectionToken);
            }

            var respDom = BaseXml.CreateNewXMLDocument();
            var database = _db.InnDatabase;
            // Property info read from the database before this update; it is the baseline for
            // every comparison below.
            var oldPropertyInfo = PropertyInfoCreator.Create(
                database, 
                id,
                false,
                _sessionI18NProvider.GetSessionI18nContext(), 
                _db.IsFederatedPropertyExists, 
                _db.IsDiscoverablePropertyExists, 
                _db.ItemBehaviorXPropertyExists, 
                _db.IsSortDirectionPropertyExists);
            var sourceIdResult = _cacheItemType.GetItemType(CriteriaType.Id, oldPropertyInfo.SourceId);
            var sourceItemTypeName = sourceIdResult.Name;
            var instItemTypeId = sourceIdResult.Id;
            var schemaName = database.GetDefaultSchemaName();
            var tableName = sourceIdResult.InstanceData;

            var oldPropName = oldPropertyInfo.Name;

            var oldVals = BaseXml.CreateNewXMLDocument();

            // For a relationship type's source_id or related_id property, a data_source change is
            // forwarded as a synthetic RelationshipType update so its foreign keys follow.
            if (string.Equals(oldPropertyInfo.Name, "source_id", StringComparison.Ordinal) ||
                string.Equals(oldPropertyInfo.Name, "related_id", StringComparison.Ordinal))
            {
                if (sourceIdResult.IsRelationship)
                {
                    var query = " SELECT [id], [source_id], [related_id] "
                                + " FROM " + database.GetTableName("RELATIONSHIPTYPE") + " WHERE [relationship_id]=@id";

                    var ibQuery = new InnovatorDBCommandParameterCollection();
                    ibQuery.Clear();
                    ibQuery.Add("@id", InnovatorDataType.item_, instItemTypeId);
                    var innDs = database.ExecuteSelectCommand(query, ibQuery);
                    var relTypeId = innDs.GetValue<string>("id");
                    var oldSource = innDs.GetValue<string>("source_id") ?? string.Empty;
                    var oldRelated = innDs.GetValue<string>("related_id") ?? string.Empty;
                    // The synthetic item carries the new value for the changed end and the stored
                    // value for the other end, so only that end differs. Example: related_id with
                    // data_source X gives <related_id>X</related_id> plus the stored source_id.
                    var queryStr = "<Item type='RelationshipType' id='" + relTypeId + "'>";

                    if (item.IsItemPropertyNull("data_source"))
                    {
                        // An explicit null data_source clears this end; a missing data_source node
                        // adds nothing for it.
                        queryStr += "<" + oldPropertyInfo.Name + " is_null='1' />";
                    }
                    else
                    {
                        var idOfDataSource = _getItem.GetRelId(item, "data_source");
                        if (idOfDataSource != null)
                        {
                            if (string.IsNullOrEmpty(idOfDataSource))
                            {
                                queryStr += "<" + oldPropertyInfo.Name + " is_null='1' />";
                            }
                            else
                            {
                                queryStr += "<" + oldPropertyInfo.Name + ">" + idOfDataSource + "</" +
                                            oldPropertyInfo.Name + ">";
                            }
                        }
                    }

                    if (string.Equals(oldPropertyInfo.Name, "source_id", StringComparison.Ordinal))
                    {
                        if (string.IsNullOrEmpty(oldRelated))
                        {
                            queryStr += "<related_id is_null='1' />";
                        }
                        else
                        {
                            queryStr += "<related_id>" + oldRelated + "</related_id>";
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(oldSource))
                        {
                            queryStr += "<source_id is_null='1' />";
                        }
                        else
                        {
                            queryStr += "<source_id>" + oldSource + "</source_id>";
                        }
                    }

                    queryStr += "</Item>";
                    oldVals.LoadXml(queryStr);
                    BeforeRelationshipTypeUpdate(oldVals.DocumentElement, relTypeId);
                }
            }
            // If stored length exists it means that new stored lenght property was specified
            // in this case before-update event handler will not recalculate it, 
            // thus we need to update it since there could be version mismatch between client's cache and server's actual version number.
            if (item.ItemPropertyExists("stored_length"))
            {
                var dataType = oldPropertyInfo.DataType;
                if (item.ItemPropertyExists("data_type"))
                {
                    dataType = DataTypesConverter.StringToInnDataTypes(item.GetNodeElement("data_type"));
                }

                item.SetPropertyStoredLengthIfNeed(dataType, item.GetNodeElement("stored_length"));
            }
            // Property changes can cause the change in MD5 as well, and since they are already applied it is safe to relay on the data in DB
            var newPropertyInfo = PropertyInfoCreator.Create(item, _cacheItemType, _cacheProperties, _getItem, oldPropertyInfo);

            // Some property names must stay discoverable; the update fails if the merged info
            // turns that off.
            if (Constants.AlwaysDiscoverableProperties.Contains(newPropertyInfo.Name) && !newPropertyInfo.IsDiscoverable)
            {
                var errorMessage = _errorLookup.Lookup("BeforePropertyUpdate_PropMustBeDiscoverable", newPropertyInfo.Name);              
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, errorMessage);
            }

            if (Soap.HasAnyFault(respDom))
            {
                throw new InnovatorServerException(respDom);
            }

            // Name validity is checked only on rename, so existing names are not revalidated.
            if (!string.Equals(newPropertyInfo.Name, oldPropertyInfo.Name, StringComparison.Ordinal) 
                && !_propertyValidator.IsPropertyNameValid(newPropertyInfo.Name))
            {
                var message = _errorLookup.Lookup("BeforePropertyUpdate_PropNameInvalid", newPropertyInfo.Name);
                Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message,
                    "Property Name \"" + newPropertyInfo.Name + "\" is not valid");
                throw new InnovatorServerException(respDom);
            }

            try
            {
                // do ml here
                var transArr = _i18NHelper.GetTranslationsList4Property(newPropertyInfo.Name, instItemTypeId, false);
                // Translation columns for the new name, with defaults filled from the request's
                // default_value translations.
                beforePropertyUpdate_populateByDefaultValues(transArr, item, null);

                // Becoming a real column: for ml_string, one nullable string column per language
                // with its collation and default; otherwise a single column with nullability,
                // default, precision, scale, index and unique key.
                if (oldPropertyInfo.IsFederated || oldPropertyInfo.DataType == InnovatorDataType.foreign_)
                {
                    if (!newPropertyInfo.IsFederated && newPropertyInfo.DataType != InnovatorDataType.foreign_)
                    {
                        // drop property constraint
                        if (newPropertyInfo.DataType == InnovatorDataType.ml_string_)
                        {
                            foreach (var curTrans in transArr)
                            {
                                var newColumn = new InnovatorDBColumn(curTrans.Name, InnovatorDataType.string_);
                                if (!string.IsNullOrEmpty(curTrans.DefaultValue))
                                {
                                    newColumn.DefaultValue = curTrans.DefaultValue;
                                }

                                newColumn.Collation = curTrans.LangCollation;
                                newColumn.StoredLength = newPropertyInfo.StoredLength;
                                newColumn.Nullable = true;
                                database.AddColumn(tableName, newColumn);
                            }
                        }
                        else
                        {
                            var newColumn = new InnovatorDBColumn(newPropertyInfo.Name, newPropertyInfo.DataType);
                            newColumn.Nullable = !newPropertyInfo.IsRequired;
                            newColumn.DefaultValue = newPropertyInfo.DefaultValue;
                            newColumn.Precision = newPropertyInfo.Prec;
                            newColumn.Scale = newPropertyInfo.Scale;
                            newColumn.StoredLength = newPropertyInfo.StoredLength;
                            database.AddColumn(tableName, newColumn);

                            if (newPropertyInfo.IsIndexed)
                            {
                                database.AddIndex(tableName, newPropertyInfo.Name);
                            }

                            if (newPropertyInfo.IsKeyed)
                            {
                                _db.AddToUniqueConstraint(instItemTypeId, tableName, id, newPropertyInfo.Name);
                            }
                        }
                    }
                }
                else if (newPropertyInfo.IsFederated || newPropertyInfo.DataType == InnovatorDataType.foreign_)
                {
                    // Becoming federated or foreign: a federated system property is refused, then
                    // the old column or every translation column is dropped together with its
                    // constraints, index and unique-key membership.
                    if (newPropertyInfo.IsFederated && Constants.SystemProperties.IsMatch(newPropertyInfo.Name))
                    {
                        ThrowAnExceptionWithMessageSystemPropsCantBeModified(newPropertyInfo.Name, respDom);
                    }
                    if (oldPropertyInfo.DataType == InnovatorDataType.ml_string_)
                    {
                        foreach (var curTrans in transArr)
                        {
                            var columnName = curTrans.Name;
                            database.DropColumnConstraints(tableName, columnName);
                            database.DropColumn(tableName, columnName);
                        }
                    }
                    else
                    {
                        var columnName = oldPropertyInfo.Name;

                        database.DropColumnConstraints(tableName, columnName);

                        if (oldPropertyInfo.IsIndexed)
                        {
                            database.RemoveIndex(tableName, oldPropertyInfo.Name);
                        }

                        if (oldPropertyInfo.IsKeyed)
                        {
                            _db.RemoveFromUniqueConstraint(instItemTypeId, tableName, id);
                        }

                        database.DropColumn(tableName, oldPropertyInfo.Name);
                    }
                }
                else
                {
                    // Ending as ml_string: translations are built for the new and old names,
                    // defaults carried over from an old ml property, and constraints dropped
                    // before columns are added, renamed or altered.
                    if (newPropertyInfo.DataType == InnovatorDataType.ml_string_)
                    {
                        //case when ML was changed to ML
                        var translations = _i18NHelper.GetTranslationsList4Property(newPropertyInfo.Name, instItemTypeId, false);
                        beforePropertyUpdate_populateByDefaultValues(translations, item, oldPropertyInfo.DataType == InnovatorDataType.ml_string_ ? oldPropertyInfo.Name : string.Empty);
                        var oldTranslations = _i18NHelper.GetTranslationsList4Property(oldPropertyInfo.Name, instItemTypeId, oldPropertyInfo.DataType == InnovatorDataType.ml_string_);

                        //cleanup existing constraints ASAP
                        if (oldPropertyInfo.DataType != newPropertyInfo.DataType)
                        {
                            // drop the old property's metadata
                            if (oldPropertyInfo.IsIndexed)
                            {
                                database.RemoveIndex(tableName, oldPropertyInfo.Name);
                            }

                            if (oldPropertyInfo.IsKeyed)
                            {
                                _db.RemoveFromUniqueConstraint(instItemTypeId, tableName, id);
                            }
                            database.DropColumnConstraints(tableName, oldPropertyInfo.Name);
                        }
                        else if (oldPropertyInfo.DataType == InnovatorDataType.ml_string_)
                        {
                            for (var i = 0; i < oldTranslations.Count; i++)
                            {
                                database.DropColumnConstraints(tableName, oldTranslations[i].Name);
                            }
                        }

                        // Translation columns missing for the old name are added, so the rename
                        // below has a column for every language.
                        foreach (var oldTrans in oldTranslations)
                        {
                            if (!database.TableColumnExists(tableName, oldTrans.Name))
                            {
                                var newColumn = new InnovatorDBColumn(oldTrans.Name, oldTrans.DataType);
                                newColumn.Nullable = true;
                                newColumn.StoredLength = newPropertyInfo.StoredLength;
                                newColumn.Collation = oldTrans.LangCollation;
                                database.AddColumn(tableName, newColumn);
                            }
                        }

                        // we can only rename column inside ML-attribute all other operations are useless now
                        if (!string.Equals(newPropertyInfo.Name, oldPropertyInfo.Name, StringComparison.Ordinal))
                        {
                            // System properties cannot be renamed; each old translation column is
                            // renamed to the new one with the same language id.
                            if (Constants.SystemProperties.IsMatch(oldPropertyInfo.Name))
                            {
                                Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault,
                                    _errorLookup.Lookup("BeforePropertyUpdate_SystemPropsCantBeModified", oldPropertyInfo.Name));
                                throw new InnovatorServerException(respDom);
                            }

                            foreach (var newTrans in translations)
                            {
                                foreach (var oldTrans in oldTranslations)
                                {
                                    if (string.Equals(oldTrans.LangId, newTrans.LangId, StringComparison.Ordinal))
                                    {
                                        database.RenameColumn(tableName, oldTrans.Name, newTrans.Name);
                                    }
                                }
                            }
                        }

                        // Columns are recreated when stored length, data type or name changes, or
                        // when the old property was required. Example: stored length 64 changed to
                        // 128 gives true.
                        var needReCreateColumn = !(newPropertyInfo.StoredLength == oldPropertyInfo.StoredLength) || 
                                                  oldPropertyInfo.DataType != newPropertyInfo.DataType ||
                                                  oldPropertyInfo.IsRequired || 
                                                  !string.Equals(newPropertyInfo.Name, oldPropertyInfo.Name, StringComparison.Ordinal);
                        // Becomes true once a language present in both lists has a non-empty
                        // default in the list built for the new name; the breaks stop at the first
                        // match.
                        var wasDefaultValueChanged = false;
                        foreach (var oldTrans in translations)
                        {
                            foreach (var newTrans in oldTranslations)
                            {
                                if (string.Equals(newTrans.LangId, oldTrans.LangId, StringComparison.Ordinal) && !string.IsNullOrEmpty(oldTrans.DefaultValue))
                                {
                                    wasDefaultValueChanged = true;
                                    break;
                                }
                            }

                            if (wasDefaultValueChanged)
                            {
                                break;
                            }
                        }

                        if (needReCreateColumn || wasDefaultValueChanged)
                        {
                            // For each matching language the column is altered to a nullable
                            // string with the new length and collation when recreation is needed
                            // or its defaults differ, and a non-empty default is added back as a
                            // constraint.
                            foreach (var oldTrans in translations)
                            {
                                foreach (var newTrans in oldTranslations)
                                {
                                    if (!string.Equals(newTrans.LangId, oldTrans.LangId, StringComparison.Ordinal) ||
                                        !(needReCreateColumn || !string.Equals(newTrans.DefaultValue, oldTrans.DefaultValue, StringComparison.Ordinal)))
                                    {
                                        continue;
                                    }

                                    var newColumn = new InnovatorDBColumn(oldTrans.Name, InnovatorDataType.string_);
                                    newColumn.Nullable = true;
                                    newColumn.StoredLength = newPropertyInfo.StoredLength;
                                    newColumn.Collation = oldTrans.LangCollation;
                                    database.AlterTableColumn(schemaName, tableName, newColumn, _tokenProtectedFunctions.FunctionProtectionToken);

                                    var newDefaultValue = oldTrans.DefaultValue;

                                    if (!string.IsNullOrEmpty(newDefaultValue))
                                    {
                                        newDefaultValue = database.sqlCast(newDefaultValue, InnovatorDataType.string_);
                                        database.AddColumnConstraints(tableName, newColumn.Name, newDefaultValue);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Leaving ml_string: translation columns of non-default languages are
                        // dropped, while the default language column stays.
                        if (oldPropertyInfo.DataType == InnovatorDataType.ml_string_)
                        {
                            var queryTrans = _i18NHelper.GetTranslationsList4Property(oldPropertyInfo.Name, instItemTypeId);

                            foreach (var trans in queryTrans)
                            {
                                var columnName = trans.Name;
                                if (!trans.LangIsDefault)
                                {
                                    database.DropColumnConstraints(tableName, columnName);
                                    database.DropColumn(tableName, columnName);
                                }
                            }
                        }

                        if (!string.Equals(newPropertyInfo.Name, oldPropertyInfo.Name, StringComparison.Ordinal))
                        {
                            if (Constants.SystemProperties.IsMatch(oldPropertyInfo.Name))
                            {
                                var message = _errorLookup.Lookup("BeforePropertyUpdate_SystemPropsCantBeModified", oldPropertyInfo.Name);
                                Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message);
                                throw new InnovatorServerException(respDom);
                            }

                            // oldPropName follows the rename, so every later column reference in
                            // this branch uses the new name.
                            database.RenameColumn(tableName, oldPropertyInfo.Name, newPropertyInfo.Name);
                            oldPropName = newPropertyInfo.Name;
                        }

                        // A data-source check is needed when the property becomes item-typed or
                        // its non-empty data source changes.
                        var needAlter = newPropertyInfo.DataType == InnovatorDataType.item_ && oldPropertyInfo.DataType != InnovatorDataType.item_;
                        if (!needAlter && newPropertyInfo.DataType == InnovatorDataType.item_)
                        {
                            needAlter = !string.IsNullOrEmpty(newPropertyInfo.DataSource)
                                        && !string.Equals(oldPropertyInfo.DataSource, newPropertyInfo.DataSource, StringComparison.Ordinal);
                        }

						// case when data source of an item property (other than related_id / source_id) was changed
						if (needAlter
								&& !(
										string.Equals(oldPropertyInfo.Name, "related_id", StringComparison.Ordinal) 
										|| string.Equals(oldPropertyInfo.Name, "source_id", StringComparison.Ordinal)
									) )
						{
							// Any non-null value not found among the ids of the new data source
							// table blocks the change. Example: a column holding an id from
							// another item type's table yields a row, and the update fails with a
							// fault.
							var dataSrcItemTypeInstData = _cacheItemType.GetItemType(CriteriaType.Id, newPropertyInfo.DataSource).InstanceData;
							// case in which data_source ids become invalid, because they don't belong to the newly set data source item type
							var queryStr = $"\r\n" +
							               $"\t\t\tSELECT\t\t1\r\n" +
							               $"\t\t\tFROM\t\t{database.GetTableName(tableName)}\r\n" +
							               $"\t\t\tWHERE\t\t{database.QuoteName(oldPropName)} IS NOT NULL\r\n" +
							               $"\t\tAND\t\t{database.QuoteName(oldPropName)} NOT IN (\r\n" +
							               $"\t\t\t\tSELECT\t\t[ID]\r\n" +
							               $"\t\t\t\tFROM\t\t{database.GetTableName(dataSrcItemTypeInstData)}\r\n" +
							               $"\t\t\t)";

							var queryInnDS = database.ExecuteSelectCommand(queryStr);

							if (queryInnDS.RowsNumber != 0)
							{
								var message = _errorLookup.Lookup("BeforePropertyUpdate_OldDataSourceUsed", sourceItemTypeName, oldPropertyInfo.Name);
								Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message);
								throw new InnovatorServerException(respDom);
							}
						}


                        var oldColumn = new InnovatorDBColumn(oldPropName, oldPropertyInfo.DataType)
                                        {
                                            DefaultValue = oldPropertyInfo.DefaultValue,
                                            Nullable = !oldPropertyInfo.IsRequired,
                                            Precision = oldPropertyInfo.Prec,
                                            Scale = oldPropertyInfo.Scale,
                                            StoredLength = oldPropertyInfo.StoredLength
                                        };

                        // Old and new definitions are compared as generated SQL text; only a
                        // difference triggers the drop-and-alter path, otherwise just index and
                        // unique-key changes apply.
                        var oldSqlDefinition = database.GetColumnDefinition(oldColumn, ActionOnDbTableColumn.Add);

                        var newColumn = new InnovatorDBColumn(oldPropName, newPropertyInfo.DataType)
                                        {
                                            DefaultValue = newPropertyInfo.DefaultValue,
                                            Nullable = !newPropertyInfo.IsRequired,
                                            Precision = newPropertyInfo.Prec,
                                            Scale = newPropertyInfo.Scale,
                                            StoredLength = newPropertyInfo.StoredLength
                                        };
						
						if (!string.Equals(database.GetColumnDefinition(newColumn, ActionOnDbTableColumn.Add), oldSqlDefinition, StringComparison.Ordinal))
                        {
                            // can column drop and add action will be useful        
                            if (!_propertyValidator.CanBeCustomizedSuchWay(oldPropertyInfo, newPropertyInfo))
                            {
                                // The validator decides whether this old-to-new change is allowed;
                                // if not, the system-property error is raised.
                                ThrowAnExceptionWithMessageSystemPropsCantBeModified(oldPropertyInfo.Name, respDom);
                            }

                            if (newColumn.DataType == InnovatorDataType.decimal_)
                            {

                                // Decimal columns use a user-defined type named DATA_TYPE_
                                // followed by the property id: created when the column becomes
                                // decimal, altered when precision, scale or nullability change,
                                // dropped when it stops being decimal.
                                var newDataType = database.GetSQLType(newColumn.DataType, null, newColumn.Precision,
                                    newColumn.Scale);
                                var def = newColumn.Nullable ? "NULL" : "NOT NULL";
                                var sqlDataTypeName =
                                    string.Format(CultureInfo.InvariantCulture, "DATA_TYPE_{0}", id);
                                if (oldColumn.DataType != InnovatorDataType.decimal_)
                                {
                                    database.CreateUserDefinedDataType(sqlDataTypeName, newDataType, def);
                                }
                                else if (oldColumn.Precision != newColumn.Precision || oldColumn.Scale != newColumn.Scale ||
                                         oldColumn.Nullable != newColumn.Nullable)
                                {
                                    database.AlterUserDefinedDataType(sqlDataTypeName, newDataType, def);
                                }
                            }
                            else if (oldColumn.DataType == InnovatorDataType.decimal_)
                            {
                                var oldSqlDataTypeName =
                                    string.Format(CultureInfo.InvariantCulture, "DATA_TYPE_{0}", id);
                                database.DropUserDefinedDataType(oldSqlDataTypeName);
                            }

                            if (oldPropertyInfo.IsKeyed)
                            {
                                // A keyed property drops the table's whole unique constraint; it
                                // is added back below only when the new property is keyed, through
                                // HandleUniqueConstraintChange.
                                _db.DropUniqueConstraint(tableName);
                            }

                            if (oldPropertyInfo.IsIndexed)
                            {
                                database.RemoveIndex(tableName, oldPropName);
                            }

                            database.DropColumnConstraints(tableName, oldPropName);

                            // Becoming required with a default: the column stays nullable while
                            // existing nulls are filled with the default, then NOT NULL is
                            // applied, since NOT NULL would fail on rows still holding null.
                            // Example: five null rows and default 0 are all set to 0 first.
                            if (!oldPropertyInfo.IsRequired &&
                                newPropertyInfo.IsRequired &&
                                !string.IsNullOrEmpty(newPropertyInfo.DefaultValue))
                            {
                                newColumn.Nullable = true;

                                var columnDef = database.GetColumnDefinition(newColumn, ActionOnDbTableColumn.Alter);
                                if (!string.Equals(oldSqlDefinition, columnDef, StringComparison.OrdinalIgnoreCase))
                                {
                                    database.AlterTableColumn(schemaName, tableName, newColumn, _tokenProtectedFunctions.FunctionProtectionToken);
                                }

                                var columnName = database.QuoteName(oldPropName);
                                var queryStr = $"\r\n" +
                                               $"\t\t\tUPDATE {database.QuoteName(tableName)}\r\n" +
                                               $"\t\t\tSET {columnName} = @default_value\r\n" +
                                               $"\t\t\tWHERE {columnName} IS NULL";
                                var cmd = new InnovatorDBCommandParameterCollection();
                                cmd.Add("@default_value", newPropertyInfo.DataType, newPropertyInfo.DefaultValue);
                                database.ExecuteSQL(queryStr, cmd);

                                newColumn.Nullable = false;
                            }

                            // Final alter with the new definition; default constraint, index and
                            // unique key are restored after it.
                            database.AlterTableColumn(schemaName, tableName, newColumn, _tokenProtectedFunctions.FunctionProtectionToken);

                            if (!string.IsNullOrEmpty(newColumn.DefaultValue))
                            {
                                var newDefaultValue = database.sqlCast(
                                    newPropertyInfo.DefaultValue,
                                    newPropertyInfo.DataType,
                                    newPropertyInfo.StoredLength,
                                    newPropertyInfo.Prec,
                                    newPropertyInfo.Scale);
                                database.AddColumnConstraints(tableName, oldPropName, newDefaultValue);
                            }

                            if (newPropertyInfo.IsIndexed)
                            {
                                database.AddIndex(tableName, oldPropName);
                            }

                            if (newPropertyInfo.IsKeyed)
                            {
                                HandleUniqueConstraintChange(instructions, true, instItemTypeId, tableName, id, oldPropName);
                            }
                        }
                        else
                        {
                            // can modify without column drop and add
                            if (newPropertyInfo.IsIndexed != oldPropertyInfo.IsIndexed)
                            {
                                // Same definition: only index and unique-key membership are
                                // toggled to match the new flags.
                                if (newPropertyInfo.IsIndexed && !oldPropertyInfo.IsIndexed)
                                {
                                    database.AddIndex(tableName, oldPropName);
                                }
                                else if (!newPropertyInfo.IsIndexed && oldPropertyInfo.IsIndexed)
                                {
                                    database.RemoveIndex(tableName, oldPropName);
                                }
                            }

                            if (newPropertyInfo.IsKeyed && !oldPropertyInfo.IsKeyed || !newPropertyInfo.IsKeyed && oldPropertyInfo.IsKeyed)
                            {
                                var isKeyPropAdded = newPropertyInfo.IsKeyed && !oldPropertyInfo.IsKeyed;
                                HandleUniqueConstraintChange(instructions, isKeyPropAdded, instItemTypeId, tableName, id, oldPropName);
                            }
                        }

                        // Type-specific rules run after the schema change: md5 cannot have a keyed
                        // name order, and global_version must be named global_version in any
                        // letter case.
                        switch (newPropertyInfo.DataType)
                        {
                            case InnovatorDataType.md5_:
                                if (newPropertyInfo.KeyedNameOrder != null)
                                {
                                    var message = _errorLookup.Lookup("Property_FieldRestricted", "Keyed Name Order", newPropertyInfo.Name, "MD5");
                                    Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message);
                                    throw new InnovatorServerException(respDom);
                                }
                                break;
                            case InnovatorDataType.global_version_:
                                if (string.IsNullOrEmpty(newPropertyInfo.Name) || !newPropertyInfo.Name.Equals("global_version", StringComparison.OrdinalIgnoreCase))
                                {
                                    var message = _errorLookup.Lookup("Property_InvalidName_GlobalVersion");
                                    Soap.SetErrorMessage(respDom, FaultCodes.Aras_GeneralServerFault, message);
                                    throw new InnovatorServerException(respDom);
                                }
                                break;
                        }

                        // Read later by AfterPropertyUpdate, which rebuilds keyed names when the
                        // order changed and rebuilding is not postponed.
                        instructions.RebuildKeyedName = !Equals(oldPropertyInfo.KeyedNameOrder, newPropertyInfo.KeyedNameOrder);
                    }
                }
            }
            catch (InnovatorDatabaseException ex)
            {
                // A database error that the normalizer maps to a known server exception is thrown
                // as that exception; others propagate unchanged.
                var exceptionNormalizer =
                    new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig, _permissions.CurrentSecurityPermissions, null, itemType, item, null, null, null, null);

                var IOMExc = exceptionNormalizer.TryGetValidException(ex, out var validEx);
                if (IOMExc)
                {
                    throw validEx;
                }

                throw;
            }
        }

        /// <summary>
        /// Writes the system-property fault into the given response and throws it; it never returns
        /// normally.
        /// </summary>
        private void ThrowAnExceptionWithMessageSystemPropsCantBeModified(string propertyName, XmlDocument responseDom)
        {
            var message = _errorLookup.Lookup("BeforePropertyUpdate_SystemPropsCantBeModified", propertyName);
            Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, message);
            throw new InnovatorServerException(responseDom);
        }

        /// <summary>
        /// Fills default values into the new translation list. With an old ml property name, the
        /// old property's defaults are copied language by language, which needs a non-empty id on
        /// the request item; then values from the request's default_value translation nodes
        /// override them. Example: old English default x and request English default y leave y.
        /// </summary>
        private void beforePropertyUpdate_populateByDefaultValues(PropertyTranslationsList transArr,
            XmlElement propItm, string oldMLPropNm)
        {
            string val;
            if (oldMLPropNm != null && !string.IsNullOrEmpty(oldMLPropNm))
            {
                var ibQuery = new InnovatorDBCommandParameterCollection();
                ibQuery.Add("@id", InnovatorDataType.item_, propItm.GetNotEmptyId(_errorLookup));
                var innDS = _db.InnDatabase.ExecuteSelectCommand(
                    "SELECT [source_id] FROM " + _db.InnDatabase.GetTableName("PROPERTY") + " WHERE [id]=@id", ibQuery);
                if (innDS.Eof)
                {
                    throw new ArgumentException("Input Property Item has incorrect id=" + propItm.GetAttribute("id"));
                }

                var itID = innDS.GetValue<string>("source_id") ?? string.Empty;
                var transOld = _i18NHelper.GetTranslationsList4Property(oldMLPropNm, itID);
                foreach (var transOldI in transOld)
                {
                    foreach (var newTrans in transArr)
                    {
                        if (string.Equals(newTrans.LangId, transOldI.LangId, StringComparison.Ordinal))
                        {
                            val = transOldI.DefaultValue;
                            if (val != null)
                            {
                                newTrans.DefaultValue = val;
                            }
                        }
                    }
                }
            }

            var itemType = _cacheItemType.GetItemType(CriteriaType.Name, "ItemType");
            var propTypTransArr = _i18NHelper.GetTranslationsList4Property("default_value", itemType.Id, false);
            foreach (var trans in transArr)
            {
                foreach (var propTypTran in propTypTransArr)
                {
                    if (string.Equals(trans.LangId, propTypTran.LangId, StringComparison.Ordinal))
                    {
                        val = propItm.GetNodeElement(propTypTran.XPath);
                        if (val != null)
                        {
                            trans.DefaultValue = val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only properties that are not federated, foreign or multilingual map to a single writable
        /// column.
        /// </summary>
        private static bool IsPropertyDataTypeSupportUpdate(PropertyInfo propDescr)
        {
            return
                !propDescr.IsFederated &&
                propDescr.DataType != InnovatorDataType.foreign_ &&
                propDescr.DataType != InnovatorDataType.ml_string_;
        }

        private static bool IsPropertyValueCanBeUpdated(string propName)
        {
            return string.Equals(propName, "modified_on", StringComparison.Ordinal) || string.Equals(propName, "modified_by_id", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs after a Property row is written: clears the owning ItemType's cache entry, rebuilds
        /// its keyed names when flagged and not postponed, and adds the secured-string protection
        /// flagged by BeforePropertyUpdate.
        /// </summary>
        private void AfterPropertyUpdate(ItemTypeInfo propertyInfoItemType, string id, UpdateItemInstructions instructions)
        {
            var itemInfo = _getItem.GetItemInfoFromDatabase(propertyInfoItemType, new[] { "source_id" }, new ItemCriteria(_errorLookup, "id", id));

            var itemInfoSourceId = itemInfo.GetValue<string>("SOURCE_ID");

            _cache.ClearCachedItemById(propertyInfoItemType.Name, itemInfoSourceId);

            // keyed_name rebuild should be executed after inner transaction commit because in other way statistics query cannot be executed during UpdateItem
            if (!instructions.PostponeKeyedNameRebuilding && instructions.RebuildKeyedName)
            {
                var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemInfoSourceId);
                _keyedName.RebuildKeyedName(new[] { itemType.Name });
            }

            if (instructions.SecuredStringParams.NeedToAddSecuredStringColumnProtection)
            {
                _db.InnDatabase.AddSecuredStringColumnProtection(instructions.SecuredStringParams.ParentItemTypeTableName, instructions.SecuredStringParams.PropertyName, _tokenProtectedFunctions.FunctionProtectionToken);
            }
        }

	/// <summary>
	/// Reads the rows to update with the item type's versioning discipline, throwing when none
	/// match. The arrays are sized by RowsNumber; each row becomes an info object with its
	/// versioning aspect, and idlist is replaced with the ids in query order.
	/// </summary>
	private UpdatedItemInfoFromDb[] GetUpdatedItemsInfo(ItemTypeInfo itemTypeInfoModel, ItemCriteria itemCriteria, ref string[] idlist)
        {
            var versioningDiscipline = _versioningDisciplineFactory.Create(itemTypeInfoModel.IsVersionable,  itemTypeInfoModel.VersioningDisciplineType);
            var dbCmd = new InnovatorDBCommandParameterCollection(itemCriteria);
            var ids = _db.InnDatabase.ExecuteSelectCommand(BuildSelectBeforeUpdateSql(versioningDiscipline, itemTypeInfoModel, itemCriteria, dbCmd), dbCmd);

            if (ids.Eof)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemTypeInfoModel.Name, itemCriteria));
            }

            var rowsCount = ids.RowsNumber;
            var itemsInfo = new UpdatedItemInfoFromDb[rowsCount];

            idlist = new string[rowsCount];

            for (var i = 0; i < rowsCount; i++)
            {
                var info = itemTypeInfoModel.CreateUpdatedItemInfoFromDb(ids);
                info.doVersionAspect = versioningDiscipline.GetDoVersionAspectInfo(ids);
                itemsInfo[i] = info;
                idlist[i] = info.id;

                ids.MoveNext();
            }

            return itemsInfo;
        }

        private string BuildSelectBeforeUpdateSql(VersioningDiscipline versioningDiscipline, ItemTypeInfo itemTypeInfoModel, ItemCriteria criteria, InnovatorDBCommandParameterCollection sqlParams)
        {
            var database = _db.InnDatabase;
            var itemTableAlias = "i";

            // The criteria now target the aliased id column, so the clause matches the alias i
            // used in the FROM clause.
            criteria.ColumnName = $"{itemTableAlias}.[ID]";

            var additionalColumns = versioningDiscipline.GetColumnsForUpdatableItemInfo(database, sqlParams, itemTableAlias);
            if (!string.IsNullOrEmpty(additionalColumns))
            {
                additionalColumns = ", " + additionalColumns;
            }
            var joinsStr = versioningDiscipline.GetJoinsForUpdatableItemInfo(itemTypeInfoModel, _cacheItemType, _cacheRelationshipType, _db, criteria, itemTableAlias);
            // Relationships also select behavior and related_id, which feed the float decision and
            // the related_id override.
            var relationshipColumns = itemTypeInfoModel.IsRelationship ? ", " + itemTableAlias + ".behavior behavior, " + itemTableAlias + ".related_id related_id" : string.Empty;
            var tableName = database.GetTableName(itemTypeInfoModel);
            // A where-type criterion is applied inside a subquery on the unaliased table; other
            // criteria apply directly to the alias.
            var whereStr = criteria.CriteriaType == ItemCriteriaType.Where
                ? $"WHERE {itemTableAlias}.[ID] IN (SELECT [ID] FROM {tableName} WHERE {criteria.SqlClause})"
                : "WHERE " + criteria.SqlClause;

            // Left joins on the current state and its map supply lcm_id, set_is_released and
            // start_state, with nulls when the row has no state.
            var sql = $@"SELECT
{itemTypeInfoModel.GetColumnsToSelectFromInstanceTableBeforeUpdate(database, sqlParams, itemTableAlias)},
lcm.id lcm_id, lcs.set_is_released set_is_released, lcm.start_state start_state
{additionalColumns}
{relationshipColumns}
FROM {tableName} {itemTableAlias}
{joinsStr}
LEFT JOIN [LIFE_CYCLE_STATE] lcs ON {itemTableAlias}.current_state = lcs.id
LEFT JOIN [LIFE_CYCLE_MAP] lcm ON lcm.id = lcs.source_id
{whereStr}";
            return sql;
        }

        /// <summary>
        /// Has the signature of UpdateItem_DefaultImplementation, which is passed as a method group
        /// into OnUpdateEventArgs.
        /// </summary>
        internal delegate void UpdateItemDefaultImplementation(XmlDocument itemDom, XmlDocument responseDom,
            UpdateItemInstructions instructions, string[] idsToUpdate, XmlElement item, ItemTypeInfo itemType,
            bool doRunServerEvents, bool resetPermission, bool doGetItem, bool doUnlock);
    }
}
