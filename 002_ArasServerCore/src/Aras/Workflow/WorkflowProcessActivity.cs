using System;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Workflow
{
    /// <summary>
    /// An activity of a running workflow process, loaded from its Activity row: its state and
    /// flags, its outgoing paths, and the steps that activate, close, delegate, refuse, escalate
    /// and clone it.
    /// </summary>
    internal class WorkflowProcessActivity : IWorkflowProcessActivity
    {
        private static readonly string[] PropertiesToSelect =
            { "id", "name", "state", "is_auto", "is_start", "is_end", "subflow", "escalate_to", "managed_by_id", "wait_for_all_votes", "cloned_as" };

        /// <summary>
        /// Relationships a clone takes over from the activity; assignments are added apart so
        /// their task and variable value rows point at the clone's own tasks and variables.
        /// </summary>
        private static readonly string[] RelationshipsToClone =
            { "Activity Method", "Activity Task", "Activity Variable", "Activity EMail", "Activity Transition" };

        private readonly IDatabase _db;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IInnovatorContext _contextII;
        private readonly IErrorLookup _errorLookup;
        private readonly IGuidModule _guid;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IVariables _variables;
        private readonly IWorkflow _workflow;
        private readonly IGetItem _getItem;
        private readonly IAddItem _addItem;
        private readonly ILifecycle _lifecycle;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IEditItemModule _editItem;
        private readonly ISecurityPermissions _secPermissions;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        private readonly string _clonedAsId;

        /// <summary>
        /// Loads the activity row; an id that no activity has throws ItemNotFoundException.
        /// </summary>
        internal WorkflowProcessActivity(
            IDatabase db,
            ICacheIdentity cacheIdentity,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorContext contextII,
            IErrorLookup errorLookup,
            IGuidModule guid,
            IItemTypeModule itemTypeModule,
            ILogonUserInfo logonUserInfo,
            IVariables variables,
            IWorkflow workflow,
            IGetItem getItem,
            IAddItem addItem,
            ILifecycle lifecycle,
            IMethodEvaluator methodEvaluator,
            IEditItemModule editItem,
            string id,
            ISecurityPermissions secPermissions,
            ISoapActionNameTransformer soapActionNameTransformer)
        {
            _db = db;
            _cacheIdentity = cacheIdentity;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _contextII = contextII;
            _errorLookup = errorLookup;
            _guid = guid;
            _itemTypeModule = itemTypeModule;
            _logonUserInfo = logonUserInfo;
            _variables = variables;
            _workflow = workflow;
            _getItem = getItem;
            _addItem = addItem;
            _lifecycle = lifecycle;
            _methodEvaluator = methodEvaluator;
            _editItem = editItem;
            _secPermissions = secPermissions;
            _soapActionNameTransformer = soapActionNameTransformer;

            IInnovatorDataSet rs = getItem.GetItemInfoFromDatabaseById(cacheItemType.GetItemType(CriteriaType.Name, "Activity"), PropertiesToSelect, id);
            Id = rs.GetValue<string>("id");
            Name = rs.GetValue<string>("name");
            State = rs.GetValue<string>("state");
            Subflow = rs.GetValue<string>("subflow");
            EscalateTo = rs.GetValue<string>("escalate_to");
            ManagedById = rs.GetValue<string>("managed_by_id");
            IsAuto = Conversions.ToBoolean(rs["is_auto", false]);
            IsStart = Conversions.ToBoolean(rs["is_start", false]);
            IsEnd = Conversions.ToBoolean(rs["is_end", false]);
            WaitForAllVotes = Conversions.ToBoolean(rs["wait_for_all_votes", false]);
            _clonedAsId = rs.GetValue<string>("cloned_as");
        }

        public string Id { get; }

        internal string Name { get; }

        /// <summary>
        /// The lifecycle state as loaded; Promote keeps it in step.
        /// </summary>
        internal string State { get; private set; }

        /// <summary>
        /// Id of the Workflow Map run as a child process when the activity is activated.
        /// </summary>
        internal string Subflow { get; }

        internal string EscalateTo { get; }

        internal string ManagedById { get; }

        internal bool IsAuto { get; }

        internal bool IsStart { get; }

        internal bool IsEnd { get; }

        /// <summary>
        /// A vote completes the activity only when every assignment has voted.
        /// </summary>
        internal bool WaitForAllVotes { get; }

        internal bool IsActive => string.Equals(State, "Active", StringComparison.Ordinal);

        internal bool IsClosed => string.Equals(State, "Closed", StringComparison.Ordinal);

        /// <summary>
        /// The copy that replaces this activity when a closed step is run again; set by the
        /// restoration of WorkflowProcessValidation.
        /// </summary>
        internal WorkflowProcessActivity ClonedAs { get; set; }

        /// <summary>
        /// Stamps active_date for "Active" and closed_date for any other state, then promotes the
        /// activity through its lifecycle.
        /// </summary>
        internal static void Promote(IInnovatorDatabase innovatorDatabase, ILifecycle lifeCycle, string id, string toState)
        {
            string dateColumn = string.Equals(toState, "Active", StringComparison.Ordinal) ? "[active_date]" : "[closed_date]";
            string query = "UPDATE " + innovatorDatabase.GetTableName("ACTIVITY") + " SET " + dateColumn + " = @utcNow WHERE [id] = @id ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, id },
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
            };
            innovatorDatabase.ExecuteSQL(query, parameters);
            lifeCycle.PromoteItem("Activity", id, toState, null);
        }

        internal void Promote(string toState)
        {
            Promote(_db.InnDatabase, _lifecycle, Id, toState);
            State = toState;
        }

        /// <summary>
        /// Runs on_activate, then: an end activity becomes Active and closes its process; a
        /// subflow starts its child process, whose close then completes it; an automatic one is
        /// voted through its default paths; any other gets its assignments, runs on_assign and
        /// becomes Active. The parent process must be Active and unlocked.
        /// </summary>
        internal void Activate()
        {
            WorkflowProcess process = WorkflowProcess.CreateByActivityId(_db.InnDatabase, _errorLookup, Id);
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnActivateEventArgs(this), false);

            if (IsEnd)
            {
                Promote("Active");
                process.CloseOrCancelWorkflowProcess(_contextII, _db, _errorLookup, _workflow, _lifecycle, _soapActionNameTransformer, "Closed");
                return;
            }

            if (!string.IsNullOrEmpty(Subflow))
            {
                InnovatorDatabase db = _db.InnDatabase;
                string query = "SELECT [source_id], [source_type] FROM " + db.GetTableName("WORKFLOW") + " WHERE [related_id] = @id ";
                var parameters = new InnovatorDBCommandParameterCollection
                {
                    { "@id", InnovatorDataType.item_, process.Id }
                };
                IInnovatorDataSet sourceRs = db.ExecuteSelectCommand(query, parameters);
                string sourceTypeId = sourceRs.GetValue<string>("source_type");
                string sourceTypeName = _cacheItemType.GetItemType(CriteriaType.Id, sourceTypeId).Name;
                _workflow.ActivateActivity_HandleSubflow(this, process, sourceTypeName, sourceRs.GetValue<string>("source_id"), sourceTypeId);
                return;
            }

            if (IsAuto)
            {
                _workflow.ActivateActivity_HandleIsAutoActivity(this);
                return;
            }

            _workflow.CreateAssignments(process, GetEnabledAssignments(), this);
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnAssignEventArgs(this), false);
            Promote("Active");
        }

        /// <summary>
        /// Runs on_close for the assignment that decided the vote (none for automatic activities)
        /// and promotes the activity to Closed.
        /// </summary>
        internal void Close(ActivityAssignment currentAssignment, WorkflowProcess process)
        {
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnCloseEventArgs(this, currentAssignment), false);
            Promote("Closed");
        }

        /// <summary>
        /// Paths leaving this activity whose target has not been replaced by a clone, by name.
        /// </summary>
        internal WorkflowProcessPath[] GetOutgoingPaths()
        {
            InnovatorDatabase db = _db.InnDatabase;
            string query = "SELECT wpp.[id], wpp.[name], wpp.[source_id], wpp.[related_id], wpp.[is_default], wpp.[is_complete], wpp.[is_override] " +
                           "FROM " + db.GetTableName("WORKFLOW_PROCESS_PATH") + " wpp " +
                           "INNER JOIN " + db.GetTableName("ACTIVITY") + " act ON act.[id] = wpp.[related_id] " +
                           "WHERE wpp.[source_id] = @id AND act.[cloned_as] IS NULL " +
                           "ORDER BY wpp.[name] ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id }
            };
            IInnovatorDataSet rs = db.ExecuteSelectCommand(query, parameters);
            var paths = new WorkflowProcessPath[rs.RowsNumber];
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = new WorkflowProcessPath(rs);
                rs.MoveNext();
            }

            return paths;
        }

        /// <summary>
        /// Runs the activity's methods registered for the event, in sort order. Each method gets
        /// the activity as an Item carrying the event's properties; a fault stops the run.
        /// </summary>
        public void ExecuteActivityMethods(WorkflowEventArgs workflowEventArgs)
        {
            InnovatorDatabase db = _db.InnDatabase;
            string query = "SELECT [related_id] FROM " + db.GetTableName("ACTIVITY_METHOD") +
                           " WHERE [source_id] = @id AND [event] = @event ORDER BY [sort_order] ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id },
                { "@event", InnovatorDataType.string_, workflowEventArgs.EventName }
            };
            IInnovatorDataSet rs = db.ExecuteSelectCommand(query, parameters);
            while (!rs.Eof)
            {
                XmlDocument inDom = BaseXml.CreateNewXMLDocument("<Item type='Activity' />");
                inDom.DocumentElement.SetAttribute("id", Id);
                workflowEventArgs.AddRequiredPropertiesToItem(inDom.DocumentElement);
                XmlDocument outDom = BaseXml.CreateNewXMLDocument();
                _methodEvaluator.ExecuteMethodById(rs.GetValue<string>("related_id"), inDom, outDom, workflowEventArgs.EventType.ToEventSpecificData(), workflowEventArgs);
                if (Soap.HasNonZeroFault(outDom))
                {
                    throw new InnovatorServerException(outDom);
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Closes the assignment with the Delegate vote and gives a new one, with the same weight
        /// and required flag, to delegateToId.
        /// </summary>
        internal void DelegateActivity(WorkflowProcess process, ActivityAssignment assignment, string delegationType, string userId, string delegateToId, string comments)
        {
            assignment.Close(_db.InnDatabase, _variables, _logonUserInfo, delegationType, comments, true);
            ActivityAssignment newAssignment = _workflow.AddActivityAssignment(Id, delegateToId, null, assignment.VotingWeight, assignment.IsRequired, null);
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnDelegateEventArgs(this, assignment, newAssignment, delegateToId), false);
        }

        /// <summary>
        /// Closes the assignment with the Refuse vote and hands the task to the escalation target.
        /// </summary>
        internal void RefuseActivity(WorkflowProcess process, ActivityAssignment assignment, string delegationType, string comments)
        {
            assignment.Close(_db.InnDatabase, _variables, _logonUserInfo, delegationType, comments, true);
            ActivityAssignment newAssignment = _workflow.AddActivityAssignment(Id, GetEscalationTarget(process), null, assignment.VotingWeight, assignment.IsRequired, null);
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnRefuseEventArgs(this, assignment, newAssignment), false);
        }

        /// <summary>
        /// Escalation asked by a vote, or taken when no path won: the assignment (none for an
        /// automatic activity) is closed and the escalation target gets a new one.
        /// </summary>
        internal void EscalateActivity(WorkflowProcess process, ActivityAssignment assignment, string delegationType, string comments)
        {
            assignment?.Close(_db.InnDatabase, _variables, _logonUserInfo, delegationType, comments, true);
            EscalateActivity(process, assignment, false, GetEscalationTarget(process), assignment != null && assignment.IsRequired, assignment?.VotingWeight);
        }

        /// <summary>
        /// Gives escalateTo a new assignment and runs on_escalate. ignoreActivityState lets it run
        /// before the activity is Active, as when an activity without assignees is activated.
        /// </summary>
        internal void EscalateActivity(WorkflowProcess process, ActivityAssignment currentAssignment, bool ignoreActivityState, string escalateTo, bool isRequired, string votingWeight)
        {
            ActivityAssignment newAssignment = _workflow.AddActivityAssignment(Id, escalateTo, null, votingWeight, isRequired, null);
            _workflow.ExecuteActivityMethodsPromotionsAndSendEmail(process, new OnEscalateEventArgs(this, currentAssignment, newAssignment), ignoreActivityState);
        }

        /// <summary>
        /// Copies the activity, with its methods, tasks, variables, e-mails, transitions and open
        /// assignments, into the process as a new Pending activity and marks this one cloned_as
        /// the copy. An activity cloned before throws ActivityIsClonedAlreadyException.
        /// </summary>
        internal WorkflowProcessActivity Clone(string processId)
        {
            if (!string.IsNullOrEmpty(_clonedAsId))
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(ActivityIsClonedAlreadyException));
            }

            InnovatorDatabase db = _db.InnDatabase;
            ItemTypeInfo activityType = _cacheItemType.GetItemType(CriteriaType.Name, "Activity");
            string query = "SELECT " + activityType.GetPropertyNamesForSelectAll(_cacheProperties) + " FROM " + db.GetTableName("ACTIVITY") + " WHERE [id] = @id ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id }
            };
            InnovatorDataSet activityRs = db.ExecuteSelectCommand(query, parameters);

            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            XmlDocument rDom = BaseXml.CreateNewXMLDocument("<Item />");
            XmlElement relationshipData = _itemTypeModule.CreateNewRelationship("Workflow Process Activity", rDom.DocumentElement, null, responseDom);
            XmlItem.SetItemProperty(relationshipData, "source_id", processId);
            rDom.ReplaceChild(relationshipData, rDom.DocumentElement);
            var clone = (XmlElement)relationshipData.SelectSingleNode("related_id/Item");
            _workflow.FillNodeWithNonSystemProps(activityRs, activityType, clone);
            // The copy starts afresh: no dates or escalation of the run it replaces.
            foreach (string runProperty in new[] { "active_date", "closed_date", "is_escalated" })
            {
                XmlNode node = clone.SelectSingleNode(runProperty);
                node?.ParentNode.RemoveChild(node);
            }

            foreach (string relationshipName in RelationshipsToClone)
            {
                _workflow.CopyRelationshipsFromTemplate(clone, Id, _cacheItemType.GetItemType(CriteriaType.Name, relationshipName), relationshipName, string.Empty);
            }

            _addItem.AddItem(rDom, responseDom);
            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }

            string cloneId = clone.GetAttribute("id");
            query = "SELECT [related_id], [escalate_to], [voting_weight], [is_required] FROM " + _workflow.TableActivityAssignment +
                    " WHERE [source_id] = @id AND [is_disabled] = @is_disabled ORDER BY [sort_order] ";
            parameters.Add("@is_disabled", InnovatorDataType.boolean_, "0");
            IInnovatorDataSet assignmentsRs = db.ExecuteSelectCommand(query, parameters);
            while (!assignmentsRs.Eof)
            {
                _workflow.AddActivityAssignment(cloneId, assignmentsRs.GetValue<string>("related_id"), assignmentsRs.GetValue<string>("escalate_to"), assignmentsRs["voting_weight", null]?.ToString(), Conversions.ToBoolean(assignmentsRs["is_required", false]), null);
                assignmentsRs.MoveNext();
            }

            query = "UPDATE " + db.GetTableName("ACTIVITY") + " SET [cloned_as] = @cloned_as WHERE [id] = @id ";
            parameters.Clear();
            parameters.Add("@id", InnovatorDataType.item_, Id);
            parameters.Add("@cloned_as", InnovatorDataType.item_, cloneId);
            db.ExecuteSQL(query, parameters);

            return new WorkflowProcessActivity(_db, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII, _errorLookup, _guid, _itemTypeModule, _logonUserInfo, _variables, _workflow, _getItem, _addItem, _lifecycle, _methodEvaluator, _editItem, cloneId, _secPermissions, _soapActionNameTransformer);
        }

        /// <summary>
        /// Assignments that take part in the activation; template rows already split into member
        /// assignments, and escalated ones, are disabled and left out.
        /// </summary>
        private InnovatorDataSet GetEnabledAssignments()
        {
            string query = "SELECT [id], [related_id], [voting_weight], [escalate_to], [for_all_members] FROM " + _workflow.TableActivityAssignment +
                           " WHERE [source_id] = @id AND [is_disabled] = @is_disabled ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id },
                { "@is_disabled", InnovatorDataType.boolean_, "0" }
            };
            return _db.InnDatabase.ExecuteSelectCommand(query, parameters);
        }

        /// <summary>
        /// First one found: the activity's escalate_to, its manager, the process owner, then the
        /// process creator's alias.
        /// </summary>
        private string GetEscalationTarget(WorkflowProcess process)
        {
            if (!string.IsNullOrEmpty(EscalateTo))
            {
                return EscalateTo;
            }

            if (!string.IsNullOrEmpty(ManagedById))
            {
                return ManagedById;
            }

            return !string.IsNullOrEmpty(process.ProcessOwner) ? process.ProcessOwner : _workflow.GetAliasRelatedId(process.CreatedById);
        }
    }
}
