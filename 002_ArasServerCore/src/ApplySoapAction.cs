/*
 * Routes one SOAP request to the module that handles it. Apply turns the action name into a
 * SoapActionType and calls the matching injected handler with the request document and the
 * response document, which the handler fills in. Names match without regard to case. Before
 * dispatch, TransformSoapActionStyle rewrites the name into its canonical mixed-case spelling, and
 * that spelling is what the permission check, the vault processor and the not-supported message
 * receive. Three actions require a super user when the caller asks for a security check. A name
 * that is null, not in the enum, or in the enum but without a case in Apply is answered by writing
 * a general server fault into the response document.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Provides Apply soap action runtime check.
    /// </summary>
    internal class ApplySoapAction : IApplySoapAction
    {
        /// <summary>
        /// Every name the dispatcher recognises, spelled in lowercase because Enum.TryParse is
        /// called without ignoreCase and the input is lowercased first; for example 'GetItem'
        /// becomes 'getitem' and matches getitem.
        /// </summary>
        private enum SoapActionType
        {
            /// <summary>
            /// First member and so the zero value; both methods assign it when parsing fails, and
            /// neither switch has a case for it, so it always reaches default.
            /// </summary>
            unknown,
            activateactivity,
            additem,
            applyaml,
            applyitem,
            applymethod,
            applysql,
            applyupdate,
            buildprocessreport,
            cancelworkflow,
            clearcache,
            clearhistory,
            cloneform,
            closeworkflow,
            copyitem,
            /// <summary>
            /// Its canonical spelling is 'CopyItem2Internal', and Apply sends it to
            /// IExportImport.CopyItem2Internal rather than CopyItem.
            /// </summary>
            copyitem2,
            createitem,
            createfileexchangetxn,
            deleteitem,
            deleteusers,
            edititem,
            evaluateactivity,
            executeescalations,
            executereminders,
            generatenewguid,
            generatenewguidex,
            generateparametersgrid,
            generaterelationshipstabbar,
            generaterelationshipstable,
            /// <summary>
            /// Has no handler of its own; Apply sends it to the legacy where-used query.
            /// </summary>
            getaffecteditems,
            getassignedactivities,
            getassignedtasks,
            getcurrentuserid,
            /// <summary>
            /// Has a canonical spelling in TransformSoapActionStyle but no case in Apply, so a
            /// request for it gets the not-supported fault.
            /// </summary>
            gethistoryitems,
            getidentitylist,
            getitem,
            getitemallversions,
            getitemlastversion,
            getitemnextstates,
            getitemrelationships,
            getitemtypebyformid,
            getitemwhereused,
            getnextsequence,
            /// <summary>
            /// Dispatched to IPermissions.GetPermissions, not to a method carrying the ForClient
            /// suffix.
            /// </summary>
            getpermissionsforclient,
            getuserslist,
            getuserworkingdirectory,
            instantiateworkflow,
            loadprocessinstance,
            lockitem,
            logoff,
            mergeitem,
            newitem,
            populaterelationshipsgrid,
            populaterelationshipstables,
            promoteitem,
            purgeitem,
            reassignactivity,
            rebuildkeyedname,
            rebuildview,
            resetallitemsaccess,
            resetitemaccess,
            resetlifecycle,
            setdefaultlifecycle,
            setuserworkingdirectory,
            skipitem,
            startdefaultworkflow,
            startfileexchangetxn,
            startnamedworkflow,
            startworkflow,
            unlockall,
            unlockitem,
            updateitem,
            validateuser,
            validatevote,
            validateworkflowmap,
            vaultapplyitem,
            /// <summary>
            /// TransformSoapActionStyle has no case for this member, so its spelling is left
            /// exactly as the caller sent it.
            /// </summary>
            vaultapplyaml,
            /// <summary>
            /// Like gethistoryitems, it has a canonical spelling but no case in Apply, so it ends
            /// in the not-supported fault.
            /// </summary>
            logmessage,
            compilemethod,
            transformvaultserverurl,
            getitemtypeforclient,
            getformfordisplay,
            getconfigurablegridmetadata,
            changeuserpassword,
            storeversionfile,
            /// <summary>
            /// Has no case in Apply, unlike storeversionfile and deleteversionfile, so a request
            /// for it gets the not-supported fault.
            /// </summary>
            loadversionfile,
            deleteversionfile,
            processreplicationqueue,
            replicationexecutionresult,
            /// <summary>
            /// A new member needs a case in Apply to be dispatched and a case in
            /// TransformSoapActionStyle to get a canonical spelling; without the latter, the
            /// caller's spelling is kept.
            /// </summary>
            processfiletransferresult
        }

        /// <summary>
        /// Handlers injected through the constructor; Apply only reads them, and several, such as
        /// _workflow, _permissions and _getItemGrid, serve more than one action.
        /// </summary>
        private readonly IAddItem _addItem;
        private readonly IApplyAml _applyAml;
        private readonly IApplyItem _applyItem;
        private readonly IApplyMethod _applyMethod;
        private readonly IApplySql _applySql;
        private readonly IApplyUpdate _applyUpdate;
        private readonly IArasSessionManager _arasSessionManager;
        /// <summary>
        /// Used only by clearcache.
        /// </summary>
        private readonly ICache _cache;
        /// <summary>
        /// Read only by clearcache, which takes the decoded SOAPACTION header from it for the reply
        /// text.
        /// </summary>
        private readonly IInnovatorContext _contextII;
        private readonly ICreateItemModule _createItem;
        private readonly IDelete _deleteItem;
        private readonly IEditItemModule _editItem;
        /// <summary>
        /// Used only in the default case to build the not-supported message.
        /// </summary>
        private readonly IErrorLookup _errorLookup;
        private readonly IExportImport _exportImport;
        private readonly IFileExchangeUtils _fileExchangeUtils;
        private readonly IFileTransferResultModule _fileTransferResultModule;
        private readonly IForm _form;
        private readonly IGetItem _getItem;
        private readonly IGetItemGrid _getItemGrid;
        private readonly IActionProcessor _actionProcessor;
        private readonly IInnovatorUser _innovatorUser;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly IKeyedName _keyedName;
        private readonly ILifecycle _lifecycle;
        private readonly ILockUnlock _lockUnlock;
        private readonly IMergeItemModule _mergeItem;
        private readonly IMethodEvaluator _methodEvaluator;
        /// <summary>
        /// Serves both the super-user guard on three actions and several permission actions of its
        /// own.
        /// </summary>
        private readonly IPermissions _permissions;
        private readonly IQueueProcessingModule _queueProcessingModule;
        private readonly ISequence _sequence;
        private readonly ISkipItemModule _skipItem;
        private readonly ISoapGuid _soapGuid;
        private readonly ITasks _tasks;
        private readonly IUpdateItem _updateItem;
        private readonly IVariables _variables;
        /// <summary>
        /// Shared by vaultapplyitem, vaultapplyaml and replicationexecutionresult, each of which
        /// asks it for a processor built from the request.
        /// </summary>
        private readonly IVaultResponseModule _vaultResponseModule;
        private readonly IVaultServer _vaultServer;
        private readonly IVersionConfig _versionConfig;
        private readonly IWhereUsed _whereUsed;
        private readonly IWorkflow _workflow;
        private readonly ILogoffModule _logoffModule;

        /// <summary>
        /// Takes every handler as a parameter and stores each in its readonly field. No argument is
        /// checked here, so a null handler is found only when Apply dispatches an action that calls
        /// it.
        /// </summary>
        public ApplySoapAction(IAddItem addItem,
            IApplyAml applyAml,
            IApplyItem applyItem,
            IApplyMethod applyMethod,
            IApplySql applySql,
            IApplyUpdate applyUpdate,
            IArasSessionManager arasSessionManager,
            ICache cache,
            IInnovatorContext contextII,
            ICreateItemModule createItem,
            IDelete deleteItem,
            IEditItemModule editItem,
            IErrorLookup errorLookup,
            IExportImport exportImport,
            IFileExchangeUtils fileExchangeUtils,
            IFileTransferResultModule fileTransferResultModule,
            IForm form,
            IGetItem getItem,
            IGetItemGrid getItemGrid,
            IActionProcessor actionProcessor,
            IInnovatorUser innovatorUser,
            IItemTypeModule itemTypeModule,
            IKeyedName keyedName,
            ILifecycle lifecycle,
            ILockUnlock lockUnlock,
            IMergeItemModule mergeItem,
            IMethodEvaluator methodEvaluator,
            IPermissions permissions,
            IQueueProcessingModule queueProcessingModule,
            ISequence sequence,
            ISkipItemModule skipItem,
            ISoapGuid soapGuid,
            ITasks tasks,
            IUpdateItem updateItem,
            IVariables variables,
            IVaultResponseModule vaultResponseModule,
            IVaultServer vaultServer,
            IVersionConfig versionConfig,
            IWhereUsed whereUsed,
            IWorkflow workflow,
            ILogoffModule logoffModule)
        {
            _addItem = addItem;
            _applyAml = applyAml;
            _applyItem = applyItem;
            _applyMethod = applyMethod;
            _applySql = applySql;
            _arasSessionManager = arasSessionManager;
            _cache = cache;
            _contextII = contextII;
            _createItem = createItem;
            _deleteItem = deleteItem;
            _editItem = editItem;
            _errorLookup = errorLookup;
            _exportImport = exportImport;
            _fileExchangeUtils = fileExchangeUtils;
            _fileTransferResultModule = fileTransferResultModule;
            _form = form;
            _getItem = getItem;
            _getItemGrid = getItemGrid;
            _actionProcessor = actionProcessor;
            _innovatorUser = innovatorUser;
            _itemTypeModule = itemTypeModule;
            _keyedName = keyedName;
            _lifecycle = lifecycle;
            _lockUnlock = lockUnlock;
            _mergeItem = mergeItem;
            _methodEvaluator = methodEvaluator;
            _permissions = permissions;
            _queueProcessingModule = queueProcessingModule;
            _sequence = sequence;
            _skipItem = skipItem;
            _soapGuid = soapGuid;
            _tasks = tasks;
            _updateItem = updateItem;
            _variables = variables;
            _vaultResponseModule = vaultResponseModule;
            _vaultServer = vaultServer;
            _versionConfig = versionConfig;
            _whereUsed = whereUsed;
            _workflow = workflow;
            _logoffModule = logoffModule;
            // Assigned last, out of parameter order; the order of these assignments has no effect
            // because none of them reads another field.
            _applyUpdate = applyUpdate;
        }

        /// <summary>
        /// Gets soapAction, processes it, and creates outDOM. Soap action controls what method should be executed.
        /// </summary>
        /// <param name="soapAction">soapAction.</param>
        /// <param name="inDom">InDom.</param>
        /// <param name="outDom">OutDom.</param>
        /// <param name="securityCheck">SecurityCheck.</param>
        public void Apply(string soapAction, XmlDocument inDom, XmlDocument outDom, bool securityCheck)
        {
            // Lowercasing uses the invariant culture so the match does not depend on the server's
            // locale; for example, 'ApplySQL' becomes 'applysql' and parses to
            // SoapActionType.applysql. A null name is tested first, so ToLower is never called on
            // it.
            if (soapAction == null || !Enum.TryParse<SoapActionType>(soapAction.ToLower(CultureInfo.InvariantCulture), out var soapActionType))
            {
                // Any name that is not a member, such as 'Foo' or the empty string, becomes
                // unknown and ends in the default case.
                soapActionType = SoapActionType.unknown;
            }

            // From here on, soapAction holds the canonical spelling ('applysql' becomes
            // 'ApplySQL'), while the already parsed soapActionType is unaffected. An unrecognised
            // name, including null, comes back unchanged.
            soapAction = TransformSoapActionStyle(soapAction);

            // Most cases hand the two documents to one handler and do no work themselves. The
            // exceptions are the three cases that check permissions first, clearcache, which
            // writes its own reply, and the default error case.
            switch (soapActionType)
            {
                case SoapActionType.activateactivity:
                    // Only the request is passed; this class writes nothing to outDom for this
                    // action.
                    _workflow.ActivateActivity(inDom);

                    break;
                case SoapActionType.additem:
                    _addItem.AddItem(inDom, outDom);
                    break;

                case SoapActionType.applyaml:
                    _applyAml.Apply(inDom, outDom);
                    break;

                case SoapActionType.applyitem:
                    _applyItem.ApplyItem(inDom, outDom);
                    break;

                case SoapActionType.applymethod:
                    _applyMethod.ApplyMethodInternal(inDom, outDom);
                    break;

                case SoapActionType.applysql:
                    // The super-user check runs only when the caller sets securityCheck, and it is
                    // called before the SQL handler. With securityCheck false, no permission is
                    // checked in this class.
                    if (securityCheck)
                    {
                        _permissions.ErrorIfNotSuperUser(soapAction);
                    }

                    _applySql.Apply(inDom, outDom);
                    break;

                case SoapActionType.applyupdate:
                    // Same guard as applysql, receiving 'ApplyUpdate' as the action name.
                    if (securityCheck)
                    {
                        _permissions.ErrorIfNotSuperUser(soapAction);
                    }

                    _applyUpdate.Apply(inDom, outDom);
                    break;

                case SoapActionType.buildprocessreport:
                    _workflow.BuildProcessReport(inDom, outDom);
                    break;

                case SoapActionType.cancelworkflow:
                    _workflow.CancelWorkflow(inDom, outDom);
                    break;

                case SoapActionType.clearcache:
                    // Guarded like applysql and applyupdate; these three are the only actions that
                    // check permissions in this method.
                    if (securityCheck)
                    {
                        _permissions.ErrorIfNotSuperUser(soapAction);
                    }

                    // ClearAllServerCaches takes no documents, so this case builds the plain 'Ok'
                    // reply itself after the caches are cleared.
                    _cache.ClearAllServerCaches();
                    // The reply echoes the decoded SOAPACTION header from the request context, not
                    // the local soapAction value, so it carries what the client sent rather than
                    // the canonical spelling.
                    Soap.MakeResponseMessage(outDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"));
                    break;

                // Unlike the other cases, this one wraps both documents in a
                // SoapActions.ClearHistory command object and passes that to
                // IActionProcessor.Process.
                case SoapActionType.clearhistory:
                    // No request content is read.
                    _actionProcessor.Process(new SoapActions.ClearHistory(inDom, outDom));
                    break;

                case SoapActionType.cloneform:
                    // Both documents are passed by reference. If CloneForm assigns a new document
                    // to either argument, only Apply's local parameter changes, so the caller of
                    // Apply keeps its original document objects.
                    _form.CloneForm(ref inDom, ref outDom);
                    break;

                case SoapActionType.closeworkflow:
                    _workflow.CloseWorkflow(inDom, outDom);
                    break;

                case SoapActionType.copyitem:
                    _exportImport.CopyItem(inDom, outDom);
                    break;

                case SoapActionType.copyitem2:
                    // Matches the canonical name 'CopyItem2Internal' given by
                    // TransformSoapActionStyle.
                    _exportImport.CopyItem2Internal(inDom, outDom);
                    break;

                case SoapActionType.createitem:
                    _createItem.CreateItem(inDom, outDom);
                    break;

                case SoapActionType.createfileexchangetxn:
                    // Creating a file exchange transaction and starting one are separate actions;
                    // startfileexchangetxn below goes to the same handler.
                    _fileExchangeUtils.CreateFileExchangeTxn(inDom, outDom);
                    break;

                case SoapActionType.deleteitem:
                    _deleteItem.DeleteItem(inDom, outDom);
                    break;

                case SoapActionType.deleteusers:
                    _arasSessionManager.DeleteUsers(inDom, outDom);
                    break;

                case SoapActionType.edititem:
                    _editItem.EditItem(inDom, outDom);
                    break;

                case SoapActionType.evaluateactivity:
                    _workflow.EvaluateActivity(inDom, outDom);
                    break;

                case SoapActionType.executeescalations:
                    _workflow.ExecuteEscalations(inDom, outDom);
                    break;

                case SoapActionType.executereminders:
                    _workflow.ExecuteReminders(inDom, outDom);
                    break;

                case SoapActionType.generatenewguid:
                    // Needs no request content; only the response document is passed.
                    _soapGuid.GenerateNewGuid(outDom);

                    break;

                case SoapActionType.generatenewguidex:
                    // The Ex variant also receives the request document, unlike generatenewguid
                    // above.
                    _soapGuid.GenerateNewGuidEx(inDom, outDom);

                    break;

                case SoapActionType.generateparametersgrid:
                    _getItemGrid.GenerateParametersGrid(inDom, outDom);
                    break;

                case SoapActionType.generaterelationshipstabbar:
                    _getItemGrid.GenerateRelationshipsTabbar(inDom, outDom);
                    break;

                case SoapActionType.generaterelationshipstable:
                    _getItemGrid.GenerateRelationshipsTable(inDom, outDom);

                    break;

                case SoapActionType.getaffecteditems:
                    // getaffecteditems reuses the legacy where-used method, while getitemwhereused
                    // below calls GetItemWhereUsed.
                    _whereUsed.GetItemWhereUsedLegacy(inDom, outDom);
                    break;

                case SoapActionType.getassignedactivities:
                    _workflow.GetAssignedActivities(inDom, outDom);
                    break;

                case SoapActionType.getassignedtasks:
                    // Assigned tasks come from ITasks, while getassignedactivities above goes to
                    // IWorkflow.
                    _tasks.GetAssignedTasks(inDom, outDom);
                    break;

                case SoapActionType.getcurrentuserid:
                    // Only the response document is passed; inDom is not read for this action.
                    _variables.GetCurrentUserId(outDom);

                    break;

                case SoapActionType.getidentitylist:
                    _permissions.GetIdentityList(inDom, outDom);

                    break;

                case SoapActionType.getitem:
                    _getItem.GetItem(inDom, outDom);

                    break;

                case SoapActionType.getitemallversions:
                    _getItem.GetItemAllVersions(inDom, outDom);


                    break;

                case SoapActionType.getitemlastversion:
                    _getItem.GetItemLastVersion(inDom, outDom);

                    break;

                case SoapActionType.getitemnextstates:
                    _lifecycle.GetItemNextStates(inDom, outDom);

                    break;

                case SoapActionType.getitemrelationships:
                    _getItem.GetItemRelationships(inDom, outDom);

                    break;

                case SoapActionType.getitemtypebyformid:
                    _form.GetItemTypeByFormId(inDom, outDom);

                    break;

                case SoapActionType.getitemwhereused:
                    _whereUsed.GetItemWhereUsed(inDom, outDom);

                    break;

                case SoapActionType.getnextsequence:
                    _sequence.GetNextSequence(inDom, outDom);

                    break;

                case SoapActionType.getpermissionsforclient:
                    // The enum member is getpermissionsforclient, but the call is
                    // IPermissions.GetPermissions.
                    _permissions.GetPermissions(inDom, outDom);

                    break;

                case SoapActionType.getuserslist:
                    _arasSessionManager.GetUsersList(inDom, outDom);

                    break;

                case SoapActionType.getuserworkingdirectory:
                    _innovatorUser.GetUserWorkingDirectory(inDom, outDom);

                    break;

                case SoapActionType.instantiateworkflow:
                    _workflow.InstantiateWorkflow(inDom, outDom);

                    break;

                case SoapActionType.loadprocessinstance:
                    _workflow.LoadProcessInstance(inDom, outDom);

                    break;

                case SoapActionType.lockitem:
                    _lockUnlock.LockItem(inDom, outDom);

                    break;

                case SoapActionType.logoff:
                    _logoffModule.Logoff(inDom, outDom);
                    break;

                case SoapActionType.mergeitem:
                    // Only outDom is passed by reference. A new document assigned to it inside
                    // MergeItem replaces Apply's local parameter, not the caller's reference.
                    _mergeItem.MergeItem(inDom, ref outDom);

                    break;

                case SoapActionType.newitem:
                    // Both newitem and getitemtypeforclient are served by IItemTypeModule.
                    _itemTypeModule.NewItem(inDom, outDom);

                    break;

                case SoapActionType.populaterelationshipsgrid:
                    _getItemGrid.PopulateRelationshipsGrid(inDom, outDom);

                    break;

                case SoapActionType.populaterelationshipstables:
                    _getItemGrid.PopulateRelationshipsTables(inDom, outDom);

                    break;
                case SoapActionType.promoteitem:
                    _lifecycle.PromoteItem(inDom, outDom);

                    break;

                case SoapActionType.purgeitem:
                    // A fresh DeleteItemInstructions with its default settings is created for each
                    // purge request.
                    _deleteItem.PurgeItem(inDom, outDom, new DeleteItemInstructions());

                    break;

                case SoapActionType.reassignactivity:
                    _workflow.ReassignActivity(inDom, outDom);

                    break;

                case SoapActionType.rebuildkeyedname:
                    // The cast passes the request as an XmlNode. XmlDocument derives from XmlNode,
                    // so the cast always succeeds, even when inDom is null.
                    _keyedName.RebuildKeyedName((XmlNode)inDom, outDom);

                    break;
                case SoapActionType.rebuildview:
                    _form.RebuildViewInternal(inDom, outDom);

                    break;

                case SoapActionType.resetallitemsaccess:
                    _permissions.ResetAllItemsAccess(inDom, outDom);

                    break;

                case SoapActionType.resetitemaccess:
                    _permissions.ResetItemAccess(inDom, outDom);

                    break;

                case SoapActionType.resetlifecycle:
                    _lifecycle.ResetLifecycle(inDom, outDom);

                    break;

                case SoapActionType.setdefaultlifecycle:
                    _lifecycle.SetDefaultLifecycle(inDom, outDom);
                    break;

                case SoapActionType.setuserworkingdirectory:
                    _innovatorUser.SetUserWorkingDirectory(inDom, outDom);
                    break;

                case SoapActionType.skipitem:
                    _skipItem.SkipItem(inDom, outDom);
                    break;

                case SoapActionType.startdefaultworkflow:
                    // Passed by reference like cloneform, so reassigning either document inside
                    // the handler changes only Apply's local parameters.
                    _workflow.StartDefaultWorkflow(ref inDom, ref outDom);

                    break;

                case SoapActionType.startfileexchangetxn:
                    _fileExchangeUtils.StartFileExchangeTxn(inDom, outDom);
                    break;

                case SoapActionType.startnamedworkflow:
                    // Same by-reference passing as startdefaultworkflow, while startworkflow below
                    // takes both documents by value.
                    _workflow.StartNamedWorkflow(ref inDom, ref outDom);

                    break;

                case SoapActionType.startworkflow:
                    _workflow.StartWorkflow(inDom, outDom);

                    break;

                case SoapActionType.unlockall:
                    // Only the response document is passed.
                    _lockUnlock.UnlockAll(outDom);

                    break;

                case SoapActionType.unlockitem:
                    // The third argument is passed as null.
                    _lockUnlock.UnlockItem(inDom, outDom, null);

                    break;

                case SoapActionType.updateitem:
                    _updateItem.UpdateItem(inDom, outDom);
                    break;

                case SoapActionType.validateuser:
                    _permissions.ValidateUser(inDom, outDom);
                    break;

                case SoapActionType.validatevote:
                    _workflow.ValidateVote(inDom, outDom);
                    break;

                case SoapActionType.validateworkflowmap:
                    _workflow.ValidateWorkflowMap(inDom, outDom);
                    break;

                case SoapActionType.vaultapplyitem:
                // Both vault actions share one path: a processor is chosen from the request
                // document and told which action it handles through the rewritten soapAction. For
                // vaultapplyitem that is 'VaultApplyItem'. vaultapplyaml has no case in
                // TransformSoapActionStyle, so the processor receives the name exactly as the
                // client sent it, such as 'vaultapplyAML'.
                case SoapActionType.vaultapplyaml:
                    {
                        var vaultResponseProcessor = _vaultResponseModule.GetVaultResponseProcessor(inDom);
                        vaultResponseProcessor.ProcessVaultAction(outDom, soapAction);
                        break;
                    }

                case SoapActionType.compilemethod:

                    _methodEvaluator.CompileMethod(inDom, outDom);
                    break;

                case SoapActionType.transformvaultserverurl:
                    _vaultServer.TransformVaultServerUrl(inDom, outDom);
                    break;

               case SoapActionType.getitemtypeforclient:
                    // Served by the same module as newitem.
                    _itemTypeModule.GetItemTypeForClient(inDom, outDom);
                    break;

                case SoapActionType.getformfordisplay:
                    _form.GetFormForDisplay(inDom, outDom);
                    break;

                case SoapActionType.getconfigurablegridmetadata:
                    _getItemGrid.GetConfigurableGridMetadata(inDom, outDom);
                    break;

                case SoapActionType.changeuserpassword:
                    _innovatorUser.ChangeUserPassword(inDom, outDom);
                    break;

                case SoapActionType.storeversionfile:
                    // storeversionfile calls StoreToVersionFile with both documents, while
                    // deleteversionfile passes only the response.
                    _versionConfig.StoreToVersionFile(inDom, outDom);
                    break;

                case SoapActionType.deleteversionfile:
                    _versionConfig.DeleteVersionFile(outDom);
                    break;

                case SoapActionType.processreplicationqueue:
                   // Builds a processing cycle from the request and runs it into the response in
                   // one chained call.
                   _queueProcessingModule.GetQueueProcessingCycle(inDom).Process(outDom);
                    break;

                case SoapActionType.replicationexecutionresult:
                    // Uses the same GetVaultResponseProcessor factory as the vault cases but calls
                    // Process(outDom) instead of ProcessVaultAction, so no action name is passed.
                    _vaultResponseModule.GetVaultResponseProcessor(inDom).Process(outDom);
                    break;

                case SoapActionType.processfiletransferresult:
                    // The same factory-then-Process pattern as the two replication cases, with a
                    // processor chosen from the request document.
                    _fileTransferResultModule.GetFileTransferResultProcessor(inDom).Process(outDom);
                    break;

                // Reached by unknown (which covers null and unparsed names) and by any enum member
                // without a case here, namely gethistoryitems, logmessage and loadversionfile.
                default:
                    {
                        // The lookup key is fixed, and the rewritten soapAction is the argument. A
                        // recognised member appears in its canonical spelling, an unrecognised
                        // name appears as sent, and for a null name, null is passed.
                        string strError = _errorLookup.Lookup("ApplySoapAction_ActionNotSupported", soapAction);
                        // The fault is written into outDom rather than thrown, so Apply returns
                        // normally and the caller must inspect the response to see the failure.
                        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, strError);
                        break;
                    }
            }
        }

        /// <summary>
        /// Transforms soap action.
        /// </summary>
        /// <param name="soapAction">Soap action.</param>
        /// <returns>Transformed soap action.</returns>
        internal static string TransformSoapActionStyle(string soapAction)
        {
            // Parses the name the same way Apply does, so both methods agree on which member a
            // string maps to. Being static, this method needs none of the injected handlers.
            if (soapAction == null || !Enum.TryParse<SoapActionType>(soapAction.ToLower(CultureInfo.InvariantCulture), out var soapActionType))
            {
                soapActionType = SoapActionType.unknown;
            }

            // Maps each member to its canonical spelling, which is not always simple title case.
            // For example, applyaml becomes 'ApplyAML', getcurrentuserid becomes
            // 'GetCurrentUserID', logoff becomes 'LogOff' and resetlifecycle becomes
            // 'ResetLifeCycle'.
            switch (soapActionType)
            {
                case SoapActionType.activateactivity:
                    return "ActivateActivity";

                case SoapActionType.additem:
                    return "AddItem";

                case SoapActionType.applyaml:
                    return "ApplyAML";

                case SoapActionType.applyitem:
                    return "ApplyItem";

                case SoapActionType.applymethod:
                    return "ApplyMethod";

                case SoapActionType.applysql:
                    return "ApplySQL";

                case SoapActionType.applyupdate:
                    return "ApplyUpdate";

                case SoapActionType.buildprocessreport:
                    return "BuildProcessReport";

                case SoapActionType.cancelworkflow:
                    return "CancelWorkflow";

                case SoapActionType.clearcache:
                    return "ClearCache";

                case SoapActionType.clearhistory:
                    return "ClearHistory";

                case SoapActionType.cloneform:
                    return "CloneForm";

                case SoapActionType.closeworkflow:
                    return "CloseWorkflow";

                case SoapActionType.copyitem:
                    return "CopyItem";

                case SoapActionType.copyitem2:
                    // The returned spelling is 'CopyItem2Internal', not 'CopyItem2', and it
                    // matches the handler method Apply calls.
                    return "CopyItem2Internal";

                case SoapActionType.createitem:
                    return "CreateItem";

                case SoapActionType.createfileexchangetxn:
                    return "CreateFileExchangeTxn";

                case SoapActionType.deleteitem:
                    return "DeleteItem";

                case SoapActionType.deleteusers:
                    return "DeleteUsers";

                case SoapActionType.edititem:
                    return "EditItem";

                case SoapActionType.evaluateactivity:
                    return "EvaluateActivity";

                case SoapActionType.executeescalations:
                    return "ExecuteEscalations";

                case SoapActionType.executereminders:
                    return "ExecuteReminders";

                case SoapActionType.generatenewguid:
                    // GUID is written in capitals here and in 'GenerateNewGUIDEx'.
                    return "GenerateNewGUID";

                case SoapActionType.generatenewguidex:
                    return "GenerateNewGUIDEx";

                case SoapActionType.generateparametersgrid:
                    return "GenerateParametersGrid";

                case SoapActionType.generaterelationshipstabbar:
                    return "GenerateRelationshipsTabbar";

                case SoapActionType.generaterelationshipstable:
                    return "GenerateRelationshipsTable";

                case SoapActionType.getaffecteditems:
                    return "GetAffectedItems";

                case SoapActionType.getassignedactivities:
                    return "GetAssignedActivities";

                case SoapActionType.getassignedtasks:
                    return "GetAssignedTasks";

                case SoapActionType.getcurrentuserid:
                    return "GetCurrentUserID";

                case SoapActionType.gethistoryitems:
                    return "GetHistoryItems";

                case SoapActionType.getidentitylist:
                    return "GetIdentityList";

                case SoapActionType.getitem:
                    return "GetItem";

                case SoapActionType.getitemallversions:
                    return "GetItemAllVersions";

                case SoapActionType.getitemlastversion:
                    return "GetItemLastVersion";

                case SoapActionType.getitemnextstates:
                    return "GetItemNextStates";

                case SoapActionType.getitemrelationships:
                    return "GetItemRelationships";

                case SoapActionType.getitemtypebyformid:
                    return "GetItemTypeByFormID";

                case SoapActionType.getitemwhereused:
                    return "GetItemWhereUsed";

                case SoapActionType.getnextsequence:
                    return "GetNextSequence";

                case SoapActionType.getpermissionsforclient:
                    return "GetPermissionsForClient";

                case SoapActionType.getuserslist:
                    return "GetUsersList";

                case SoapActionType.getuserworkingdirectory:
                    return "GetUserWorkingDirectory";

                case SoapActionType.instantiateworkflow:
                    return "InstantiateWorkflow";

                case SoapActionType.loadprocessinstance:
                    return "LoadProcessInstance";

                case SoapActionType.lockitem:
                    return "LockItem";

                case SoapActionType.logoff:
                    return "LogOff";

                case SoapActionType.mergeitem:
                    return "MergeItem";

                case SoapActionType.newitem:
                    return "NewItem";

                case SoapActionType.populaterelationshipsgrid:
                    return "PopulateRelationshipsGrid";

                case SoapActionType.populaterelationshipstables:
                    return "PopulateRelationshipsTables";

                case SoapActionType.promoteitem:
                    return "PromoteItem";

                case SoapActionType.purgeitem:
                    return "PurgeItem";

                case SoapActionType.reassignactivity:
                    return "ReassignActivity";

                case SoapActionType.rebuildkeyedname:
                    return "RebuildKeyedName";

                case SoapActionType.rebuildview:
                    return "RebuildView";

                case SoapActionType.resetallitemsaccess:
                    return "ResetAllItemsAccess";

                case SoapActionType.resetitemaccess:
                    return "ResetItemAccess";

                case SoapActionType.resetlifecycle:
                    return "ResetLifeCycle";

                case SoapActionType.setdefaultlifecycle:
                    return "SetDefaultLifeCycle";

                case SoapActionType.setuserworkingdirectory:
                    return "SetUserWorkingDirectory";

                case SoapActionType.skipitem:
                    return "SkipItem";

                case SoapActionType.startdefaultworkflow:
                    return "StartDefaultWorkflow";

                case SoapActionType.startnamedworkflow:
                    return "StartNamedWorkflow";

                case SoapActionType.startworkflow:
                    return "StartWorkflow";

                case SoapActionType.unlockall:
                    return "UnlockAll";

                case SoapActionType.unlockitem:
                    return "UnlockItem";

                case SoapActionType.updateitem:
                    return "UpdateItem";

                case SoapActionType.validateuser:
                    return "ValidateUser";

                case SoapActionType.validatevote:
                    return "ValidateVote";

                case SoapActionType.validateworkflowmap:
                    return "ValidateWorkflowMap";

                case SoapActionType.logmessage:
                    return "LogMessage";

                case SoapActionType.compilemethod:
                    return "CompileMethod";

                case SoapActionType.transformvaultserverurl:
                    // URL is written in capitals, so 'transformvaultserverurl' becomes
                    // 'TransformVaultServerURL'.
                    return "TransformVaultServerURL";

                case SoapActionType.getitemtypeforclient:
                    return "GetItemTypeForClient";

                case SoapActionType.getformfordisplay:
                    return "GetFormForDisplay";

                case SoapActionType.getconfigurablegridmetadata:
                    return "GetConfigurableGridMetadata";

                case SoapActionType.changeuserpassword:
                    return "ChangeUserPassword";

                // Placed out of enum order; case order in this switch does not affect the result.
                case SoapActionType.startfileexchangetxn:
                    return "StartFileExchangeTxn";

                case SoapActionType.storeversionfile:
                    return "StoreVersionFile";

                case SoapActionType.loadversionfile:
                    return "LoadVersionFile";

                case SoapActionType.deleteversionfile:
                    return "DeleteVersionFile";
                
                case SoapActionType.processreplicationqueue:
                    return "ProcessReplicationQueue";

                case SoapActionType.replicationexecutionresult:
                    return "ReplicationExecutionResult";

                case SoapActionType.vaultapplyitem:
                    return "VaultApplyItem";

                // Reached by unknown and by vaultapplyaml. The input is returned unchanged, so
                // null gives null and 'Foo' gives 'Foo'.
                default:
                    return soapAction;
            }
        }
    }
}
