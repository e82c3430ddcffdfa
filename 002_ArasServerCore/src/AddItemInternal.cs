/*
 * Inserts a new item described by an XML request and writes the result into a response document.
 * Every public entry point ends in AddItem_Implementation, where an onAdd action built by the item
 * type's event factory may handle the add. Otherwise AddItem_DefaultImplementation runs.
 * Relationship item types are first sent through DirectAddRelationship and AddRelationshipEx,
 * which rebuild the request and come back to the default path with IsCalledFromAddRelationshipEx
 * set. The default path builds one insert parameter per property and inserts the row, then adds
 * nested relationships, applies permissions and the start lifecycle state, runs onAfterAdd and
 * clears caches. Initialize must be called before any add, because four collaborators are only
 * resolved there.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.Configurator;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.Server.Lifecycle.Abstractions;
using Aras.Server.Lifecycle.Abstractions.Internal;
using Aras.Server.Workflow;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// One instance keeps two kinds of state across calls: the four collaborators resolved by
    /// Initialize, and the ids of relationship item types already registered in
    /// _newIsRelationshipItemTypes.
    /// </summary>
    internal class AddItemInternal : IAddItem
    {
        /// <summary>
        /// OverrideValueForSpecialProperties writes this marker into created_on, modified_on and
        /// pending_date. ConvertPropertyValueToDate compares against it ordinally and stores
        /// DateTime.UtcNow instead of parsing it as a local date.
        /// </summary>
        private const string ConstSetCurrentDateTime = "__now()";

        private readonly ICache _cache;
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheList _cacheList;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IDatabase _db;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IPermissions _permissions;
        /// <summary>
        /// Not readonly because Initialize assigns it, like _updateItem, _skipItem and
        /// _vaultTransaction. All four stay null until Initialize has run, so Initialize is a
        /// precondition for any add path that reaches them.
        /// </summary>
        private ITransaction _transaction;
        private readonly IServerEvents _serverEvents;
        private readonly IVariables _variables;
        private readonly IApplyItem _applyItem;
        private readonly II18NHelper _i18NHelper;
        private readonly IRevisions _revisions;
        private readonly IKeyedName _keyedName;
        private IUpdateItem _updateItem;
        private readonly IGuidModule _guid;
        private readonly IPropertyValidator _propertyValidator;
        private IVaultTransaction _vaultTransaction;
        private readonly ISortOrder _sortOrder;
        private ISkipItemModule _skipItem;
        private readonly IItemTypeModule _itemTypeModule;
        /// <summary>
        /// Wraps the four factory delegates passed to the constructor, so that they are invoked
        /// only when Initialize runs and not while this object is being built.
        /// </summary>
        private readonly Action _initialize;
        private readonly IXProperties _xProperties;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly IVaultServerHelper _vaultServerHelper;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IActionProcessor _actionProcessor;
        private readonly IVersioningDisciplineFactory _versioningDisciplineFactory;
        private readonly IEventsFactoryProvider _eventsFactoryProvider;
        /// <summary>
        /// Holds the ids of ItemTypes with is_relationship set whose RelationshipType has already
        /// been created or registered, each mapped to true. AfterItemTypeWithRelationshipsAdd
        /// consults it, so for the life of this instance it adds at most one RelationshipType per
        /// id.
        /// </summary>
        private readonly Hashtable _newIsRelationshipItemTypes = new Hashtable();

        /// <summary>
        /// Only stores the dependencies. The four Func parameters are captured in _initialize and
        /// are not called here.
        /// </summary>
        public AddItemInternal(ICache cache, ICacheItemType cacheItemType, ICacheList cacheList,
            ICacheProperties cacheProperties, ICacheRelationshipType cacheRelationshipType, IDatabase db, IErrorLookup errorLookup,
            IGetItem getItem, ILogonUserInfo logonUserInfo, IPermissions permissions,
            IApplyItem applyItem, IVariables variables, II18NHelper i18NHelper, IGuidModule guid, IPropertyValidator propertyValidator, ISortOrder sortOrder,
            Func<ITransaction> transaction, IServerEvents serverEvents,
            IRevisions revisions, IKeyedName keyedName, Func<IUpdateItem> updateItem,
            IXProperties xProperties, IItemTypeModule itemTypeModule, Func<IVaultTransaction> vaultTransaction, Func<ISkipItemModule> skipItem, ITokenProtectedFunctions tokenProtectedFunctions, 
            IVaultServerHelper vaultServerHelper, ISessionI18nProvider sessionI18NProvider, IServerEnvironment serverEnvironment, IActionProcessor actionProcessor, IVersioningDisciplineFactory versioningDisciplineFactory, IEventsFactoryProvider eventsFactoryProvider)
        {
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cacheList = cacheList;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _db = db;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _applyItem = applyItem;
            _logonUserInfo = logonUserInfo;
            _variables = variables;
            _guid = guid;
            _keyedName = keyedName;
            _propertyValidator = propertyValidator;
            _revisions = revisions;
            _serverEvents = serverEvents;
            _sortOrder = sortOrder;
            _permissions = permissions;
            _i18NHelper = i18NHelper;
            _itemTypeModule = itemTypeModule;
            _xProperties = xProperties;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _vaultServerHelper = vaultServerHelper;
            _sessionI18NProvider = sessionI18NProvider;
            _serverEnvironment = serverEnvironment;
            _actionProcessor = actionProcessor;
            _versioningDisciplineFactory = versioningDisciplineFactory;
            _eventsFactoryProvider = eventsFactoryProvider;
            // The lambda closes over the factory parameters. Each call to Initialize invokes all
            // four again and replaces the corresponding fields.
            _initialize = () =>
            {
                _transaction = transaction();
                _updateItem = updateItem();
                _skipItem = skipItem();
                _vaultTransaction = vaultTransaction();
            };
        }

        /// <summary>
        /// Must run before the first add. A repeated call re-resolves the transaction, update, skip
        /// and vault collaborators.
        /// </summary>
        internal void Initialize()
        {
            _initialize();
        }

        /// <summary>
        /// Passes null options; AddItem_Implementation replaces them with a default
        /// AddItemImplementationAdditionalInfo.
        /// </summary>
        public void AddItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            AddItem(itemDom, null, responseDom);
        }

        /// <summary>
        /// Uses fresh default options, so FloatRelatedItemOnRelationship,
        /// RunNonRequiredServerEvents and GenerateMissingId start true and every hook starts null.
        /// </summary>
        public void AddRelationship(XmlDocument inDom, XmlDocument outDom,
            bool permissionCheck, string parentTypeName, string itemTypeTableName)
        {
            AddRelationshipEx(inDom, outDom, permissionCheck, parentTypeName, itemTypeTableName, new AddItemImplementationAdditionalInfo());
        }

        /// <summary>
        /// Carries the options for one add call, and AddRelationshipEx passes it on to nested
        /// relationship adds. Where a delegate field is left null, the class's own method of the
        /// same role is used instead (IsRebuildKeyedNameRequired,
        /// OverrideValueForSpecialProperties, IsRelationshipActionSupported). The three fields
        /// initialised to true stay on unless a caller clears them.
        /// </summary>
        internal class AddItemImplementationAdditionalInfo
        {
            /// <summary>
            /// AddItemEx(string) sets this from its parentTypeName argument.
            /// GenerateRowInfoForInsert copies it into ParentTypeName, which
            /// ComputeBehaviorProperty uses to find the parent's current lifecycle state.
            /// </summary>
            internal string TypeNameOfParentItem;
            /// <summary>
            /// When true, the default path skips the check that a dependent item's id exists in a
            /// parent table. AddRelationshipEx sets it on the options it uses to apply an item
            /// given inline under related_id.
            /// </summary>
            internal bool SafeAddDependent;
            /// <summary>
            /// AddRelationshipEx sets this on the options it passes back into AddItemEx. Without it
            /// the default path would hand a relationship item straight back to
            /// DirectAddRelationship instead of inserting it.
            /// </summary>
            internal bool IsCalledFromAddRelationshipEx;
            /// <summary>
            /// Names the table to which AfterPropertyAdd adds the new column. When it is empty,
            /// AfterPropertyAdd uses the instance_data of the item type whose id is the property's
            /// source_id.
            /// </summary>
            internal string TableNameToUseInAfterPropertyAdd;
            /// <summary>
            /// A non-empty value also bypasses the dependent-parent existence check in the default
            /// path.
            /// </summary>
            internal string SourceItemId;
            /// <summary>
            /// Called with the finished parameter collection, the item type and the id immediately
            /// before the row is inserted, so the collection can still be changed at that point.
            /// </summary>
            internal Action<InnovatorDBCommandParameterCollection, ItemTypeInfo, string> OnBeforeInsertHandler;
            /// <summary>
            /// Suppresses ExecuteOnAfterAdd in the default path. AddRelationshipEx sets it for the
            /// relationship row and then runs onAfterAdd itself, but only when the relationship
            /// type has no onAdd handler.
            /// </summary>
            internal bool SkipOnAfterAdd;
            /// <summary>
            /// AddRelationshipEx calls this with the options it built for the relationship row,
            /// after setting its own four fields. Any other caller options reach the nested add
            /// only if this hook copies them.
            /// </summary>
            internal Action<AddItemImplementationAdditionalInfo> SetupAdditionalInfoForRelationships;
            /// <summary>
            /// Skips both can-add checks in the default path and the one in
            /// GenerateRowInfoForInsert. DirectAddRelationship turns it into permissionCheck =
            /// false for AddRelationshipEx.
            /// </summary>
            internal bool IgnorePermissions;
            /// <summary>
            /// When true, a default lifecycle map still applies the item type's default permission
            /// but does not set the start state.
            /// </summary>
            internal bool IgnoreSetStartLcState;
            /// <summary>
            /// Used as the action attribute of the request that AddRelationshipEx rebuilds. Null
            /// means add.
            /// </summary>
            internal string ActionForRelationship;
            /// <summary>
            /// Passed to UpdateItemsPermission whenever this class changes the permission of the
            /// new item.
            /// </summary>
            internal bool DoNotMarkItemModifiedWhenSettingPermission;
            /// <summary>
            /// When false, NeedUpdateRelatedIdToLastGeneration returns false, so related_id is
            /// stored exactly as given even for float behaviours on versionable related types.
            /// </summary>
            internal bool FloatRelatedItemOnRelationship = true;
            /// <summary>
            /// Replaces the keyed-name rebuild test. When null, the class's own method asks
            /// _keyedName about the item type only.
            /// </summary>
            internal Func<ItemTypeInfo, XmlElement, bool> IsRebuildKeyedNameRequired;
            /// <summary>
            /// When set, replaces the class's per-property override completely. System columns such
            /// as id, created_on or permission_id are then filled only as this delegate decides.
            /// </summary>
            internal Func<string, AddGetDbCommandParameterArgs, Property<string>> OverrideValueForSpecialProperties;
            /// <summary>
            /// Passed to _serverEvents.Execute for onBeforeAdd and onAfterAdd in the default path.
            /// </summary>
            internal bool RunNonRequiredServerEvents = true;
            /// <summary>
            /// When false, an item without an id is not given one, and its empty id is passed to
            /// GuidModule.IsIdValid.
            /// </summary>
            internal bool GenerateMissingId = true;
            /// <summary>
            /// Invoked before the onBeforeAdd server events run, with the request document those
            /// events will receive.
            /// </summary>
            internal Action<ItemTypeInfo, XmlDocument> RunCustomOnBeforeAddEventHandler;
            /// <summary>
            /// Invoked after onAfterAdd and before the workflow instantiation step.
            /// </summary>
            internal Action<ItemTypeInfo, string> RunCustomOnAfterAddEventHandler;
            /// <summary>
            /// Decides which nested relationship items AddItemRelationships_Implementation adds.
            /// When null, the class's IsRelationshipActionSupported is used.
            /// </summary>
            internal Func<XmlElement, bool> IsRelationshipActionSupported;
            /// <summary>
            /// Invoked right after the insert, and only when the item type is versionable.
            /// </summary>
            internal Action<ItemTypeInfo, XmlElement> HandleVersionableItemAfterDbInsert;
        }

        /// <summary>
        /// Same as AddItem(itemDom, responseDom) but with caller options; null options are replaced
        /// by defaults further down.
        /// </summary>
        public void AddItem(XmlDocument inDom, AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument outDom)
        {
            AddItem_Implementation(inDom, additionalItemInfo, outDom, null);
        }

        /// <summary>
        /// The parent type name is the only option this overload can set. An empty name leaves the
        /// options null, and AddItem_Implementation then creates defaults.
        /// </summary>
        public void AddItemEx(XmlDocument inDom, XmlDocument outDom, string parentTypeName)
        {
            AddItemImplementationAdditionalInfo parentTypeInfo = null;
            if (!string.IsNullOrEmpty(parentTypeName))
            {
                parentTypeInfo = new AddItemImplementationAdditionalInfo();
                parentTypeInfo.TypeNameOfParentItem = parentTypeName;
            }
            AddItem_Implementation(inDom, parentTypeInfo, outDom, null);
        }

        /// <summary>
        /// AddRelationshipEx uses this overload. relatedItemDom carries an inline related item that
        /// the default path imports under related_id before onBeforeAdd runs.
        /// </summary>
        internal void AddItemEx(XmlDocument inDom, XmlDocument outDom, AddItemImplementationAdditionalInfo addItemInfo, XmlDocument relatedItemDom)
        {
            AddItem_Implementation(inDom, addItemInfo, outDom, relatedItemDom);
        }

        /// <summary>
        /// AddItem_Implementation passes AddItem_DefaultImplementation as this delegate inside
        /// OnAddEventArgs, together with the documents and options of the current call.
        /// </summary>
        internal delegate void AddItemDefaultImplementation(XmlDocument inDom, XmlDocument outDom, 
            AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument relatedItemDom);

        /// <summary>
        /// Front door for every add in this class. It applies the File restriction, fills in
        /// default options and lets the item type's onAdd action take over before falling back to
        /// the default insert.
        /// </summary>
        private void AddItem_Implementation(XmlDocument inDom, AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument outDom, XmlDocument relatedItemDom)
        {
            XmlElement item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
            // A File may be added only as part of a vault request. An accepted file id is queued
            // on the vault transaction before any event runs, so this happens even if the add
            // fails later.
            if (string.Equals(itemType.Name, "File", StringComparison.Ordinal))
            {
                if (!_vaultServerHelper.IsVaultRequest())
                {
                    string message = _errorLookup.Lookup("AddItem_Implementation_CantAddFile");
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                    throw new InnovatorServerException(outDom);
                }

                _vaultTransaction.AddFileToAdd(item.GetAttribute("id"));
            }

            // Creating defaults here means everything further down can read the options without
            // null checks.
            if (additionalItemInfo == null)
                additionalItemInfo = new AddItemImplementationAdditionalInfo();

            // The item type's event factory builds an onAdd action. When the action processor
            // reports that it handled the add, the default insert does not run, and outDom holds
            // only what the action wrote.
            var eventArgs = new OnAddEventArgs(inDom, additionalItemInfo, outDom, relatedItemDom, AddItem_DefaultImplementation);
            ICoreItemTypeEventsActionFactory eventsActionFactory = _eventsFactoryProvider.GetFactory(itemType);
            bool isProcessed = _actionProcessor.Process(eventsActionFactory.CreateOnAddAction(itemType, inDom, outDom, eventArgs));
            if (isProcessed)
                return;

            AddItem_DefaultImplementation(inDom, outDom, additionalItemInfo, relatedItemDom);
        }

        /// <summary>
        /// Performs the insert itself and reads the request item from inDom again. The order of
        /// steps matters. onBeforeAdd runs before properties become parameters. The row is inserted
        /// before nested relationships, which take its id as source_id. Permissions, lifecycle
        /// state and onAfterAdd follow only after the relationships exist.
        /// </summary>
        private void AddItem_DefaultImplementation(XmlDocument inDom, XmlDocument outDom, AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument relatedItemDom)
        {
            XmlElement item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
            var itemId = item.GetAttribute("id");
            // Example: an item without an id attribute and with GenerateMissingId true gets a new
            // id written back onto the element, so every later step and the response see it. Any
            // other id is validated with the second argument true.
            if (string.IsNullOrEmpty(itemId) && additionalItemInfo.GenerateMissingId)
            {
                itemId = _guid.NewId();
                item.SetAttribute("id", itemId);
            }
            else
            {
                GuidModule.IsIdValid(itemId, true);
            }

            // Legacy class-structure forms are converted before any property value is read, so the
            // later class-path filtering and classification checks work on the converted shape.
            ClassStructureLegacy.ConvertPropertyItemTypeClassStructureForCompatibility(item);
            ClassStructureLegacy.ConvertClassSpecificProperty(item, "class_path");
            // doGetItem decides whether the response is a full reload of the new item.
            // DatabaseUpgrade items are never reloaded. serverEvents='0' matters here only in that
            // it is carried into the reload request.
            _getItem.SetDoGetItemAttribute(item);
            bool isSkipOnAfterAdd = string.Equals(item.GetAttribute("do_skipOnAfterAdd"), "1", StringComparison.Ordinal);
            bool doReloadItem = (XmlItem.GetDoGetItemFlag(item) && !string.Equals("DatabaseUpgrade", itemType.Name, StringComparison.Ordinal));
            bool isServerEvents = !string.Equals(item.GetAttribute("serverEvents"), "0", StringComparison.Ordinal);

            // Name of the table the new row goes into; it is used only by the insert below.
            string itemTypeTableName = itemType.InstanceData;

            // A relationship item type reached through a plain add is routed through
            // DirectAddRelationship. That method comes back here via AddRelationshipEx with
            // IsCalledFromAddRelationshipEx set, so on this first pass nothing below runs.
            if (itemType.IsRelationship && !additionalItemInfo.IsCalledFromAddRelationshipEx)
            {
                DirectAddRelationship(additionalItemInfo, itemType, inDom, outDom);
                return;
            }

            InnovatorDatabase spDB = _db.InnDatabase;
            string SQLstr = null;
            // This collection is used for the dependent-parent query and is cleared and reused
            // later for the Property owner query.
            InnovatorDBCommandParameterCollection paramCol = new InnovatorDBCommandParameterCollection();

            string sourceId = BaseXml.GetNodeElement(item, "source_id");

            // An item type must have a default permission unless it is a relationship that takes
            // its access from its source.
            if (string.IsNullOrEmpty(itemType.DefaultPermissionId) 
                && !itemType.IsRelationshipAndUseSrcAccess)
            {
                string message = _errorLookup.Lookup("AddItem_Implementation_noDefaultPermission", itemType.Name);
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                throw new InnovatorServerException(outDom);
            }

            // A dependent, non-relationship item is accepted only when its id is found in the
            // parent table of at least one relationship type returned by GetUsedasRelTypesList.
            // Example: two such types give "SELECT [ID] FROM A WHERE [ID] = @id UNION ALL SELECT
            // [ID] FROM B WHERE [ID] = @id". With no such type SQLstr stays null and the add is
            // refused. SafeAddDependent or a SourceItemId skip the check.
            if (!itemType.IsRelationship && itemType.IsDependent
                && !additionalItemInfo.SafeAddDependent && string.IsNullOrEmpty(additionalItemInfo.SourceItemId))
            {
                var usedasRelTypes = _cacheRelationshipType.GetUsedasRelTypesList(itemType.Id);
                if (usedasRelTypes != null && usedasRelTypes.Count > 0)
                {
                    paramCol.Add("@id", InnovatorDataType.item_, itemId);
                    string[] unionQueries = new string[usedasRelTypes.Count];
                    for (int i = 0; i < usedasRelTypes.Count; i++)
                    {
                        var parentTypeInstanceData = _db.InnDatabase.GetTableName(usedasRelTypes[i].ParentInstanceData);
                    
                        unionQueries[i] = $"SELECT [ID] FROM {parentTypeInstanceData} WHERE [ID] = @id";
                    }
                    SQLstr = string.Join(" UNION ALL ", unionQueries);
                }
                if (string.IsNullOrEmpty(SQLstr) || spDB.ExecuteSelectCommand(SQLstr, paramCol).Eof)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("AddItem_Implementation_cantCreateDependent", itemType.Name));
                    throw new InnovatorServerException(outDom);
                }
            }

            // Adding a Server Event drops the Server Event cache entry keyed by the new item's
            // source_id.
            if (string.Equals(itemType.Name, "Server Event", StringComparison.Ordinal))
                _cache.ClearCachedItemById(itemType.Name, sourceId);

            string relatedId = item.GetAttribute("related_id");
            if (itemType.IsRelationship)
            {
                // A new relationship, other than a RelationshipType, clears the cache entry keyed
                // by its source_id with the parent-clearing flag.
                if (!string.Equals(itemType.Name, "RelationshipType", StringComparison.Ordinal))
                    _cache.ClearCachedItemById(itemType.Name, sourceId, "ClearCacheofParent");
                // An inline related item supplied by AddRelationshipEx is imported as the content
                // of related_id. Otherwise a valid related_id attribute becomes the related_id
                // property. Either form is removed again after onBeforeAdd, while relatedId keeps
                // the attribute value for onAfterAdd.
                if (relatedItemDom != null)
                {
                    BaseXml.AppendNewElementIfNotExist(item, "related_id").AppendChild(inDom.ImportNode(relatedItemDom.DocumentElement.CloneNode(true), true));
                }
                else if (!string.IsNullOrEmpty(relatedId) && GuidModule.IsIdValid(relatedId, true))
                    XmlItem.SetItemProperty(item, "related_id", relatedId);
            }

            if (additionalItemInfo.RunCustomOnBeforeAddEventHandler != null)
                additionalItemInfo.RunCustomOnBeforeAddEventHandler(itemType, inDom);

            // Server events receive a map of documents to event arguments. Here it holds only
            // inDom, with no arguments.
            var inDoms = new Dictionary<XmlDocument, object>();
            inDoms.Add(inDom, null);

            // Each ItemType add pushes onto a stack kept in a session variable, so nested ItemType
            // adds stack up. Each return from here on pops it again, either through
            // PopItemTypeProcessingFlag or through the block near the end. While the variable
            // exists, a Property add skips regenerating its owner's secured function.
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
            {
                Stack<bool> scope;
                if (!_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    scope = new Stack<bool>();
                    _variables.SessionVariables.Add("ItemTypeProcessingFlags", scope);
                }
                else
                {
                    scope = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
                }

                scope.Push(true);
            }
            // onBeforeAdd handlers receive inDom before any property is read, so values they set
            // on the item are the ones that get inserted.
            _serverEvents.Execute(itemType, "onBeforeAdd", EventSpecificData.IsBefore, inDoms, additionalItemInfo.RunNonRequiredServerEvents);

            if (itemType.IsRelationship)
            {
                // clear  the property value setted in onBefore event to have possibility to update it on onAfter event
                XmlItem.RemoveItemProperty(item, "related_id");
            }

            // The request's permission_id is taken off the item, so the column is filled from
            // OverrideValueForSpecialProperties. The requested value is applied after the insert
            // through SetNewItemPermission, which requires change-access permission.
            string permission = BaseXml.GetNodeElement(item, "permission_id");
            XmlItem.RemoveItemProperty(item, "permission_id");

            // This document receives any fault from the before-add action. When doGetItem is set,
            // it is later reloaded as the request for re-reading the item.
            var dom = BaseXml.CreateNewXMLDocument();
            ISessionI18nContext i18NContext = _sessionI18NProvider.GetSessionI18nContext();

            ICoreItemTypeEventsActionFactory eventsActionFactory = _eventsFactoryProvider.GetFactory(itemType);

            // A fault written by the before-add action is copied into outDom and ends the add. No
            // row has been inserted at that point.
            _actionProcessor.Process(eventsActionFactory.CreateBeforeAddAction(item, dom));
            if (Soap.HasAnyFault(dom))
            {
                BaseXml.CopyXmlDocument(outDom, dom);
                PopItemTypeProcessingFlag(itemType);
                return;
            }

            PropertiesList propertiesList = itemType.GetProperties(_cacheProperties);

            // Properties that do not belong to the item's class path are cleared before nested
            // items are resolved and parameters are built.
            ClassStructureLegacy.ClearPropsWithWrongClassPath(item, propertiesList, itemType.ClassStructure, i18NContext);
            // Nested items inside item-typed properties are replaced by their ids, so the insert
            // converts plain id strings.
            FetchSubItems(item, itemType);

            // Besides building the parameters, this runs the first can-add check (unless
            // IgnorePermissions) and computes the default lifecycle map used to pick
            // permission_id.
            var row = GenerateRowInfoForInsert(itemType, item, itemId, additionalItemInfo);

            additionalItemInfo.OnBeforeInsertHandler?.Invoke(row, itemType, itemId);

            try
            {
                var exceptionNormalizer = new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig, _permissions.CurrentSecurityPermissions, 
                    itemId, itemType, item, _cacheProperties, _getItem, _db.InnDatabase, _xProperties);
                // The exception normalizer is given the item's context, so database errors can be
                // reported against this item. Only a primary-key violation is caught here, and it
                // is reported as a fault naming the item type; any other exception propagates.
                spDB.InsertOneRowParametrized(itemTypeTableName, row, exceptionNormalizer);
            }
            catch (DBPrimaryKeyConstraintViolationException e)
            {
                string message = _errorLookup.Lookup("AddItem_Implementation_primaryKeyViolation", itemType.Name);
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message, e.Message);
                throw new InnovatorServerException(outDom);
            }

            if (itemType.IsVersionable)
                additionalItemInfo.HandleVersionableItemAfterDbInsert?.Invoke(itemType, item);

            // A caller-supplied test takes precedence; the default ignores the item element and
            // asks only about the type.
            var isRebuildKeyedNameRequired = additionalItemInfo.IsRebuildKeyedNameRequired ?? IsRebuildKeyedNameRequired;
            if (isRebuildKeyedNameRequired(itemType, item))
                _keyedName.RebuildKeyedName(itemType, new[] { itemId });

            // The string returned by the after-add action is passed on as the table name for
            // nested relationship adds and for ItemType schema work.
            var beforeServerEventXml = _actionProcessor.Process(eventsActionFactory.CreateAfterAddAction(item, null));
            if (Soap.HasAnyFault(dom))
            {
                BaseXml.CopyXmlDocument(outDom, dom);
                PopItemTypeProcessingFlag(itemType);
                return;
            }

            // A new Property that is neither federated nor of data type foreign gets a physical
            // column from AfterPropertyAdd, using the type's table or
            // TableNameToUseInAfterPropertyAdd.
            if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal))
            {
                string dataType = BaseXml.GetNodeElement(item, "data_type");
                if (!string.Equals(BaseXml.GetNodeElement(item, "is_federated"), "1", StringComparison.Ordinal) &&
                    !string.Equals(dataType, "foreign", StringComparison.Ordinal))
                    AfterPropertyAdd(item, additionalItemInfo);
            }
            else if (string.Equals(itemType.Name, "Permission", StringComparison.Ordinal))
            {
                // A Permission marked is_private gets the permission named "Private Permission"
                // assigned to itself, but only when that lookup returns an id.
                if (string.Equals(BaseXml.GetNodeElement(item, "is_private"), "1", StringComparison.Ordinal))
                {
                    string privatePermissionId = BaseXml.GetNodeElement(_getItem.GetItemByCriteria("Permission", CriteriaType.Name, "Private Permission", "id"), "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item/id");
                    if (!string.IsNullOrEmpty(privatePermissionId))
                        _permissions.UpdateItemsPermission(itemType, new string[1] { itemId },privatePermissionId, additionalItemInfo.DoNotMarkItemModifiedWhenSettingPermission);
                }
            }

            // Extended properties of type item get the same id resolution as FetchSubItems, but
            // only those without a default value.
            FetchSubItemsForXProperties(item, itemType);

            // GetDBCommandParameterForInsert is handed over, so explicit extended properties are
            // converted and validated the same way as ordinary columns.
            var sqlParameterArgs = new AddGetDbCommandParameterArgs
            {
                ItemType = itemType,
                Item = item,
                ItemId = itemId
            };
            _xProperties.DefineExplicitXProperties(sqlParameterArgs, GetDBCommandParameterForInsert, true);

            // source items of relationships might be versionated, therefore they will be walked over
            var relationships = _cacheRelationshipType.GetRelTypesList(itemType.Id, true);
            // itemId is passed by reference for each relationship type of this item type, and the
            // value left after the loop is used by every later step.
            for (int i = 0; i < relationships.Count; i++)
            {
                _transaction.TransactionAddRelToCheckIfNeed(relationships[i], ref itemId);
            }

            // Nested relationships are added only after the row exists, because each one gets this
            // item's id as its source_id.
            AddItemRelationships(item, itemType, beforeServerEventXml, additionalItemInfo);

            // The ItemType and RelationshipType schema steps run after their own nested
            // relationships, so Property rows and columns already exist when the tables are
            // altered.
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
            {
                AfterItemTypeWithRelationshipsAdd(item, beforeServerEventXml);
            }
            else if (string.Equals(itemType.Name, "RelationshipType", StringComparison.Ordinal))
            {
                AfterRelationshipTypeWithRelationshipsAdd(item);
            }

            ClassStructureLegacy.ConvertClassSpecificProperty(item, "form_classification");
            ClassStructureLegacy.ConvertClassSpecificProperty(item, "classification");

            // Classification is validated again here, and the second can-add check runs after
            // nested relationships were added.
            string classification = _itemTypeModule.ValidateClassification(itemType, item);

            if (!additionalItemInfo.IgnorePermissions)
                itemType.HasCanAdd(_errorLookup, _getItem, item, classification, true, _permissions.CurrentSecurityPermissions);

            // When the classification has a default lifecycle map, the item type's default
            // permission is applied first and then the start state is set. The start state is
            // skipped when IgnoreSetStartLcState is set.
            var defaultLcMap = itemType.GetDefaultLcMap(_actionProcessor, classification);
            if (defaultLcMap is not null)
            {
                SetNewItemPermission(itemType, itemId, itemType.DefaultPermissionId, additionalItemInfo.DoNotMarkItemModifiedWhenSettingPermission); //set default item type permission
                if (!additionalItemInfo.IgnoreSetStartLcState)
                    SetLcState(itemType, itemId, defaultLcMap.StartStateID);
            }

            // The permission taken from the request is applied last, so it replaces the default
            // permission set just above.
            if (permission != null)
            {
                SetNewItemPermission(itemType, itemId, permission, additionalItemInfo.DoNotMarkItemModifiedWhenSettingPermission);
            }

            // Either the SkipOnAfterAdd option or the item's do_skipOnAfterAdd='1' attribute
            // suppresses onAfterAdd.
            if (!(additionalItemInfo.SkipOnAfterAdd | isSkipOnAfterAdd))
                ExecuteOnAfterAdd(itemType, itemId, relatedId, additionalItemInfo.RunNonRequiredServerEvents);

            if (additionalItemInfo.RunCustomOnAfterAddEventHandler is not null)
                additionalItemInfo.RunCustomOnAfterAddEventHandler(itemType, itemId);

            //Don't remove. Special method, that should run at the end of AddItem
            _actionProcessor.Process(new InstantiateWorkflowIfRequired(itemType, itemId));

            // Example: for a type Doc, id X and a defined extended property list p, the reload
            // request is <Item type='Doc' id='X' serverEvents='1' select='*[is_not_null()], p' />.
            // The text after the comma is whatever GetSelectAttributeForDefinedXProperties
            // returns. A reload fault with code zero is raised to the general server fault code
            // before returning.
            if (doReloadItem)
            {
                string xPropertiesNames = _xProperties.GetSelectAttributeForDefinedXProperties(itemType, new[] { itemId }, "[is_not_null()]");

                dom.LoadXml($"<Item type='{itemType.Name}' id='{itemId}' serverEvents='{(isServerEvents ? "1" : "0")}' select='*[is_not_null()]{(!string.IsNullOrEmpty(xPropertiesNames) ? ", " + xPropertiesNames : string.Empty)}' />");
                
                _getItem.GetItem(dom, outDom);

                if (Soap.HasAnyFault(outDom))
                {
                    if (Soap.HasZeroFault(outDom))
                    {
                        Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                    }
                    PopItemTypeProcessingFlag(itemType);
                    return;
                }
            }
            else
            {
                // Without a reload, the response is a bare Item with only type and id, placed
                // under the response body.
                var outItem = BaseXml.AppendNewNode(Soap.MakeBordersImplementation(outDom), "Item");
                outItem.SetAttribute("type", itemType.Name);
                outItem.SetAttribute("id", itemId);
            }

            AddLockedItemsIfRequired(itemType, itemId);

            // Normal-path counterpart of PopItemTypeProcessingFlag. Once the last ItemType add in
            // the session finishes, the session variable is removed.
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
            {
                if (_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    Stack<bool> scope = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
                    scope.Pop();
                    if (scope.Count == 0)
                    {
                        _variables.SessionVariables.Remove("ItemTypeProcessingFlags");
                    }
                }
            }
            else if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal))
            {
                // While any ItemType add is in progress, nothing is done here; otherwise the block
                // below regenerates the owner's secured function at once.
                if (_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                {
                    // in this case permission will be regenerated on ItemType.onAfterAdd event
                }
                else
                {
                    // Joins the new Property to its owning ItemType by source_id to learn whether
                    // the owner is polymorphic. Only a non-polymorphic owner gets its secured
                    // function regenerated.
                    SQLstr = "SELECT it.implementation_type, it.id FROM " + _db.InnDatabase.GetTableName("PROPERTY") +
                        " p INNER JOIN " + _db.InnDatabase.GetTableName("ITEMTYPE") +
                        " it ON p.source_id = it.id WHERE p.[id] = @id";
                    paramCol.Clear();
                    paramCol.Add("@id", InnovatorDataType.item_, itemId);
                    var propDS = _db.InnDatabase.ExecuteSelectCommand(SQLstr, paramCol);

                    string implType = (string)propDS["implementation_type"];
                    string propitemtypeId = (string)propDS["id"];
                    if (!string.Equals(implType, "polymorphic", StringComparison.OrdinalIgnoreCase))
                    {
                        _permissions.ItemTypePermissionController.RegenerateSecuredFunction(propitemtypeId, RegenerationStrategy.All, RegenerationMode.Optimized);
                    }
                }
            }

            // Caches are cleared only after everything above succeeded: the ItemType entry itself,
            // the owning ItemType of an Allowed Permission, then all cached items of this type,
            // followed by fixed list entries for several system types.
            if (string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal))
                _cache.ClearCachedItemById(itemType.Name, itemId);
            if (string.Equals(itemType.Name, "Allowed Permission", StringComparison.Ordinal))
                _cache.ClearCachedItemById("ItemType", sourceId);
            _cache.ClearCachedItem(itemType.Name, new List<string>());

            if (string.Equals(itemType.Name, "Variable", StringComparison.Ordinal))
                _cache.ClearCachedItemById("Variable", "679A68AF3B5C404FB5991EC619689ABC");

            if (string.Equals(itemType.Name, "Locale", StringComparison.Ordinal))
                _cache.ClearCachedItemById("Locale", "60266B82BA1A4CBF877AD5F956165037", "Clear GetLocalesList");

            if (string.Equals(itemType.Name, "Language", StringComparison.Ordinal))
                _cache.ClearCachedItemById("Language", LanguagesList.LanguagesListFromCacheId, "Clear GetLanguagesFromCache");

            if (string.Equals(itemType.Name, "SystemEvent", StringComparison.Ordinal) || string.Equals(itemType.Name, "SystemEventHandler", StringComparison.Ordinal))
            {
                // systemEvent and systemEventHandler are used for building SystemUIEvents list on client
                _cache.ClearCachedItemById(itemType.Name, "E6437CC44F5D4AD7AA4158DF262E86DF", "Clear GetLanguagesFromCache"); // system_ui_events list is used systemEvent and systemEventHandler types.
            }

            if (string.Equals(itemType.Name, "Method", StringComparison.Ordinal))
                _cache.ClearCachedItemById(itemType.Name, "4B7B6E17656941A396AAB38CA7B916C7", "Clear ClientMethodsList");

            if (string.Equals(itemType.Name, "PackageElement", StringComparison.Ordinal))
                _cache.ClearCachedItemById(itemType.Name, "3FEA31390AEF405A988C63677845DCB7", "Clear GetPackageElementTypeInfo");

            // Change tracking for the new item is the last step and runs only on the normal path.
            _actionProcessor.Process(new TrackAddItemChange(itemType, itemId));
        }

        /// <summary>
        /// Default for the option of the same name. The item element is ignored; only the item type
        /// is asked about.
        /// </summary>
        private bool IsRebuildKeyedNameRequired(ItemTypeInfo itemTypeInfo, XmlElement item)
        {
            return _keyedName.IsRebuildKeyedNameRequired(itemTypeInfo);
        }

        /// <summary>
        /// Undoes the push made for ItemType adds on early returns. It does nothing for other types
        /// or when the variable is already gone. Removing the variable when the stack empties lets
        /// the next top-level ItemType add start a new stack.
        /// </summary>
        private void PopItemTypeProcessingFlag(ItemTypeInfo itemType)
        {
            if (!string.Equals(itemType.Name, "ItemType", StringComparison.Ordinal)
                || !_variables.SessionVariables.ContainsKey("ItemTypeProcessingFlags"))
                return;
            Stack<bool> scope = (Stack<bool>)_variables.SessionVariables["ItemTypeProcessingFlags"];
            scope.Pop();
            if (scope.Count == 0)
                _variables.SessionVariables.Remove("ItemTypeProcessingFlags");
        }

        /// <summary>
        /// The event request holds only type and id, so onAfterAdd handlers see the item by
        /// reference rather than the submitted property values. The arguments carry the single id
        /// and the related id read before onBeforeAdd.
        /// </summary>
        private void ExecuteOnAfterAdd(ItemTypeInfo itemTypeInfo, string itemId, string relatedItemId, bool runNonRequiredServerEvents)
        {
            var inDom = BaseXml.CreateNewXMLDocument();
            inDom.LoadXml("<Item type='" + itemTypeInfo.Name + "' id='" + itemId + "' />");
            var inDoms = new Dictionary<XmlDocument, object>();
            inDoms.Add(inDom, new OnAfterAddEventArgs(itemTypeInfo.Id, itemId, new string[] { itemId }, relatedItemId));

            _serverEvents.Execute(itemTypeInfo, "onAfterAdd", EventSpecificData.IsAfter | EventSpecificData.LogOriginatorServerEventDom, inDoms, runNonRequiredServerEvents);
        }

        /// <summary>
        /// For item types that unlock on logout, a new item already locked by the current user is
        /// recorded with a LockedItems relationship. That relationship is added through AddItemEx
        /// with this type as the parent, and a fault there is thrown as a server exception.
        /// </summary>
        private void AddLockedItemsIfRequired(ItemTypeInfo itemTypeInfo, string itemId)
        {
            if (itemTypeInfo.UnlockOnLogout)
            {
                var currentItemLockedInfo = _getItem.GetItemInfoFromDatabase(itemTypeInfo, new[] { "locked_by_id" }, new ItemCriteria(_errorLookup, "id", itemId));
                string currentUserId = _logonUserInfo.ArasUserId;
                if (string.Equals(currentUserId, currentItemLockedInfo.GetValue<string>("locked_by_id"), StringComparison.Ordinal))
                {
                    XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
                    XmlDocument addLockedItemQuery = BaseXml.CreateNewXMLDocument();
                    addLockedItemQuery.LoadXml
                            ("<Item type='LockedItems' action='add' doGetItem='0'><source_id>" + itemId
                           + "</source_id><source_type>" + itemTypeInfo.Id
                           + "</source_type><related_id>" + currentUserId + "</related_id></Item>");

                    AddItemEx(addLockedItemQuery, responseDom, itemTypeInfo.Name);

                    if (Soap.HasAnyFault(responseDom))
                    {
                        throw new InnovatorServerException(responseDom);
                    }
                }
            }
        }

        /// <summary>
        /// _applyItem walks the item's nested relationships and calls back with them. The callback
        /// always returns true, and the source id is the item's id attribute.
        /// </summary>
        private void AddItemRelationships(XmlElement item, ItemTypeInfo parentItemType, string tableName, AddItemImplementationAdditionalInfo additionalInfo)
        {
            string sourceId = item.GetAttribute("id");
            XmlDocument responseDataDom = BaseXml.CreateNewXMLDocument();
            _applyItem.ApplyItemRelationships(
                item, 
                responseDataDom,
                (IEnumerable<XmlElement> rels) =>
                {
                    AddItemRelationships_Implementation(sourceId, rels, parentItemType.Name, tableName, additionalInfo);
                    return true;
                },
                additionalInfo.IgnorePermissions
            );
        }

        /// <summary>
        /// Sort orders are tracked per relationship type name within one call. Example: for type R,
        /// the first unnumbered row gets GetMaxSortOrder for R's table and source, and each further
        /// unnumbered R row gets GetNextSortOrder of the tracked value. A row with an explicit
        /// sort_order of 512 raises the tracked value to 512, so a later unnumbered row gets
        /// GetNextSortOrder(512).
        /// </summary>
        private void AddItemRelationships_Implementation(string sourceId, IEnumerable<XmlElement> rels, string parentName, string tableName, AddItemImplementationAdditionalInfo additionalInfo)
        {
            if (rels == null)
                return;

            var isRelationshipActionSupported = additionalInfo.IsRelationshipActionSupported ?? IsRelationshipActionSupported;

            var docRelationship = BaseXml.CreateNewXMLDocument();
            var resultDom = BaseXml.CreateNewXMLDocument();
            var relationshipsTypesToMaxSortOrderMap = new Dictionary<string, int>();
            foreach (XmlElement rel in rels)
            {
                // Rows the filter rejects, for example updates or merges of existing rows, are
                // skipped without touching the sort-order map.
                if (!isRelationshipActionSupported(rel))
                    continue;

                var relationshipTypeInfo = GetRelationshipTypeInfo(rel);
                var userSortOrder = BaseXml.GetNodeElement(rel, "sort_order");
                if (string.IsNullOrEmpty(userSortOrder))
                {
                    if (relationshipsTypesToMaxSortOrderMap.ContainsKey(relationshipTypeInfo.Name))
                        relationshipsTypesToMaxSortOrderMap[relationshipTypeInfo.Name] = _sortOrder.GetNextSortOrder(relationshipsTypesToMaxSortOrderMap[relationshipTypeInfo.Name]);
                    else
                    {
                        var maxSortOrder = _sortOrder.GetMaxSortOrder(relationshipTypeInfo.InstanceData, sourceId);
                        relationshipsTypesToMaxSortOrderMap.Add(relationshipTypeInfo.Name, maxSortOrder);
                    }
                    XmlItem.SetItemProperty(rel, "sort_order", relationshipsTypesToMaxSortOrderMap[relationshipTypeInfo.Name].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    if (relationshipsTypesToMaxSortOrderMap.ContainsKey(relationshipTypeInfo.Name))
                    {
                        if (Conversions.ToInteger(userSortOrder) > relationshipsTypesToMaxSortOrderMap[relationshipTypeInfo.Name])
                            relationshipsTypesToMaxSortOrderMap[relationshipTypeInfo.Name] = Conversions.ToInteger(userSortOrder);
                    }
                    else
                        relationshipsTypesToMaxSortOrderMap.Add(relationshipTypeInfo.Name, Conversions.ToInteger(userSortOrder));
                }

                // The relationship is tied to this item, then copied as the sole root of a reused
                // document, which RemoveAll empties first.
                XmlItem.SetItemProperty(rel, "source_id", sourceId);
                docRelationship.RemoveAll();
                docRelationship.AppendChild(docRelationship.ImportNode(rel, true));

                // Each row is added without a permission check and with the caller's options. Only
                // a fault with a non-zero code stops the loop by throwing.
                AddRelationshipEx(docRelationship, resultDom, permissionCheck: false, parentName, tableName, additionalInfo);
                if (Soap.HasNonZeroFault(resultDom))
                {
                    throw new InnovatorServerException(resultDom);
                }
            }
        }

        /// <summary>
        /// Finds the parent type name when the caller gave none. For a RelationshipType item it is
        /// the item type named by source_id; if that cannot be found, it stays empty and
        /// AddRelationshipEx falls back to the source type. Every other relationship takes the
        /// parent registered for its relationship type. No table name is passed on.
        /// </summary>
        private void DirectAddRelationship(AddItemImplementationAdditionalInfo addItemInfo, ItemTypeInfo ct, XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement rel = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var parentTypeName = addItemInfo.TypeNameOfParentItem;
            if (string.IsNullOrEmpty(parentTypeName))
            {
                var isSourceItemPropNull = XmlItem.IsItemPropertyNull(rel, "source_id");
                var sourceId = _getItem.GetRelId(rel, "source_id");

                if (string.Equals(ct.Name, "RelationshipType", StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(sourceId) && !isSourceItemPropNull)
                    {
                        ItemTypeInfo sourceItemType = _cacheItemType.TryGetItemType(CriteriaType.Id, sourceId);
                        if (sourceItemType != null)
                        {
                            parentTypeName = sourceItemType.Name;
                        }
                    }
                }
                else
                {
                    parentTypeName = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, ct.Id).ParentItemTypeName;
                }
            }

            var permissionCheck = !addItemInfo.IgnorePermissions;
            AddRelationshipEx(inDom, outDom, permissionCheck, parentTypeName, null, addItemInfo);
        }

        /// <summary>
        /// The node is imported into its own document so the request-item lookup can find it as
        /// root. The relationship type is then looked up by the item type's name.
        /// </summary>
        private RelationshipTypeInfo GetRelationshipTypeInfo(XmlNode relationship)
        {
            var doc = BaseXml.CreateNewXMLDocument();
            doc.AppendChild(doc.ImportNode(relationship, true));
            XmlElement itemArg = Soap.GetNotNullRequestItem(doc, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(itemArg);
            var relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, itemType.Name);
            return relTypeInfo;
        }

        /// <summary>
        /// Moves the single new item into the start state through the lifecycle action, with
        /// LeaveNewVersionValueAsIs set in the instructions.
        /// </summary>
        private void SetLcState(ItemTypeInfo ct, string itemId, string startStateId)
        {
            var instructions = new SetItemStateInstructions { LeaveNewVersionValueAsIs = true };
            _actionProcessor.Process(new Aras.Server.Lifecycle.Abstractions.Internal.ItemStateSetting.SetItemState(ct, new[] { itemId }, null, startStateId, instructions));
        }

        /// <summary>
        /// Does nothing for an empty permission or when the item already has it. Otherwise the
        /// current user needs change-access on the item before the permission is updated. Example:
        /// when the request names the type's default permission, the second call finds it already
        /// set and returns.
        /// </summary>
        private void SetNewItemPermission(ItemTypeInfo ct, string itemId, string permissionToSet, bool doNotMarkItemsModified)
        {
            if (!string.IsNullOrEmpty(permissionToSet) && !string.Equals(_permissions.GetItemPermissionId(ct, itemId), permissionToSet, StringComparison.Ordinal))
            {
                _permissions.CheckPermissions(ct, new[] { itemId }, PermissionType.CanChangeAccess);
                _permissions.UpdateItemsPermission(ct, new[] { itemId }, permissionToSet, doNotMarkItemsModified);
            }
        }

        /// <summary>
        /// A property default takes precedence. Without one, a sequence property gets the text
        /// "Server Assigned", a list property an empty string and anything else null.
        /// ConvertPropertyValueToSequence ignores the incoming value, so the sequence text is never
        /// stored.
        /// </summary>
        private static string GetDefaultValueForProperty(PropertyInfo propInfo)
        {
            string defaultValue = null;
            if (!string.IsNullOrEmpty(propInfo.DefaultValue))
            {
                defaultValue = propInfo.DefaultValue;
            }
            else
            {
                switch (propInfo.DataType)
                {
                    case InnovatorDataType.sequence_:   return "Server Assigned";

                    case InnovatorDataType.list_:       return string.Empty;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns one parameter per property that GetDBCommandParameterForInsert keeps. The
        /// can-add check made here uses the same classification that chooses the default lifecycle
        /// map, and that map then drives the computed permission_id.
        /// </summary>
        private InnovatorDBCommandParameterCollection GenerateRowInfoForInsert(ItemTypeInfo itemType, XmlElement item, string itemId, AddItemImplementationAdditionalInfo additionalItemInfo)
        {
            PropertiesList propertiesList = itemType.GetProperties(_cacheProperties);
            var sqlParameters = new InnovatorDBCommandParameterCollection();
            string classification = _itemTypeModule.ValidateClassification(itemType, item);

            if (!additionalItemInfo.IgnorePermissions)
                itemType.HasCanAdd(_errorLookup, _getItem, item, classification, true, _permissions.CurrentSecurityPermissions);

            LifeCycleMapInfo defaultLcMap = itemType.GetDefaultLcMap(_actionProcessor, classification);

            ClassStructureLegacy.ClearPropsWithWrongClassPath(item, propertiesList, itemType.ClassStructure, _sessionI18NProvider.GetSessionI18nContext());

            // An empty string rather than null is passed on when no parent type name was supplied.
            string parentTypeName = string.Empty;
            if (!string.IsNullOrEmpty(additionalItemInfo.TypeNameOfParentItem))
            {
                parentTypeName = additionalItemInfo.TypeNameOfParentItem;
            }

            // All ml_string nodes are moved before any parameter is built, so the second loop
            // reads the moved values whatever the order of properties in the list.
            foreach (PropertyInfo info in propertiesList)
            {
                if (info.DataType == InnovatorDataType.ml_string_)
                {
                    _sessionI18NProvider.GetSessionI18nContext().MoveMLPropNdToRequiredTranslationPropNd(item, info.Name, propertiesList);
                }
            }

            var sqlParameterArgs = new AddGetDbCommandParameterArgs
            {
                ItemType = itemType,
                Item = item,
                ItemId = itemId,
                DefaultLcMap = defaultLcMap,
                ParentTypeName = parentTypeName,
                OverrideValueForSpecialProperties = additionalItemInfo.OverrideValueForSpecialProperties
            };
            foreach (PropertyInfo info in propertiesList)
            {
                sqlParameterArgs.PropDescr = info;
                var sqlParameter = GetDBCommandParameterForInsert(sqlParameterArgs);
                if (sqlParameter != null) sqlParameters.Add(sqlParameter);
            }

            // When a Property row is being added with data_type ml_string, HandleUnchangebleProps
            // adjusts the already-built parameters, using whether the sort-direction property
            // exists.
            if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) && sqlParameters["@data_type"] != null)
            {
                if (string.Equals(sqlParameters["@data_type"].Value?.ToString(), "ml_string", StringComparison.Ordinal))
                {
                    I18NHelperStatic.HandleUnchangebleProps(sqlParameters, _db.IsSortDirectionPropertyExists);
                }
            }

            return sqlParameters;
        }

        /// <summary>
        /// Only non-federated properties whose type is not string, ml_string or foreign get a
        /// parameter here; for all others null is returned. A value comes from the request node or
        /// the default unless the node is explicitly null, and then the override may replace it.
        /// Example: created_on gets "__now()" from the override, which ConvertPropertyValue turns
        /// into DateTime.UtcNow.
        /// </summary>
        private InnovatorDBCommandParameter GetDBCommandParameterForInsert(BaseGetDbCommandParameterArgs args)
        {
            if (args == null) throw new ArgumentNullException("args");

            var addArgs = (AddGetDbCommandParameterArgs)args;

            PropertyInfo propDescr = addArgs.PropDescr;
            ItemTypeInfo itemType = addArgs.ItemType;
            XmlElement item = addArgs.Item;

            InnovatorDBCommandParameter sqlParameter = null;
            InnovatorDataType propType = propDescr.DataType;
            string propName = propDescr.Name;

            if (!propDescr.IsFederated
                && (propType != InnovatorDataType.string_
                 && propType != InnovatorDataType.ml_string_
                 && propType != InnovatorDataType.foreign_))
            {
                var propValue = XmlItem.IsItemPropertyNull(item, propDescr.Xpath) ? null : GetPropertyValueFromNodeOrDefault(addArgs);

                var overriden = addArgs.OverrideValueForSpecialProperties != null ?
                                            addArgs.OverrideValueForSpecialProperties(propValue, addArgs) :
                                            OverrideValueForSpecialProperties(propValue, addArgs);

                // Three outcomes of the override: unknown leaves the value null without forcing
                // DBNull; known and null forces DBNull; known with a value passes that value on.
                propValue = overriden.IsUnknown ? null : overriden.Value;
                var insertDBNull = !overriden.IsUnknown && overriden.Value == null;

                // Conversion may also set insertDBNull. For date, decimal, float, integer and item
                // an empty value sets it, and a non-empty one clears it.
                object convertedPropertyValue = ConvertPropertyValue(propValue, addArgs, ref insertDBNull);

                ValidatePropertyValue(convertedPropertyValue, propName, propDescr, itemType, propType, item);

                // DBNull is sent explicitly. A null converted value without the flag produces no
                // parameter, so the column is left out of the insert.
                if (insertDBNull)
                {
                    sqlParameter = CreateInnovatorDBCommandParameter(addArgs, DBNull.Value);
                }
                else if (convertedPropertyValue != null)
                {
                    sqlParameter = CreateInnovatorDBCommandParameter(addArgs, convertedPropertyValue);
                }
            }

            return sqlParameter;
        }

        /// <summary>
        /// Registering the same id twice has no effect.
        /// </summary>
        public void RegisterNewIsRelationshipItemType(string itemTypeId)
        {
            if (!_newIsRelationshipItemTypes.Contains(itemTypeId))
            {
                _newIsRelationshipItemTypes.Add(itemTypeId, true);
            }
        }

        /// <summary>
        /// Runs after a new ItemType's nested relationships have been added. A polymorphic type's
        /// table, named by the passed string, is dropped. When is_relationship is set, a
        /// RelationshipType is created once per id, with its source and related ids taken from the
        /// data_source of the source_id and related_id Property rows; a missing row gives an empty
        /// id. Security functions are regenerated for non-polymorphic types.
        /// </summary>
        private void AfterItemTypeWithRelationshipsAdd(XmlElement itemType, string itemTypeTableName)
        {
            var implementationType = XmlItem.GetItemProperty(itemType, "implementation_type");
            if (string.Equals("polymorphic", implementationType, StringComparison.OrdinalIgnoreCase))
            {
                _db.InnDatabase.DropTable(itemTypeTableName);
            }

            var newItemTypeId = itemType.GetAttribute("id");
            var newItemTypeName = BaseXml.GetNodeElement(itemType, "name");
            if (string.Equals(BaseXml.GetNodeElement(itemType, "is_relationship"), "1", StringComparison.Ordinal)
                && !_newIsRelationshipItemTypes.Contains(newItemTypeId))
            {
                RegisterNewIsRelationshipItemType(newItemTypeId);

                var sourceIdProp = itemType.SelectSingleNode("Relationships/Item[@type='Property' and name='source_id']");
                var relatedIdProp = itemType.SelectSingleNode("Relationships/Item[@type='Property' and name='related_id']");
                var sourceItemTypeId = sourceIdProp != null ? BaseXml.GetNodeElement(sourceIdProp, "data_source") : string.Empty;
                var relatedItemTypeId = relatedIdProp != null ? BaseXml.GetNodeElement(relatedIdProp, "data_source") : string.Empty;
                var relTypeDoc = BaseXml.CreateNewXMLDocument();
                // The name and ids are concatenated directly into the XML, and AddItem then adds
                // the RelationshipType with doGetItem='0'.
                relTypeDoc.LoadXml(
                    "<Item type='RelationshipType' action='add' doGetItem='0'>" +
                    "<name>" + newItemTypeName + "</name>" +
                    "<relationship_id>" + newItemTypeId + "</relationship_id>" +
                    "<source_id>" + sourceItemTypeId + "</source_id>" +
                    "<related_id>" + relatedItemTypeId + "</related_id>" +
                    "</Item>");
                var addRelTypeResult = BaseXml.CreateNewXMLDocument();
                AddItem(relTypeDoc, addRelTypeResult);
                if (Soap.HasAnyFault(addRelTypeResult))
                {
                    throw new InnovatorServerException(addRelTypeResult);
                }
            }
            // Example: a versionable, non-polymorphic type with table T gets the version unique
            // constraint and an index IX_T_Config_Id_Is_Current on config_id and is_current.
            if (string.Equals(BaseXml.GetNodeElement(itemType, "is_versionable"), "1", StringComparison.Ordinal) && !string.Equals(implementationType, "polymorphic", StringComparison.OrdinalIgnoreCase))
            {
                _db.InnDatabase.AddVersionUniqueConstraint(itemTypeTableName);
                _db.InnDatabase.AddIndex(new DBIndexInfo
                {
                    TableName = itemTypeTableName,
                    IndexColumnNames = new List<string> {"config_id", "is_current"},
                    IndexName = $"IX_{itemTypeTableName}_Config_Id_Is_Current"
                });
            }
            if (!string.Equals(implementationType, "polymorphic", StringComparison.Ordinal))
            {
                IItemTypePermission itemTypePermission = _permissions.ItemTypePermissionFactory.GetPermissionById(newItemTypeId);
                _permissions.ItemTypePermissionController.RegenerateSecuredFunction(itemTypePermission, RegenerationStrategy.All, RegenerationMode.Optimized);
                // Types with at least one md5 property also get their token-protected function
                // regenerated.
                if (itemType.SelectNodes("Relationships/Item[@type='Property' and data_type='md5']").Count > 0)
                {
                    _tokenProtectedFunctions.RegenerateTokenProtectedFunction(itemTypePermission);
                }
            }
        }
        
        /// <summary>
        /// Adds foreign keys from the relationship's table to the source and related tables. The
        /// relationship's own table is found from relationship_id. Example:
        /// &lt;relationship_id&gt;ID&lt;/relationship_id&gt; is looked up by id, while
        /// &lt;relationship_id&gt;&lt;Item&gt;&lt;name&gt;N&lt;/name&gt;&lt;/Item&gt;&lt;/relationship_id&gt;
        /// is looked up by name. An error without an item context goes into a fresh document and is
        /// thrown.
        /// </summary>
        private void AfterRelationshipTypeWithRelationshipsAdd(XmlNode relationshipType)
        {
            XmlDocument appError = BaseXml.CreateNewXMLDocument();
            InnovatorDBCommandParameterCollection SQLparams = new InnovatorDBCommandParameterCollection();
            string SQLstr = null;

            // add the foreign keys related_id and source_id to the RelationshipType instance
            XmlNode relIdNode = relationshipType.SelectSingleNode("relationship_id/Item");
            XmlNode relIdValue;
            if (relIdNode == null)
            {
                relIdValue = relationshipType.SelectSingleNode("relationship_id");
                if (relIdValue == null)
                {
                    string message = _errorLookup.Lookup("AddItem_Implementation_RelNotFound");
                    Soap.SetErrorMessage(appError, FaultCodes.Aras_GeneralServerFault, message, "relationship_id could not be found");
                    throw new InnovatorServerException(appError);
                }

                SQLstr = "SELECT instance_data FROM " + _db.InnDatabase.GetTableName("ITEMTYPE") +
                " WHERE id=@id";
                SQLparams.Clear();
                SQLparams.Add("@id", InnovatorDataType.item_, relIdValue.InnerText);
            }
            else
            {
                XmlNode relIdItemNameNode = relIdNode.SelectSingleNode("name");
                if (relIdItemNameNode == null)
                {
                    string message = _errorLookup.Lookup("AddItem_Implementation_ItemTypeNameNotFound");
                    Soap.SetErrorMessage(appError, FaultCodes.Aras_GeneralServerFault, message, "SelectSingleNode of name returned Nothing");
                    throw new InnovatorServerException(appError);
                }

                SQLstr = "SELECT instance_data FROM " + _db.InnDatabase.GetTableName("ITEMTYPE") +
                " WHERE name=@name";
                SQLparams.Clear();
                SQLparams.Add("@name", InnovatorDataType.string_, relIdItemNameNode.InnerText);
            }

            string table1 = _db.InnDatabase.ExecuteSelectCommand(SQLstr, SQLparams).GetValue<string>("instance_data");

            // The source item type is found by id for a plain value or by name for a nested Item.
            // A source type without instance_data counts as unsaved and is refused.
            if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(relationshipType, "source_id")))
            {
                ItemTypeInfo sourceItemType;
                
                XmlNode sourceIdNode = relationshipType.SelectSingleNode("source_id/Item");
                if (sourceIdNode == null)
                    sourceItemType = _cacheItemType.GetItemType(CriteriaType.Id, BaseXml.GetNodeElement(relationshipType, "source_id"));
                else
                    sourceItemType = _cacheItemType.GetItemType(CriteriaType.Name, BaseXml.GetNodeElement(sourceIdNode, "name"));

                string relTypeName = sourceItemType.InstanceData;

                if (string.IsNullOrEmpty(relTypeName))
                {
                    string message = _errorLookup.Lookup("AddItem_Implementation_RelTypeSourceUnsaved");
                    Soap.SetErrorMessage(appError, FaultCodes.Aras_GeneralServerFault, message, "ItemType is unsaved because the instance_data property is empty.");
                    throw new InnovatorServerException(appError);
                }

                // One fixed source item type id, compared without case, gets no source foreign
                // key; every other source does.
                if (!string.Equals(sourceItemType.Id, "2073428E99384916938E3519AF1C0A44", StringComparison.OrdinalIgnoreCase))
                {
                    // create the FK
                    string newFKName = _db.InnDatabase.GetNewFKName();
                    SQLstr = "ALTER TABLE " + _db.InnDatabase.GetTableName(table1) + 
                        " ADD CONSTRAINT " + newFKName +
                        " FOREIGN KEY (source_id) REFERENCES " +
                        _db.InnDatabase.GetTableName(relTypeName) + " (id)";
                    _db.InnDatabase.ExecuteSQL(SQLstr);
                }
            }

            // The related side mirrors the source side, except that no related item type is exempt
            // from the foreign key.
            if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(relationshipType, "related_id")))
            {
                string relTypeName;

                XmlNode relatedIdNode = relationshipType.SelectSingleNode("related_id/Item");
                if (relatedIdNode == null)
                        relTypeName = _cacheItemType.GetItemType(CriteriaType.Id, BaseXml.GetNodeElement(relationshipType, "related_id")).InstanceData;
                else
                        relTypeName = _cacheItemType.GetItemType(CriteriaType.Name, BaseXml.GetNodeElement(relatedIdNode, "name")).InstanceData;

                if (string.IsNullOrEmpty(relTypeName))
                {
                    string message = _errorLookup.Lookup("AddItem_Implementation_RelTypeRelatedUnsaved");
                    Soap.SetErrorMessage(appError, FaultCodes.Aras_GeneralServerFault, message);
                    throw new InnovatorServerException(appError);
                }

                string newFKName = _db.InnDatabase.GetNewFKName();
                SQLstr = "ALTER TABLE " + _db.InnDatabase.GetTableName(table1) +
                    " ADD CONSTRAINT " + newFKName +
                    " FOREIGN KEY (related_id) REFERENCES " +
                    _db.InnDatabase.GetTableName(relTypeName) + " (id)";
                _db.InnDatabase.ExecuteSQL(SQLstr);
            }
        }

        private void AfterPropertyAdd(XmlElement aProperty, AddItemImplementationAdditionalInfo additionalItemInfo)
        {
            string propertyName = BaseXml.GetNodeElement(aProperty, "name");
            if (Constants.AutoGeneratedColumns.IsMatch(propertyName))
                return;

            string propId = aProperty.GetAttribute("id");
            InnovatorDataType DataType = DataTypesConverter.StringToInnDataTypes(BaseXml.GetNodeElement(aProperty, "data_type"));
            string storedLengthNd = BaseXml.GetNodeElement(aProperty, "stored_length");
            string precNd = BaseXml.GetNodeElement(aProperty, "prec");
            string scaleNd = BaseXml.GetNodeElement(aProperty, "scale");
            bool nullable = !string.Equals(BaseXml.GetNodeElement(aProperty, "is_required"), "1", StringComparison.Ordinal);
            bool keyed = string.Equals(BaseXml.GetNodeElement(aProperty, "is_keyed"), "1", StringComparison.Ordinal);
            bool indexed = string.Equals(BaseXml.GetNodeElement(aProperty, "is_indexed"), "1", StringComparison.Ordinal);
            var itemTypeId = BaseXml.GetNodeElement(aProperty, "source_id");
            var defValue = BaseXml.GetNodeElement(aProperty, "default_value");

            var tableName = additionalItemInfo.TableNameToUseInAfterPropertyAdd;
            if (string.IsNullOrEmpty(tableName))
                tableName = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId).InstanceData;

            PropertyTranslationsList Translations = null;
            // Translations are loaded only for ml_string or when there is no default value, and
            // those are exactly the two paths below that read them.
            if (DataType == InnovatorDataType.ml_string_ || string.IsNullOrEmpty(defValue))
                Translations = _i18NHelper.GetTranslationsList4Property(propertyName, itemTypeId);

            try
            {
                if (DataType == InnovatorDataType.ml_string_)
                {
                    var args = from x in Translations select x;

                    foreach (PropertyTranslationsList.TranslationInfo trans in args)
                    {
                        var col = new InnovatorDBColumn(trans.Name, InnovatorDataType.string_);
                        col.DefaultValue = trans.DefaultValue;
                        col.Collation = trans.LangCollation;
                        if (!string.IsNullOrEmpty(storedLengthNd))
                            col.StoredLength = Convert.ToInt32(storedLengthNd, System.Globalization.CultureInfo.InvariantCulture);
                        col.Nullable = nullable;
                        _db.InnDatabase.AddColumn(tableName, col);
                    }
                }
                else
                {
                    var innDatabase = _db.InnDatabase;
                    // Decimal columns also get a user-defined SQL type named after the property id,
                    // carrying precision, scale and nullability.
                    if (DataType == InnovatorDataType.decimal_)
                    {
                        string SQLDataTypeClause = innDatabase.GetSQLType(DataType, null, Conversions.ToInteger(precNd), Conversions.ToInteger(scaleNd));
                        string NullableClause = nullable ? " NULL" : " NOT NULL";
                        innDatabase.CreateUserDefinedDataType(("DATA_TYPE_" + propId), SQLDataTypeClause, NullableClause);
                    }
                    var column = new InnovatorDBColumn(propertyName, DataType);
                    if (!string.IsNullOrEmpty(scaleNd))
                        column.Scale = Convert.ToInt32(scaleNd, System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(precNd))
                        column.Precision = Convert.ToInt32(precNd, System.Globalization.CultureInfo.InvariantCulture);
                    column.Nullable = nullable;
                    if (!string.IsNullOrEmpty(storedLengthNd))
                        column.StoredLength = Convert.ToInt32(storedLengthNd, System.Globalization.CultureInfo.InvariantCulture);
                    // Translations was always loaded on this path, since an empty defValue was one
                    // of the loading conditions. The first non-empty translation default becomes
                    // the column default.
                    if (string.IsNullOrEmpty(defValue))
                    {
                        foreach (var trans in Translations)
                        {
                            defValue = trans.DefaultValue;
                            if (!string.IsNullOrEmpty(defValue))
                                break;
                        }
                    }
                    column.DefaultValue = defValue;
                    innDatabase.AddColumn(tableName, column);
                    if (DataType == InnovatorDataType.md5_)
                    {
                        innDatabase.AddSecuredStringColumnProtection(tableName, propertyName, _tokenProtectedFunctions.FunctionProtectionToken);
                    }
                    if (indexed)
                    {
                        innDatabase.AddIndex(tableName, propertyName);
                    }
                    if (keyed)
                    {
                        _db.AddToUniqueConstraint(itemTypeId, tableName, propId, propertyName);
                    }
                }
            }
            catch (InnovatorDatabaseException e)
            {
                // Database errors are mapped to a normalized exception using only the Property
                // element as context; when no mapping applies, the original exception is rethrown
                // with its stack.
                System.Exception normalizedException;
                var exceptionNormalizer = new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig,
                    _permissions.CurrentSecurityPermissions, null, null, aProperty, null, null, null, null);
                if (exceptionNormalizer.TryGetValidException(e, out normalizedException))
                {
                    throw normalizedException;
                }

                throw;
            }
        }
        #region AddRelationshipEx_Helpers
        /// <summary>
        /// Turns a relationship request into a plain add of the relationship row, then writes
        /// related_id, permissions and caches separately. Faults found before the insert are
        /// written into outDom and the method returns without throwing.
        /// </summary>
        internal void AddRelationshipEx(XmlDocument inDom, XmlDocument outDom, bool permissionCheck, string parentTypeName, string itemTypeTableName, AddItemImplementationAdditionalInfo additionalInfo)
        {
            XmlDocument relatedItemDom = null;
            XmlElement itemArg = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var relationshipItemId = itemArg.GetAttribute("id");
            ItemTypeInfo relationshipItemType = _cacheItemType.GetItemType(itemArg);
            RelationshipTypeInfo relationshipTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, relationshipItemType.Name);

            ItemTypeInfo sourceItemTypeInfo = null;
            // A relationship type without a source needs source_type in the request, and that
            // value is looked up as an item type id.
            if (string.IsNullOrEmpty(relationshipTypeInfo.SourceId))
            {
                var sourceTypeName = BaseXml.GetNodeElement(itemArg, "source_type");
                if (string.IsNullOrEmpty(sourceTypeName))
                    throw new ArgumentException("Property with name=source_type is not specified for 'for all' relationship.");
                sourceItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, sourceTypeName);
            }
            else
                sourceItemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Id, relationshipTypeInfo.SourceId);

            // A behavior in the request wins; otherwise the relationship type's behavior is used.
            string behavior = BaseXml.GetNodeElement(itemArg, "behavior");
            if (string.IsNullOrEmpty(behavior))
            {
                behavior = relationshipTypeInfo.Behavior;
            }

            string sourceId = BaseXml.GetNodeElement(itemArg, "source_id");
            // A missing or invalid source_id ends the add with a fault but no exception. Only
            // RelationshipType and StoredSecureMessage may have no source. IsIdValid is called
            // with false here, unlike the true used elsewhere.
            if (!GuidModule.IsIdValid(sourceId, false)
                && !string.Equals(relationshipTypeInfo.Name, "RelationshipType", StringComparison.Ordinal)
                && !string.Equals(relationshipTypeInfo.Name, "StoredSecureMessage", StringComparison.Ordinal))
            {
                string message = _errorLookup.Lookup("AddRelationshipEx_NoSourceItem");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message,
                    "ItemMethods: AddRelationshipEx: Source item for " + relationshipTypeInfo.Name + " is not specified");
                return;
            }

            if (permissionCheck)
                CheckCanAddPermissions(relationshipItemType, sourceItemTypeInfo, itemArg, relationshipItemId, sourceId);

            // Three forms of related_id. Example: <related_id>ID</related_id> gives relatedItemId
            // ID; an empty element gives null with relatedItemIdIsNull true; <related_id><Item
            // …/></related_id> is cut out into relatedItemDom, its id attribute is used when
            // present, and that item is applied separately after the insert.
            string relatedItemId = null;
            bool relatedItemIdIsNull = XmlItem.IsItemPropertyNull(itemArg, "related_id");
            var relatedIdRelationship = (XmlElement)itemArg.SelectSingleNode("related_id/Item");
            var relatedItemAdditionalInfo = new AddItemImplementationAdditionalInfo();
            if (relatedIdRelationship == null)
            {
                if (!relatedItemIdIsNull)
                {
                    relatedItemId = BaseXml.GetNodeElement(itemArg, "related_id");
                    if (string.IsNullOrEmpty(relatedItemId))
                    {
                        relatedItemId = null;
                        relatedItemIdIsNull = true;
                    }
                }
            }
            else
            {
                //Content of nested related_id element will be passed to the new document as root
                itemArg.RemoveChild(relatedIdRelationship.ParentNode);

                // The inline related item is applied with these options, so a dependent related
                // item bypasses the parent-existence check.
                relatedItemAdditionalInfo.SafeAddDependent = true;

                relatedItemId = relatedIdRelationship.HasAttribute("id") ? relatedIdRelationship.GetAttribute("id") : null;
                relatedItemDom = BaseXml.CreateNewXMLDocument();
                relatedItemDom.LoadXml(relatedIdRelationship.OuterXml);
            }

            // When no sort_order is given, GetMaxSortOrder for the relationship table and source
            // decides it.
            var sortOrderValue = BaseXml.GetNodeElement(itemArg, "sort_order");
            if (string.IsNullOrEmpty(sortOrderValue))
            {
                var sortOrder = _sortOrder.GetMaxSortOrder(relationshipTypeInfo.InstanceData, sourceId);
                sortOrderValue = sortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // The rebuilt request copies every attribute and child element except related_id. It
            // forces the type name and action, sets rel_rules_checked='1', and sets source_id,
            // behavior and sort_order as properties. related_id travels only as an attribute, so
            // the insert does not store it; UpdateRelatedIdProperty writes it afterwards.
            var addRelationshipDom = BaseXml.CreateNewXMLDocument("<Item />");
            var addRelationshipNode = addRelationshipDom.DocumentElement;
            foreach (XmlNode attribute in itemArg.SelectNodes("@*"))
            {
                addRelationshipNode.SetAttribute(attribute.Name, attribute.Value);
            }
            addRelationshipNode.SetAttribute("type", relationshipTypeInfo.Name);
            addRelationshipNode.SetAttribute("action", additionalInfo.ActionForRelationship ?? "add");
            if (!string.IsNullOrEmpty(relationshipItemId))
            {
                addRelationshipNode.SetAttribute("id", relationshipItemId);
            }
            addRelationshipNode.SetAttribute("rel_rules_checked", "1");
            foreach (XmlNode nestedElement in itemArg.SelectNodes("*[local-name(.)!='related_id']"))
            {
                addRelationshipNode.AppendChild(addRelationshipNode.OwnerDocument.ImportNode(nestedElement, true));
            }

            if (relatedItemId != null)
                addRelationshipNode.SetAttribute("related_id", relatedItemId);
            XmlItem.SetItemProperty(addRelationshipNode, "source_id", sourceId);
            XmlItem.SetItemProperty(addRelationshipNode, "behavior", behavior);
            XmlItem.SetItemProperty(addRelationshipNode, "sort_order", sortOrderValue);

            // Falls back to the source item type's name for the behavior computation when no
            // parent name was passed.
            if (string.IsNullOrEmpty(parentTypeName) && sourceItemTypeInfo != null)
                parentTypeName = sourceItemTypeInfo.Name;

            // These options mark the nested add as coming from here, so it is inserted instead of
            // rerouted, and they suppress its onAfterAdd.
            var relatedItemAdditionalInfo2 = new AddItemImplementationAdditionalInfo();
            relatedItemAdditionalInfo2.TypeNameOfParentItem = parentTypeName;
            relatedItemAdditionalInfo2.TableNameToUseInAfterPropertyAdd = itemTypeTableName;
            relatedItemAdditionalInfo2.IsCalledFromAddRelationshipEx = true;
            relatedItemAdditionalInfo2.SkipOnAfterAdd = true;
            additionalInfo.SetupAdditionalInfoForRelationships?.Invoke(relatedItemAdditionalInfo2);

            // The inline related item, if any, is imported under related_id for onBeforeAdd and
            // then removed again before the insert.
            AddItemEx(addRelationshipDom, outDom, relatedItemAdditionalInfo2, relatedItemDom);

            if (Soap.HasAnyFault(outDom))
            {
                return;
            }

            //Update source and related item dom with id and values of the new relationship
            itemArg = Soap.GetNotNullResponseItem(outDom, _errorLookup);
            relationshipItemId = itemArg.GetAttribute("id");
            // sourceId is passed by reference and may be replaced by the transaction before it is
            // used below.
            _transaction.TransactionAddRelToCheckIfNeed(relationshipTypeInfo, ref sourceId);

            if (relatedIdRelationship != null)
            {
                LockUnlock.LockUnlockItemAdditionalInfo relatedItemAdditionalInfo3 = null;
                if (relatedIdRelationship.GetAttribute("action") == "unlock")
                {
                    // Flag is Used to pass Info to Method LockUnlock which is the root of both actions LockUnlock
                    // 2 conditions for LockUnlock action
                    // 1. If user Performes an VersionableItem.Action UnLock, In this case the flag is not set and Item under LockUnlock is RootElement.
                    // 2. If While Root Action is something else and one relationship under this has a action UnLock. Root is something else and it is not the unlockAction. Here the flag is set.
                    // In case LockUnlock if the action value for not Root Element the item will be unlocked and removed from LockedItems Relationship
                    // In case 2. When an item is unlocked the relationship to lockedItems gets removed
                    // In Sumary: if LockUnlock is called with an flag and not the root item will be removed. Definition is Item with UnLocking Context pass flag. LockAction doesn't have is context.

                    relatedItemAdditionalInfo3 = new LockUnlock.LockUnlockItemAdditionalInfo();
                    relatedItemAdditionalInfo3.FlagToIndicateThatNotRootItemIsUnlockingWhichShouldBeRemovedWhileImplementingI005256Issue = true;
                }
                var relatedIdUpdateResult = BaseXml.CreateNewXMLDocument();
                // The inline related item is applied on its own, with SafeAddDependent set and
                // with the unlock context when its action is unlock. A fault is copied into
                // outDom, and a zero fault code is raised to the general server fault code.
                _applyItem.ApplyItem(relatedItemDom, relatedIdUpdateResult, relatedItemAdditionalInfo, relatedItemAdditionalInfo3);

                if (Soap.HasAnyFault(relatedIdUpdateResult))
                {
                    BaseXml.CopyXmlDocument(outDom, relatedIdUpdateResult);
                    if (Soap.HasZeroFault(outDom))
                    {
                        Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                    }
                    return;
                }

                XmlNodeList queryResultNodes = relatedIdUpdateResult.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");

                // Exactly one Item must come back; any other count becomes a fault naming that
                // count.
                if (queryResultNodes.Count != 1)
                {
                    string message = _errorLookup.Lookup("AddRelationshipEx_RelatedShouldBeOnlyOne");
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message,
                        "ItemMethods: AddRelationshipEx: " + queryResultNodes.Count.ToString() + " related items found. Must be one and only one.");
                    return;
                }

                // The response's related_id is emptied, then filled with a copy of the applied
                // related item, whose id becomes relatedItemId.
                XmlItem.SetItemProperty(itemArg, "related_id", string.Empty);

                relatedIdRelationship = (XmlElement)queryResultNodes.Item(0);
                itemArg.SelectSingleNode("related_id").AppendChild(outDom.ImportNode(relatedIdRelationship, true));
                relatedItemId = relatedIdRelationship.GetAttribute("id");
            }
            else if (relatedItemId != null)
            {
                if (relatedItemIdIsNull)
                {
                    XmlItem.RemoveItemProperty(itemArg, "related_id");
                }
                else
                {
                    XmlItem.SetItemProperty(itemArg, "related_id", relatedItemId);

                }
            }
            
            //Update related_id property in related_id element. Should be done to support the case when
            //adding a new versionable item with synced generation behavior.
            UpdateValueOrRelatedIdAndPermission(relationshipTypeInfo, relationshipItemType, sourceItemTypeInfo, relatedItemId, behavior, sourceId, itemArg, relationshipItemId, additionalInfo);

            //Update related_id in rel table and cache
            UpdateValueOfRelatedIdInDbAndCache(relationshipTypeInfo, relatedItemId, relatedItemIdIsNull, relationshipItemId, sourceId);

            // The relationship's onAfterAdd runs here only when its type has no onAdd handler, and
            // the response is cloned as the root of a separate document for it.
            if (_serverEvents.GetServerEventsHandlerMethodsFromCache(relationshipItemType.Id, "onAdd").Count < 1)
            {
                var tempIomDom = BaseXml.CreateNewXMLDocument("<Empty />"); //Empty name is used for passing root element though Innovator Dom
                tempIomDom.ReplaceChild(tempIomDom.ImportNode(outDom.DocumentElement.CloneNode(true), true), tempIomDom.DocumentElement);
                var tempInDom = new Dictionary<XmlDocument, object>();
                tempInDom.Add(tempIomDom, new OnAfterAddEventArgs(relationshipItemType.Id, relationshipItemId, new string[] { relationshipItemId }, relatedItemId));
                _serverEvents.Execute(relationshipItemType, "onAfterAdd", EventSpecificData.IsAfter | EventSpecificData.LogOriginatorServerEventDom, tempInDom, doRunServerEvents: true);
            }
        }

        //For all relationships
        private void CheckCanAddPermissions(ItemTypeInfo relationshipItemTypeInfo, ItemTypeInfo sourceItemTypeInfo, XmlElement item, string itemId, string sourceId)
        {
            if (!relationshipItemTypeInfo.IsRelationshipAndUseSrcAccess)
            {
                relationshipItemTypeInfo.HasCanAdd(_errorLookup, _getItem, item, doThrowExIfNoCanAdd: true, permissions: _permissions.CurrentSecurityPermissions);
            }
            else
            {
                _permissions.CheckPermissions(relationshipItemTypeInfo, new[] { itemId }, PermissionType.CanAdd, new PermissionsInfo2AddRelationship(sourceId, sourceItemTypeInfo.Id));
            }
        }

        /// <summary>
        /// relatedItemType receives the relationship's own item type from AddRelationshipEx. After
        /// related_id is written, rows that use source access copy their access columns from the
        /// source row.
        /// </summary>
        private void UpdateValueOrRelatedIdAndPermission(RelationshipTypeInfo relationshipType, ItemTypeInfo relatedItemType, ItemTypeInfo srcItemType, string relatedItemId, string newBehavior, string sourceId, XmlElement rel, string itemId, AddItemImplementationAdditionalInfo additionalInfo)
        {
            UpdateRelatedIdProperty(relatedItemId, relationshipType, newBehavior, itemId, rel, relatedItemType, additionalInfo);

            if (relatedItemType.IsRelationshipAndUseSrcAccess && srcItemType != null && !string.IsNullOrEmpty(sourceId))
            {
                UpdateUseSrcAccessRelationshipsPerms(relationshipType, srcItemType.InstanceData, sourceId, new[] { itemId });
            }
        }

        /// <summary>
        /// Writes related_id with a separate UPDATE. Example: with float behaviour on a
        /// versionable, non-polymorphic related type, a related id R of generation 2 is replaced by
        /// the id of the is_current row sharing R's config_id, say generation 3. Otherwise R is
        /// stored unchanged. A null related id is an error only for types in
        /// RelationshipTypesThatMustHaveRelatedId.
        /// </summary>
        private void UpdateRelatedIdProperty(string relatedItemId, RelationshipTypeInfo relationshipType, string newBehavior, string itemId, XmlElement rel, ItemTypeInfo relatedItemType, AddItemImplementationAdditionalInfo additionalInfo)
        {
            InnovatorDBCommandParameterCollection SQLparams = new InnovatorDBCommandParameterCollection();

            if (relatedItemId != null)
            {
                string relatedIdToLastGenStatement;
                if (NeedUpdateRelatedIdToLastGeneration(relationshipType, newBehavior, additionalInfo))
                {
                    string relatedInstanceData = _db.InnDatabase.GetTableName(relationshipType.RelatedInstanceData);
                    relatedIdToLastGenStatement = string.Format
                    (@"    [RELATED_ID] = (SELECT [id] 
                       FROM   {0}
WHERE  [IS_CURRENT] = @is_current 
AND [CONFIG_ID] = (SELECT [CONFIG_ID] 
                                                 FROM   {0}
                                                 WHERE  [ID] = @related_id)) 
", relatedInstanceData);
                    SQLparams.Add("@is_current", InnovatorDataType.boolean_, "1");
                }
                else
                {
                    relatedIdToLastGenStatement = "[RELATED_ID] = @related_id";
                }
                SQLparams.Add("@related_id", InnovatorDataType.item_, relatedItemId);

                
                string SQLstr = string.Format($@"
UPDATE {_db.InnDatabase.GetTableName(relationshipType)}
SET{relatedIdToLastGenStatement}
WHERE [ID] = @id");

                SQLparams.Add("@id", InnovatorDataType.item_, itemId);
                var exceptionNormalizer = new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig, _permissions.CurrentSecurityPermissions, 
                    itemId, relatedItemType, rel, _cacheProperties, _getItem, _db.InnDatabase, _xProperties);
                _db.InnDatabase.ExecuteSQL(SQLstr, SQLparams, exceptionNormalizer);
            }
            else
            {        
                if (Constants.RelationshipTypesThatMustHaveRelatedId.Contains(relationshipType.Name))
                    throw new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.RelatedIdRequiredForRelType", relationshipType.Name));
            }
        }

        /// <summary>
        /// True only when the relationship type has a related type, floating is allowed by the
        /// options, and the related type is versionable and not polymorphic. The behavior must also
        /// be float or hard_float, compared case-sensitively.
        /// </summary>
        private bool NeedUpdateRelatedIdToLastGeneration(RelationshipTypeInfo relationshipType, string behavior, AddItemImplementationAdditionalInfo additionalInfo)
        {
            if (string.IsNullOrEmpty(relationshipType.RelatedId) || !additionalInfo.FloatRelatedItemOnRelationship)
                return false;

            var relatedTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relationshipType.RelatedId);
            return relatedTypeInfo.IsVersionable 
                && relatedTypeInfo.ImplementationType != ImplementationType.Polymorphic
                && (string.Equals(behavior, "float", StringComparison.Ordinal) || string.Equals(behavior, "hard_float", StringComparison.Ordinal));
        }

        /// <summary>
        /// Copies permission, team, owner and manager from the source row to the given relationship
        /// rows. It then repeats this for relationship types whose source is the relationship's
        /// item type, using each relationship row as the new source for the rows hanging off it.
        /// The recursion stops where a relationship type has no relationship types of its own.
        /// </summary>
        private void UpdateUseSrcAccessRelationshipsPerms(RelationshipTypeInfo relationshipType, string srcInstanceData, string sourceId, string[] itemIds)
        {
            var criteria = new ItemCriteria(_errorLookup, "rel.[ID]", itemIds);
            var tableName = _db.InnDatabase.GetTableName(relationshipType);
            string SQLstr = FormattableString.Invariant($@"UPDATE {tableName}
SET
	[PERMISSION_ID] = src.[PERMISSION_ID],
	[TEAM_ID] = src.[TEAM_ID],
	[OWNED_BY_ID] = src.[OWNED_BY_ID],
	[MANAGED_BY_ID] = src.[MANAGED_BY_ID]
FROM {tableName} rel
INNER JOIN {_db.InnDatabase.GetTableName(srcInstanceData)} src
ON rel.[SOURCE_ID] = src.[ID] AND src.[ID] = @srcId
WHERE {criteria.SqlClause}");

            var SQLparams = new InnovatorDBCommandParameterCollection(criteria)
            {
                {"@srcId", InnovatorDataType.item_, sourceId}
            };
            _db.InnDatabase.ExecuteSQL(SQLstr, SQLparams);

            List<RelationshipTypeInfo> relationshipsTypesList = _cacheRelationshipType.GetRelTypesList(relationshipType.RelationshipId, true);
            if (relationshipsTypesList.Count == 0)
            {
                return;
            }

            foreach (var itemId in itemIds)
            {
                var useSrcAccessRelationList = _permissions.GetUseSrcAccessRelshipItemsDictionary(new[] { itemId }, relationshipsTypesList);
                foreach (var useSrcAccessRel in useSrcAccessRelationList)
                {
                    // The dictionary key is an index into relationshipsTypesList, and the value
                    // holds the ids of the rows that use source access.
                    RelationshipTypeInfo relTypeInfo = relationshipsTypesList[useSrcAccessRel.Key];
                    string[] idsOfRelationshipItems = useSrcAccessRel.Value.ToArray();
                    UpdateUseSrcAccessRelationshipsPerms(relTypeInfo, relationshipType.InstanceData, itemId, idsOfRelationshipItems);
                }
            }
        }

        /// <summary>
        /// Runs when related_id was given explicitly, as an id or as null. For a new
        /// RelationshipType it updates the data source of the related_id property on the
        /// relationship's item type, adds a foreign key when a related type is given, and clears
        /// caches. For Morphae it clears the ItemType cache of the source.
        /// </summary>
        private void UpdateValueOfRelatedIdInDbAndCache(RelationshipTypeInfo relationshipType, string relatedItemId, bool relatedItemIdIsNull, string itemId, string sourceId)
        {
            if (relatedItemId != null | relatedItemIdIsNull)
            {
                if (string.Equals(relationshipType.Name, "RelationshipType", StringComparison.Ordinal))
                {
                    //RelationshipType cached items are updated here instead of AddItemInternal.AfterRelationshipTypeWithRelationshipsAdd, 
                    //because result of _cacheRelationshipType.GetRelTypeInfo() will be cached as NULL in RelationshipTypesList within ClRelObj chache for NULL relatedItemId
                    _cache.ClearCachedItemById(relationshipType.Name, itemId);

                    RelationshipTypeInfo newRelationshipDef = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, itemId);
                    string tableName;
                    // Despite its name, tableName holds the relationship item type id, which is
                    // what UpdateDataSourceForProperty and the final cache clear receive.
                    if (!string.IsNullOrEmpty(newRelationshipDef.RelationshipId))
                        tableName = newRelationshipDef.RelationshipId;
                    else
                    {
                        XmlDocument error = BaseXml.CreateNewXMLDocument();
                        string message = _errorLookup.Lookup("AddRelationshipEx_RelTypeDamaged");
                        Soap.SetErrorMessage(error, FaultCodes.Aras_GeneralServerFault, message, "ItemMethods: AddRelationshipEx: the relationship does not have a relationship id");
                        throw new InnovatorServerException(error);
                    }

                    _updateItem.UpdateDataSourceForProperty(tableName, "related_id", relatedItemId, false);

                    if (!string.IsNullOrEmpty(relatedItemId))
                    {
                        ItemTypeInfo relatedItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, relatedItemId);
                        _db.InnDatabase.AddForeignKeyConstraint(newRelationshipDef.InstanceData, relatedItemTypeInfo.InstanceData, propertyName: "related_id");
                    }
                    _cache.ClearCachedItemById(relationshipType.Name, tableName);
                }
                if (string.Equals(relationshipType.Name, "Morphae", StringComparison.Ordinal) && !string.IsNullOrEmpty(sourceId))
                {
                    _cache.ClearCachedItemById("ItemType", sourceId);
                }
            }
        }
        #endregion

        /// <summary>
        /// Converts the text value to the typed value for the column's data type. Example for
        /// integer: "" gives DBNull, "42" gives 42, and "4.5" raises a format error for the
        /// property. Booleans are never null, and sequences ignore the incoming value. For date,
        /// decimal, float, integer and item the flag is assigned from emptiness; list and ubigint
        /// only ever set it to true.
        /// </summary>
        private object ConvertPropertyValue(string propValue, AddGetDbCommandParameterArgs addArgs, ref bool insertDBNull)
        {
            PropertyInfo propDescr = addArgs.PropDescr;
            InnovatorDataType propType = propDescr.DataType;
            ItemTypeInfo itemType = addArgs.ItemType;
            XmlElement item = addArgs.Item;
            string itemId = addArgs.ItemId;
            string propName = propDescr.Name;
            string xpath = propDescr.Xpath;

            var doc = BaseXml.CreateNewXMLDocument();
            object convertedPropertyValue = null;

            if (propType == InnovatorDataType.boolean_)
            {
                convertedPropertyValue = ConvertPropertyValueToBoolean(propValue);
            }
            if (propType == InnovatorDataType.date_)
            {
                insertDBNull = string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ConvertPropertyValueToDate(propValue, itemType, item, itemId, propName);
            }
            if (propType == InnovatorDataType.decimal_)
            {
                insertDBNull = string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ConvertPropertyValueToDecimal(propValue, itemType, item, itemId, propName);
            }
            if (propType == InnovatorDataType.float_)
            {
                insertDBNull = string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ConvertPropertyValueToDouble(propValue, itemType, item, itemId, propName);
            }
            if (propType == InnovatorDataType.integer_)
            {
                insertDBNull = string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ConvertPropertyValueToInteger(propValue, itemType, item, itemId, propName);
            }
            if (propType == InnovatorDataType.item_)
            {
                insertDBNull = string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ComputeItemPropertyValue(propValue, doc, propDescr);
                // Runs even when the value is empty, so a Property row with an empty source_id
                // still triggers the Property cache clear.
                ClearCacheForPropertyItem(propValue, propName, itemType);
            }
            if (propType == InnovatorDataType.list_)
            {
                convertedPropertyValue = propValue;
                insertDBNull = insertDBNull || string.IsNullOrEmpty((string)convertedPropertyValue);
            }
            if (propType == InnovatorDataType.sequence_)
            {
                convertedPropertyValue = ConvertPropertyValueToSequence(itemType, propName, propDescr, doc);
            }
            if (propType == InnovatorDataType.ubigint_)
            {
                insertDBNull = insertDBNull || string.IsNullOrEmpty(propValue);
                convertedPropertyValue = insertDBNull ? null : ConvertPropertyValueToBytes(propValue, itemType, item, itemId, propName);
            }
            if (propType == InnovatorDataType.string_)
            {
                convertedPropertyValue = propValue;
            }

            switch (propType)
            {
                case InnovatorDataType.image_:
                case InnovatorDataType.formatted_text_:
                case InnovatorDataType.color_:
                case InnovatorDataType.text_:
                case InnovatorDataType.filter_list_:
                    convertedPropertyValue = propValue;
                    break;
            }
            // For these types an empty value becomes DBNull; anything else is stored as given.
            if (propType == InnovatorDataType.foreign_
                || propType == InnovatorDataType.color_list_
                || propType == InnovatorDataType.md5_
                || propType == InnovatorDataType.ml_string_)
            {
                if (string.IsNullOrEmpty(propValue))
                {
                    convertedPropertyValue = null;
                    insertDBNull = true;
                }
                else
                {
                    convertedPropertyValue = propValue;
                }
            }
            // Nested Item children count as values even when the text is empty. When values exist
            // and the node is not ignored, the list's MVList converts the property element into
            // its stored form.
            if (propType == InnovatorDataType.mv_list_)
            {
                convertedPropertyValue = propValue;
                bool hasMultiValues = item.SelectNodes(xpath + "/Item").Count > 0;
                if (string.IsNullOrEmpty(propValue) && !hasMultiValues)
                {
                    convertedPropertyValue = null;
                    insertDBNull = true;
                }
                if (!string.IsNullOrEmpty(propValue) | hasMultiValues && !addArgs.IgnorePropertyNode)
                {
                    convertedPropertyValue = _cacheList.GetList(propDescr.DataSource, CriteriaType.Id).MVList.ConvertToSaveInDB(XmlItem.XmlElement(propDescr, item, false, _sessionI18NProvider.GetSessionI18nContext()), _getItem, _skipItem);
                }
            }
            return convertedPropertyValue;
        }

        /// <summary>
        /// Parsing errors and overflow both become property-specific server exceptions that name
        /// the item type, id, property and offending value.
        /// </summary>
        private byte[] ConvertPropertyValueToBytes(string propValue, ItemTypeInfo itemType, XmlElement item, string itemId, string propName)
        {
            byte[] convertedPropertyValue;
            try
            {
                convertedPropertyValue = UBigIntConverter.ToBytes(propValue);
            }
            catch (FormatException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            catch (OverflowException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }

            return convertedPropertyValue;
        }

        /// <summary>
        /// Parsed with invariant number formatting, so "1.5" gives 1.5 in every session culture,
        /// and text such as "abc" becomes a format error for the property.
        /// </summary>
        private decimal ConvertPropertyValueToDecimal(string propValue, ItemTypeInfo itemType, XmlElement item, string itemId, string propName)
        {
            decimal convertedPropertyValue;
            try
            {
                convertedPropertyValue = Convert.ToDecimal(propValue, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            catch (FormatException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            catch (OverflowException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            return convertedPropertyValue;
        }

        /// <summary>
        /// Example: "1e400" either overflows during parsing or comes back as infinity, and the
        /// explicit check routes both to the overflow exception for the property.
        /// </summary>
        private double ConvertPropertyValueToDouble(string propValue, ItemTypeInfo itemType, XmlElement item, string itemId, string propName)
        {
            double convertedPropertyValue;
            try
            {
                convertedPropertyValue = Convert.ToDouble(propValue, System.Globalization.NumberFormatInfo.InvariantInfo);
                if (double.IsInfinity(convertedPropertyValue))
                    throw new OverflowException("Value was either too large or too small for a Double.");
            }
            catch (FormatException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            catch (OverflowException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            return convertedPropertyValue;
        }

        /// <summary>
        /// Example: "2147483648" overflows int and "12.0" is a format error; both are reported
        /// against the property.
        /// </summary>
        private int ConvertPropertyValueToInteger(string propValue, ItemTypeInfo itemType, XmlElement item, string itemId, string propName)
        {
            int convertedPropertyValue;
            try
            {
                convertedPropertyValue = Convert.ToInt32(propValue, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            catch (FormatException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            catch (OverflowException e)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueOverflowException), itemType.Name, itemId,
                    _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
            }
            return convertedPropertyValue;
        }

        /// <summary>
        /// "__now()" becomes the current UTC time. Any other text is parsed in the session's time
        /// zone, and only format errors are wrapped.
        /// </summary>
        private DateTime ConvertPropertyValueToDate(string propValue, ItemTypeInfo itemType, XmlElement item, string itemId, string propName)
        {
            DateTime convertedPropertyValue;
            if (string.Equals(propValue, ConstSetCurrentDateTime, StringComparison.Ordinal))
            {
                convertedPropertyValue = DateTime.UtcNow;
            }
            else
            {
                try
                {
                    convertedPropertyValue = Aras.I18NUtils.DateTimeConverter.ParseFromLocal(_sessionI18NProvider.GetSessionI18nContext().GetTimeZone(), propValue);
                }
                catch (FormatException e)
                {
                    throw ServerExceptionFactory.Create(_errorLookup, typeof(PropertyValueFormatException), itemType.Name, itemId,
                        _xProperties.GetPropertyInfoForItemType(itemType.Id, propName), propValue, item, e, _getItem);
                }
            }
            return convertedPropertyValue;
        }

        /// <summary>
        /// outDom is only used to carry the fault. When both the data-source check and the sequence
        /// lookup fail, the later message replaces the earlier one.
        /// </summary>
        private string ConvertPropertyValueToSequence(ItemTypeInfo itemType, string propName, PropertyInfo propDescr, XmlDocument outDom)
        {
            InnovatorDatabase spDB = _db.InnDatabase;
            string seqValue;
            string message = null;
            string propDataSource = propDescr.DataSource;
            if (string.IsNullOrEmpty(propDataSource))
            {
                message = _errorLookup.Lookup("AddItem_Implementation_CantFindSourceSequence", propName, itemType.Name);
            }
            seqValue = ((IInnovatorDatabase)spDB).GetNextSequenceValue("id", propDataSource);
            if (string.IsNullOrEmpty(seqValue))
            {
                message = _errorLookup.Lookup("AddItem_Implementation_CantGetNextSeqValue", propName, itemType.Name);
            }
            if (!string.IsNullOrEmpty(message))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                throw new InnovatorServerException(outDom);
            }
            return seqValue;
        }

        /// <summary>
        /// Example: null or "" gives "0", "0" stays "0", and any other text such as "1" or "true"
        /// gives "1".
        /// </summary>
        private static string ConvertPropertyValueToBoolean(string propValue)
        {
            if (string.IsNullOrEmpty(propValue))
            {
                propValue = "0";
            }
            else if (!string.Equals(propValue, "0", StringComparison.Ordinal))
            {
                propValue = "1";
            }

            return propValue;
        }

        /// <summary>
        /// Decides the values of system properties regardless of the request. id, config_id and
        /// keyed_name get the item id. created_on and modified_on get the now marker. created_by_id
        /// and modified_by_id get the logged-on user's id. generation and is_current get "1".
        /// current_state and state get null, and SetLcState sets them later when a default
        /// lifecycle map exists.
        /// </summary>
        private Property<string> OverrideValueForSpecialProperties(string propValue, AddGetDbCommandParameterArgs addArgs)
        {
            PropertyInfo propDescr = addArgs.PropDescr;
            InnovatorDataType propType = propDescr.DataType;
            ItemTypeInfo itemType = addArgs.ItemType;
            string itemId = addArgs.ItemId;
            string propName = propDescr.Name;
            LifeCycleMapInfo defaultLcMap = addArgs.DefaultLcMap;

            var doc = BaseXml.CreateNewXMLDocument();
            XmlElement item = addArgs.Item;
            string parentTypeName = addArgs.ParentTypeName;

            var result = new Property<string>(true, typeof(string));

            if (propValue != null)
                result.Value = propValue;

            if (string.Equals("id", propName, StringComparison.Ordinal)
                || string.Equals(propName, "config_id", StringComparison.Ordinal)
                || string.Equals(propName, "keyed_name", StringComparison.Ordinal))
            {
                result.Value = itemId;
            }
            else if (string.Equals("permission_id", propName, StringComparison.Ordinal))
            {
                // Only an empty permission_id is computed from the item type and default lifecycle
                // map; a given value is kept.
                if (string.IsNullOrEmpty(propValue))
                {
                    result.Value = _permissions.CalculatePermissionIdForAddItem(itemType, defaultLcMap);
                }
            }
            else if (string.Equals(propName, "created_on", StringComparison.Ordinal) || string.Equals(propName, "modified_on", StringComparison.Ordinal))
            {
                result.Value = ConstSetCurrentDateTime;
            }
            else if (string.Equals(propName, "locked_by_id", StringComparison.Ordinal) && propValue != null && !string.IsNullOrEmpty(propValue.Trim()))
            {
                result.Value = _logonUserInfo.ArasUserId;
            }
            else if (string.Equals(propName, "modified_by_id", StringComparison.Ordinal) || string.Equals(propName, "created_by_id", StringComparison.Ordinal))
            {
                result.Value = _logonUserInfo.ArasUserId;
            }
            else if (string.Equals(propName, "pending_date", StringComparison.Ordinal) && (string.Equals(itemType.Name, "Workflow Process", StringComparison.Ordinal) || string.Equals(itemType.Name, "Activity", StringComparison.Ordinal)))
            {
                result.Value = ConstSetCurrentDateTime;
            }
            else if (string.Equals(propName, "current_state", StringComparison.Ordinal) || string.Equals(propName, "state", StringComparison.Ordinal))
            {
                result.Value = null;
            }
            else if (string.Equals(propName, "generation", StringComparison.Ordinal))
            {
                result.Value = "1";
            }
            else if (string.Equals(propName, "sort_order", StringComparison.Ordinal))
            {
                // Example: an empty sort_order becomes "128", while "256" stays "256".
                if (string.IsNullOrEmpty(propValue))
                    result.Value = "128";
            }
            else if (string.Equals(propName, "major_rev", StringComparison.Ordinal))
            {
                // major_rev will be validated later if property contain legacy data
                result.Value = _revisions.ValidateRevision(itemType, propValue);
            }
            else if (string.Equals(propName, "is_current", StringComparison.Ordinal))
            {
                result.Value = "1";
            }
            else if (string.Equals("new_version", propName, StringComparison.Ordinal) && propType == InnovatorDataType.boolean_)
            {
                // The versioning discipline chosen by versionability and discipline type decides
                // new_version for a new item.
                VersioningDiscipline discipline = _versioningDisciplineFactory.Create(itemType.IsVersionable, itemType.VersioningDisciplineType);
                result.Value = discipline.GetNewVersionValueForNewItem(item, _getItem).ToString();
            }
            else if (propType == InnovatorDataType.string_ && ItemPropertyIsLabel(propName, propDescr))
            {
                // An empty label, including an empty translation of label, is stored as null
                // instead of an empty string.
                if (string.IsNullOrEmpty(propValue))
                    result.Value = null;
            }
            else if (string.Equals(propName, "voting_weight", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(propValue))
                    result.Value = propDescr.DefaultValue;
            }
            else if (string.Equals(propName, "behavior", StringComparison.Ordinal)
                && itemType.IsRelationship && propType == InnovatorDataType.list_)
            {
                // A relationship needs a behavior either in the request or on its relationship
                // type. When one exists, every relationship type except RelationshipType has it
                // recomputed from the parent.
                if (string.IsNullOrEmpty(propValue) && string.IsNullOrEmpty(_cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, itemType.Name).Behavior))
                {
                    Soap.SetErrorMessage(doc, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("AddItem_Implementation_BehaviorRequiredForRelType", itemType.Name));
                    throw new InnovatorServerException(doc);
                }
                if (!string.Equals(itemType.Name, "RelationshipType", StringComparison.Ordinal))
                    result.Value = ComputeBehaviorProperty(itemType, parentTypeName, BaseXml.GetNodeElement(item, "source_id"));
            }
            return result;
        }

        /// <summary>
        /// add is always accepted. create and merge are accepted only when no row with the item's
        /// id exists yet, and any other action, compared case-sensitively, is skipped. Example:
        /// merge with an existing id is skipped, while merge with a new id is added here.
        /// </summary>
        private bool IsRelationshipActionSupported(XmlElement rel)
        {
            string[] supportedOperations = { "add", "create", "merge" };

            var action = rel.GetAttribute("action");
            if (!supportedOperations.Contains(action)) // if action is update we don't need to add it here
                return false;

            if (string.Equals(action, "create", StringComparison.Ordinal) || string.Equals(action, "merge", StringComparison.Ordinal))
            {
                ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(rel);
                string SQLstr = "SELECT id " +
                                "\r\nFROM   " + _db.InnDatabase.GetTableName(itemTypeInfo) + "\r\n" +
                                "WHERE  id = @id ";
                InnovatorDBCommandParameterCollection SQLParams = new InnovatorDBCommandParameterCollection
                {
                    { "@id", InnovatorDataType.item_, rel.GetAttribute("id") }
                };
                var literature = _db.InnDatabase.ExecuteSelectCommand(SQLstr, SQLParams);
                if (!literature.Eof)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the relationship type's behavior. When that is empty, fixed or float and the
        /// related type is versionable, a non-empty item_behavior of the parent's current lifecycle
        /// state replaces it. Example: type behavior float with the parent in a state whose
        /// item_behavior is fixed gives fixed. hard_fixed and hard_float are kept as they are.
        /// </summary>
        private string ComputeBehaviorProperty(ItemTypeInfo itemType, string parentTypeName, string sourceId)
        {
            IInnovatorDatabase spDB = _db.InnDatabase;
            string behavior;
            RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType.Id);
            if (!string.IsNullOrEmpty(relTypeInfo.Behavior))
                behavior = relTypeInfo.Behavior;
            else
                behavior = null;

            if (behavior == null || string.Equals(behavior, "fixed", StringComparison.Ordinal) || string.Equals(behavior, "float", StringComparison.Ordinal))
            {
                string relatedID = relTypeInfo.RelatedId;
                if (!string.IsNullOrEmpty(relatedID) && _cacheItemType.GetItemType(CriteriaType.Id, relatedID).IsVersionable)
                {
                    ItemTypeInfo parentItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, parentTypeName);
                    string SQLstr = " SELECT item_behavior " +
                            " FROM " + _db.InnDatabase.GetTableName("Life_Cycle_State") +
                            " WHERE id=(" +
                            "SELECT current_state " +
                            "           FROM " + spDB.GetTableName(parentItemTypeInfo.InstanceData) +
                            "           WHERE id=@id" +
                            ")" +
                            "  AND NULLIF(item_behavior,@str_empty) IS NOT NULL";
                    InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
                    {
                        { "@str_empty", InnovatorDataType.string_, string.Empty },
                        { "@id", InnovatorDataType.item_, sourceId }
                    };
                    var cs_ds = spDB.ExecuteSelectCommand(SQLstr, parameters);
                    if (!cs_ds.Eof)
                    {
                        behavior = cs_ds.GetValue<string>("item_behavior") ?? string.Empty;
                    }
                }
            }
            return behavior;
        }

        /// <summary>
        /// For a valid id in a non-system property, the data source type must have both a name and
        /// instance data. If the property floats to the latest version, the id is replaced by the
        /// is_current item's id.
        /// </summary>
        private string ComputeItemPropertyValue(string propValue, XmlDocument outDom, PropertyInfo propDescr)
        {
            if (GuidModule.IsIdValid(propValue, true) && !propDescr.IsSystem)
            {
                ItemTypeInfo dataSourceItemType = propDescr.GetDataSourceItemType(_cacheItemType, _cacheProperties);
                if (string.IsNullOrEmpty(dataSourceItemType.Name) || string.IsNullOrEmpty(dataSourceItemType.InstanceData))
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("AddItem_Implementation_DamagedDataSource"));
                    throw new InnovatorServerException(outDom);
                }

                if (propDescr.DoFloatToTheLatestVersion)
                {
                    ItemTypeInfo itemType = propDescr.GetDataSourceItemType(_cacheItemType, _cacheProperties);
                    if (itemType != null)
                    {
                        propValue = _getItem.GetIsCurrentItemId(itemType, propValue);
                    }
                }
            }

            return propValue;
        }

        /// <summary>
        /// A new Property's source_id is its owning item type, so this clears the Property cache
        /// entry keyed by that id.
        /// </summary>
        private void ClearCacheForPropertyItem(string propValue, string propName, ItemTypeInfo itemType)
        {
            if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) &&
                string.Equals(propName, "source_id", StringComparison.Ordinal))
                _cache.ClearCachedItemById(itemType.Name, propValue);
        }

        /// <summary>
        /// A translation column counts as label when its ml property is label, so label
        /// translations skip pattern checks too.
        /// </summary>
        private static bool ItemPropertyIsLabel(string propName, PropertyInfo propDescr)
        {
            string actualName = propName;
            if (propDescr.IsTranslation)
            {
                actualName = propDescr.MlPropName;
            }
            return string.Equals("label", actualName, StringComparison.Ordinal);
        }

        /// <summary>
        /// PropValue is the starting value; the node's text replaces it when the node is present
        /// and not ignored. Only null falls back to the property default. Example: an empty
        /// &lt;sort_order/&gt; yields "" rather than the default, and the override then turns it
        /// into "128".
        /// </summary>
        private static string GetPropertyValueFromNodeOrDefault (AddGetDbCommandParameterArgs addArgs)
        {
            string result = addArgs.PropValue;
            if (!addArgs.IgnorePropertyNode)
            {
                result = BaseXml.GetNodeElement(addArgs.Item, addArgs.PropDescr.Xpath) ?? result;
            }

            if (result == null)
            {
                result = GetDefaultValueForProperty(addArgs.PropDescr);
            }

            return result;
        }

        /// <summary>
        /// Like FetchSubItems but for explicit extended properties, and only those without a
        /// default value are resolved.
        /// </summary>
        private void FetchSubItemsForXProperties(XmlElement item, ItemTypeInfo itemType)
        {
            var itemId = item.GetAttribute("id");
            var properties = _xProperties.GetExplicitPropertiesToProcess(itemType, item, new[] { itemId });

            foreach (PropertyInfo info in properties.Keys)
            {
                if (info.DataType == InnovatorDataType.item_ && BaseXml.GetNodeIfExists(item, info.Xpath, out bool isNull) != null && !isNull)
                {
                    if (string.IsNullOrEmpty(info.DefaultValue))
                    {
                        string relId = _getItem.GetRelId(item, info.Name);
                        XmlItem.SetItemProperty(item, info.Name, relId);
                    }
                }
            }
        }

        /// <summary>
        /// Every item-typed property with a present, non-null node is rewritten to the id that
        /// GetRelId returns.
        /// </summary>
        private void FetchSubItems(XmlElement item, ItemTypeInfo itemType)
        {
            PropertiesList propsData = itemType.GetProperties(_cacheProperties);
            foreach (PropertyInfo info in propsData)
            {
                if (info.DataType == InnovatorDataType.item_ && BaseXml.GetNodeIfExists(item, info.Xpath, out bool isNull) != null && !isNull)
                {
                    string relId = _getItem.GetRelId(item, info.Name);
                    XmlItem.SetItemProperty(item, info.Name, relId);
                }
            }
        }

        /// <summary>
        /// Pattern checks are skipped for label, major_rev and keyed_name; the length check applies
        /// to every string value.
        /// </summary>
        private void ValidateStringPropertyValue(string propValue, string propName, PropertyInfo propDescr, ItemTypeInfo itemType)
        {
            if (!ItemPropertyIsLabel(propName, propDescr)
                && !string.Equals("major_rev", propName, StringComparison.Ordinal)
                && !string.Equals("keyed_name", propName, StringComparison.Ordinal))
                _propertyValidator.TestForPatternMistmatch(itemType, propDescr, propValue);

            _propertyValidator.ValidateStringLength(itemType, propDescr, propValue);
        }

        /// <summary>
        /// String values are checked for pattern and length. A Property row cannot set
        /// is_discoverable to "0" when its name is in AlwaysDiscoverableProperties.
        /// </summary>
        private void ValidatePropertyValue(object convertedPropertyValue, string propName, PropertyInfo propDescr, ItemTypeInfo itemType, InnovatorDataType propType, XmlElement item)
        {
            if (propType == InnovatorDataType.string_)
            {
                ValidateStringPropertyValue((string)convertedPropertyValue, propName, propDescr, itemType);
            }
            if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) && string.Equals(propName, "is_discoverable", StringComparison.Ordinal) && string.Equals((string)convertedPropertyValue, "0", StringComparison.Ordinal))
            {
                string name = XmlItem.GetItemProperty(item, "name");
                if (Constants.AlwaysDiscoverableProperties.Contains(name))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("BeforePropertyUpdate_PropMustBeDiscoverable", name));
                }
            }
        }

        private static InnovatorDBCommandParameter CreateInnovatorDBCommandParameter(AddGetDbCommandParameterArgs addArgs, object value)
        {
            return new InnovatorDBCommandParameter("@" + addArgs.PropDescr.Name, addArgs.PropDescr.DataType, value);
        }
    }
}
