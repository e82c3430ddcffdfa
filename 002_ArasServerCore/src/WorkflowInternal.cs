/*
 * Drives workflow processes on the server: it turns a Workflow Map into a new Workflow Process
 * item tree, checks maps, starts, closes and cancels processes, takes votes on activities, creates
 * assignments, runs escalations and reminders, queues workflow e-mails, and builds inbox, diagram
 * and history outputs. Most entry points read a request XmlDocument and write a SOAP response into
 * another, working through the shared database handle, the item caches and the add/get/apply
 * modules. InstantiateWorkflow_implementation feeds CopyRelationshipsFromTemplate and
 * CopyAssignments before one AddItem call stores the whole tree. EvaluateActivity checks the vote,
 * saves task and variable values, then either hands off to delegate, refuse or escalate, or counts
 * votes and completes the activity through WorkflowProcessValidation. Failures are reported by
 * writing a fault into an XmlDocument and either throwing InnovatorServerException with it or
 * returning with the fault left in the response.
 */
#pragma warning disable CA1307

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.SoapActions;
using Aras.Server.Core.Utils;
using Aras.Server.Security;
using Aras.VisualBasic.CompilerServices;
using Aras.Workflow;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implements IWorkflow by combining the injected caches and modules with direct SQL against
    /// the database. The only mutable field is the cached activity assignment table name. Many
    /// methods build WorkflowProcess, WorkflowProcessActivity or WorkflowProcessValidation objects
    /// and pass this instance into them, so those objects call back into the methods here for
    /// assignments, promotions and e-mails.
    /// </summary>
    internal class WorkflowInternal : IWorkflow
    {
        /// <summary>
        /// Injected collaborators, all readonly and set once by the constructor; most are handed on
        /// unchanged to the WorkflowProcess, WorkflowProcessActivity and WorkflowProcessValidation
        /// objects that this class creates.
        /// </summary>
        private readonly IDatabase _database;
        private readonly IAddItem _addItem;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICacheTeam _cacheTeam;
        private readonly ICacheWorkflow _cacheWorkflow;
        private readonly IInnovatorContext _contextII;
        private readonly IErrorLookup _errorLookup;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly ILifecycle _lifeCycle;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IVariables _variables;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly IGetItem _getItem;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly ITransaction _transaction;
        private readonly ITransformation _transformation;
        private readonly ILogger<WorkflowInternal> _logger;
        private readonly II18NHelper _i18NHelper;
        private readonly IIdentityModule _identity;
        private readonly IApplyAml _applyAml;
        private readonly IGuidModule _guid;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IEditItemModule _editItem;
        private readonly ISkipItemModule _skipItem;
        private readonly ITemplateLoader _templateLoader;
        private readonly ITransactionManager _transactionManager;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly ISecurityPermissions _secPermissions;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        /// <summary>
        /// Physical table name for activity assignments, filled lazily by TableActivityAssignment
        /// on first use and then reused by every query built here.
        /// </summary>
        private string _activityAssignmentTbl;

        /// <summary>
        /// Stores each dependency in its field without checking for null, so a missing dependency
        /// shows up only when a method first uses it.
        /// </summary>
        public WorkflowInternal(IDatabase db, ICacheIdentity cacheIdentity, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICacheTeam cacheTeam, ICacheWorkflow cacheWorkflow, IInnovatorContext contextII, IErrorLookup errorLookup, IItemTypeModule itemTypeModule, IAddItem addItem, IGetItem getItem, IInnovatorServerConfig serverConfig, ITransaction transaction, ITransformation transformation, ILogger<WorkflowInternal> logger, ILifecycle lifecycle, ILogonUserInfo logonUserInfo, IVariables variables, ITokenProtectedFunctions tokenProtectedFunctions, II18NHelper i18NHelper, IIdentityModule identity, IApplyAml applyAml, IGuidModule guid, IMethodEvaluator methodEvaluator, IEditItemModule editItem, ISkipItemModule skipItem, ITemplateLoader templateLoader, ITransactionManager transactionManager, ISessionI18nProvider sessionI18NProvider, ISecurityPermissions secPermissions, ISoapActionNameTransformer soapActionNameTransformer)
        {
            _database = db;
            _addItem = addItem;
            _cacheIdentity = cacheIdentity;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _cacheTeam = cacheTeam;
            _cacheWorkflow = cacheWorkflow;
            _contextII = contextII;
            _errorLookup = errorLookup;
            _itemTypeModule = itemTypeModule;
            _getItem = getItem;
            _serverConfig = serverConfig;
            _transaction = transaction;
            _transformation = transformation;
            _logger = logger;
            _lifeCycle = lifecycle;
            _logonUserInfo = logonUserInfo;
            _variables = variables;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _i18NHelper = i18NHelper;
            _identity = identity;
            _applyAml = applyAml;
            _guid = guid;
            _methodEvaluator = methodEvaluator;
            _editItem = editItem;
            _skipItem = skipItem;
            _templateLoader = templateLoader;
            _transactionManager = transactionManager;
            _sessionI18NProvider = sessionI18NProvider;
            _secPermissions = secPermissions;
            _soapActionNameTransformer = soapActionNameTransformer;
        }

        /// <summary>
        /// Resolves the physical ACTIVITY_ASSIGNMENT table name through the database on first use
        /// and caches it; if the lookup yields null or an empty string the lookup is repeated on
        /// the next read, because only a non-empty value ends the lazy fill.
        /// </summary>
        public string TableActivityAssignment
        {
            get
            {
                if (string.IsNullOrEmpty(_activityAssignmentTbl))
                {
                    _activityAssignmentTbl = _database.InnDatabase.GetTableName("ACTIVITY_ASSIGNMENT");
                }

                return _activityAssignmentTbl;
            }
        }

        internal static string WorkflowEventToString(WorkflowEvent eventType)
        {
            string returnValue;

            if (eventType == WorkflowEvent.OnActivate)
            {
                returnValue = "on_activate";
            }
            else if (eventType == WorkflowEvent.OnAssign)
            {
                returnValue = "on_assign";
            }
            else if (eventType == WorkflowEvent.OnClose)
            {
                returnValue = "on_close";
            }
            else if (eventType == WorkflowEvent.OnDelegate)
            {
                returnValue = "on_delegate";
            }
            else if (eventType == WorkflowEvent.OnDue)
            {
                returnValue = "on_due";
            }
            else if (eventType == WorkflowEvent.OnEscalate)
            {
                returnValue = "on_escalate";
            }
            else if (eventType == WorkflowEvent.OnRefuse)
            {
                returnValue = "on_refuse";
            }
            else if (eventType == WorkflowEvent.OnRemind)
            {
                returnValue = "on_remind";
            }
            else if (eventType == WorkflowEvent.OnVote)
            {
                returnValue = "on_vote";
            }
            else
            {
                returnValue = null;
            }

            return returnValue;
        }

        /// <summary>
        /// Same mapping as WorkflowEventToString but to the EventSpecificData enum; an event not
        /// listed falls through to EventSpecificData.None rather than null.
        /// </summary>
        internal static EventSpecificData WorkflowEventToEventSpecificData(WorkflowEvent eventType)
        {
            EventSpecificData eventSpecificData = EventSpecificData.None;

            if (eventType == WorkflowEvent.OnActivate)
            {
                eventSpecificData = EventSpecificData.OnActivate;
            }
            else if (eventType == WorkflowEvent.OnAssign)
            {
                eventSpecificData = EventSpecificData.OnAssign;
            }
            else if (eventType == WorkflowEvent.OnClose)
            {
                eventSpecificData = EventSpecificData.OnClose;
            }
            else if (eventType == WorkflowEvent.OnDelegate)
            {
                eventSpecificData = EventSpecificData.OnDelegate;
            }
            else if (eventType == WorkflowEvent.OnDue)
            {
                eventSpecificData = EventSpecificData.OnDue;
            }
            else if (eventType == WorkflowEvent.OnEscalate)
            {
                eventSpecificData = EventSpecificData.OnEscalate;
            }
            else if (eventType == WorkflowEvent.OnRefuse)
            {
                eventSpecificData = EventSpecificData.OnRefuse;
            }
            else if (eventType == WorkflowEvent.OnRemind)
            {
                eventSpecificData = EventSpecificData.OnRemind;
            }
            else if (eventType == WorkflowEvent.OnVote)
            {
                eventSpecificData = EventSpecificData.OnVote;
            }

            return eventSpecificData;
        }

        /// <summary>
        /// Builds a fresh Workflow Map from the Workflow.xml template: every Item gets a new id,
        /// and each Workflow Map Path that pointed at the old id in source_id or related_id is
        /// rewritten to the new one, so the paths still join the same template activities after
        /// renumbering.
        /// </summary>
        public void NewWorkflowMap(XmlDocument outDom)
        {
            _templateLoader.LoadTemplate(outDom, "Workflow.xml");
            // The Item list is taken once before the loop; each node keeps its old id in oldId so
            // the path rewrites below can still find references that have not yet been renamed.
            foreach (XmlElement node in outDom.SelectNodes("//Item"))
            {
                string id = _guid.NewId();
                string oldId = node.GetAttribute("id");
                node.SetAttribute("id", id);
                node.SelectSingleNode("id").InnerText = id;
                // Paths whose related_id still holds the old id are pointed at the new id; the
                // source_id loop below does the same for the other end, so both ends of every path
                // follow their activity.
                foreach (XmlNode relatedIdNodes in outDom.SelectNodes("//Item[@type='Workflow Map Path' and related_id='" + oldId + "']"))
                {
                    relatedIdNodes.SelectSingleNode("related_id").InnerText = id;
                }

                foreach (XmlNode sourceIdNodes in outDom.SelectNodes("//Item[@type='Workflow Map Path' and source_id='" + oldId + "']"))
                {
                    sourceIdNodes.SelectSingleNode("source_id").InnerText = id;
                }
            }

            // The map is deep-cloned first and then imported into the body built on the same
            // document, so the response carries a full copy of the renumbered map.
            XmlNode wfmNodes = outDom.DocumentElement.CloneNode(true);
            XmlElement body = Soap.MakeBordersImplementation(outDom);
            body.AppendChild(body.OwnerDocument.ImportNode(wfmNodes, true));
        }

        /// <summary>
        /// Single-source overload: wraps the one item in a dictionary keyed by the template id and
        /// runs the batch version, so only that template's relationship rows are copied onto
        /// sourceItem.
        /// </summary>
        public void CopyRelationshipsFromTemplate(XmlElement sourceItem, string templateId, ItemTypeInfo templateRelationship, string relationshipName, string itemPropertyMode)
        {
            var dictionary = new Dictionary<string, XmlElement>(1) { { templateId, sourceItem } };
            CopyRelationshipsFromTemplate(dictionary, templateRelationship, relationshipName, itemPropertyMode);
        }

        /// <summary>
        /// Copies every relationship row of the template relationship table whose source_id is a
        /// key of dictionary, in SORT_ORDER, into a new relationshipName relationship under the
        /// matching new item. The key is the template item id and the value the new item that
        /// receives the copy. itemPropertyMode picks what is copied: variable sets variable to the
        /// row id and value to its default_value, task sets task to the row id, and any other value
        /// copies the row's non-system properties through FillNodeWithNonSystemProps. outDom is
        /// only used to build nodes and is not read afterwards.
        /// </summary>
        internal void CopyRelationshipsFromTemplate(Dictionary<string, XmlElement> dictionary, ItemTypeInfo templateRelationship, string relationshipName, string itemPropertyMode)
        {
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            string selectProps = templateRelationship
                .GetPropertyNamesForSelectAll(_cacheProperties);

            // One criteria object covers all keys, so a single SELECT serves every source item
            // instead of one query per item.
            var criteria = new ItemCriteria(_errorLookup, "source_id", dictionary.Keys.ToArray());
            var dbParams = new InnovatorDBCommandParameterCollection(criteria);

            string sqlStr = " SELECT " + selectProps + " FROM " + _database.InnDatabase.GetTableName(templateRelationship) + " WHERE " + criteria.SqlClause + " ORDER BY [SORT_ORDER]";

            var newItemType = _cacheItemType.GetItemType(CriteriaType.Name, relationshipName);
            InnovatorDataSet rs = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);
            while (!rs.Eof)
            {
                string relatedId = rs.GetValue<string>("related_id");
                // Every returned row has a source_id among the dictionary keys because of the
                // WHERE clause, so this lookup finds its target item.
                var sourceItem = dictionary[rs.GetValue<string>("source_id")];
                XmlElement node = _itemTypeModule.CreateNewRelationship(relationshipName, sourceItem, relatedId, outDom);

                // sort_order is copied first for every mode; when the column is missing or null
                // the indexer's null default yields a null property value.
                XmlItem.SetItemProperty(node, "sort_order", rs["sort_order", null]?.ToString());
                if (string.Equals(itemPropertyMode, "variable", StringComparison.Ordinal))
                {
                    XmlItem.SetItemProperty(node, "variable", rs.GetValue<string>("id"));
                    XmlItem.SetItemProperty(node, "value", rs.GetValue<string>("default_value") ?? string.Empty);
                }
                else if (string.Equals(itemPropertyMode, "task", StringComparison.Ordinal))
                {
                    XmlItem.SetItemProperty(node, "task", rs.GetValue<string>("id"));
                }
                else
                {
                    FillNodeWithNonSystemProps(rs, newItemType, node);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Throws when any activity of the given map, other than start and end activities, lacks an
        /// entry path or an exit path. The query counts outgoing and incoming Workflow Map Path
        /// rows per activity; with two LEFT JOINs the counts multiply, for example 2 exits and 3
        /// entries give 6 and 6, but the zero check still holds because a missing side always
        /// counts 0.
        /// </summary>
        private void CheckEntryExitPathForAllActivities(string id)
        {
            string activityTpl = _database.InnDatabase.GetTableName("ACTIVITY_TEMPLATE");
            string pathTpl = _database.InnDatabase.GetTableName("WORKFLOW_MAP_PATH");
            string mapActivityTpl = _database.InnDatabase.GetTableName("WORKFLOW_MAP_ACTIVITY");

            var sqlStr = " SELECT * " +
                         " FROM   (SELECT [act].[ID]              AS [activity_id], " +
                         "                [act].[name], " +
                         "                COUNT([wmp_exit].[id])  AS [exit_path_count], " +
                         "                COUNT([wmp_entry].[id]) AS [entry_path_count] " +
                         $"       FROM   {activityTpl} AS [act] " +
                         $"              INNER JOIN {mapActivityTpl} AS [wma] " +
                         "                ON [act].[id] = [wma].[related_id] " +
                         $"              LEFT OUTER JOIN {pathTpl} AS [wmp_exit] " +
                         "                ON [act].[id] = [wmp_exit].[source_id] " +
                         $"              LEFT OUTER JOIN {pathTpl} AS [wmp_entry] " +
                         "                ON [act].[id] = [wmp_entry].[related_id] " +
                         "       WHERE  [wma].[source_id] = @source_id " +
                         "              AND [act].[is_start] <> @is_start " +
                         "              AND [act].[is_end] <> @is_end " +
                         "       GROUP  BY [act].[id], " +
                         "                 [act].[name]) t ";

            // Start and end activities are left out through the <> 1 tests, since a start needs no
            // entry and an end needs no exit.
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@source_id", InnovatorDataType.item_, id },
                { "@is_start", InnovatorDataType.boolean_, "1" },
                { "@is_end", InnovatorDataType.boolean_, "1" }
            };
            InnovatorDataSet rs = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);
            while (!rs.Eof)
            {
                // Columns 2 and 3 of the outer SELECT * are exit_path_count and entry_path_count;
                // a value below 1 on either side rejects the map with a general server fault.
                if (Conversions.ToLong(rs[2]) < 1 || Conversions.ToLong(rs[3]) < 1)
                {
                    XmlDocument internalOutDom = BaseXml.CreateNewXMLDocument();
                    string msg = _errorLookup.Lookup("CheckEntryExitPath_InternalError");
                    Soap.SetErrorMessage(internalOutDom, FaultCodes.Aras_GeneralServerFault, msg);
                    throw new InnovatorServerException(internalOutDom);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Entry point for a full InstantiateWorkflow request; no extra parameters are passed, so
        /// the process name comes from the item's keyed_name and sub_of stays empty.
        /// </summary>
        public void InstantiateWorkflow(XmlDocument inDom, XmlDocument outDom)
        {
            InstantiateWorkflow_implementation(inDom, null, outDom);
        }

        /// <summary>
        /// Convenience overload used by the start-default and start-named paths; forwards with no
        /// additional parameters.
        /// </summary>
        internal void InstantiateWorkflow(string workflowMapId, string typeName, string itemId, XmlDocument outDom)
        {
            InstantiateWorkflow(workflowMapId, typeName, itemId, null, outDom);
        }

        /// <summary>
        /// Builds a request document of the shape InstantiateWorkflow containing a WorkflowMap
        /// property and an Item with type and id, then runs the shared implementation with it;
        /// subflow activation uses this overload to pass NewProcessName and ParentActivity.
        /// </summary>
        private void InstantiateWorkflow(string workflowMapId, string typeName, string itemId, Dictionary<string, string> additionalParams, XmlDocument outDom)
        {
            XmlDocument inDom = BaseXml.CreateNewXMLDocument();
            XmlElement body = Soap.MakeBody(inDom, false);
            XmlElement node = inDom.CreateElement("InstantiateWorkflow");
            body.AppendChild(node);
            var system = node;
            XmlItem.SetItemProperty(system, "WorkflowMap", workflowMapId);
            node = inDom.CreateElement("Item");
            system.AppendChild(node);
            node.SetAttribute("type", typeName);
            node.SetAttribute("id", itemId);
            InstantiateWorkflow_implementation(inDom, additionalParams, outDom);
        }

        /// <summary>
        /// Creates a Workflow Process from a map for one item. It checks that the map is allowed
        /// for the item's type, creates the process item, copies map properties, creates one
        /// Activity per template with its methods, tasks, variables, e-mails, transitions and
        /// assignments, creates process paths with their pre and post rows, copies map variables,
        /// and finally adds the whole tree with one AddItem call. The response item gets a
        /// wf_is_default attribute telling whether the map is the type's default workflow.
        /// </summary>
        private void InstantiateWorkflow_implementation(XmlDocument itemDom, IDictionary<string, string> additionalParams, XmlDocument responseDom)
        {
            string sNewProcessName = string.Empty;
            string sNotePrefixID = string.Empty;
            // TryGetValue sets its out variable to null when a key is absent, so a missing
            // NewProcessName falls back to the keyed_name below and a missing ParentActivity
            // leaves sub_of null.
            if (null != additionalParams)
            {
                additionalParams.TryGetValue("NewProcessName", out sNewProcessName);
                additionalParams.TryGetValue("ParentActivity", out sNotePrefixID);
            }

            // The WorkflowMap element is searched anywhere in the document; without it no map id
            // can be read, so the call fails before touching the database.
            var wfMapNodeFromSoap = (XmlElement)itemDom.SelectSingleNode("//WorkflowMap");
            if (wfMapNodeFromSoap == null)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("InstantiateWorkflow_implementation_FailedGetWFMap"), "Workflow: InstantiateWorkflow_implementation: SelectSingleNode of WorkflowMap returned Nothing.");
                throw new InnovatorServerException(responseDom);
            }

            string workflowMapId = wfMapNodeFromSoap.InnerText;
            XmlElement itemNodeFromSoap = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(itemNodeFromSoap);
            string itemNodeFromSoap_id = itemNodeFromSoap.GetAttribute("id");
            InnovatorDatabase db = _database.InnDatabase;

            // Reads keyed_name and team_id of the item the workflow is attached to; team_id later
            // decides how team assignments expand in CopyAssignments.
            InnovatorDataSet rs = _getItem.GetItemInfoFromDatabase(itemTypeInfo, new[] { "keyed_name", "team_id" }, new ItemCriteria(_errorLookup, "id", itemNodeFromSoap_id));
            string teamId = rs.GetValue<string>("team_id");
            if (string.IsNullOrEmpty(sNewProcessName))
            {
                sNewProcessName = rs.GetValue<string>("keyed_name") ?? string.Empty;
            }

            // The map must be listed under Allowed Workflow for the item's type; if no row joins
            // the item type to the map, instantiation is refused.
            string sqlList = "SELECT aw.id awid, " +
                             "       aw.is_default, " +
                             "       it.id itid " +
                             $"FROM   {db.GetTableName("ALLOWED_WORKFLOW")} aw, " +
                             $"       {db.GetTableName("ITEMTYPE")} it " +
                             "WHERE  aw.source_id = it.id " +
                             "AND it.id = @it_id " +
                             "AND aw.related_id = @wfm_id ";

            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@it_id", InnovatorDataType.item_, itemTypeInfo.Id },
                { "@wfm_id", InnovatorDataType.item_, workflowMapId }
            };
            InnovatorDataSet rsWflList = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rsWflList.Eof)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("InstantiateWorkflow_implementation_WFNotAllowed"));
                throw new InnovatorServerException(responseDom);
            }

            // The is_default flag of the allowed-workflow row (0 when null) is returned as
            // wf_is_default; InstantiateWorkflowIfRequired starts the new process only when it
            // equals 1.
            string wfIsDefaultRsl = rsWflList["is_default", "0"]?.ToString();

            var processType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Process");
            var processProps = processType.GetProperties(_cacheProperties);
            // The new process element is created inside responseDom with a fresh id; all
            // activities and paths built below hang under it so the later AddItem submits one
            // tree.
            XmlElement process = XmlItem.CreateNewItem(responseDom, processType, processProps, _guid);

            ItemTypeInfo wmItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map");
            ItemTypeInfo wmpItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map Path");
            ItemTypeInfo wmaItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map Activity");
            ItemTypeInfo wpmpreItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map Path Pre");
            ItemTypeInfo wpmpostItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map Path Post");
            ItemTypeInfo wmvItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map Variable");
            ItemTypeInfo wppItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Process Path");
            ItemTypeInfo actItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity");
            ItemTypeInfo actTItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template");
            ItemTypeInfo actTMethItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Method");
            ItemTypeInfo actTTaskItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Task");
            ItemTypeInfo actTVarItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Variable");
            ItemTypeInfo actTMailItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Email");
            ItemTypeInfo actTTransItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Transition");

            // The process id is taken now because it is the fallback process name when no name is
            // available.
            string workflowProcessId = XmlItem.GetNotEmptyId(process, _errorLookup);

            // The Workflow Map row is read with all its properties and copied onto the process;
            // only columns that are also properties of Workflow Process are transferred by
            // FillNodeWithNonSystemProps.
            sqlList = $" SELECT {wmItemType.GetPropertyNamesForSelectAll(_cacheProperties)} FROM {db.GetTableName("WORKFLOW_MAP")} WHERE [id] = @id";
            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, workflowMapId);

            rs = db.ExecuteSelectCommand(sqlList, dbParams);

            FillNodeWithNonSystemProps(rs, processType, process);

            // Names longer than 128 characters are cut to their first 128; for example a
            // 200-character keyed_name keeps characters 0 to 127.
            if (!string.IsNullOrEmpty(sNewProcessName))
            {
                sNewProcessName = sNewProcessName.Substring(0, Math.Min(128, sNewProcessName.Length));
            }
            else
            {
                // With neither a passed name nor a keyed_name, the process is named by its own id.
                sNewProcessName = workflowProcessId;
            }

            XmlItem.SetItemProperty(process, "name", sNewProcessName);
            XmlItem.SetItemProperty(process, "sub_of", sNotePrefixID);
            // copied_from_string records which map the process came from.
            XmlItem.SetItemProperty(process, "copied_from_string", workflowMapId);

            XmlElement wfpActivity;
            // Maps each activity template id to the new Activity element; later steps use it to
            // attach copied relationships and to translate template ids in paths into new activity
            // ids.
            var activityDictionary = new Dictionary<string, XmlElement>();

            string itActivityTmpl = db.GetTableName(actTItemType);

            // Joins the activity templates with this map's Workflow Map Activity rows so each
            // template arrives with the sort_order it has in the map.
            sqlList = $"SELECT wma.[SORT_ORDER],\r\n{actTItemType.GetPropertyNamesForSelectAll(_cacheProperties)}\r\nFROM   {itActivityTmpl}\r\nINNER JOIN (SELECT [RELATED_ID], \r\n[SORT_ORDER] \r\nFROM   {db.GetTableName(wmaItemType)}\r\nWHERE  [SOURCE_ID] = @id) AS wma \r\nON {itActivityTmpl}.ID = wma.[RELATED_ID] ";

            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, workflowMapId);

            rs = db.ExecuteSelectCommand(sqlList, dbParams);

            // The template ids are kept in order in activitiesId to drive the path query, which
            // needs the list of source activities.
            var activitiesId = new string[rs.RowsNumber];
            for (int i = 0; i < rs.RowsNumber; i++)
            {
                string activityTemplateId = rs.GetValue<string>("id");
                activitiesId[i] = activityTemplateId;
                // Each template becomes a Workflow Process Activity relationship under the
                // process; the new Activity element is its related_id/Item, and that element
                // receives the template's properties.
                XmlElement workflowProcessActivity = _itemTypeModule.CreateNewRelationship("Workflow Process Activity", process, null, responseDom);
                XmlItem.SetItemProperty(workflowProcessActivity, "sort_order", rs["sort_order", null]?.ToString());
                wfpActivity = (XmlElement)workflowProcessActivity.SelectSingleNode("related_id/Item");
                FillNodeWithNonSystemProps(rs, actItemType, wfpActivity);
                // Dictionary.Add throws on a duplicate key, so a template linked twice into the
                // same map stops instantiation here.
                activityDictionary.Add(activityTemplateId, wfpActivity);
                rs.MoveNext();
            }

            // Five batched copies, one query each, move template methods, tasks, variables,
            // e-mails and transitions onto all new activities at once.
            CopyRelationshipsFromTemplate(activityDictionary, actTMethItemType, "Activity Method", string.Empty);
            CopyRelationshipsFromTemplate(activityDictionary, actTTaskItemType, "Activity Task", string.Empty);
            CopyRelationshipsFromTemplate(activityDictionary, actTVarItemType, "Activity Variable", string.Empty);
            CopyRelationshipsFromTemplate(activityDictionary, actTMailItemType, "Activity EMail", string.Empty);
            CopyRelationshipsFromTemplate(activityDictionary, actTTransItemType, "Activity Transition", string.Empty);
            // Assignments are copied separately because team identities must be expanded against
            // the item's team.
            CopyAssignments(activityDictionary, teamId);

            string selectProps = wmpItemType.GetPropertyNamesForSelectAll(_cacheProperties);
            // Paths are only looked up when the map has at least one activity, since the criteria
            // is built from activitiesId.
            if (activitiesId.Length != 0)
            {
                var criteriaList = new ItemCriteria(_errorLookup, "[SOURCE_ID]", activitiesId);
                // Selects every map path leaving one of this map's activity templates.
                sqlList = $" SELECT {selectProps} FROM {db.GetTableName("WORKFLOW_MAP_PATH")} WHERE {criteriaList.SqlClause}";
                dbParams.Clear();
                dbParams.Add(criteriaList);

                InnovatorDataSet pathRs = db.ExecuteSelectCommand(sqlList, dbParams);
                if (!pathRs.Eof)
                {
                    var wpPathDictionary = new Dictionary<string, XmlElement>(pathRs.RowsNumber);
                    while (!pathRs.Eof)
                    {
                        string wfmpId = pathRs.GetValue<string>("ID");
                        string wmSrcId = pathRs.GetValue<string>("SOURCE_ID") ?? string.Empty;
                        string wmRelId = pathRs.GetValue<string>("RELATED_ID") ?? string.Empty;
                        // Every path's source template is in activityDictionary because of the
                        // WHERE clause; the path is created under the new activity that
                        // corresponds to it.
                        wfpActivity = activityDictionary[wmSrcId];
                        // The path is first created with the template id as related_id; the
                        // property is rewritten below to the new activity's id.
                        XmlElement workflowProcessPath = _itemTypeModule.CreateNewRelationship("Workflow Process Path", wfpActivity, wmRelId, responseDom);
                        XmlItem.SetItemProperty(workflowProcessPath, "sort_order", pathRs["sort_order", null]?.ToString());
                        FillNodeWithNonSystemProps(pathRs, wppItemType, workflowProcessPath);

                        if (!string.IsNullOrEmpty(wmSrcId))
                        {
                            XmlItem.SetItemProperty(workflowProcessPath, "source_id", activityDictionary[wmSrcId].GetAttribute("id"));
                        }

                        if (!string.IsNullOrEmpty(wmRelId))
                        {
                            // A path leading to an activity outside this map has no entry in
                            // activityDictionary and makes this lookup throw; ValidateWorkflowMap
                            // rejects such maps.
                            XmlItem.SetItemProperty(workflowProcessPath, "related_id", activityDictionary[wmRelId].GetAttribute("id"));
                        }

                        // New process paths always start neither complete nor disabled, whatever
                        // the template held.
                        XmlItem.SetItemProperty(workflowProcessPath, "is_complete", "0");
                        XmlItem.SetItemProperty(workflowProcessPath, "is_disabled", "0");

                        // Keyed by template path id so the Pre and Post rows of each map path can
                        // be copied onto the matching process path below.
                        wpPathDictionary.Add(wfmpId, workflowProcessPath);
                        pathRs.MoveNext();
                    }

                    CopyRelationshipsFromTemplate(wpPathDictionary, wpmpreItemType, "Workflow Process Path Pre", string.Empty);
                    CopyRelationshipsFromTemplate(wpPathDictionary, wpmpostItemType, "Workflow Process Path Post", string.Empty);
                }
            }

            // Map variables are copied onto the process itself as Workflow Process Variable rows.
            CopyRelationshipsFromTemplate(process, workflowMapId, wmvItemType, "Workflow Process Variable", string.Empty);

            // The whole process tree is serialized into a new document and added in one call;
            // AddItem writes its result or fault into responseDom.
            var domWithAddQuery = BaseXml.CreateNewXMLDocument(process.OuterXml);
            _addItem.AddItem(domWithAddQuery, responseDom);

            // On a fault the method returns and leaves the fault in responseDom; callers check for
            // it with HasAnyFault or HasNonZeroFault.
            if (Soap.HasAnyFault(responseDom))
            {
                return;
            }

            XmlElement responseItem = Soap.GetNotNullResponseItem(responseDom, _errorLookup);
            // The added process item in the response carries wf_is_default so callers can decide
            // whether to start it.
            responseItem.SetAttribute("wf_is_default", wfIsDefaultRsl);
        }

        /// <summary>
        /// Copies Activity Template Assignment rows that have an identity onto the new activities.
        /// A team-type identity is expanded against the team of the item: the identity named Team
        /// takes every team member, any other team identity takes only members whose TeamRole
        /// equals that identity's id. Other identities are copied as a single assignment with the
        /// template's sort_order.
        /// </summary>
        private void CopyAssignments(Dictionary<string, XmlElement> dictionary, string teamId)
        {
            var activityTemplateAssignmentType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Template Assignment");
            var criteria = new ItemCriteria(_errorLookup, "source_id", dictionary.Keys.ToArray());
            var dbParams = new InnovatorDBCommandParameterCollection(criteria);

            string sqlStr = $"SELECT {activityTemplateAssignmentType.GetPropertyNamesForSelectAll(_cacheProperties)}\r\nFROM   [ACTIVITY_TEMPLATE_ASSIGNMENT] \r\nWHERE  {criteria.SqlClause}\r\nAND [RELATED_ID] IS NOT NULL \r\nORDER  BY [SORT_ORDER]";
            // Team members are read once for the whole copy; with no team the list is whatever the
            // cache returns for teamId.
            var teamIdentities = _cacheTeam.GetTeamIdentities(teamId);

            var rs = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);
            // The counter i starts at 1 because it is a factor in the sort order of expanded team
            // assignments.
            for (int i = 1; i <= rs.RowsNumber; i++)
            {
                int sortOrder = Conversions.ToInteger(rs["sort_order", 0]);
                string relatedId = rs.GetValue<string>("related_id");
                XmlElement activity = dictionary[rs.GetValue<string>("source_id")];
                // The identity is read from the identity cache by id to find out whether it is a
                // team identity.
                var identityInfo = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, relatedId, true);
                if (identityInfo.IsTeam)
                {
                    bool useTeamIdentities = string.Equals(identityInfo.Name, "Team", StringComparison.Ordinal);
                    for (int k = 0; k < teamIdentities.Count; k++)
                    {
                        TeamIdentityInfo teamIdentityInfo = teamIdentities[k];
                        if (useTeamIdentities || string.Equals(teamIdentityInfo.TeamRole, relatedId, StringComparison.Ordinal))
                        {
                            // Expanded assignments get sort order i times sortOrder plus k times
                            // 128; for example row 2 with sort_order 10 and member index 1 gives 2
                            // * 10 + 128 = 148.
                            CreateNewActivityAssignment(activity, teamIdentityInfo.RelatedId, (i * sortOrder) + (k * 128), rs);
                        }
                    }
                }
                else
                {
                    CreateNewActivityAssignment(activity, relatedId, sortOrder, rs);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Creates one Activity Assignment relationship under the given activity in a throwaway
        /// document, with is_disabled 0 and the given sort order, then copies the remaining
        /// non-system properties from the current template row. rs must be an InnovatorDataSet,
        /// since it is cast to one.
        /// </summary>
        private void CreateNewActivityAssignment(XmlElement activity, string relatedId, int sortOrder, IInnovatorDataSet rs)
        {
            var assignmentDom = BaseXml.CreateNewXMLDocument();
            var activityAssignmentType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity Assignment");
            XmlElement assignmentNode = _itemTypeModule.CreateNewRelationship("Activity Assignment", activity, relatedId, assignmentDom);
            XmlItem.SetItemProperty(assignmentNode, "is_disabled", "0");
            // Written with the invariant culture so the number has the same text in every session
            // language.
            XmlItem.SetItemProperty(assignmentNode, "sort_order", sortOrder.ToString(CultureInfo.InvariantCulture));
            FillNodeWithNonSystemProps((InnovatorDataSet)rs, activityAssignmentType, assignmentNode);
        }

        /// <summary>
        /// Checks that a Workflow Map is consistent: it has a start and an end activity, the start
        /// has an outgoing path, every other activity has entry and exit paths, no path between its
        /// activities lacks a name, and no path joins one of its activities to an activity of
        /// another map. The first failing check throws; a request item of another type gets a fault
        /// without a throw. On success the response message is Ok.
        /// </summary>
        public void ValidateWorkflowMap(XmlDocument itemDom, XmlDocument responseDom)
        {
            InnovatorDatabase db = _database.InnDatabase;
            XmlElement itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string pathTpl = db.GetTableName("WORKFLOW_MAP_PATH");
            string mapActivityTpl = db.GetTableName("WORKFLOW_MAP_ACTIVITY");
            // A non-map item only gets a fault in responseDom and the method returns, unlike the
            // later checks, which throw.
            if (!string.Equals(_cacheItemType.GetItemType(itemNode).Name, "Workflow Map", StringComparison.Ordinal))
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ValidateWorkflowMap_InternalError"), "Workflow: ValidateWorkflowMap: the ItemType name should be WorkflowMap.");
                return;
            }

            string wId = itemNode.GetAttribute("id");
            string name = BaseXml.GetNodeElement(itemNode, "name");

            // Cannot do anything in this case
            if (string.IsNullOrEmpty(wId) && string.IsNullOrEmpty(name))
            {
                return;
            }

            // The id takes precedence; the name is used only when no id attribute is present.
            WorkflowMapInfo workflowMapInfo = !string.IsNullOrEmpty(wId)
                ? _cacheWorkflow.GetWorkflowMapInfo(CriteriaType.Id, wId)
                : _cacheWorkflow.GetWorkflowMapInfo(CriteriaType.Name, name);

            ActivityTemplateInfo startActivity = null;
            ActivityTemplateInfo endActivity = null;

            ActivityTemplateList workflowMapActivitiesList = workflowMapInfo.GetActivities(_cacheWorkflow);
            // Only the first start and first end activity are kept; an activity flagged both start
            // and end is counted only as start, because of the else-if.
            for (int i = 0; i < workflowMapActivitiesList.Count; i++)
            {
                ActivityTemplateInfo activity = workflowMapActivitiesList[i];
                if (activity.IsStart)
                {
                    if (startActivity == null)
                    {
                        startActivity = activity;
                    }
                }
                else if (activity.IsEnd)
                {
                    if (endActivity == null)
                    {
                        endActivity = activity;
                    }
                }
            }

            if (startActivity == null || endActivity == null)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("StartEndActivityPresence_StartEndNotExist"), "Workflow: StartEndActivityPresence: START(END) activity does not exists");
                throw new InnovatorServerException(responseDom);
            }

            // Any path whose source is the start activity counts; an empty result means the
            // workflow could never leave its start.
            string sqlList = "SELECT [ID] \r\n" +
                             $"FROM   {pathTpl}\r\n" +
                             "WHERE  [SOURCE_ID] = @id ";

            var dbParams = new InnovatorDBCommandParameterCollection();
            dbParams.Add("@id", InnovatorDataType.item_, startActivity.Id);

            InnovatorDataSet rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ValidateWorkflowMap_NoPathOutOfStart"), "Workflow: ValidateWorkflowMap: Starting path of the activity does not exists");
                throw new InnovatorServerException(responseDom);
            }

            // Runs the entry and exit check for every middle activity, which throws on the first
            // activity lacking either.
            CheckEntryExitPathForAllActivities(workflowMapInfo.Id);

            // Finds a path with a null name whose both ends are activities of this map; any such
            // row fails validation.
            string deepSQL = "SELECT DISTINCT [wmp].[NAME] \r\n" +
                             $"FROM   {pathTpl} AS [wmp] \r\n" +
                             $"WHERE  ( [wmp].[SOURCE_ID] IN (SELECT [ID] \r\nFROM   [ACTIVITY_TEMPLATE] \r\nWHERE  [ID] IN (SELECT [RELATED_ID] \r\nFROM   {mapActivityTpl}\r\nWHERE  [SOURCE_ID] = @id)) \r\nAND [wmp].[RELATED_ID] IN (SELECT [ID] \r\nFROM   [ACTIVITY_TEMPLATE] \r\nWHERE  [ID]IN (SELECT [RELATED_ID] \r\n" +
                             $"FROM   {mapActivityTpl}\r\n" +
                             "WHERE  [SOURCE_ID] = @id)) \r\n" +
                             "AND [wmp].[NAME] IS NULL ) ";

            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, workflowMapInfo.Id);
            if (!db.ExecuteSelectCommand(deepSQL, dbParams).Eof)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ValidateWorkflowMap_PathNameNull"), "Workflow: ValidateWorkflowMap: Path has a null name");
                throw new InnovatorServerException(responseDom);
            }

            // Finds a path that touches an activity of this map at one end while the other end is
            // not in the map, that is, a path crossing into another workflow.
            deepSQL = $"SELECT [SOURCE_ID], \r\n[RELATED_ID] \r\nFROM   {pathTpl}\r\nWHERE  ( [SOURCE_ID] IN (SELECT [RELATED_ID] \r\nFROM   {mapActivityTpl}\r\nWHERE  [SOURCE_ID] = @id) \r\nOR [RELATED_ID] IN (SELECT [RELATED_ID] \r\nFROM   {mapActivityTpl}\r\nWHERE  [SOURCE_ID] = @id) ) \r\nAND ( [SOURCE_ID] NOT IN (SELECT [RELATED_ID] \r\nFROM   {mapActivityTpl}\r\nWHERE  [SOURCE_ID] = @id) \r\nOR [RELATED_ID] NOT IN (SELECT [RELATED_ID] \r\nFROM   {mapActivityTpl}\r\nWHERE  [SOURCE_ID] = @id) ) ";

            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, workflowMapInfo.Id);
            if (!db.ExecuteSelectCommand(deepSQL, dbParams).Eof)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ValidateWorkflowMap_InternalErrorCorruptedStruct"), "Workflow: ValidateWorkflowMap: Not all paths connect activities in the same workflow");
                throw new InnovatorServerException(responseDom);
            }

            Soap.MakeResponseMessage(responseDom, "Ok.", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// By-reference overload that forwards to the value version; the references are not
        /// reassigned.
        /// </summary>
        public void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            StartWorkflow(itemDom, responseDom);
        }

        /// <summary>
        /// Loads the Workflow Process by the request item's id, which must be non-empty, and runs
        /// its Start with this class's dependencies; writes Ok when Start returns without throwing.
        /// </summary>
        public void StartWorkflow(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string id = XmlItem.GetNotEmptyId(itemNode, _errorLookup);
            WorkflowProcess workflowProcess = WorkflowProcess.CreateByProcessId(_cacheItemType, _errorLookup, _getItem, id);
            workflowProcess.Start(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _guid, _itemTypeModule, _lifeCycle, _logonUserInfo, _errorLookup, _variables, this, _getItem, _addItem, _methodEvaluator, _editItem, _secPermissions, _soapActionNameTransformer);
            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Closes the process by id through CloseOrCancelWorkflowProcess with the Closed target
        /// state.
        /// </summary>
        public void CloseWorkflow(XmlDocument inDom, XmlDocument responseDom)
        {
            XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string id = XmlItem.GetNotEmptyId(itemNode, _errorLookup);
            WorkflowProcess workflowProcess = WorkflowProcess.CreateByProcessId(_cacheItemType, _errorLookup, _getItem, id);
            workflowProcess.CloseOrCancelWorkflowProcess(_contextII, _database, _errorLookup, this, _lifeCycle, _soapActionNameTransformer, "Closed");
            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Lowercase by-reference variant kept alongside CancelWorkflow; it only forwards.
        /// </summary>
        public void cancelWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            CancelWorkflow(itemDom, responseDom);
        }

        /// <summary>
        /// Same as CloseWorkflow, but with the Cancelled target state.
        /// </summary>
        public void CancelWorkflow(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string id = XmlItem.GetNotEmptyId(itemNode, _errorLookup);
            WorkflowProcess workflowProcess = WorkflowProcess.CreateByProcessId(_cacheItemType, _errorLookup, _getItem, id);
            workflowProcess.CloseOrCancelWorkflowProcess(_contextII, _database, _errorLookup, this, _lifeCycle, _soapActionNameTransformer, "Cancelled");
            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Reads created_by_id, owned_by_id and managed_by_id of one item and returns them as
        /// SpecialIdentities. Null columns become empty strings. Only the creator, a user id, is
        /// translated to an identity through the Alias relationship; owner and manager are returned
        /// as stored.
        /// </summary>
        public SpecialIdentities GetSpecialIdentitiesId(string typeId, string id)
        {
            ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, typeId);
            InnovatorDataSet rsSpecialIdentities = _getItem.GetItemInfoFromDatabase(itemTypeInfo, new[] { "created_by_id", "owned_by_id", "managed_by_id" }, new ItemCriteria(_errorLookup, "id", id));
            string creator = rsSpecialIdentities.GetValue<string>("created_by_id") ?? string.Empty;
            string owner = rsSpecialIdentities.GetValue<string>("owned_by_id") ?? string.Empty;
            string manager = rsSpecialIdentities.GetValue<string>("managed_by_id") ?? string.Empty;
            if (!string.IsNullOrEmpty(creator))
            {
                creator = GetAliasRelatedId(creator);
            }

            return new SpecialIdentities(creator, manager, owner);
        }

        /// <summary>
        /// Finds the item a workflow process is attached to through the Workflow relationship,
        /// taking the first row, and returns that item's special identities.
        /// </summary>
        public SpecialIdentities GetSourceItemSpecialIdentities(string processId)
        {
            string sqlStr = "SELECT TOP (@int_1) source_type, source_id FROM " + _database.InnDatabase.GetTableName("WORKFLOW") + "WHERE related_id = @wid";
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@wid", InnovatorDataType.item_, processId },
                { "@int_1", InnovatorDataType.integer_, 1 }
            };
            InnovatorDataSet rsWorkflow = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);

            return GetSpecialIdentitiesId(rsWorkflow.GetValue<string>("source_type"), rsWorkflow.GetValue<string>("source_id"));
        }

        /// <summary>
        /// Marks all given process paths complete with one UPDATE; an empty array returns early so
        /// no statement is built from an empty id list.
        /// </summary>
        public void CompletePaths(string[] pathIds)
        {
            if (pathIds.Length == 0)
            {
                return;
            }

            var criteria = new ItemCriteria(_errorLookup, "[ID]", pathIds);
            string sqlStr = $" UPDATE {_database.InnDatabase.GetTableName("WORKFLOW_PROCESS_PATH")} SET [is_complete] = @is_complete "
                                + $" WHERE {criteria.SqlClause}";
            var dbParams = new InnovatorDBCommandParameterCollection();
            dbParams.Add(criteria);
            dbParams.Add("@is_complete", InnovatorDataType.boolean_, "1");

            _database.InnDatabase.ExecuteSQL(sqlStr, dbParams);
        }

        /// <summary>
        /// Runs an automatic activity without a user: promotes it to Active, builds a vote request
        /// that picks every default outgoing path with Complete set to 1 and the comment Auto, and
        /// passes it to EvaluateActivity. Any fault in the vote response is thrown.
        /// </summary>
        public void ActivateActivity_HandleIsAutoActivity(WorkflowProcessActivity activity)
        {
            activity.Promote(@"Active");
            // The empty Variables, Tasks and Authentication elements must be present because
            // EvaluateActivity fails when Tasks, Variables, Authentication or Complete is missing.
            XmlDocument evalInDom = BaseXml.CreateNewXMLDocument(@"<Item><Activity /><Variables /><Tasks /><Paths /><DelegateTo /><Comments>Auto</Comments><Authentication /><Complete>1</Complete></Item>");
            XmlItem.SetItemProperty(evalInDom.DocumentElement, "Activity", activity.Id);
            var pathsNode = evalInDom.SelectSingleNode("Item/Paths");
            WorkflowProcessPath[] outgoingPaths = activity.GetOutgoingPaths();
            // Only default paths are listed; EvaluateActivity checks that an automatic activity
            // has at least one.
            for (int i = 0; i < outgoingPaths.Length; i++)
            {
                WorkflowProcessPath onePath = outgoingPaths[i];
                if (onePath.IsDefault)
                {
                    XmlElement currentPath = BaseXml.AppendNewNode(pathsNode, @"Path");
                    currentPath.SetAttribute("id", onePath.Id);
                    currentPath.InnerText = onePath.Name;
                }
            }

            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            EvaluateActivity(evalInDom, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }
        }

        /// <summary>
        /// Starts a sub-workflow for an activity that names a subflow map: instantiates that map on
        /// the same source item, named process name plus colon plus activity name and with the
        /// activity as parent, links the new process to the item through a Workflow relationship,
        /// starts it and promotes the activity to Active. Each step throws on a fault, so the
        /// activity is promoted only after the subprocess started.
        /// </summary>
        public void ActivateActivity_HandleSubflow(WorkflowProcessActivity activity, WorkflowProcess workflowProcessInfo, string sourceItName, string sourceItemId, string sourceItid)
        {
            if (string.IsNullOrEmpty(activity.Subflow))
            {
                return;
            }

            ItemTypeInfo workflowMapInfo = _cacheItemType.GetItemType(CriteriaType.Name, "Workflow Map");
            // Reading the map by the subflow id checks that the map row exists and yields its id.
            InnovatorDataSet subflowRs = _getItem.GetItemInfoFromDatabase(workflowMapInfo, new[] { "id" }, new ItemCriteria(_errorLookup, "id", activity.Subflow));
            string workflowMapId = subflowRs.GetValue<string>("id");
            var additionalParams = new Dictionary<string, string>();
            additionalParams.Add("NewProcessName", workflowProcessInfo.Name + ": " + activity.Name);
            // ParentActivity ends up in the new process's sub_of property, tying the subprocess to
            // this activity.
            additionalParams.Add("ParentActivity", activity.Id);

            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            InstantiateWorkflow(workflowMapId, sourceItName, sourceItemId, additionalParams, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }

            string newProcessId = ((XmlElement)responseDom.SelectSingleNode(@"//Item[@type='Workflow Process']")).GetAttribute("id");

            XmlDocument rDom = BaseXml.CreateNewXMLDocument("<Item />");
            var relationshipData = rDom.DocumentElement;
            // The Workflow relationship is built under a temporary empty Item and then becomes the
            // root of rDom, so the added item is the relationship itself with source_type and
            // source_id set.
            relationshipData = _itemTypeModule.CreateNewRelationship("Workflow", relationshipData, newProcessId, responseDom);
            XmlItem.SetItemProperty(relationshipData, "source_type", sourceItid);
            XmlItem.SetItemProperty(relationshipData, "source_id", sourceItemId);
            rDom.ReplaceChild(relationshipData, rDom.DocumentElement);

            _addItem.AddItem(rDom, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }

            // rDom is reused as the startWorkflow request for the new process.
            Aras.Net.XmlHelper.LoadXml(rDom, "<Item type='Workflow Process' action='startWorkflow' id='" + newProcessId + "'/>");
            StartWorkflow(rDom, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }

            activity.Promote(@"Active");
        }

        /// <summary>
        /// Creates real assignments when an activity is activated. With no rows at all the activity
        /// is escalated with weight 100 to the first non-empty of the activity's EscalateTo, its
        /// manager, the process owner, or the identity of the process creator. Otherwise each row
        /// flagged FOR_ALL_MEMBERS is split into one assignment per member of its identity; rows
        /// without the flag are skipped and stay as they are.
        /// </summary>
        public void CreateAssignments(WorkflowProcess workflowProcess, InnovatorDataSet rs, WorkflowProcessActivity activityThatWeWantToActivate)
        {
            InnovatorDatabase db = _database.InnDatabase;
            if (rs.Eof)
            {
                // no activity assignment was found at all
                string escalateTo;
                if (!string.IsNullOrEmpty(activityThatWeWantToActivate.EscalateTo))
                {
                    escalateTo = activityThatWeWantToActivate.EscalateTo;
                }
                else if (!string.IsNullOrEmpty(activityThatWeWantToActivate.ManagedById))
                {
                    escalateTo = activityThatWeWantToActivate.ManagedById;
                }
                else if (!string.IsNullOrEmpty(workflowProcess.ProcessOwner))
                {
                    escalateTo = workflowProcess.ProcessOwner;
                }
                else
                {
                    escalateTo = GetSpecialIdentitiesId(_cacheItemType.GetItemType(CriteriaType.Name, "Workflow Process").Id, workflowProcess.Id).Creator;
                }

                activityThatWeWantToActivate.EscalateActivity(workflowProcess, null, true, escalateTo, false, "100");
                return;
            }

            while (!rs.Eof)
            {
                // A null FOR_ALL_MEMBERS counts as false, so the row is left untouched.
                if (Conversions.ToBoolean(rs[@"FOR_ALL_MEMBERS", false]) == false)
                {
                    rs.MoveNext();
                    continue;
                }

                string templateAssignmentId = rs.GetValue<string>("id");
                int votingWeight = Conversions.ToInteger(rs[@"voting_weight"]);

                // The join with IDENTITY only keeps members of an identity that exists; each
                // member's related_id becomes one new assignment.
                string sqlStr = " SELECT member.related_id " +
                                $" FROM {_database.InnDatabase.GetTableName("MEMBER")} member, {_database.InnDatabase.GetTableName("IDENTITY")} ident " +
                                " WHERE member.source_id=@id AND ident.id=member.source_id";
                var dbParams = new InnovatorDBCommandParameterCollection();
                dbParams.Add("@id", InnovatorDataType.item_, rs.GetValue<string>("related_id"));
                InnovatorDataSet members = db.ExecuteSelectCommand(sqlStr, dbParams);
                if (!members.Eof)
                {
                    int membersCount = members.RowsNumber;
                    // Each member gets the weight divided by the member count, rounded up; for
                    // example weight 100 over 3 members gives 33 plus 1 = 34 each, and over 4
                    // members gives 25 each. The count cannot be zero here because the result is
                    // not empty.
                    int assignmentVotingWeight = votingWeight % membersCount == 0 ? votingWeight / membersCount : (votingWeight / membersCount) + 1;
                    while (!members.Eof)
                    {
                        AddActivityAssignment(activityThatWeWantToActivate.Id, members.GetValue<string>("related_id"), rs.GetValue<string>("escalate_to") ?? string.Empty, Conversions.ToString(assignmentVotingWeight), false, null);
                        members.MoveNext();
                    }

                    // The group row is disabled after its members get their own assignments, so
                    // only the member assignments take part in voting.
                    sqlStr = $" UPDATE {TableActivityAssignment} SET [IS_DISABLED] = @is_disabled "
                             + " WHERE [ID] = @id ";
                    dbParams.Clear();
                    dbParams.Add("@id", InnovatorDataType.item_, templateAssignmentId);
                    dbParams.Add("@is_disabled", InnovatorDataType.boolean_, "1");

                    db.ExecuteSQL(sqlStr, dbParams);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Loads the activity named by the request item's id and activates it; the request must
        /// carry a non-empty id.
        /// </summary>
        public void ActivateActivity(XmlDocument itemDom)
        {
            var itemNodeFromSoap = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string activityId = XmlItem.GetNotEmptyId(itemNodeFromSoap, _errorLookup);

            var activityToActivate = new WorkflowProcessActivity(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, this, _getItem, _addItem, _lifeCycle, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
            activityToActivate.Activate();
        }

        /// <summary>
        /// Runs the AML of an e-mail query string, wrapped in an AML root, and leaves the results
        /// in tmpOutDom. A non-zero fault rolls back the transactions and throws. Every exception,
        /// the one thrown here included, is caught: unless the substitution_error_continue
        /// parameter is exactly true it is rethrown; otherwise it is logged and an Item with an
        /// error_message property goes into tmpOutDom so the e-mail can still be built.
        /// </summary>
        private void ApplyQueryString(string querystring, XmlDocument tmpOutDom, string originalQueryString)
        {
            var aml = BaseXml.CreateNewXMLDocument();
            string continueSubError = Conversions.ToString(_serverConfig.GetOperatingParameter("substitution_error_continue", "false"));
            try
            {
                Aras.Net.XmlHelper.LoadXml(aml, "<AML>" + querystring + "</AML>");
                _applyAml.Apply(aml, tmpOutDom);
                // The rollback runs before the throw, so with substitution_error_continue set the
                // transactions are already rolled back even though e-mail processing goes on.
                if (Soap.HasNonZeroFault(tmpOutDom))
                {
                    _transactionManager.RollbackTransactions();
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "query_string for email message is incorrect: " + originalQueryString);
                }
            }
            catch (Exception exceptionApplyAml)
            {
                if (!string.Equals(continueSubError, "true", StringComparison.Ordinal))
                {
                    throw;
                }

                string nastyDetails = IomeExceptionFormatter.Format(exceptionApplyAml, "WorkFlowEmail", "Kernel");

                _logger.LogWarning(exceptionApplyAml, @"WorkFlowEmail: {nastyDetails}", nastyDetails);

                XmlElement body = Soap.MakeBordersImplementation(tmpOutDom);
                XmlElement item = tmpOutDom.CreateElement("Item");
                _ = body.AppendChild(item);
                // The debug text names both the substituted query and the stored original,
                // followed by the formatted exception details.
                _ = XmlItem.SetItemProperty(item, @"error_message", "********DEBUGGING INFO ONLY*******\r\nError processing " + querystring + "\r\nFrom " + originalQueryString + "\r\n****************************************\r\n" + nastyDetails);
            }
        }

        /// <summary>
        /// Appends a child element named newTagName to emailItem and fills it with the item
        /// returned by the AML get in query. A non-zero fault rolls back and throws; a fault that
        /// HasNonZeroFault does not report leaves the element empty; no fault imports the response
        /// item into it.
        /// </summary>
        internal void WorkflowEmailPopulateEmailItem1(string query, string newTagName, XmlElement emailItem)
        {
            var tmpOutDom = BaseXml.CreateNewXMLDocument();
            var tmpAmlDom = BaseXml.CreateNewXMLDocument();
            var resultNode = emailItem.OwnerDocument.CreateElement(newTagName);
            resultNode = (XmlElement)emailItem.AppendChild(resultNode);
            Aras.Net.XmlHelper.LoadXml(tmpAmlDom, query);
            _getItem.GetItem(tmpAmlDom, tmpOutDom);
            if (Soap.HasNonZeroFault(tmpOutDom))
            {
                _transactionManager.RollbackTransactions();
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, Soap.GetHumanReadableFaultMessage(tmpOutDom));
            }
            else if (!Soap.HasAnyFault(tmpOutDom))
            {
                resultNode.AppendChild(resultNode.OwnerDocument.ImportNode(Soap.GetNotNullResponseItem(tmpOutDom, _errorLookup), true));
            }
        }

        /// <summary>
        /// Queues the e-mails configured for one activity event. It builds a context item from the
        /// item under workflow, adds activity, event and assignment ids plus the Activity and its
        /// Workflow Process, then for each configured message substitutes placeholders, optionally
        /// running its query string for more context, picks recipient identities by event and
        /// target, and adds one WorkflowEmail per identity to the transaction. With no message for
        /// the event it returns at once.
        /// </summary>
        private void SendWorkflowEmails(WorkflowProcess workflowProcess, WorkflowEventArgs eventArgs)
        {
            string activityId = eventArgs.Activity.Id;
            WorkflowEvent eventType = eventArgs.EventType;
            ActivityAssignment currentAssignment = eventArgs.CurrentAssignment;
            ActivityAssignment newAssignment = eventArgs.NewAssignment;
            InnovatorDatabase db = _database.InnDatabase;
            string sqlList = "SELECT body_plain, \r\n       body_html, \r\n       query_string, \r\n       from_user, \r\n       subject, \r\n       alternate_identity, \r\n       event, \r\n       TARGET \r\nFROM   " + db.GetTableName("ACTIVITY_EMAIL") + " act, \r\n       " + db.GetTableName("EMAIL_MESSAGE") + " email \r\nWHERE  act.source_id = @id \r\n       AND act.related_id = email.id \r\n       AND event = @name ";
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, activityId },
                { "@name", InnovatorDataType.string_, WorkflowEventToString(eventType) }
            };
            // Messages are linked to the activity through Activity EMail rows; only those whose
            // event matches the event text are used.
            InnovatorDataSet rsEmails = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rsEmails.Eof)
            {
                return;
            }

            XmlDocument tmpXmlDocument = BaseXml.CreateNewXMLDocument();
            XmlDocument tmpOutDom = BaseXml.CreateNewXMLDocument();
            // The Workflow relationship rows give the item or items the process is attached to,
            // with their item type name and instance table.
            sqlList = "SELECT WORK.source_id   AS id, \r\n       it.name          AS ItemTypeName, \r\n       it.instance_data AS InstanceData \r\nFROM   " + db.GetTableName("WORKFLOW") + " WORK, \r\n       " + db.GetTableName("ITEMTYPE") + " it \r\nWHERE  WORK.related_id = @id \r\n       AND WORK.source_type = it.id ";
            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, workflowProcess.Id);
            InnovatorDataSet rsItem = db.ExecuteSelectCommand(sqlList, dbParams);
            XmlElement item;
            if (!rsItem.Eof)
            {
                string sInstanceTableName = rsItem.GetValue<string>(@"InstanceData");
                string itemTypeName = rsItem.GetValue<string>(@"ItemTypeName");
                // Several rows mean several item ids; the instance table and type name of the
                // first row are used to keep only the id flagged is_current.
                if (rsItem.RowsNumber > 1)
                {
                    dbParams.Clear();
                    var ids = new string[rsItem.RowsNumber];
                    int globalCounter = 0;
                    while (!rsItem.Eof)
                    {
                        string id = rsItem.GetValue<string>("id");
                        // AddUnique returns a generated parameter name for each id, and those
                        // names form the IN list.
                        string idParamName = dbParams.AddUnique("id", InnovatorDataType.item_, id);
                        ids[globalCounter] = idParamName;
                        globalCounter++;
                        rsItem.MoveNext();
                    }

                    string is_current = dbParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool1);
                    sqlList = "SELECT id FROM " + db.GetTableName(sInstanceTableName) + " WHERE id in (" + string.Join(",", ids) + ") AND is_current=" + is_current;
                    rsItem = db.ExecuteSelectCommand(sqlList, dbParams);
                }

                _getItem.GetSingleItem(itemTypeName, rsItem.GetValue<string>("id"), null, tmpXmlDocument);
            }
            else
            {
                // Without an attached item the context is an empty Item, so placeholders can only
                // see the properties added below.
                Aras.Net.XmlHelper.LoadXml(tmpXmlDocument, "<Item/>");
            }

            item = Soap.GetNotNullResponseItem(tmpXmlDocument, _errorLookup);
            XmlItem.SetItemProperty(item, "ActivityId", activityId);
            XmlItem.SetItemProperty(item, "WorkflowEvent", WorkflowEventToString(eventType));
            // The assignment id is only added for events other than assign and activate, and only
            // when an assignment was passed in.
            if (eventType != WorkflowEvent.OnAssign && eventType != WorkflowEvent.OnActivate && currentAssignment != null)
            {
                XmlItem.SetItemProperty(item, "AssignmentId", currentAssignment.Id);
            }

            if (eventType == WorkflowEvent.OnRefuse || eventType == WorkflowEvent.OnDelegate || eventType == WorkflowEvent.OnEscalate)
            {
                // Only set this property for delegate, refuse, escalate
                XmlItem.SetItemProperty(item, "ToAssignmentId", newAssignment.Id);
            }

            // The activity is fetched with levels 0 and stored under an Activity element of the
            // context item.
            string query = "<Item type='Activity' id='" + activityId + "' levels='0' />";
            WorkflowEmailPopulateEmailItem1(query, "Activity", item);
            // Fetches the Workflow Process that contains this activity and stores it under a
            // Workflow element.
            query = "<Item type='Workflow Process' levels='0'><Relationships><Item type='Workflow Process Activity' action='get' select='id'><related_id condition='eq'>" + activityId + "</related_id></Item></Relationships></Item>";
            WorkflowEmailPopulateEmailItem1(query, "Workflow", item);
            while (!rsEmails.Eof)
            {
                string sSubject = rsEmails.GetValue<string>("subject") ?? string.Empty;
                string sPlainBody = rsEmails.GetValue<string>("body_plain") ?? string.Empty;
                string sHtmlBody = rsEmails.GetValue<string>("body_html") ?? string.Empty;
                string sFromUser = rsEmails.GetValue<string>("from_user") ?? string.Empty;
                string sQueryStr = rsEmails.GetValue<string>("query_string") ?? string.Empty;
                // from_user holds a user id; it is replaced by that user's login_name when one is
                // found, and otherwise the raw value stays.
                sqlList = "SELECT login_name FROM " + db.GetTableName("USER") + " WHERE id=@id";
                dbParams.Clear();
                dbParams.Add("@id", InnovatorDataType.item_, sFromUser);
                InnovatorDataSet rsUser = db.ExecuteSelectCommand(sqlList, dbParams);
                if (!rsUser.Eof && !rsUser.IsNull("login_name"))
                {
                    sFromUser = rsUser.GetValue<string>("login_name");
                }

                if (!string.IsNullOrEmpty(sQueryStr))
                {
                    // Replace [] in the query string
                    Aras.Net.XmlHelper.LoadXml(tmpXmlDocument, "<AML />");
                    tmpXmlDocument.DocumentElement.AppendChild(tmpXmlDocument.ImportNode(item, true));
                    // The query string's bracket placeholders are filled from a copy of the
                    // context item before the AML runs.
                    sQueryStr = _transformation.Substitution(sQueryStr, true, "AML", tmpXmlDocument.DocumentElement);
                }

                // The AML root is rebuilt for each message so that substitutions in its texts see
                // only this message's context.
                Aras.Net.XmlHelper.LoadXml(tmpXmlDocument, "<AML />");
                if (!string.IsNullOrEmpty(sQueryStr))
                {
                    // The stored, unsubstituted query string goes along for error messages.
                    ApplyQueryString(sQueryStr, tmpOutDom, rsEmails.GetValue<string>("query_string"));
                    foreach (XmlElement itemNode in tmpOutDom.SelectNodes("//Result/Item"))
                    {
                        tmpXmlDocument.DocumentElement.AppendChild(tmpXmlDocument.ImportNode(itemNode, true));
                    }
                }
                else
                {
                    // With no query string the context item itself is the substitution source.
                    tmpXmlDocument.DocumentElement.AppendChild(tmpXmlDocument.ImportNode(item, true));
                }

                // Now, Replace [] in the text
                if (!string.IsNullOrEmpty(sHtmlBody))
                {
                    sHtmlBody = _transformation.Substitution(sHtmlBody, true, "AML", tmpXmlDocument.DocumentElement);
                }

                if (!string.IsNullOrEmpty(sPlainBody))
                {
                    sPlainBody = _transformation.Substitution(sPlainBody, true, "AML", tmpXmlDocument.DocumentElement);
                }

                if (!string.IsNullOrEmpty(sSubject))
                {
                    sSubject = _transformation.Substitution(sSubject, true, "AML", tmpXmlDocument.DocumentElement);
                }

                var assignmentIdentities = new List<string>();
                dbParams.Clear();
                // For reminders the recipient is always the identity of the reminded assignment if
                // it is still enabled, whatever the target setting says.
                if (eventType == WorkflowEvent.OnRemind)
                {
                    sqlList = "SELECT DISTINCT [i].[name] \r\n" +
                              $"FROM   {TableActivityAssignment} AS [a], \r\n" +
                              $"       {db.GetTableName("IDENTITY")} AS [i] \r\n" +
                              "WHERE  [a].[id] = @id \r\n" +
                              "       AND [a].[related_id] = [i].[id] \r\n" +
                              "       AND [a].[is_disabled] = @is_disabled ";

                    dbParams.Add("@id", InnovatorDataType.item_, currentAssignment.Id);
                    dbParams.Add("@is_disabled", InnovatorDataType.boolean_, "0");
                }
                else
                {
                    string sTarget = rsEmails.GetValue<string>(@"target");
                    // alternate sends to the single identity chosen on the message.
                    if (string.Equals(sTarget, @"alternate", StringComparison.Ordinal))
                    {
                        sqlList = $"SELECT [name] FROM {db.GetTableName("IDENTITY")} WHERE [id]=@id";
                        dbParams.Add("@id", InnovatorDataType.item_, rsEmails.GetValue<string>(@"alternate_identity"));
                    }
                    else if (string.Equals(sTarget, @"all_assignments", StringComparison.Ordinal))
                    {
                        // all_assignments, open_assignments and closed_assignments select the
                        // distinct enabled assignees of the activity, filtered by closed_on being
                        // null or not null for the last two.
                        sqlList = " SELECT DISTINCT [i].[name] " + $" FROM {TableActivityAssignment} AS [a], {db.GetTableName("IDENTITY")} AS [i] " + " WHERE [a].[source_id] = @id AND [a].[related_id]=[i].[id] " + " AND [a].[is_disabled] = @is_disabled";
                        dbParams.Add("@id", InnovatorDataType.item_, activityId);
                        dbParams.Add("@is_disabled", InnovatorDataType.boolean_, "0");
                    }
                    else if (string.Equals(sTarget, @"open_assignments", StringComparison.Ordinal))
                    {
                        sqlList = " SELECT DISTINCT [i].[name] " + $" FROM {TableActivityAssignment} AS [a], {db.GetTableName("IDENTITY")} AS [i] " + " WHERE [a].[source_id]=@id AND [a].[related_id]=[i].[id] " + "   AND [a].[is_disabled] = @is_disabled AND [a].[closed_on] IS NULL";
                        dbParams.Add("@id", InnovatorDataType.item_, activityId);
                        dbParams.Add("@is_disabled", InnovatorDataType.boolean_, "0");
                    }
                    else if (string.Equals(sTarget, @"closed_assignments", StringComparison.Ordinal))
                    {
                        sqlList = " SELECT DISTINCT [i].[name] " + $" FROM {TableActivityAssignment} AS [a], {db.GetTableName("IDENTITY")} AS [i] " + " WHERE [a].[source_id]=@id AND [a].[related_id]=[i].[id] " + "   AND [a].[is_disabled] = @is_disabled AND [a].[closed_on] IS NOT NULL";
                        dbParams.Add("@id", InnovatorDataType.item_, activityId);
                        dbParams.Add("@is_disabled", InnovatorDataType.boolean_, "0");
                    }
                    else if (string.Equals(sTarget, @"from_identity", StringComparison.Ordinal))
                    {
                        // from_identity is the identity of the current assignment, used only for
                        // delegate, refuse and escalate; other events give an empty query and no
                        // recipients.
                        if (eventType == WorkflowEvent.OnDelegate || eventType == WorkflowEvent.OnRefuse || eventType == WorkflowEvent.OnEscalate)
                        {
                            sqlList = $" SELECT [name] " + $" FROM {db.GetTableName("IDENTITY")}" + $" WHERE [id]=(" + $" SELECT [related_id]" + $" FROM {TableActivityAssignment}" + $" WHERE [id]=@id)";
                            dbParams.Add("@id", InnovatorDataType.item_, currentAssignment.Id);
                        }
                        else
                        {
                            sqlList = string.Empty;
                        }
                    }
                    else if (string.Equals(sTarget, @"to_identity", StringComparison.Ordinal))
                    {
                        // to_identity is the DelegateTo identity for delegate, and the new
                        // assignment's identity for escalate and refuse.
                        if (eventType == WorkflowEvent.OnDelegate)
                        {
                            sqlList = $"SELECT [name] FROM {db.GetTableName("IDENTITY")} WHERE [id]=@id";
                            dbParams.Add("@id", InnovatorDataType.item_, eventArgs.DelegateTo);
                        }
                        else if (eventType == WorkflowEvent.OnEscalate || eventType == WorkflowEvent.OnRefuse)
                        {
                            sqlList = $" SELECT [name] " + $" FROM {db.GetTableName("IDENTITY")}" + $" WHERE [id]=(" + $" SELECT [related_id]" + $" FROM {TableActivityAssignment}" + " WHERE [id] = @id)";
                            dbParams.Add("@id", InnovatorDataType.item_, newAssignment.Id);
                        }
                        else
                        {
                            sqlList = string.Empty;
                        }
                    }
                }

                // An empty query means no recipient for this message, so nothing is queued.
                if (sqlList.Length > 0)
                {
                    InnovatorDataSet rsIdentity = db.ExecuteSelectCommand(sqlList, dbParams);
                    while (!rsIdentity.Eof)
                    {
                        string assignmentIdentityName = rsIdentity.GetValue<string>(@"name");
                        // Each identity name passes through GetSystemIdentity with the context
                        // item before it becomes the recipient.
                        assignmentIdentityName = _identity.GetSystemIdentity(assignmentIdentityName, item);

                        var workflowEmail = new WorkflowEmail();
                        workflowEmail.IdentityName = assignmentIdentityName;
                        workflowEmail.Subject = sSubject;
                        workflowEmail.PlainBody = sPlainBody;
                        workflowEmail.HtmlBody = sHtmlBody;
                        workflowEmail.FromUser = sFromUser;
                        // Mails are only added to the transaction here; nothing is sent from this
                        // method.
                        _transaction.AddWorkflowEmail(workflowEmail);

                        rsIdentity.MoveNext();
                    }
                }

                rsEmails.MoveNext();
            }
        }

        /// <summary>
        /// Adds one Activity Assignment for the activity sourceId and the identity relatedId, with
        /// doGetItem 0. Empty values are left out, is_required is written only when true, and the
        /// activity's variables and tasks are copied as Activity Variable Value and Activity Task
        /// Value rows under the new assignment. A fault throws; otherwise the created assignment is
        /// loaded by its new id and returned.
        /// </summary>
        public ActivityAssignment AddActivityAssignment(string sourceId, string relatedId, string escalateTo, string votingWeight, bool isRequired, string isDisabled)
        {
            var outDom = BaseXml.CreateNewXMLDocument();
            var inDom = BaseXml.CreateNewXMLDocument("<Item type='Activity Assignment' action='add' doGetItem='0' />");
            XmlElement item = inDom.DocumentElement;
            if (!string.IsNullOrEmpty(sourceId))
            {
                XmlItem.SetItemProperty(item, @"source_id", sourceId);
            }

            if (!string.IsNullOrEmpty(relatedId))
            {
                XmlItem.SetItemProperty(item, @"related_id", relatedId);
            }

            if (!string.IsNullOrEmpty(escalateTo))
            {
                XmlItem.SetItemProperty(item, @"escalate_to", escalateTo);
            }

            if (!string.IsNullOrEmpty(isDisabled))
            {
                XmlItem.SetItemProperty(item, @"is_disabled", isDisabled);
            }

            if (!string.IsNullOrEmpty(votingWeight))
            {
                XmlItem.SetItemProperty(item, @"voting_weight", votingWeight);
            }

            if (isRequired)
            {
                XmlItem.SetItemProperty(item, @"is_required", "1");
            }

            // The activity id is the template key here, so every Activity Variable of the activity
            // yields one value row holding its default value.
            CopyRelationshipsFromTemplate(item, sourceId, _cacheItemType.GetItemType(CriteriaType.Name, "Activity Variable"), "Activity Variable Value", "variable");
            CopyRelationshipsFromTemplate(item, sourceId, _cacheItemType.GetItemType(CriteriaType.Name, "Activity Task"), "Activity Task Value", "task");

            _addItem.AddItem(inDom, outDom);
            if (Soap.HasAnyFault(outDom))
            {
                throw new InnovatorServerException(outDom);
            }

            string returnId = Soap.GetNotNullResponseItem(outDom, _errorLookup).GetAttribute("id");
            var returnValue = ActivityAssignment.GetInstance(_cacheItemType, _getItem, returnId);
            return returnValue;
        }

        /// <summary>
        /// Lets the current user vote on a non-automatic activity only if their identities include
        /// the assignee identity or the owned_by_id of the item under workflow. The item is found
        /// through the Workflow relationship; if none exists, or the owner is empty or not among
        /// the user's identities, a fault is thrown. Automatic activities skip the check.
        /// </summary>
        private void EvaluateActivity_CheckThatUserInAllowedIdentities(WorkflowProcessActivity currentActivity, WorkflowProcess workflowProcess, string assigneeId)
        {
            InnovatorDatabase db = _database.InnDatabase;
            XmlDocument res = BaseXml.CreateNewXMLDocument();
            IReadOnlyCollection<string> userIdentities = _secPermissions.CurrentUserIdentitiesList;

            if (currentActivity.IsAuto == false && !userIdentities.Contains(assigneeId))
            {
                string sqlList;
                string sourceItemCreatorId;
                sqlList = " SELECT distinct wfl.source_type itemtypeid, wfl.source_id itemid "
                          + $" FROM {db.GetTableName("WORKFLOW")} wfl "
                          + " WHERE (wfl.related_id=@id) ";
                var dbParams = new InnovatorDBCommandParameterCollection();
                dbParams.Add("@id", InnovatorDataType.item_, workflowProcess.Id);

                InnovatorDataSet rsSourceItem = db.ExecuteSelectCommand(sqlList, dbParams);
                if (!rsSourceItem.Eof)
                {
                    // The item's instance table comes from its item type, read from the cache by
                    // the source_type id.
                    sqlList = " SELECT owned_by_id FROM " + db.GetTableName(_cacheItemType.GetItemType(CriteriaType.Id, rsSourceItem.GetValue<string>("itemtypeid")).InstanceData) + " WHERE id=@id";
                    dbParams.Clear();
                    dbParams.Add("@id", InnovatorDataType.item_, rsSourceItem.GetValue<string>("itemid"));
                    rsSourceItem = db.ExecuteSelectCommand(sqlList, dbParams);
                    sourceItemCreatorId = rsSourceItem.GetValue<string>(0) ?? string.Empty;
                }
                else
                {
                    Soap.SetErrorMessage(res, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_SourceItemForWorkflowProcessNotFound"));
                    throw new InnovatorServerException(res);
                }

                if (string.IsNullOrEmpty(sourceItemCreatorId) || !userIdentities.Contains(sourceItemCreatorId))
                {
                    Soap.SetErrorMessage(res, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_UserIsNotFromAllowedIdentity"));
                    throw new InnovatorServerException(res);
                }
            }
        }

        /// <summary>
        /// Returns the Task elements of the request after checking that each names an Activity Task
        /// of this activity. The query must return exactly as many rows as there are Task elements;
        /// for example two Task elements with the same id return one row against a count of 2 and
        /// are rejected. A missing Tasks element is an internal error.
        /// </summary>
        private XmlNodeList EvaluateActivity_GetTasksFromItem(WorkflowProcessActivity activityInfo, XmlNode item)
        {
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            var tasks = item.SelectSingleNode("Tasks");
            if (tasks == null)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_InternalError"), "Workflow: EvaluateActivity: SelectSingleNode of Tasks returned Nothing.");
                throw new InnovatorServerException(outDom);
            }

            XmlNodeList tasksList = tasks.SelectNodes("Task");
            if (tasksList.Count > 0)
            {
                string sqlStr = $" SELECT id "
                                + $" FROM {_database.InnDatabase.GetTableName("ACTIVITY_TASK")}"
                                + " WHERE id IN (";
                var dbParams = new InnovatorDBCommandParameterCollection();
                foreach (XmlElement taskElt in tasksList)
                {
                    // Each id gets its own generated parameter name, which is appended to the IN
                    // list followed by a comma.
                    string task_id = dbParams.AddUnique("taks_id", InnovatorDataType.item_, taskElt.GetAttribute("id"));
                    sqlStr += task_id + ",";
                }

                // Removes the trailing comma before the list is closed.
                sqlStr = sqlStr.Substring(0, sqlStr.Length - 1);
                sqlStr += ") AND source_id=@id";
                dbParams.Add("@id", InnovatorDataType.item_, activityInfo.Id);
                InnovatorDataSet rs = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);
                if (rs.Eof)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_FailGetActivityTasks"), "Workflow: EvaluateActivity: Specified Tasks are not found for Activity");
                    throw new InnovatorServerException(outDom);
                }
                else if (rs.RowsNumber != tasksList.Count)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_FailGetActivityTasks"), "Workflow: EvaluateActivity: Specified Tasks are not found for Activity");
                    throw new InnovatorServerException(outDom);
                }
            }

            return tasksList;
        }

        /// <summary>
        /// Same check as for tasks, applied to the Variable elements and the activity's Activity
        /// Variable rows; mismatched or duplicated ids are rejected.
        /// </summary>
        private XmlNodeList EvaluateActivity_GetVariablesFromItem(WorkflowProcessActivity activityInfo, XmlNode item)
        {
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            var variables = item.SelectSingleNode("Variables");
            if (variables == null)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_InternalError"), "Workflow: EvaluateActivity: SelectSingleNode of Variables returned Nothing.");
                throw new InnovatorServerException(outDom);
            }

            XmlNodeList variablesList = variables.SelectNodes("Variable");
            if (variablesList.Count > 0)
            {
                string sqlStr = $" SELECT id "
                                + $" FROM {_database.InnDatabase.GetTableName("ACTIVITY_VARIABLE")}"
                                + " WHERE id IN (";
                var dbParams = new InnovatorDBCommandParameterCollection();
                foreach (XmlElement variableElt in variablesList)
                {
                    string variableParamName = dbParams.AddUnique("variable_id", InnovatorDataType.item_, variableElt.GetAttribute("id"));
                    sqlStr += variableParamName + ",";
                }

                sqlStr = sqlStr.Substring(0, sqlStr.Length - 1);
                sqlStr += ") AND source_id=@id";
                dbParams.Add("@id", InnovatorDataType.item_, activityInfo.Id);
                InnovatorDataSet rs = _database.InnDatabase.ExecuteSelectCommand(sqlStr, dbParams);
                if (rs.Eof)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_FailGetActivityVariables"), "Workflow: EvaluateAtivity: Specified Variables are not found for Activity");
                    throw new InnovatorServerException(outDom);
                }
                else if (rs.RowsNumber != variablesList.Count)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_FailGetActivityVariables"), "Workflow: EvaluateAtivity: Specified Variables are not found for Activity");
                    throw new InnovatorServerException(outDom);
                }
            }

            return variablesList;
        }

        /// <summary>
        /// Loads and checks the assignment named in the vote request. It must be given, belong to
        /// this activity, not be locked by another user, not be closed and not be disabled; a lock
        /// held by the current user is accepted.
        /// </summary>
        private ActivityAssignment GetActivityAssignmentInfo(WorkflowProcessActivity currentActivity, XmlNode item)
        {
            if (currentActivity.IsAuto)
            {
                // Auto activity does not have assignment
                return null;
            }

            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            string activityAssignmentId = BaseXml.GetNodeElement(item, @"ActivityAssignment");
            if (string.IsNullOrEmpty(activityAssignmentId))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_ActivityAssignmentNotSpecified"), "Workflow: EvaluateActivity: The activity is not automatic and has no assignments.");
                throw new InnovatorServerException(outDom);
            }

            var ownerParams = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, activityAssignmentId },
                { "@source_id", InnovatorDataType.item_, currentActivity.Id }
            };
            // Checking SOURCE_ID stops a vote on one activity from using an assignment of another.
            if (_database.InnDatabase.ExecuteSelectCommand($"SELECT [ID] FROM {TableActivityAssignment} WHERE [ID] = @id AND [SOURCE_ID] = @source_id", ownerParams).Eof)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_InternalError"), "Workflow: EvaluateActivity: The assignment does not belong to the activity.");
                throw new InnovatorServerException(outDom);
            }

            ActivityAssignment retVal = ActivityAssignment.GetInstance(_cacheItemType, _getItem, activityAssignmentId);
            string lockedById = retVal.LockedById;
            if (!string.IsNullOrEmpty(lockedById))
            {
                // The comparison is binary (the false argument), so ids must match exactly.
                if (Operators.CompareString(lockedById, _logonUserInfo.ArasUserId, false) != 0)
                {
                    string errorString = _errorLookup.Lookup("EvaluateActivity_AssginmentClaimed");
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorString, "Workflow: EvaluateActivity: " + errorString);
                    throw new InnovatorServerException(outDom);
                }
            }

            if (!string.IsNullOrEmpty(retVal.ClosedOn))
            {
                string errorString = _errorLookup.Lookup("EvaluateActivity_AssignmentClosed");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorString, "Workflow: EvaluateActivity: " + errorString);
                throw new InnovatorServerException(outDom);
            }

            if (retVal.IsDisabled)
            {
                string errorString = _errorLookup.Lookup("EvaluateActivity_AssignmentDisabled");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorString, @"Workflow: EvaluateActivity: " + errorString);
                throw new InnovatorServerException(outDom);
            }

            return retVal;
        }

        /// <summary>
        /// Saves the submitted values for one assignment. Each Variable sets value on the matching
        /// value row. A Task with completed 1 records the current user and UTC time only if the
        /// task was not yet completed; completed 0 clears completion; both write the comments.
        /// Tasks with any other completed value are ignored.
        /// </summary>
        private void EvaluateActivity_UpdateTasksAndVariables(XmlNodeList varsList, XmlNodeList tasksList, string assignmentId)
        {
            var db = _database.InnDatabase;
            string preparedSqlQuery;
            if (varsList.Count > 0)
            {
                preparedSqlQuery = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET [value]=@value WHERE [variable]=@variable AND [source_id]=@source_id", db.GetTableName("ACTIVITY_VARIABLE_VALUE"));
                foreach (XmlElement var in varsList)
                {
                    var dbParams = new InnovatorDBCommandParameterCollection
                    {
                        { "@value", InnovatorDataType.string_, var.InnerText },
                        { "@variable", InnovatorDataType.item_, var.GetAttribute("id") },
                        { "@source_id", InnovatorDataType.item_, assignmentId }
                    };
                    _ = db.ExecuteSQL(preparedSqlQuery, dbParams);
                }
            }

            if (tasksList.Count > 0)
            {
                string activityTaskValueTemplate = db.GetTableName("ACTIVITY_TASK_VALUE");
                foreach (XmlElement task in tasksList)
                {
                    string isCompleted = task.GetAttribute("completed");
                    if (string.Equals(isCompleted, "1", StringComparison.Ordinal) || string.Equals(isCompleted, "0", StringComparison.Ordinal))
                    {
                        var dbParams = new InnovatorDBCommandParameterCollection();
                        if (string.Equals(isCompleted, "1", StringComparison.Ordinal))
                        {
                            // The COMPLETED_BY IS NULL condition skips the whole row when already
                            // completed, so the first completer and time are kept and the comments
                            // are not changed in that case.
                            preparedSqlQuery = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET completed_by=@completed_by, completed_on=@utcNow, comments=@comments WHERE task=@task AND source_id=@source_id AND completed_by IS NULL", activityTaskValueTemplate);
                            dbParams.Add("@completed_by", InnovatorDataType.item_, _logonUserInfo.ArasUserId);
                            dbParams.Add("@utcNow", InnovatorDataType.date_, DateTime.UtcNow);
                        }
                        else
                        {
                            preparedSqlQuery = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET completed_by=NULL, completed_on=NULL, comments=@comments WHERE task=@task AND source_id=@source_id", activityTaskValueTemplate);
                        }

                        dbParams.Add("@comments", InnovatorDataType.text_, task.InnerText);
                        dbParams.Add("@task", InnovatorDataType.item_, task.GetAttribute("id"));
                        dbParams.Add("@source_id", InnovatorDataType.item_, assignmentId);

                        db.ExecuteSQL(preparedSqlQuery, dbParams);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Path elements of the vote request; at least one must be given.
        /// </summary>
        private XmlNodeList GetPathsList(XmlNode item)
        {
            XmlNodeList pathsList = item.SelectNodes(@"Paths/Path");
            if (pathsList.Count == 0)
            {
                XmlDocument outDom = BaseXml.CreateNewXMLDocument();
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_PathNotSpecified"), "Workflow: EvaluateActivity: At least one path have to be specified");
                throw new InnovatorServerException(outDom);
            }

            return pathsList;
        }

        /// <summary>
        /// Processes a vote on an active activity. It reads the activity, checks the assignment,
        /// resolves the chosen paths, validates tasks and variables, checks the voter's identity
        /// and saves values. Complete 0 only stores comments. Otherwise the assignment is unlocked
        /// and either delegate, refuse or escalate is run, or the vote is recorded and the votes of
        /// all enabled assignments decide whether and where the activity completes.
        /// </summary>
        public void EvaluateActivity(XmlDocument itemDom, XmlDocument responseDom)
        {
            bool isOverrideMode = false;
            var db = _database.InnDatabase;
            string sqlList;
            bool bIsDelegate = false;
            bool bIsRefuse = false;
            bool bIsEscalate = false;
            string delegateToId = string.Empty;
            var dbParams = new InnovatorDBCommandParameterCollection();

            // Ok is written first; success paths return without touching responseDom again, while
            // failures write a fault into it before throwing.
            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
            var item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            if (!BaseXml.TryGetNotEmptyElementValue(item, @"Activity", out string activityId))
            {
                throw new MissingCriteriaException("Missed required property", new FailedItemDetails(string.Empty, CriteriaType.Name, @"Activity"));
            }

            var currentActivity = new WorkflowProcessActivity(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, this, _getItem, _addItem, _lifeCycle, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
            if (!currentActivity.IsActive)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_ActivityNotActive"), "Workflow: EvaluateActivity: Activity must be in active state");
                throw new InnovatorServerException(responseDom);
            }

            WorkflowProcessPath[] outgoingPaths = currentActivity.GetOutgoingPaths();
            // An automatic activity must have a default outgoing path, because automatic runs only
            // ever follow default paths.
            if (currentActivity.IsAuto)
            {
                bool hasDefaultPath = false;
                for (int i = 0; i < outgoingPaths.Length; i++)
                {
                    if (outgoingPaths[i].IsDefault)
                    {
                        hasDefaultPath = true;
                        break;
                    }
                }

                if (!hasDefaultPath)
                {
                    Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, "Automatic activity does not have default path!");
                    throw new InnovatorServerException(responseDom);
                }
            }

            string userId = string.Empty;
            string currAssignmentId = string.Empty;
            // For automatic activities this is null, so userId and currAssignmentId stay empty.
            ActivityAssignment activityAssignmentInfo = GetActivityAssignmentInfo(currentActivity, item);
            if (activityAssignmentInfo != null)
            {
                currAssignmentId = activityAssignmentInfo.Id;
                userId = activityAssignmentInfo.RelatedId;
            }

            // The Comments text is used as the comment saved on the assignment and passed to
            // delegate, refuse, escalate and close.
            string currentExitGate = BaseXml.GetNodeElement(item, "Comments") ?? string.Empty;

            XmlNodeList pathElements = GetPathsList(item);

            var selectedPaths = new List<WorkflowProcessPath>(outgoingPaths.Length);
            string delegationType = string.Empty;
            // Each Path element is either a management keyword (Delegate, Escalate or Refuse),
            // which must be the only path, or must match an outgoing path by id or by
            // case-insensitive name.
            for (int j = 0; j < pathElements.Count; j++)
            {
                var onePath = (XmlElement)pathElements[j];
                // delegationType keeps the text of the last Path read; the final escalation
                // fallback also passes it on.
                delegationType = onePath.InnerText;
                bIsDelegate = string.Equals(delegationType, @"Delegate", StringComparison.Ordinal);
                bIsEscalate = string.Equals(delegationType, @"Escalate", StringComparison.Ordinal);
                bIsRefuse = string.Equals(delegationType, @"Refuse", StringComparison.Ordinal);
                var isManagement = bIsDelegate || bIsRefuse || bIsEscalate;
                if (isManagement)
                {
                    if (pathElements.Count > 1)
                    {
                        Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_PathNotAlone", delegationType));
                        throw new InnovatorServerException(responseDom);
                    }

                    // If one path is a delegate path, there are no other paths, so
                    // exit now.;
                    break;
                }

                bool pathFound = false;
                for (int k = 0; k < outgoingPaths.Length; k++)
                {
                    WorkflowProcessPath outPath = outgoingPaths[k];
                    // A name match can select several outgoing paths; for example Path text
                    // approve selects every outgoing path named Approve. Each path is added once.
                    if (string.Equals(outPath.Id, onePath.GetAttribute("id"), StringComparison.Ordinal) || string.Equals(outPath.Name, onePath.InnerText, StringComparison.OrdinalIgnoreCase))
                    {
                        // Override mode latches on as soon as any selected path is an override
                        // path.
                        if (!isOverrideMode)
                        {
                            isOverrideMode = outPath.IsOverride;
                        }

                        if (!selectedPaths.Contains(outPath))
                        {
                            selectedPaths.Add(outPath);
                        }

                        pathFound = true;
                    }
                }

                if (!pathFound)
                {
                    Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_PathNotBelongToActivity"));
                    throw new InnovatorServerException(responseDom);
                }
            }

            // DelegateTo is required only for a delegation.
            if (bIsDelegate && !BaseXml.TryGetNotEmptyElementValue(item, @"DelegateTo", out delegateToId))
            {
                throw new MissingCriteriaException("Missed required property", new FailedItemDetails(string.Empty, CriteriaType.Name, @"DelegateTo"));
            }

            XmlNodeList tasksList = EvaluateActivity_GetTasksFromItem(currentActivity, item);

            XmlNodeList varsList = EvaluateActivity_GetVariablesFromItem(currentActivity, item);

            // The process is loaded only after the request has passed the path, task and variable
            // checks.
            WorkflowProcess workflowProcessInfo = WorkflowProcess.CreateByActivityId(_database.InnDatabase, _errorLookup, activityId);
            var validationModule = new WorkflowProcessValidation(_database, _errorLookup, _getItem, this, _variables, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _guid, _itemTypeModule, _lifeCycle, _addItem, _methodEvaluator, _editItem, _logonUserInfo, workflowProcessInfo, _secPermissions, _soapActionNameTransformer);

            // check if "Authentication" node exists:
            if (item.SelectSingleNode("Authentication") == null)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_InternalError"), "Workflow: EvaluateActivity: Authentication ID expected");
                throw new InnovatorServerException(responseDom);
            }

            EvaluateActivity_CheckThatUserInAllowedIdentities(currentActivity, workflowProcessInfo, userId);

            // Values are saved before the Complete check, so a call with Complete 0 still stores
            // tasks and variables.
            EvaluateActivity_UpdateTasksAndVariables(varsList, tasksList, currAssignmentId);
            XmlNode isCompleteNd = item.SelectSingleNode(@"Complete");
            if (isCompleteNd == null)
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_InternalError"), "Workflow: EvaluateActivity: Complete value not found");
                throw new InnovatorServerException(responseDom);
            }

            // Only the exact text 0 means save without voting; any other value goes on to
            // completion.
            if (string.Equals(isCompleteNd.InnerText, "0", StringComparison.Ordinal))
            {
                sqlList = $" UPDATE {TableActivityAssignment} SET [comments] = @comments "
                          + " WHERE [id] = @id";

                dbParams.Clear();
                dbParams.Add("@id", InnovatorDataType.item_, currAssignmentId);
                dbParams.Add("@comments", InnovatorDataType.string_, currentExitGate);
                db.ExecuteSQL(sqlList, dbParams);

                return;
            }

            // The assignment lock is released before any hand-off or vote.
            sqlList = $" UPDATE {TableActivityAssignment} SET [locked_by_id] = null WHERE id = @id";
            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, currAssignmentId);
            db.ExecuteSQL(sqlList, dbParams);

            if (bIsDelegate)
            {
                currentActivity.DelegateActivity(workflowProcessInfo, activityAssignmentInfo, delegationType, userId, delegateToId, currentExitGate);
                return;
            }
            else if (bIsRefuse)
            {
                currentActivity.RefuseActivity(workflowProcessInfo, activityAssignmentInfo, delegationType, currentExitGate);
                return;
            }
            else if (bIsEscalate)
            {
                currentActivity.EscalateActivity(workflowProcessInfo, activityAssignmentInfo, delegationType, currentExitGate);
                return;
            }

            // Required tasks and variables are enforced only for a real vote, not for delegate,
            // refuse or escalate.
            MakeSureThatAllRequiredTasksAreCompleteAndVariablesHaveValues(currentActivity, currAssignmentId);

            // Methods, life cycle promotions and e-mails for OnVote run before routing, with the
            // selected paths in the event arguments.
            ExecuteActivityMethodsPromotionsAndSendEmail(workflowProcessInfo, new OnVoteEventArgs(currentActivity, activityAssignmentInfo, selectedPaths.ToArray()));

            if (currentActivity.IsAuto)
            {
                // Alaways choose default path for auto activities
                List<WorkflowProcessPath> selectedAutoPath = WorkflowProcessPath.FilterDefaultPaths(selectedPaths);
                validationModule.CompleteActivity(currentActivity, activityAssignmentInfo, selectedAutoPath);
                return;
            }
            else
            {
                ActivityAssignment assignment = activityAssignmentInfo;
                // The assignment is closed with the name of the first selected path, which is what
                // the vote tally below counts.
                assignment.Close(_database.InnDatabase, _variables, _logonUserInfo, selectedPaths[0].Name, currentExitGate, false);
                if (isOverrideMode) // this is the override mode, others don't matter
                {
                    // Search for the selected one
                    foreach (WorkflowProcessPath onePath in selectedPaths)
                    {
                        if (onePath.IsOverride)
                        {
                            validationModule.CompleteActivity(currentActivity, assignment, onePath);
                            return;
                        }
                    }
                }

                // Sums voting weight per path name over closed assignments; a missing weight
                // counts as 100. Open assignments break consensus, and open required ones are
                // counted in requiredAssignmentDone and block completion.
                var exitGateSet = new Dictionary<string, short>();
                bool bConsensus = true;
                ActivityAssignment[] assignmentsArrayInstance = GetNotDisabledActivityAssignments(activityId);
                int requiredAssignmentDone = 0;
                if (assignmentsArrayInstance != null)
                {
                    for (int i = 0; i < assignmentsArrayInstance.Length; i++)
                    {
                        ActivityAssignment anAssignment = assignmentsArrayInstance[i];
                        if (anAssignment.ClosedOn == null)
                        {
                            // not closed assignment
                            bConsensus = false;
                            if (anAssignment.IsRequired)
                            {
                                requiredAssignmentDone++;
                            }
                        }
                        else
                        {
                            short votingWeight = anAssignment.VotingWeight != null ? Conversions.ToShort(anAssignment.VotingWeight) : (short)100;
                            if (anAssignment.Path != null)
                            {
                                string path = anAssignment.Path;
                                if (!exitGateSet.ContainsKey(path))
                                {
                                    exitGateSet[path] = votingWeight;
                                }
                                else
                                {
                                    // The sum is kept as a short; for example two closed
                                    // assignments of weight 50 on Approve give 100.
                                    exitGateSet[path] = Conversions.ToShort(exitGateSet[path] + votingWeight);
                                }
                            }
                        }
                    }
                }

                // leave from function if more votes require, e.g. complete question
                if ((currentActivity.WaitForAllVotes && !bConsensus) || requiredAssignmentDone > 0)
                {
                    return;
                }

                var winnerPaths = new List<WorkflowProcessPath>();
                // Every path name whose weight reaches 100 wins, and several names can win at
                // once; all outgoing paths with that exact name are followed.
                foreach (string gateName in exitGateSet.Keys)
                {
                    if (exitGateSet[gateName] >= 100)
                    {
                        // Find out all paths that have this name
                        for (int i = 0; i < outgoingPaths.Length; i++)
                        {
                            WorkflowProcessPath aPath = outgoingPaths[i];
                            if (string.Equals(aPath.Name, gateName, StringComparison.Ordinal))
                            {
                                winnerPaths.Add(aPath);
                            }
                        }
                    }
                }

                if (winnerPaths.Count > 0)
                {
                    // Go through all winner paths;;
                    validationModule.CompleteActivity(currentActivity, assignment, winnerPaths);
                    return;
                }

                // If no winner path when all assignments all done, then route though the default path
                // If no default path, Escalate
                if (!bConsensus)
                {
                    return;
                }

                // All votes are in without a winner: the default paths are followed, or the
                // activity is escalated when it has none.
                List<WorkflowProcessPath> defaultPaths = WorkflowProcessPath.FilterDefaultPaths(outgoingPaths);
                if (defaultPaths.Count > 0)
                {
                    validationModule.CompleteActivity(currentActivity, assignment, defaultPaths);
                    return;
                }
                else
                {
                    currentActivity.EscalateActivity(workflowProcessInfo, assignment, delegationType, currentExitGate);
                }
            }
        }

        /// <summary>
        /// Loads every enabled assignment of the activity as ActivityAssignment objects built from
        /// the rows; returns null, not an empty array, when there is none.
        /// </summary>
        private ActivityAssignment[] GetNotDisabledActivityAssignments(string activityId)
        {
            string sqlList = "SELECT " + string.Join(", \r\n", ActivityAssignment.PropertiesToSelect) + "\r\n" +
                             "FROM   " + TableActivityAssignment + "\r\n" +
                             "WHERE  [SOURCE_ID] = @id \r\n" +
                             "       AND [is_disabled] = @is_disabled ";
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, activityId },
                { "@is_disabled", InnovatorDataType.boolean_, "0" }
            };
            InnovatorDataSet rs = _database.InnDatabase.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                return null;
            }

            var retArr = new ActivityAssignment[rs.RowsNumber];
            for (int i = 0; i < rs.RowsNumber; i++)
            {
                retArr[i] = ActivityAssignment.GetInstance(rs);
                rs.MoveNext();
            }

            return retArr;
        }

        /// <summary>
        /// Throws when the assignment still has an uncompleted required task, or a required
        /// variable whose value is null or a single space. The variable message lists the names
        /// with (hidden) after hidden ones, for example Cost, Reason(hidden).
        /// </summary>
        private void MakeSureThatAllRequiredTasksAreCompleteAndVariablesHaveValues(WorkflowProcessActivity currentActivity, string assignmentId)
        {
            InnovatorDatabase db = _database.InnDatabase;
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, currentActivity.Id },
                { "@a_id", InnovatorDataType.item_, assignmentId },
                { "@is_required", InnovatorDataType.boolean_, "1" }
            };
            string sqlStr = "SELECT COUNT(*) \r\n" +
                              $"FROM   {db.GetTableName("ACTIVITY_TASK")} AS [a], \r\n" +
                              $"       {db.GetTableName("ACTIVITY_TASK_VALUE")} AS [v] \r\n" +
                              "WHERE  [a].[SOURCE_ID] = @id \r\n" +
                              "       AND [v].[SOURCE_ID] = @a_id \r\n" +
                              "       AND [a].[ID] = [v].[TASK] \r\n" +
                              "       AND [a].[IS_REQUIRED] = @is_required \r\n" +
                              "       AND [v].[COMPLETED_BY] IS NULL ";

            var res = BaseXml.CreateNewXMLDocument();
            InnovatorDataSet rs = db.ExecuteSelectCommand(sqlStr, dbParams);
            // The first column is the count of required task values without completed_by.
            if (Conversions.ToShort(rs[0]) > 0)
            {
                string msg = _errorLookup.Lookup("EvaluateActivity_RequiredTaskNotCompleted");
                Soap.SetErrorMessage(res, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: EvaluateActivity: " + msg);
                throw new InnovatorServerException(res);
            }

            sqlStr = "SELECT [a].[NAME], \r\n" +
                     "       [a].[IS_HIDDEN] \r\n" +
                     $"FROM   {db.GetTableName("ACTIVITY_VARIABLE")} AS [a] \r\n" +
                     $"       INNER JOIN {db.GetTableName("ACTIVITY_VARIABLE_VALUE")} AS [v] \r\n" +
                     "         ON [a].[ID] = [v].[VARIABLE] \r\n" +
                     "WHERE  [a].[SOURCE_ID] = @id \r\n" +
                     "       AND [v].[SOURCE_ID] = @a_id \r\n" +
                     "       AND [a].[IS_REQUIRED] = @is_required \r\n" +
                     "       AND " + db.sqlNull() + "([v].[VALUE], @str_whitespace) = @value ";
            dbParams.Add("@value", InnovatorDataType.string_, " ");
            dbParams.Add("@str_whitespace", InnovatorDataType.string_, " ");

            rs = db.ExecuteSelectCommand(sqlStr, dbParams);
            if (rs.RowsNumber > 0)
            {
                string notAssignedVarsNames = string.Empty;
                while (!rs.Eof)
                {
                    if (!string.IsNullOrEmpty(notAssignedVarsNames))
                    {
                        notAssignedVarsNames += ", ";
                    }

                    notAssignedVarsNames += rs.GetValue<string>(0);
                    if (Conversions.ToBoolean(rs[1, false]))
                    {
                        notAssignedVarsNames += "(hidden)";
                    }

                    rs.MoveNext();
                }

                Soap.SetErrorMessage(res, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("EvaluateActivity_RequiredVariablesHaveNoValue"), "These required variables do not have values: " + notAssignedVarsNames);
                throw new InnovatorServerException(res);
            }
        }

        /// <summary>
        /// Sets a new identity on every Activity Assignment row of the activity, whatever its
        /// state, after checking that activityId and identityId attributes are given and that the
        /// activity is not Closed.
        /// </summary>
        public void ReassignActivity(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string activityId = itemNode.GetAttribute("activityId");
            if (string.IsNullOrEmpty(activityId))
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ReAssignActivity_FailGetActivity"), "Workflow: ReAssignActivity: Activity Id expected");
                throw new InnovatorServerException(responseDom);
            }

            string newUserId = itemNode.GetAttribute("identityId");
            if (string.IsNullOrEmpty(newUserId))
            {
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ReAssignActivity_FailGetActivity"), "Workflow: ReAssignActivity: Identity Id expected");
                throw new InnovatorServerException(responseDom);
            }

            var activityToReassign = new WorkflowProcessActivity(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, this, _getItem, _addItem, _lifeCycle, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
            if (string.Equals(activityToReassign.State, "Closed", StringComparison.Ordinal))
            {
                string msg = _errorLookup.Lookup("ReAssignActivity_CantReAssignClosedActivity");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: ReAssignActivity: " + msg);
                throw new InnovatorServerException(responseDom);
            }

            string sqlList = $" UPDATE {TableActivityAssignment} SET [related_id] = @related_id "
                             + " WHERE [source_id] = @source_id";
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@source_id", InnovatorDataType.item_, activityId },
                { "@related_id", InnovatorDataType.item_, newUserId }
            };

            _database.InnDatabase.ExecuteSQL(sqlList, dbParams);

            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Inbox entry point with the full, non-optimized output.
        /// </summary>
        public void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom)
        {
            GetAssignedActivities(inDom, outDom, false);
        }

        /// <summary>
        /// Builds the inbox of a user: activities whose enabled, open assignments belong to one of
        /// the user's identities, in active, unlocked processes, limited to non-automatic
        /// activities in the state chosen by inBasketViewMode. Items of versionable types keep only
        /// their current generation. The activities are fetched with one get and returned with a
        /// WorkflowProcess sub-item and the assignment details; optimized mode selects fewer
        /// properties and no relationships.
        /// </summary>
        public void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom, bool optimized)
        {
            XmlNode viewModeNd = inDom.SelectSingleNode("//inBasketViewMode");
            if (viewModeNd == null)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("GetAssignedActivities_InternalError"), "Workflow: GetAssignedActivities: inBasketViewMode Tag expected");
                return;
            }

            var body = Soap.MakeBordersImplementation(outDom);
            string viewMode = viewModeNd.InnerText;
            // A mode other than Active, Pending or Both gives an empty body rather than a fault.
            if (string.IsNullOrEmpty(viewMode) || !(string.Equals(viewMode, "Active", StringComparison.Ordinal) || string.Equals(viewMode, "Pending", StringComparison.Ordinal) || string.Equals(viewMode, "Both", StringComparison.Ordinal)))
            {
                return;
            }

            // userID in the request lets the inbox be built for another user; when absent the
            // logged-on user is used.
            string userId = BaseXml.GetNodeElement(inDom, "userID");
            if (string.IsNullOrEmpty(userId))
            {
                userId = _logonUserInfo.ArasUserId;
            }

            InnovatorDatabase db = _database.InnDatabase;

            string identitiesSqlList = IdentitiesManager.Create(db, _cacheIdentity, userId).AllIdentitiesSqlList;

            string preparedIdsList = identitiesSqlList;
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@false", InnovatorDataType.boolean_, "0" },
                { "@active_state", InnovatorDataType.string_, "Active" },
                { "@pending_state", InnovatorDataType.string_, "Pending" },
                { "@fake_id", InnovatorDataType.item_, "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX" }
            };
            // When IsIdListStandard accepts the identity list it goes in as the @idens_list text
            // parameter, and preparedIdsList is what the IN clause then holds.
            if (db.IsIdListStandard(ref identitiesSqlList, "@idens_list", ref preparedIdsList))
            {
                dbParams.Add("@idens_list", InnovatorDataType.text_, identitiesSqlList);
            }

            string sqlList = "\r\n" +
                             "SELECT DISTINCT act.ID                              AS actid, \r\n" +
                             "                act.NAME                            AS actname, \r\n" +
                             "                act_asgn_identity.KEYED_NAME        AS assignee_keyed_name, \r\n" +
                             "                wfl.SOURCE_ID                       AS itemid, \r\n" +
                             "                wfl.SOURCE_TYPE                     AS itemtypeid, \r\n" +
                             "                it.NAME                             AS itemname, \r\n" +
                             "                it.OPEN_ICON                        AS icon, \r\n" +
                             "                wfl_proc.ID                         AS wflid, \r\n" +
                             "                wfl_proc.NAME                       AS wflname, \r\n" +
                             "                act_asgn.ID                         AS assignmentID, \r\n";

            if (!optimized)
            {
                sqlList += "                it.OPEN_ICON                        AS icon, \r\n" +
                    "                (SELECT keyed_name \r\n" +
                    "                 FROM   " + _database.InnDatabase.GetTableName("USER") + "\r\n" +
                    "                 WHERE  id = act_asgn.locked_by_id) aa_locked_by_kn, \r\n";
            }

            sqlList += "                act_asgn.LOCKED_BY_ID               AS aa_locked_by_id \r\n" +
                $"FROM   {db.GetTableName("WORKFLOW")} wfl \r\n" +
                $"       INNER JOIN {db.GetTableName("WORKFLOW_PROCESS")} wfl_proc \r\n" +
                "         ON wfl.RELATED_ID = wfl_proc.ID \r\n" +
                $"       INNER JOIN {db.GetTableName("WORKFLOW_PROCESS_ACTIVITY")} wp_act \r\n" +
                "         ON wfl_proc.ID = wp_act.SOURCE_ID \r\n" +
                $"       INNER JOIN {db.GetTableName("ACTIVITY")} act \r\n" +
                "         ON wp_act.RELATED_ID = act.ID \r\n" +
                $"       INNER JOIN {TableActivityAssignment} act_asgn \r\n" +
                "         ON act.ID = act_asgn.SOURCE_ID\r\n" +
                $"       INNER JOIN {db.GetTableName("IDENTITY")} act_asgn_identity \r\n" +
                "         ON act_asgn.RELATED_ID = act_asgn_identity.ID\r\n" +
                $"       INNER JOIN {db.GetTableName("ITEMTYPE")} it \r\n" +
                "         ON it.id = wfl.source_type \r\n" +
                "WHERE  ( wfl_proc.state = @active_state \r\n" +
                "         AND wfl_proc.locked_by_id IS NULL ) \r\n" +
                "       AND act_asgn.IS_DISABLED = @false \r\n" +
                "       AND act_asgn.closed_on IS NULL \r\n" +
                "       AND act.IS_AUTO = @false \r\n" +
                "       AND (act_asgn.related_id = @fake_id OR act_asgn.related_id IN (" + preparedIdsList + "))\r\n";

            if (string.Equals(viewMode, "Active", StringComparison.Ordinal))
            {
                sqlList += "       AND act.state = @active_state \r\n";
            }
            else if (string.Equals(viewMode, "Pending", StringComparison.Ordinal))
            {
                sqlList += "       AND act.state = @pending_state \r\n";
            }
            else if (string.Equals(viewMode, "Both", StringComparison.Ordinal))
            {
                sqlList += "       AND ( act.state = @pending_state \r\n" +
                    "              OR act.state = @active_state ) \r\n";
            }

            sqlList += "ORDER  BY itemname, \r\n          itemid, \r\n          actname ";

            var rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                return;
            }

            // Collects item ids per item type id and all activity ids; the same item can appear
            // once per matching row.
            var itemAndActivityDictionary = new Dictionary<string, List<string>>(rs.RowsNumber);
            var activityIds = new List<string>(rs.RowsNumber);
            while (!rs.Eof)
            {
                itemAndActivityDictionary.AddValueToList(rs.GetValue<string>("itemtypeid"), rs.GetValue<string>("itemid"));
                activityIds.Add(rs.GetValue<string>("actid"));
                rs.MoveNext();
            }

            var currentItemIdList = new List<string>();
            foreach (KeyValuePair<string, List<string>> pair in itemAndActivityDictionary)
            {
                var itemType = pair.Key;
                var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, itemType);
                // Versionable types are filtered to ids flagged IS_CURRENT, so assignments of
                // older generations drop out of the inbox.
                if (itemTypeInfo.IsVersionable)
                {
                    var criteriaWfpIds = new ItemCriteria(_errorLookup, "[ID]", pair.Value);
                    sqlList = $" SELECT [ID]" +
                              $" FROM {db.GetTableName(itemTypeInfo.InstanceData)}" +
                              " WHERE [IS_CURRENT] = @is_current AND " + criteriaWfpIds.SqlClause;
                    dbParams.Clear();
                    dbParams.Add(criteriaWfpIds);
                    dbParams.Add("@is_current", InnovatorDataType.boolean_, 1);
                    var currentItemIdRs = db.ExecuteSelectCommand(sqlList, dbParams);
                    while (!currentItemIdRs.Eof)
                    {
                        currentItemIdList.Add(currentItemIdRs.GetValue<string>("id"));
                        currentItemIdRs.MoveNext();
                    }
                }
                else
                {
                    currentItemIdList.AddRange(pair.Value);
                }
            }

            var inXmlActivities = BaseXml.CreateNewXMLDocument();
            var outXmlActivitiesProps = BaseXml.CreateNewXMLDocument();
            if (optimized)
            {
                Aras.Net.XmlHelper.LoadXml(inXmlActivities, "<Item type='Activity' action='get' select='name,keyed_name,can_delegate,can_refuse,state,message,active_date,label' />");
            }
            else
            {
                Aras.Net.XmlHelper.LoadXml(inXmlActivities, "<Item type='Activity' action='get' select='name,keyed_name,can_delegate,can_refuse,state,message,active_date,label' orderBy='active_date'>" +
                    "\t<Relationships>" +
                    "\t\t<Item type='Activity Assignment' select='comments'>" +
                    "\t\t\t<closed_on condition='is null' />" +
                    "\t\t\t<Relationships>" +
                    "\t\t\t\t<Item type='Activity Task Value' select='task,completed_on' />" +
                    "\t\t\t\t<Item type='Activity Variable Value' select='variable, value' orderBy='sort_order, value' />" +
                    "\t\t\t</Relationships>" +
                    "\t\t</Item>" +
                    "\t\t<Item type='Activity Task' select='sequence,is_required,description' />" +
                    "\t\t<Item type='Activity Variable' select='is_hidden,sequence,name,datatype,source,is_required' />" +
                    "\t\t<Item type='Workflow Process Path' select='name, authentication'>" +
                    "\t\t\t<is_complete>0</is_complete>" +
                    "\t\t\t<related_id>" +
                    "\t\t\t\t<Item type='Activity' select='id'>" +
                    "\t\t\t\t\t<cloned_as condition='is null'></cloned_as>" +
                    "\t\t\t\t</Item>" +
                    "\t\t\t</related_id>" +
                    "\t\t</Item>" +
                    "\t</Relationships></Item>");
            }

            // Several activities are requested through idlist, a single one through id; at least
            // one id exists because the result was not empty.
            if (activityIds.Count > 1)
            {
                inXmlActivities.DocumentElement.SetAttribute("idlist", string.Join(",", activityIds));
            }
            else
            {
                inXmlActivities.DocumentElement.SetAttribute("id", activityIds[0]);
            }

            _getItem.GetItem(inXmlActivities, outXmlActivitiesProps);
            if (Soap.HasNonZeroFault(outXmlActivitiesProps))
            {
                throw new InnovatorServerException(outXmlActivitiesProps);
            }

            // Picks Activity items directly under Result in a SOAP Body, with or without the SOAP
            // envelope namespace.
            var activityNodes =
                outXmlActivitiesProps.SelectNodes(
                    "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Activity']");

            var activityNodeDictionary = new Dictionary<string, XmlNode>(activityNodes.Count);
            for (int i = 0; i < activityNodes.Count; i++)
            {
                var activityNode = (XmlElement)activityNodes[i];
                activityNodeDictionary[activityNode.GetAttribute(@"id")] = activityNode;
            }

            // The first query's rows are walked again to keep its ordering by item type name, item
            // id and activity name.
            rs.MoveFirst();
            while (!rs.Eof)
            {
                string activityId = rs.GetValue<string>("actid");
                string itemId = rs.GetValue<string>("itemid");

                // One Activity is written per row, so an activity with two matching assignments
                // appears twice, each time with its own assignment data.
                if (currentItemIdList.Contains(itemId))
                {
                    activityNodeDictionary.TryGetValue(activityId, out XmlNode activityNode);
                    if (activityNode != null)
                    {
                        XmlElement activity = (XmlElement)body.AppendChild(body.OwnerDocument.ImportNode(activityNode, true));
                        XmlElement wfp = outDom.CreateElement("WorkflowProcess");
                        activity.AppendChild(wfp);
                        XmlElement workflowProcessItem = outDom.CreateElement("Item");
                        wfp.AppendChild(workflowProcessItem);
                        wfp = workflowProcessItem;
                        wfp.SetAttribute("type", "Workflow Process");
                        wfp.SetAttribute("id", rs.GetValue<string>("wflid"));
                        XmlItem.SetItemProperty(wfp, "name", rs.GetValue<string>("wflname"));
                        XmlItem.SetItemProperty(wfp, "attached_id", itemId);
                        XmlItem.SetItemProperty(wfp, "attached_type_id", rs.GetValue<string>("itemtypeid"));
                        XmlItem.SetItemProperty(wfp, "attached_type_name", rs.GetValue<string>("itemname"));
                        if (!optimized)
                        {
                            // Falls back to a default icon path when the item type has no open
                            // icon.
                            XmlItem.SetItemProperty(wfp, "attached_type_icon", rs.GetValue<string>("icon") ?? "../images/File.svg");
                        }

                        XmlItem.SetItemProperty(activity, "assignee", rs.GetValue<string>("assignee_keyed_name"));

                        XmlElement assignmentId = XmlItem.SetItemProperty(activity, "assignmentID", rs.GetValue<string>("assignmentID"));
                        assignmentId.SetAttribute("locked_by_id", rs.GetValue<string>("aa_locked_by_id") ?? string.Empty);
                        if (!optimized)
                        {
                            assignmentId.SetAttribute("locked_by_kn", rs.GetValue<string>("aa_locked_by_kn") ?? string.Empty);
                        }
                    }
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Escalates overdue work. It selects open, enabled assignments of active, not yet
        /// escalated activities in active, unlocked processes whose whole-day age in the session
        /// time zone reaches expected plus timeout duration. Each is escalated to the first of
        /// assignment escalate_to, activity escalate_to, process owner, or the identity of the
        /// process creator. Escalation errors are ignored, and the assignment is disabled and the
        /// activity marked escalated either way.
        /// </summary>
        public void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom)
        {
            InnovatorDatabase db = _database.InnDatabase;
            string activityTable = db.GetTableName("ACTIVITY");

            // Both dates are converted to the session time zone before the day difference; for
            // example expected 3 and timeout 2 escalate once 5 or more local calendar days have
            // passed since activation.
            string sqlList =
                "\r\n" +
                "SELECT [a].[id]             AS [aid], \r\n" +
                "       [a].[escalate_to]    AS [ActivityEscalate], \r\n" +
                "       [aa].[id]            AS [aaid], \r\n" +
                "       [aa].[voting_weight] AS [AssignmentVotingWeight], \r\n" +
                "       [aa].[escalate_to]   AS [AssignmentEscalate], \r\n" +
                "       [wp].[id]            AS [processId], \r\n" +
                "       [wp].[process_owner] AS [processOwner], \r\n" +
                "       [wp].[created_by_id] AS [processCreatedById] \r\n" +
                $"FROM   {TableActivityAssignment} AS [aa], \r\n" +
                $"       {activityTable} AS [a], \r\n" +
                $"       {db.GetTableName("WORKFLOW_PROCESS")} AS [wp], \r\n" +
                $"       {db.GetTableName("WORKFLOW_PROCESS_ACTIVITY")} AS [wpa] \r\n" +
                "WHERE  [aa].[source_id] = [a].[id] \r\n" +
                "       AND [aa].[closed_on] IS NULL \r\n" +
                "       AND [a].[is_escalated] = @false \r\n" +
                "       AND ( [wpa].[related_id] = [a].[id] \r\n" +
                "             AND [wpa].[source_id] = [wp].[id] \r\n" +
                "             AND [wp].[state] = @active_state ) \r\n" +
                "       AND [a].[active_date] IS NOT NULL \r\n" +
                "       AND [a].[state] = @active_state \r\n" +
                "       AND [aa].[is_disabled] = @false \r\n" +
                "       AND Datediff(DAY, (SELECT VALUE \r\n" +
                "                          FROM   [innovator].[ConvertToLocal_Table]([a].[active_date], @TZ_NAME)), (SELECT VALUE \r\n" +
                "                                                                                              FROM   [innovator].[ConvertToLocal_Table](@utcNow, @TZ_NAME))) >= Isnull(a.expected_duration, 0) + Isnull(a.timeout_duration, 0) \r\n" +
                "       AND [wp].[locked_by_id] IS NULL \r\n" +
                "       AND [wp].[id] = (SELECT [source_id] \r\n" +
                $"                        FROM   {db.GetTableName("WORKFLOW_PROCESS_ACTIVITY")} AS [wpa] \r\n" +
                "                        WHERE  [wpa].[related_id] = [a].[id]) ";

            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@false", InnovatorDataType.boolean_, "0" },
                { "@tz_name", InnovatorDataType.string_, _sessionI18NProvider.GetSessionI18nContext().GetTimeZone() },
                { "@active_state", InnovatorDataType.string_, "Active" },
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
            };

            var rsExpiredActivities = db.ExecuteSelectCommand(sqlList, dbParams);
            string escalateTo = null;
            while (!rsExpiredActivities.Eof)
            {
                string activityId = rsExpiredActivities.GetValue<string>(@"aid");
                string assignmentId = rsExpiredActivities.GetValue<string>(@"aaid");
                // The voting weight is passed as text, empty when null, to the escalation.
                string votingWeight = rsExpiredActivities[@"AssignmentVotingWeight", string.Empty]?.ToString();
                dbParams.Clear();
                string processId = rsExpiredActivities.GetValue<string>(@"processId");
                var workflowProcessInfo = WorkflowProcess.CreateByProcessId(_cacheItemType, _errorLookup, _getItem, processId);
                string activityCreatorId = rsExpiredActivities.GetValue<string>(@"processCreatedById");
                if (rsExpiredActivities.IsNull(@"AssignmentEscalate") == false)
                {
                    escalateTo = rsExpiredActivities.GetValue<string>(@"AssignmentEscalate");
                }
                else if (rsExpiredActivities.IsNull(@"ActivityEscalate") == false)
                {
                    escalateTo = rsExpiredActivities.GetValue<string>(@"ActivityEscalate");
                }
                else if (rsExpiredActivities.IsNull(@"processOwner") == false)
                {
                    escalateTo = rsExpiredActivities.GetValue<string>(@"processOwner");
                }
                else
                {
                    escalateTo = GetAliasRelatedId(activityCreatorId);
                }

                try
                {
                    var currentActivity = new WorkflowProcessActivity(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, this, _getItem, _addItem, _lifeCycle, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
                    currentActivity.EscalateActivity(workflowProcessInfo, ActivityAssignment.GetInstance(_cacheItemType, _getItem, assignmentId), false, escalateTo, true, votingWeight);
                }
                catch (InnovatorServerException)
                {
                    // will not throw exception if escalation fails.
                }

                // Both updates run in one batch, so the assignment leaves the next scan and the
                // activity is not escalated again.
                sqlList =
                    "\r\n" +
                    $"UPDATE {TableActivityAssignment}\r\n" +
                    "SET    [is_disabled] = @true \r\n" +
                    "WHERE  [id] = @act_assnmt_id\r\n" +
                    "UPDATE [ACTIVITY] \r\n" +
                    "SET    [is_escalated] = @true \r\n" +
                    "WHERE  [id] = @act_id ";

                dbParams.Clear();
                dbParams.Add(@"@true", InnovatorDataType.boolean_, @"1");
                dbParams.Add(@"@act_id", InnovatorDataType.item_, activityId);
                dbParams.Add(@"@act_assnmt_id", InnovatorDataType.item_, assignmentId);
                db.ExecuteSQL(sqlList, dbParams);

                rsExpiredActivities.MoveNext();
            }

            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Sends reminders and due notices for open, enabled assignments of active activities in
        /// processes that are not cancelled. A reminder goes out when the next reminder day has
        /// come and fewer than reminder_count were sent; its failure is ignored but the counter
        /// still rises. Once the expected duration has passed, OnDue runs once and is_overdue is
        /// set.
        /// </summary>
        public void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom)
        {
            InnovatorDatabase db = _database.InnDatabase;

            // {0} is the null-replacement function and {1} to {4} the table names, filled in by
            // string.Format below.
            string sqlList =
                "\r\n" +
                "SELECT a.id                           aid, \r\n" +
                "       aa.id                          aaid, \r\n" +
                "       wp.id                          wpid, \r\n" +
                "       a.active_date, \r\n" +
                "       aa.is_overdue, \r\n" +
                "       {0}(a.expected_duration, 0) expected_duration, \r\n" +
                "       {0}(a.reminder_interval, 0) reminder_interval, \r\n" +
                "       {0}(a.reminder_count, 0)    reminder_count, \r\n" +
                "       {0}(aa.reminders_sent, 0)   reminders_sent \r\n" +
                "FROM   {1} aa \r\n" +
                "       INNER JOIN {2} a \r\n" +
                "         ON aa.[source_id] = a.[ID] \r\n" +
                "       INNER JOIN {3} wpa \r\n" +
                "         ON wpa.[related_id] = a.[ID] \r\n" +
                "       INNER JOIN {4} wp \r\n" +
                "         ON wp.[ID] = wpa.[SOURCE_ID] \r\n" +
                "WHERE  aa.[closed_on] IS NULL \r\n" +
                "       AND aa.[is_disabled] = @is_disabled \r\n" +
                "       AND wp.[state] <> @cancelled_state \r\n" +
                "       AND a.[active_date] IS NOT NULL \r\n" +
                "       AND a.[state] = @state \r\n" +
                "       AND a.reminder_count >= aa.reminders_sent \r\n" +
                "       ORDER BY wp.locked_by_id";

            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@is_disabled", InnovatorDataType.boolean_, "0" },
                { "@state", InnovatorDataType.string_, "Active" },
                { "@cancelled_state", InnovatorDataType.string_, "Cancelled" }
            };

            var rsReminderActivities = db.ExecuteSelectCommand(string.Format(CultureInfo.InvariantCulture, sqlList, db.sqlNull(), TableActivityAssignment, db.GetTableName("ACTIVITY"), db.GetTableName("WORKFLOW_PROCESS_ACTIVITY"), db.GetTableName("WORKFLOW_PROCESS")), dbParams);
            while (!rsReminderActivities.Eof)
            {
                var activeDate = Conversions.ToDate(rsReminderActivities["active_date"]);
                int reminderCount = Conversions.ToInteger(rsReminderActivities["reminder_count"]);
                int remindersSent = Conversions.ToInteger(rsReminderActivities["reminders_sent"]);
                int reminderIntervalDays = Conversions.ToInteger(rsReminderActivities["reminder_interval"]);
                int expectedDurationDays = Conversions.ToInteger(rsReminderActivities["expected_duration"]);

                // Next reminder day: expected duration minus the remaining reminders times the
                // interval. For example expected 10, count 3, interval 2: sent 0 gives day 4, sent
                // 1 day 6, sent 2 day 8.
                long remainingExpectedInDays = expectedDurationDays - ((reminderCount - remindersSent) * reminderIntervalDays);
                var deadlineDate = activeDate.AddDays(remainingExpectedInDays);

                string activityId = rsReminderActivities.GetValue<string>(@"aid");
                var activityInfo = new WorkflowProcessActivity(_database, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, this, _getItem, _addItem, _lifeCycle, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
                string assignmentId = rsReminderActivities.GetValue<string>(@"aaid");
                var assignmentInfo = ActivityAssignment.GetInstance(_cacheItemType, _getItem, assignmentId);
                string processId = rsReminderActivities.GetValue<string>(@"wpid");
                var workflowProcessInfo = WorkflowProcess.CreateByProcessId(_cacheItemType, _errorLookup, _getItem, processId);

                // Today is compared with the deadline using whole days; for example a deadline
                // half a day ahead gives 0 and already counts as due.
                if (DateDiffInDays(DateTime.UtcNow.Date, deadlineDate) <= 0 && remindersSent < reminderCount)
                {
                    try
                    {
                        ExecuteActivityMethodsPromotionsAndSendEmail(workflowProcessInfo, new OnRemindEventArgs(activityInfo, assignmentInfo));
                    }
                    catch (InnovatorServerException)
                    {
                        // will not throw exception if on remind fail
                    }

                    sqlList = $"\r\nUPDATE {TableActivityAssignment}\r\nSET    [reminders_sent] = [reminders_sent] + 1 \r\n" +
                        "WHERE  id = @id ";

                    dbParams.Clear();
                    dbParams.Add(@"@id", InnovatorDataType.item_, assignmentId);
                    db.ExecuteSQL(sqlList, dbParams);
                }

                // A null is_overdue counts as false, so the due notice can fire.
                bool isOverduePropWasSet = Conversions.ToBoolean(rsReminderActivities["is_overdue", false]);
                var expectedDate = activeDate.AddDays(expectedDurationDays);

                // Overdue means today is at least one whole day past the expected date; OnDue
                // errors are not caught here.
                if (DateDiffInDays(DateTime.UtcNow.Date, expectedDate) < 0 && isOverduePropWasSet == false)
                {
                    ExecuteActivityMethodsPromotionsAndSendEmail(workflowProcessInfo, new OnDueEventArgs(activityInfo, assignmentInfo));

                    sqlList = $" UPDATE {TableActivityAssignment} SET [IS_OVERDUE] = @is_overdue "
                              + " WHERE [ID] = @id";
                    dbParams.Clear();
                    dbParams.Add("@id", InnovatorDataType.item_, assignmentId);
                    dbParams.Add("@is_overdue", InnovatorDataType.boolean_, "1");
                    db.ExecuteSQL(sqlList, dbParams);
                }

                rsReminderActivities.MoveNext();
            }

            Soap.MakeResponseMessage(responseDom, "Ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Whole days from date1 to date2, truncated toward zero; for example 2.7 gives 2 and -2.7
        /// gives -2.
        /// </summary>
        private static long DateDiffInDays(DateTime date1, DateTime date2)
        {
            TimeSpan ts = date2.Subtract(date1);
            double diff = ts.TotalDays;

            return diff >= 0 ? (long)Math.Floor(diff) : (long)(Math.Floor(diff * -1) * -1);
        }

        /// <summary>
        /// Shorthand that does not bypass the Active state check on promotions.
        /// </summary>
        internal void ExecuteActivityMethodsPromotionsAndSendEmail(WorkflowProcess workflowProcess, WorkflowEventArgs workflowEventArgs)
        {
            ExecuteActivityMethodsPromotionsAndSendEmail(workflowProcess, workflowEventArgs, false);
        }

        /// <summary>
        /// Fires an activity event in a fixed order: the activity's methods, then life cycle
        /// promotions of the item under workflow, then the e-mails.
        /// </summary>
        public void ExecuteActivityMethodsPromotionsAndSendEmail(WorkflowProcess workflowProcess, WorkflowEventArgs workflowEventArgs, bool ignoreActivityState)
        {
            workflowEventArgs.Activity.ExecuteActivityMethods(workflowEventArgs);
            ExecuteActivityPromotions(workflowProcess, workflowEventArgs, ignoreActivityState);
            SendWorkflowEmails(workflowProcess, workflowEventArgs);
        }

        /// <summary>
        /// Promotes the items under workflow for an activity event. Unless ignoreActivityState is
        /// set or the event is assign or activate, the activity must be Active. Using the item type
        /// of the first Workflow row, it finds the current-generation items whose state is the
        /// from-state of a life cycle transition linked to this activity and event through Activity
        /// Transition, and promotes each to that transition's target state while the transition's
        /// role identity is granted.
        /// </summary>
        internal void ExecuteActivityPromotions(WorkflowProcess workflowProcess, WorkflowEventArgs workflowEventArgs, bool ignoreActivityState)
        {
            WorkflowProcessActivity myObj = (WorkflowProcessActivity)workflowEventArgs.Activity;
            InnovatorDatabase db = _database.InnDatabase;
            var dom = BaseXml.CreateNewXMLDocument();

            if (!ignoreActivityState && workflowEventArgs.EventType != WorkflowEvent.OnAssign && workflowEventArgs.EventType != WorkflowEvent.OnActivate && !string.Equals(myObj.State, "Active", StringComparison.Ordinal))
            {
                string msg = _errorLookup.Lookup("ExecuteActivityMethods_ActivityNotActive");
                Soap.SetErrorMessage(dom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: ExecuteActivityMethods: " + msg);
                throw new InnovatorServerException(dom);
            }

            string sqlList =
                "\r\n" +
                "SELECT source_id, \r\n" +
                "       source_type \r\n" +
                $"FROM   {db.GetTableName("WORKFLOW")}\r\n" +
                "WHERE  [RELATED_ID] = @id";
            var dbParams = new InnovatorDBCommandParameterCollection();
            dbParams.Add("@id", InnovatorDataType.item_, workflowProcess.Id);

            InnovatorDataSet rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                return;
            }

            string itemTypeId = rs.GetValue<string>(@"source_type");
            // Without an item type there is nothing to promote, so the method returns silently.
            if (string.IsNullOrEmpty(itemTypeId))
            {
                return;
            }

            var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
            var itemIds = new string[rs.RowsNumber];
            int row = 0;
            while (!rs.Eof)
            {
                itemIds[row++] = rs.GetValue<string>("source_id") ?? string.Empty;
                rs.MoveNext();
            }

            var itemIdsList = new ItemCriteria(_errorLookup, "[instance].id", itemIds);
            // The id list gets its own parameter name, separate from @id, which holds the
            // activity.
            itemIdsList.ParamName = "@instance_id";

            string itTable = db.GetTableName(itemType);
            string actTransTable = db.GetTableName("ACTIVITY_TRANSITION");
            string lfeStateTable = db.GetTableName("LIFE_CYCLE_STATE");
            string lfeTransTable = db.GetTableName("LIFE_CYCLE_TRANSITION");

            sqlList = "SELECT instance.id id, \r\n" +
                      "       lcs.name    target_state, \r\n" +
                      "       lct.role    role \r\n" +
                      $"FROM   {itTable} instance \r\n" +
                      $"       INNER JOIN {lfeTransTable} lct \r\n" +
                      "         ON instance.current_state = lct.from_state \r\n" +
                      $"       INNER JOIN {actTransTable} AT \r\n" +
                      "         ON AT.related_id = lct.id \r\n" +
                      $"       INNER JOIN {lfeStateTable} lcs \r\n" +
                      "         ON lcs.id = lct.to_state \r\n" +
                      "WHERE  instance.is_current = @is_current \r\n" +
                      "       AND AT.controlled_itemtype = @type_id \r\n" +
                      "       AND AT.source_id = @id \r\n" +
                      "       AND AT.event = @name \r\n" +
                      "       AND " + itemIdsList.SqlClause;
            dbParams.Clear();
            dbParams.Add(itemIdsList);
            dbParams.Add("@id", InnovatorDataType.item_, myObj.Id);
            dbParams.Add("@type_id", InnovatorDataType.item_, itemTypeId);
            dbParams.Add("@name", InnovatorDataType.string_, workflowEventArgs.EventName);
            dbParams.Add("@is_current", InnovatorDataType.boolean_, "1");

            rs = db.ExecuteSelectCommand(sqlList, dbParams);

            while (!rs.Eof)
            {
                string itemId = rs.GetValue<string>(@"id");
                string sRoleId = rs.GetValue<string>(@"role");
                string sTargetStateName = rs.GetValue<string>(@"target_state");

                // The role identity is granted only for the duration of the promotion call.
                using (_secPermissions.GrantIdentity(sRoleId))
                {
                    _lifeCycle.PromoteItem(itemType.Name, itemId, sTargetStateName, null);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Copies the current row of rs into property elements of node. Column names are
        /// lowercased; system properties are skipped except managed_by_id, and null values and
        /// columns that are not properties of itemType are skipped. This is how template rows turn
        /// into new items: only columns whose names match a property of the target type carry over.
        /// An exhausted result set copies nothing.
        /// </summary>
        public void FillNodeWithNonSystemProps(InnovatorDataSet rs, ItemTypeInfo itemType, XmlElement node)
        {
            if (rs.Eof)
            {
                return;
            }

            for (int j = 0; j < rs.FieldCount; j++)
            {
                string fieldName = rs.GetName(j).ToLower(CultureInfo.InvariantCulture);
                if (Constants.SystemProperties.IsMatch(fieldName) && !string.Equals(fieldName, "managed_by_id", StringComparison.Ordinal))
                {
                    continue;
                }

                string propValue = rs[j, null]?.ToString();
                if (propValue == null)
                {
                    continue;
                }

                var propertyInfo = itemType.GetProperty(_cacheProperties, fieldName);
                if (propertyInfo == null)
                {
                    continue;
                }

                // The property element is found or created for the session's language context; a
                // property without a language code is treated as the non-language value.
                var propElt = XmlItem.XmlElement(propertyInfo, node, true, string.IsNullOrEmpty(propertyInfo.LangCode), _sessionI18NProvider.GetSessionI18nContext());
                propElt.InnerText = propValue;
            }
        }

        /// <summary>
        /// Checks a vote credential of the current user with a stored procedure: mode password or
        /// esignature picks the procedure and the hashed-value parameter, incoming carries the
        /// value. Any returned row writes pass, no row writes fail. A missing attribute or unknown
        /// mode writes a fault and returns without throwing.
        /// </summary>
        public void ValidateVote(XmlDocument itemDom, XmlDocument responseDom)
        {
            InnovatorDataSet rs;
            InnovatorDatabase db = _database.InnDatabase;
            XmlElement item = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string incoming = item.GetAttribute("incoming");
            if (string.IsNullOrEmpty(incoming))
            {
                string msg = _errorLookup.Lookup("ValidateVote_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: ValidateVote: 'incoming' attribute expected");
                return;
            }

            string mode = item.GetAttribute("mode");
            if (string.IsNullOrEmpty(mode))
            {
                string msg = _errorLookup.Lookup("ValidateVote_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: ValidateVote: 'mode' attribute expected");
                return;
            }

            string parameterName;
            string databaseProcedureName;
            if (string.Equals(mode, "password", StringComparison.Ordinal))
            {
                parameterName = @"@hashedPassword";
                databaseProcedureName = @"ValidateUserByUserIdAndHashedPassword";
            }
            else if (string.Equals(mode, "esignature", StringComparison.Ordinal))
            {
                parameterName = @"@hashedESignature";
                databaseProcedureName = @"ValidateUserByUserIdAndHashedESignature";
            }
            else
            {
                string msg = _errorLookup.Lookup("ValidateVote_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: ValidateVote: invalid mode: " + mode);
                return;
            }

            // The procedure also receives the function protection token and requires logon to be
            // enabled for the user.
            var dbParams = new InnovatorDBCommandParameterCollection
            {
                { "@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                { "@logonEnabled", InnovatorDataType.boolean_, @"1" },
                { "@userId", InnovatorDataType.string_, _logonUserInfo.ArasUserId },
                { parameterName, InnovatorDataType.string_, incoming }
            };

            databaseProcedureName = db.QuoteName(databaseProcedureName);
            using (var command = db.CreateCommand(databaseProcedureName, CommandType.StoredProcedure, dbParams))
            {
                rs = InnovatorDatabase.ExecuteSelectCommand(command);
            }

            if (!rs.Eof)
            {
                Soap.MakeResponseMessage(responseDom, "pass", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
                return;
            }

            Soap.MakeResponseMessage(responseDom, "fail", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        /// <summary>
        /// Instantiates the default workflow of the item's type for the item, then replaces itemDom
        /// with a Workflow add request linking the item to the new process and adds it. The process
        /// is not started here. Without a default map, or on a fault from instantiation, the fault
        /// is left in responseDom.
        /// </summary>
        public void StartDefaultWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            var itemNodeFromSoap = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string itemNodeFromSoap_id = XmlItem.GetNotEmptyId(itemNodeFromSoap, _errorLookup);
            var itemTypeInfo = _cacheItemType.GetItemType(itemNodeFromSoap);
            string itemTypeName = itemTypeInfo.Name;
            string workflowMapId = _cacheWorkflow.GetDefaultWorkflow(itemTypeInfo.Id);
            if (string.IsNullOrEmpty(workflowMapId))
            {
                string msg = _errorLookup.Lookup("StartDefaultWorkflow_FailGetWorkflowMap");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: StartDefaultWorkflow: No Default Workflow Map");
                return;
            }

            InstantiateWorkflow(workflowMapId, itemTypeName, itemNodeFromSoap_id, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                return;
            }

            XmlElement process = Soap.GetNotNullResponseItem(responseDom, _errorLookup);
            // itemDom is overwritten, so the caller's request document now holds the Workflow
            // relationship add.
            Aras.Net.XmlHelper.LoadXml(itemDom, "<Item type='Workflow' action='add'><source_id>" + itemNodeFromSoap_id + "</source_id><related_id>" + process.GetAttribute("id") + "</related_id><source_type>" + itemTypeInfo.Id + "</source_type></Item>");
            _addItem.AddItem(itemDom, responseDom);
        }

        /// <summary>
        /// Same as StartDefaultWorkflow, but the map id comes from the WorkflowMapId attribute of
        /// the request item, which must be present.
        /// </summary>
        public void StartNamedWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            var itemNodeFromSoap = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            string itemNodeFromSoap_id = XmlItem.GetNotEmptyId(itemNodeFromSoap, _errorLookup);
            var itemTypeInfo = _cacheItemType.GetItemType(itemNodeFromSoap);
            string itemTypeName = itemTypeInfo.Name;

            var attr = (XmlAttribute)itemNodeFromSoap.Attributes.GetNamedItem("WorkflowMapId");
            if (attr == null)
            {
                string msg = _errorLookup.Lookup("StartNamedWorkflow_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: StartNamedWorkflow:  WorkflowMapId expected");
                return;
            }

            InstantiateWorkflow(attr.InnerText, itemTypeName, itemNodeFromSoap_id, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                return;
            }

            XmlElement process = Soap.GetNotNullResponseItem(responseDom, _errorLookup);
            Aras.Net.XmlHelper.LoadXml(itemDom, "<Item type='Workflow' action='add'><source_id>" + itemNodeFromSoap_id + "</source_id><related_id>" + process.GetAttribute("id") + "</related_id><source_type>" + itemTypeInfo.Id + "</source_type></Item>");
            _addItem.AddItem(itemDom, responseDom);
        }

        /// <summary>
        /// Builds the diagram XML of a process: one Node per activity that was not cloned, labelled
        /// by its language label or else its name, placed at x and y (defaults 20 and 10) and
        /// coloured by state, followed by one Transition per path leaving those activities. A
        /// process without activities gives an empty Process element. The whole string is loaded as
        /// XML, so text values are escaped.
        /// </summary>
        public void LoadProcessInstance(XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement inItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string id = inItem.GetAttribute("pid");
            // GetAttribute returns an empty string when pid is missing, so the length test covers
            // both cases.
            if (id.Length == 0)
            {
                string msg = _errorLookup.Lookup("LoadProcessInstance_InternalError");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: LoadProcessInstance: Process Id expected");
                return;
            }

            InnovatorDatabase db = _database.InnDatabase;
            string actTable = db.GetTableName("ACTIVITY");
            string paTable = db.GetTableName("WORKFLOW_PROCESS_ACTIVITY");
            string ppTable = db.GetTableName("WORKFLOW_PROCESS_PATH");
            // Column name of the label for the session language, placed into both queries.
            string labelName = _i18NHelper.GetMlPropNm4SqlQuery(@"label", _sessionI18NProvider.GetSessionI18nContext());
            var outStr = new StringBuilder("<Process nodeSize='25' nodeBgColor='#ffffff' nodeNameColor='#0000ff' nodeLabel1Color='#808080' nodeLabel2Color='#808080' nodeNameFont='Arial-9' nodeLabel1Font='Arial-9' nodeLabel2Font='Arial-8' transitionLineColor='#000000' transitionNameColor='#000000' transitionNameFont='Arial-8'><Menu default='no'/>");

            string sqlList = "\r\n" +
                             "SELECT rel.source_id, \r\n" +
                             "       rel.related_id, \r\n" +
                             "       act.id               aid, \r\n" +
                             "       act.state            state, \r\n" +
                             "       act.x                x, \r\n" +
                             "       act.y                y, \r\n" +
                             "       act.icon             icon, \r\n" +
                             "       act.MESSAGE          msg, \r\n" +
                             "       act.priority         pri, \r\n" +
                             "       act.active_date      a_date, \r\n" +
                             "       act.closed_date      c_date, \r\n" +
                             "       act.name             name, \r\n" +
                             "       " + labelName + "  label \r\n" +
                             $"FROM   {paTable} rel \r\n" +
                             $"INNER JOIN {actTable} act \r\n" +
                             "ON rel.related_id = act.id \r\n" +
                             "WHERE  rel.source_id = @id \r\n" +
                             "AND act.cloned_as IS NULL \r\n" +
                             "ORDER  BY act.x, act.y, act.active_date ";

            var dbParams = new InnovatorDBCommandParameterCollection();
            dbParams.Add("@id", InnovatorDataType.item_, id);
            var rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                outStr = outStr.Append(" </Process>");
                Aras.Net.XmlHelper.LoadXml(outDom, outStr.ToString());
                return;
            }

            var ids = new string[rs.RowsNumber];
            for (int i = 0; i < rs.RowsNumber; i++)
            {
                string actId = rs.GetValue<string>(@"aid");
                ids[i] = actId;
                string actState = rs.GetValue<string>(@"state");
                outStr.Append("<Node id='");
                outStr.Append(actId);
                outStr.Append("' name='");

                string actName = rs.GetValue<string>("label") ?? rs.GetValue<string>(@"name");
                outStr.Append(actName.EscapeXml());
                outStr.Append("' x='");
                outStr.Append(rs[@"x", "20"]);
                outStr.Append("' y='");
                outStr.Append(rs[@"y", "10"]);
                outStr.Append("' imgSrc='");
                outStr.Append((rs.GetValue<string>(@"icon") ?? string.Empty).EscapeXml());
                outStr.Append("' bgColor='");

                // Active nodes are highlighted, closed nodes greyed, all other states drawn plain.
                if (string.Equals(actState, "Active", StringComparison.Ordinal))
                {
                    outStr.Append("#eeee00' nameColor='#0000fF' label2Color='#0000ff'");
                }
                else if (string.Equals(actState, "Closed", StringComparison.Ordinal))
                {
                    outStr.Append("#ffffff' nameColor='#888888'");
                }
                else
                {
                    outStr.Append("#ffffff' nameColor='#000000'");
                }

                outStr.Append("><userdata key='id' value='");
                outStr.Append(rs.GetValue<string>(@"aid"));
                outStr.Append("'/><userdata key='message' value='");
                outStr.Append((rs.GetValue<string>(@"msg") ?? string.Empty).EscapeXml());
                outStr.Append("'/><userdata key='priority' value='");
                outStr.Append((rs[@"pri", "2"])?.ToString().EscapeXml());
                outStr.Append("'/><userdata key='state' value='");
                outStr.Append(actState.EscapeXml());
                outStr.Append("'/><userdata key='adate' value='");
                outStr.Append((rs[@"a_date", string.Empty])?.ToString().EscapeXml());
                outStr.Append("'/><userdata key='cdate' value='");
                outStr.Append((rs[@"c_date", string.Empty])?.ToString().EscapeXml());
                outStr.Append("'/></Node>");
                rs.MoveNext();
            }

            // Paths are limited to those leaving the activities drawn above, so no transition
            // starts at a hidden cloned activity.
            var criteriaWpaRelatedId = new ItemCriteria(_errorLookup, "wpa.[related_id]", ids);
            sqlList = "SELECT PATH.source_id       from_activity, \r\n" +
                "       PATH.related_id      to_activity, \r\n" +
                "       PATH.id, \r\n" +
                "       PATH.x, \r\n" +
                "       PATH.y, \r\n" +
                "       PATH.segments, \r\n" +
                "       PATH.authentication, \r\n" +
                "       PATH.name, \r\n" +
                "       " + labelName + " label \r\n" +
                $"FROM   {ppTable} PATH \r\n" +
                $"       INNER JOIN {paTable} wpa \r\n" +
                "         ON wpa.related_id = PATH.source_id \r\n" +
                "WHERE  wpa.source_id = @id \r\n" +
                $"       AND {criteriaWpaRelatedId.SqlClause}\r\n" +
                "ORDER  BY x, \r\n          y ";
            dbParams.Clear();
            dbParams.Add(criteriaWpaRelatedId);
            dbParams.Add("@id", InnovatorDataType.item_, id);

            rs = db.ExecuteSelectCommand(sqlList, dbParams);
            while (!rs.Eof)
            {
                outStr.Append("<Transition ");
                outStr.Append("sourceNode='" + (rs.GetValue<string>(@"from_activity") ?? string.Empty) + "' destinationNode='" + (rs.GetValue<string>(@"to_activity") ?? string.Empty) + "' name='");

                string ppName = rs.GetValue<string>(@"label") ?? rs.GetValue<string>(@"name") ?? string.Empty;
                outStr.Append(ppName.EscapeXml());
                outStr.Append("' nameX='" + rs[@"x", "0"] + "' nameY='" + rs[@"y", "0"] + "'>");

                // Bend points are stored as x,y pairs joined by a vertical bar; for example
                // 10,20|30,40 yields two Segment elements, and empty pieces such as one after a
                // trailing bar are skipped.
                string[] segments = (rs.GetValue<string>(@"segments") ?? string.Empty).Split('|');
                for (int i = 0; i < segments.Length; i++)
                {
                    if (segments[i].Length > 0)
                    {
                        string[] segValues = segments[i].Split(',');
                        outStr.Append("<Segment x='" + segValues[0] + "' y='" + segValues[1] + "'/>");
                    }
                }

                outStr.Append("<userdata key='exitid' value='" + rs.GetValue<string>(@"id") + "'/>" + "<userdata key='authentication' value='" + (rs.GetValue<string>(@"authentication") ?? "none").EscapeXml() + "'/>" + "</Transition>");
                rs.MoveNext();
            }

            outStr.Append("</Process>");
            Aras.Net.XmlHelper.LoadXml(outDom, outStr.ToString());
        }

        /// <summary>
        /// Builds an HTML history report for one process: header with name, description, state,
        /// creator alias name and start and close dates, then one row per assignment of each
        /// non-pending activity, ordered by state descending then activation date, with assignee,
        /// closer, chosen path, close date and comments. Missing process, creator alias or
        /// activities write a fault and return.
        /// </summary>
        public void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom)
        {
            if (responseDom == null)
            {
                throw new ArgumentNullException(@"responseDom");
            }

            var idNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup).SelectSingleNode(@"@id");
            if (idNode == null)
            {
                string msg = _errorLookup.Lookup("BuildProcessReport_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: BuildProcessReport: SelectSingleNode of @id returned Nothing.");
                return;
            }

            InnovatorDatabase db = _database.InnDatabase;
            string sqlList = " SELECT active_date, closed_date, state, name, description, created_by_id "
                             + $" FROM {db.GetTableName("WORKFLOW_PROCESS")} WHERE id=@id";
            var dbParams = new InnovatorDBCommandParameterCollection();
            dbParams.Add("@id", InnovatorDataType.item_, idNode.InnerText);
            var rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                string msg = _errorLookup.Lookup("BuildProcessReport_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: BuildProcessReport: Process not found");
                return;
            }

            string creatorId = rs.GetValue<string>("created_by_id");
            string procDescrip = rs.GetValue<string>("description") ?? string.Empty;
            string procName = rs.GetValue<string>("name") ?? string.Empty;
            string procStatus = rs.GetValue<string>("state") ?? string.Empty;
            string procActvDate = " ";
            string procClosDate = " ";
            if (rs.IsNull("active_date") == false)
            {
                // Only the text before the first space of the date value is shown.
                procActvDate = ((rs["active_date"]?.ToString() ?? string.Empty).Split(' '))[0];
            }

            if (rs.IsNull("closed_date") == false)
            {
                procClosDate = ((rs["closed_date"]?.ToString() ?? string.Empty).Split(' '))[0];
            }

            // The creator's display name comes from the identity linked through Alias.
            sqlList = " SELECT name "
                      + $" FROM {db.GetTableName("ALIAS")} a, {db.GetTableName("IDENTITY")} i "
                      + " WHERE a.source_id=@id    AND a.related_id=i.id";
            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, creatorId);
            rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                string msg = _errorLookup.Lookup("BuildProcessReport_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: BuildProcessReport: No Alias for the Creator");
                return;
            }

            string creatorName = rs.GetValue<string>("name");

            var outHtml = new StringBuilder();
            outHtml.Append("<html>");
            outHtml.Append("<head><meta http-equiv='Content-Type' content='text/html; charset=utf-8'/>\\n</head>");
            outHtml.Append("<body><font style='font-family: Arial, Helvetica, sans-serif; font-size:12pt; font-style: normal; font-weight:bold'>Workflow History Report</font>");
            outHtml.Append("<table cellspacing='4' cellpadding='4'><font style='font-family: Arial, Helvetica, sans-serif; font-size:6pt; font-style: normal; font-weight:nromal'>");
            outHtml.Append("<tr>");
            outHtml.Append("<td>");
            outHtml.Append(procName.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("<td>");
            outHtml.Append(procDescrip.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("<td>Current Status is: ");
            outHtml.Append(procStatus.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("</tr><tr>");
            outHtml.Append("<td>Started By: ");
            outHtml.Append(creatorName.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("<td>On: ");
            outHtml.Append(procActvDate.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("<td>Completed on:</td><td>");
            outHtml.Append(procClosDate.EscapeXml());
            outHtml.Append("</td>");
            outHtml.Append("</tr>");
            outHtml.Append("<tr><td colspan='4'><br/><br/><table width='100%'>");
            outHtml.Append("<th width='125' align='left'>  Activity </th>");
            outHtml.Append("<th width='75'  align='center'>State    </th>");
            outHtml.Append("<th width='100' align='center'>Assigned To</th>");
            outHtml.Append("<th width='100' align='center'>Completed By</th>");
            outHtml.Append("<th width='100' align='center'>How Voted</th>");
            outHtml.Append("<th width='150' align='center'>When     </th>");
            outHtml.Append("<th align='left'>Comments</th>");

            sqlList = "SELECT act.id, act.state, act.name "
                      + $"  FROM {db.GetTableName("ACTIVITY")} act, {db.GetTableName("WORKFLOW_PROCESS_ACTIVITY")} link "
                      + " WHERE link.source_id=@id AND act.id=link.related_id "
                      + "   AND act.state<>@state"
                      + "  ORDER BY act.state DESC, act.active_date ASC";
            dbParams.Clear();
            dbParams.Add("@id", InnovatorDataType.item_, idNode.InnerText);
            dbParams.Add("@state", InnovatorDataType.string_, "Pending");

            rs = db.ExecuteSelectCommand(sqlList, dbParams);
            if (rs.Eof)
            {
                string msg = _errorLookup.Lookup("BuildProcessReport_InternalError");
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg, "Workflow: BuildProcessReport: No Activities found");
                return;
            }

            dbParams.Clear();
            // One @id parameter is created and its value replaced before each lookup in the loops
            // below.
            dbParams.Add("@id", InnovatorDataType.item_, null);
            while (!rs.Eof)
            {
                string actName = rs.GetValue<string>("name");
                string actState = rs.GetValue<string>("state");
                sqlList = " SELECT closed_by, closed_on, comments, path, related_id "
                          + $" FROM {TableActivityAssignment}"
                          + " WHERE source_id = @id";

                dbParams[0].Value = rs.GetValue<string>("id");
                var rs2 = db.ExecuteSelectCommand(sqlList, dbParams);
                while (!rs2.Eof)
                {
                    string normalizedName = @" ";
                    string normalizedClosedBy = @" ";
                    string normalizedClosedOn = @" ";
                    // Single quotes in path and comments are replaced by spaces, and nulls become
                    // a single space.
                    string normalizedPath = (rs2.GetValue<string>(@"path") ?? @" ").Replace(@"'", @" ");
                    string normalizedComments = (rs2.GetValue<string>(@"comments") ?? @" ").Replace(@"'", @" ");

                    if (rs2.IsNull(@"related_id") == false)
                    {
                        sqlList = @"SELECT [name] FROM " + db.GetTableName("IDENTITY") + " WHERE [id]=@id";
                        dbParams[0].Value = rs2.GetValue<string>(@"related_id");
                        var tmpRS = db.ExecuteSelectCommand(sqlList, dbParams);
                        if (tmpRS.Eof)
                        {
                            // If the identity row is missing the raw related_id is shown instead.
                            normalizedName = rs2.GetValue<string>(@"related_id");
                        }
                        else
                        {
                            normalizedName = tmpRS.GetValue<string>(@"name");
                        }
                    }

                    if (rs2.IsNull(@"closed_by") == false)
                    {
                        sqlList = @" SELECT name "
                            + $" FROM {db.GetTableName("ALIAS")} ali, {db.GetTableName("IDENTITY")} ident "
                            + " WHERE ali.source_id=@id AND ali.related_id=ident.id";
                        dbParams[0].Value = rs2.GetValue<string>(@"closed_by");
                        var tmpRS = db.ExecuteSelectCommand(sqlList, dbParams);
                        if (tmpRS.Eof)
                        {
                            // If no alias identity is found the raw closed_by id is shown.
                            normalizedClosedBy = rs2.GetValue<string>(@"closed_by");
                        }
                        else
                        {
                            normalizedClosedBy = tmpRS.GetValue<string>(@"name");
                        }
                    }

                    if (rs2.IsNull(@"closed_on") == false)
                    {
                        normalizedClosedOn = ((rs2[@"closed_on"]?.ToString() ?? string.Empty).Split(' '))[0];
                    }

                    outHtml.Append("<tr><font size='1'>");
                    outHtml.Append("<td align='left'>");
                    outHtml.Append(actName.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='center'>");
                    outHtml.Append(actState.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='left'>");
                    outHtml.Append(normalizedName.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='left'>");
                    outHtml.Append(normalizedClosedBy.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='center'>");
                    outHtml.Append(normalizedPath.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='center'>");
                    outHtml.Append(normalizedClosedOn.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("<td align='left'>");
                    outHtml.Append(normalizedComments.EscapeXml());
                    outHtml.Append("</td>");
                    outHtml.Append("</font></tr>");

                    rs2.MoveNext();
                }

                rs.MoveNext();
            }

            outHtml.Append("</table></td></tr>");
            outHtml.Append("</font></table></body></html>");
            // The report is loaded as XML, which is why every value is escaped.
            Aras.Net.XmlHelper.LoadXml(responseDom, outHtml.ToString());
        }

        /// <summary>
        /// Returns the identity related to a user through the Alias relationship, used wherever a
        /// creator's user id must become an identity.
        /// </summary>
        public string GetAliasRelatedId(string sourceId)
        {
            ItemTypeInfo aliasType = _cacheItemType.GetItemType(CriteriaType.Name, "Alias");
            InnovatorDataSet rsAlias = _getItem.GetItemInfoFromDatabase(aliasType, new[] { "related_id" }, new ItemCriteria(_errorLookup, "source_id", sourceId));
            return rsAlias.GetValue<string>("related_id");
        }

        /// <summary>
        /// Activates only the activities whose IsAuto equals isAutoFlag, so callers can activate
        /// manual and automatic ones in separate passes; a cloned activity is activated through its
        /// clone. A null list does nothing.
        /// </summary>
        public void ActivateActivities(List<WorkflowProcessActivity> activityList, bool isAutoFlag)
        {
            if (activityList == null)
            {
                return;
            }

            foreach (WorkflowProcessActivity newActivity in activityList)
            {
                if (newActivity.IsAuto != isAutoFlag)
                {
                    continue;
                }

                if (newActivity.ClonedAs != null)
                {
                    newActivity.ClonedAs.Activate();
                }
                else
                {
                    newActivity.Activate();
                }
            }
        }

        /// <summary>
        /// Runs after an item is created: if its type has a default workflow, the map is
        /// instantiated for the item, linked through a Workflow relationship with sort_order 128
        /// submitted by SkipItem, and started when wf_is_default is 1. A non-zero fault from
        /// instantiation throws; a fault from SkipItem ends the method quietly without starting.
        /// </summary>
        public void InstantiateWorkflowIfRequired(ItemTypeInfo itemTypeInfo, string itemId)
        {
            string workflowMapId = _cacheWorkflow.GetDefaultWorkflow(itemTypeInfo.Id);
            if (string.IsNullOrEmpty(workflowMapId))
            {
                return;
            }

            XmlDocument resultDom = BaseXml.CreateNewXMLDocument();
            InstantiateWorkflow(workflowMapId, itemTypeInfo.Name, itemId, resultDom);
            if (Soap.HasNonZeroFault(resultDom))
            {
                throw new InnovatorServerException(resultDom);
            }

            XmlElement resultItem = Soap.GetNotNullResponseItem(resultDom, _errorLookup);
            string wf_is_default = resultItem.GetAttribute("wf_is_default");
            string workflowProcessId = resultItem.GetAttribute("id");

            // The relationship is built under a detached copy of the item element, and that
            // element, relationship included, is then copied into tmpDom for SkipItem.
            XmlElement relationshipData = BaseXml.CreateNewXMLDocument("<Item type='" + itemTypeInfo.Name + "' id='" + itemId + "' />").DocumentElement;
            var outDom = BaseXml.CreateNewXMLDocument();
            XmlElement relationshipItem = _itemTypeModule.CreateNewRelationship("Workflow", relationshipData, workflowProcessId, resultDom);
            XmlItem.SetItemProperty(relationshipItem, "source_type", itemTypeInfo.Id);
            XmlItem.SetItemProperty(relationshipItem, "sort_order", "128");

            XmlDocument tmpDom = BaseXml.CreateNewXMLDocument();
            tmpDom.AppendChild(tmpDom.ImportNode(relationshipData, true));
            _skipItem.SkipItem(tmpDom, outDom);

            if (Soap.HasNonZeroFault(outDom))
            {
                return; // we should not fail because of this.
            }

            if (string.Equals(wf_is_default, "1", StringComparison.Ordinal))
            {
                Aras.Net.XmlHelper.LoadXml(resultDom, "<Item type='Workflow Process' id='" + workflowProcessId + "' />");
                StartWorkflow(resultDom, BaseXml.CreateNewXMLDocument());
            }
        }

        /// <summary>
        /// Starts a named workflow on each listed item: StartNamedWorkflow creates and links the
        /// process, and the related_id of the added Workflow relationship gives the process id to
        /// start. A fault throws and ends the loop; items handled before it keep their started
        /// workflows.
        /// </summary>
        public void StartWorkflow(ItemTypeInfo itemTypeInfo, IList<string> idlist, string workflowMapId)
        {
            foreach (string id in idlist)
            {
                XmlDocument resultDom = BaseXml.CreateNewXMLDocument();
                XmlDocument inDom = BaseXml.CreateNewXMLDocument();
                Aras.Net.XmlHelper.LoadXml(inDom, @"<Item type=""" + itemTypeInfo.Name + @""" id=""" + id + @""" WorkflowMapId=""" + workflowMapId + @""" />");
                StartNamedWorkflow(ref inDom, ref resultDom);
                if (Soap.HasAnyFault(resultDom))
                {
                    throw new InnovatorServerException(resultDom);
                }

                string workflowProcessId = XmlItem.GetItemProperty(Soap.GetNotNullResponseItem(resultDom, _errorLookup), @"related_id");
                Aras.Net.XmlHelper.LoadXml(inDom, @"<Item type=""Workflow Process"" id=""" + workflowProcessId + @""" />");
                XmlDocument tmpOutDom = BaseXml.CreateNewXMLDocument();
                StartWorkflow(inDom, tmpOutDom);
                if (Soap.HasAnyFault(tmpOutDom))
                {
                    throw new InnovatorServerException(tmpOutDom);
                }
            }
        }
    }
}
