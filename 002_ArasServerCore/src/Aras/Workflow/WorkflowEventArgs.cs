/*
 * Builds the objects that workflow events carry. WorkflowProcessPath and ActivityAssignment are
 * filled from a dataset row. A path can run its Pre and Post methods, be completed through
 * IWorkflow, or be cloned between two activities. An assignment can be loaded by id and closed
 * with one SQL UPDATE. WorkflowEventArgs and its subclasses carry the activity, the event kind and
 * up to two assignments; each subclass adds its own properties in AddRequiredPropertiesToItem
 * after calling the base. WorkflowEventExtensions maps WorkflowEvent values to EventSpecificData
 * and to the on_* names that the base writes as WorkflowEvent.
 */
using Aras.Server.Core;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Workflow
{
    /// <summary>
    /// Represents a single path a user can vote on.
    /// </summary>
    public class WorkflowProcessPath
    {
        /// <summary>
        /// The three flags pass false as the indexer's second argument and go through ToBoolean.
        /// The string columns are read with GetValue&lt;string&gt;.
        /// </summary>
        internal WorkflowProcessPath(
            IInnovatorDataSet rs)
        {
            this.Id = rs.GetValue<string>("id");
            this.Name = rs.GetValue<string>("name");
            this.SourceId = rs.GetValue<string>("source_id");
            this.RelatedId = rs.GetValue<string>("related_id");
            this.IsDefault = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_default", false]);
            this.IsComplete = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_complete", false]);
            this.IsOverride = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_override", false]);
        }

        /// <summary>
        /// Identifies the path when its methods are looked up, when it is completed and when it
        /// serves as the template for a clone.
        /// </summary>
        internal string Id { get; }

        /// <summary>
        /// Gets name of Workflow Process Path Item.
        /// </summary>
        public string Name { get; }

        internal string SourceId { get; }

        internal string RelatedId { get; }

        internal bool IsDefault { get; }

        internal bool IsComplete { get; }

        internal bool IsOverride { get; }

        /// <summary>
        /// A null input gives an empty list, not null, and only paths with IsDefault set are kept.
        /// For example, three paths with one default give a list of one.
        /// </summary>
        internal static List<WorkflowProcessPath> FilterDefaultPaths(IEnumerable<WorkflowProcessPath> pathList)
        {
            return pathList?.Where(p => p.IsDefault).ToList() ?? new List<WorkflowProcessPath>();
        }

        /// <summary>
        /// Takes the chosen paths out of their activity: each path's Pre methods run, then all the
        /// paths are marked complete, then each path's Post methods run. A method fault stops the
        /// run.
        /// </summary>
        internal static void RunThroughPathList(IInnovatorDatabase db, IWorkflow workflow, IMethodEvaluator methodEvaluator, List<WorkflowProcessPath> pathList, IErrorLookup errorLookup)
        {
            // Every path's Pre methods finish before any path is completed. A fault in a later
            // path therefore leaves the earlier paths' Pre methods run and nothing completed.
            foreach (WorkflowProcessPath path in pathList)
            {
                path.RunPathMethods(db, methodEvaluator, "WORKFLOW_PROCESS_PATH_PRE");
            }

            // The ids go to CompletePaths in one call, in list order. Post methods start only
            // after that call returns.
            workflow.CompletePaths(pathList.Select(p => p.Id).ToArray());
            foreach (WorkflowProcessPath path in pathList)
            {
                path.RunPathMethods(db, methodEvaluator, "WORKFLOW_PROCESS_PATH_POST");
            }
        }

        /// <summary>
        /// Adds a copy of this path, with its Pre and Post methods, from sourceId to relatedId, not
        /// complete, and returns the new path's id.
        /// </summary>
        internal string Clone(IErrorLookup errorLookup, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IGuidModule guid, IWorkflow workflow, IAddItem addItem, IGetItem getItem, string sourceId, string relatedId)
        {
            XmlDocument inDom = CreateClone(cacheItemType, cacheProperties, guid, workflow, getItem, sourceId, relatedId);
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            // The id returned is read from the request document that CreateClone built, not from
            // the response. It is therefore the id generated for the new item.
            addItem.AddItem(inDom, outDom);
            return GetClonedPathId(inDom, outDom);
        }

        /// <summary>
        /// Clone for a path leaving a closed activity that stays closed: the copy is added without
        /// permission checks.
        /// </summary>
        internal string CloneWithPermissionsFaked(IDatabase db, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IErrorLookup errorLookup, IGuidModule guid, IWorkflow workflow, IAddItem addItem, IGetItem getItem, string sourceId, string relatedId)
        {
            XmlDocument inDom = CreateClone(cacheItemType, cacheProperties, guid, workflow, getItem, sourceId, relatedId);
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            // This is the only difference from Clone: the add is told to ignore permissions.
            addItem.AddItem(inDom, new AddItemInternal.AddItemImplementationAdditionalInfo { IgnorePermissions = true }, outDom);
            return GetClonedPathId(inDom, outDom);
        }

        /// <summary>
        /// Loads this path's stored properties by Id and creates a new Workflow Process Path item
        /// whose id comes from the guid module. The non-system values are copied in, then
        /// source_id, related_id and is_complete are set. Last, the Pre and Post relationships are
        /// copied with this path as the template, so the copy starts incomplete between the new
        /// activities and with the same methods.
        /// </summary>
        private XmlDocument CreateClone(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IGuidModule guid, IWorkflow workflow, IGetItem getItem, string sourceId, string relatedId)
        {
            ItemTypeInfo pathType = cacheItemType.GetItemType(CriteriaType.Name, "Workflow Process Path");
            PropertiesList properties = pathType.GetProperties(cacheProperties);
            // Only properties flagged CanBeSelectedFromDatabase are read, so other properties
            // never reach the copy.
            InnovatorDataSet rs = getItem.GetItemInfoFromDatabaseById(pathType, properties.Where(p => p.CanBeSelectedFromDatabase).Select(p => p.Name).ToList(), Id);
            XmlDocument inDom = BaseXml.CreateNewXMLDocument();
            XmlElement clone = XmlItem.CreateNewItem(inDom, pathType, properties, guid);
            workflow.FillNodeWithNonSystemProps(rs, pathType, clone);
            // These three are set after FillNodeWithNonSystemProps so that they override any
            // values copied from the source row.
            XmlItem.SetItemProperty(clone, "source_id", sourceId);
            XmlItem.SetItemProperty(clone, "related_id", relatedId);
            XmlItem.SetItemProperty(clone, "is_complete", "0");
            foreach (string relationshipName in new[] { "Workflow Process Path Pre", "Workflow Process Path Post" })
            {
                // Id here is the original path's id, so relationships are read from the source
                // path and attached to the clone element.
                workflow.CopyRelationshipsFromTemplate(clone, Id, cacheItemType.GetItemType(CriteriaType.Name, relationshipName), relationshipName, string.Empty);
            }

            return inDom;
        }

        private static string GetClonedPathId(XmlDocument inDom, XmlDocument outDom)
        {
            // Any fault in the add response, whatever its code, throws with the response document.
            // No id is returned in that case.
            if (Soap.HasAnyFault(outDom))
            {
                throw new InnovatorServerException(outDom);
            }

            return inDom.DocumentElement.GetAttribute("id");
        }

        /// <summary>
        /// Runs the methods related to this path through the given Pre or Post table, in sort
        /// order; each gets the path as an Item.
        /// </summary>
        private void RunPathMethods(IInnovatorDatabase db, IMethodEvaluator methodEvaluator, string tableName)
        {
            // The table name comes from db.GetTableName and the id is passed as a parameter. Rows
            // come back in sort_order, which sets the order the methods run in.
            string query = "SELECT [related_id] FROM " + db.GetTableName(tableName) + " WHERE [source_id] = @id ORDER BY [sort_order] ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id }
            };
            IInnovatorDataSet rs = db.ExecuteSelectCommand(query, parameters);
            while (!rs.Eof)
            {
                // Each method gets a new request holding only the item type and this path's id.
                // Changes one method makes to its request are not seen by the next.
                XmlDocument inDom = BaseXml.CreateNewXMLDocument("<Item type='Workflow Process Path' />");
                inDom.DocumentElement.SetAttribute("id", Id);
                XmlDocument outDom = BaseXml.CreateNewXMLDocument();
                methodEvaluator.ExecuteMethodById(rs.GetValue<string>("related_id"), inDom, outDom);
                // This check throws only for a non-zero fault, unlike the any-fault check after
                // cloning. The first such fault stops the loop, and methods that already ran are
                // not undone here.
                if (Soap.HasNonZeroFault(outDom))
                {
                    throw new InnovatorServerException(outDom);
                }

                rs.MoveNext();
            }
        }
    }

    /// <summary>
    /// Represents an ActivityAssignment responsible for workflow process routing.
    /// </summary>
    public class ActivityAssignment
    {
        /// <summary>
        /// Represents the id of the activity assignment.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Represents the path of the activity assignment.
        /// </summary>
        public string Path { get; }

        internal string RelatedId { get; }

        internal string LockedById { get; }

        /// <summary>
        /// Holds the closed_on value as text, or null when the row's value is null.
        /// </summary>
        internal string ClosedOn { get; }

        internal bool IsRequired { get; }

        internal bool IsDisabled { get; }

        /// <summary>
        /// Kept as text from ToString, or null when the row's value is null; it is not parsed into
        /// a number here.
        /// </summary>
        internal string VotingWeight { get; }

        /// <summary>
        /// Lists the eight columns that the row constructor reads. Each get builds a new array, so
        /// a caller that changes it does not affect later calls.
        /// </summary>
        internal static string[] PropertiesToSelect
        {
            get
            {
                return ["id", "locked_by_id", "closed_on", "is_disabled", "is_required", "related_id", "path", "voting_weight"];
            }
        }

        /// <summary>
        /// Maps one dataset row onto the full constructor. Missing flags fall to false through
        /// ToBoolean, and nullable columns become null strings.
        /// </summary>
        internal ActivityAssignment(
            IInnovatorDataSet rs) : this(
                id: rs.GetValue<string>("id"),
                path: rs.GetValue<string>("path"),
                relatedId: rs.GetValue<string>("related_id"),
                lockedById: rs.GetValue<string>("locked_by_id"),
                votingWeight: rs["voting_weight", null]?.ToString(),
                closedOn: rs["closed_on", null]?.ToString(),
                isRequired: Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_required", false]),
                isDisabled: Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["is_disabled", false]))
        {
        }

        internal static ActivityAssignment GetInstance(IInnovatorDataSet rs)
        {
            return new ActivityAssignment(rs);
        }

        /// <summary>
        /// Loads the assignment by id; an id that no assignment has throws ItemNotFoundException.
        /// </summary>
        internal static ActivityAssignment GetInstance(ICacheItemType cacheItemType, IGetItem getItem, string id)
        {
            ItemTypeInfo assignmentType = cacheItemType.GetItemType(CriteriaType.Name, "Activity Assignment");
            // Reads only the PropertiesToSelect columns for the given id and builds the assignment
            // from that row.
            return new ActivityAssignment(getItem.GetItemInfoFromDatabaseById(assignmentType, PropertiesToSelect, id));
        }

        /// <summary>
        /// Records the vote: closed now by the current user, with the chosen path and comments;
        /// disable also takes the assignment out of the vote count, as for a delegated, refused or
        /// escalated one. An assignment closed before is left as it is.
        /// </summary>
        internal void Close(IInnovatorDatabase db, IVariables variables, ILogonUserInfo logonUserInfo, string path, string comments, bool disable)
        {
            // The is_disabled assignment is added to SET only when disable is true. For example,
            // disable = false updates closed_on, closed_by, path and comments only. The
            // @is_disabled parameter is supplied in both cases. The closed_on IS NULL filter makes
            // a second close change nothing.
            string query = "UPDATE " + db.GetTableName("ACTIVITY_ASSIGNMENT") +
                           " SET [closed_on] = @utcNow, [closed_by] = @closed_by, [path] = @path, [comments] = @comments" + (disable ? ", [is_disabled] = @is_disabled" : string.Empty) +
                           " WHERE [id] = @id AND [closed_on] IS NULL ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, Id },
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow },
                { "@closed_by", InnovatorDataType.item_, logonUserInfo.ArasUserId },
                { "@path", InnovatorDataType.string_, path },
                { "@comments", InnovatorDataType.string_, comments },
                { "@is_disabled", InnovatorDataType.boolean_, "1" }
            };
            db.ExecuteSQL(query, parameters);
        }

        /// <summary>
        /// Stores the values as given; no argument is checked or converted.
        /// </summary>
        internal ActivityAssignment(
            string id,
            string path,
            string relatedId,
            string lockedById,
            string votingWeight,
            string closedOn,
            bool isRequired,
            bool isDisabled)
        {
            Id = id;
            Path = path;
            RelatedId = relatedId;
            LockedById = lockedById;
            ClosedOn = closedOn;
            IsRequired = isRequired;
            IsDisabled = isDisabled;
            VotingWeight = votingWeight;
        }
    }

    /// <summary>
    /// Represents general workflow event identification and parameters.
    /// </summary>
    public class WorkflowEventArgs
    {
        /// <summary>
        /// Used by events that carry no assignment; the assignments and DelegateTo are left null.
        /// </summary>
        internal WorkflowEventArgs(
            IWorkflowProcessActivity activity,
            WorkflowEvent eventType) : this(activity, eventType, null, null, null)
        {
        }

        internal WorkflowEventArgs(
            IWorkflowProcessActivity activity,
            WorkflowEvent eventType,
            ActivityAssignment activityAssignment,
            ActivityAssignment toActivityAssignment,
            string delegateTo)
        {
            Activity = activity;
            EventType = eventType;
            CurrentAssignment = activityAssignment;
            NewAssignment = toActivityAssignment;
            DelegateTo = delegateTo;
        }

        /// <summary>
        /// Writes the event's on_* name as the WorkflowEvent property. Each override calls this
        /// first and then adds its own assignment ids.
        /// </summary>
        internal virtual void AddRequiredPropertiesToItem(XmlElement item)
        {
            XmlItem.SetItemProperty(item, "WorkflowEvent", EventName);
        }

        internal IWorkflowProcessActivity Activity { get; }

        internal string DelegateTo { get; }

        /// <summary>
        /// Internal and virtual. Subclasses whose event has an assignment hide it with a public new
        /// property that returns this value, so only those event types expose it publicly.
        /// </summary>
        internal virtual ActivityAssignment CurrentAssignment { get; }

        internal virtual ActivityAssignment NewAssignment { get; }

        /// <summary>
        /// Null for any WorkflowEvent value outside the nine mapped ones, and that null is what
        /// AddRequiredPropertiesToItem then writes.
        /// </summary>
        internal string EventName { get => this.EventType.WorkflowEventToString(); }

        internal WorkflowEvent EventType { get; }
    }

    /// <summary>
    /// Represents an on_activate event
    /// </summary>
    public class OnActivateEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Carries only the activity; no assignment ids are added to the item.
        /// </summary>
        internal OnActivateEventArgs(IWorkflowProcessActivity activity)
            : base(activity, WorkflowEvent.OnActivate)
        {
        }
    }

    /// <summary>
    /// Represents an on_assign event
    /// </summary>
    public class OnAssignEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Like on_activate, carries only the activity and adds nothing beyond the event name.
        /// </summary>
        internal OnAssignEventArgs(IWorkflowProcessActivity activity)
            : base(activity, WorkflowEvent.OnAssign)
        {
        }
    }

    /// <summary>
    /// Represents an on_close event
    /// </summary>
    public class OnCloseEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Passes the closing assignment as the current assignment; no new assignment or delegate
        /// target is set.
        /// </summary>
        internal OnCloseEventArgs(IWorkflowProcessActivity activity, ActivityAssignment assignment) : base(activity, WorkflowEvent.OnClose, assignment, null, null)
        {
        }

        internal override void AddRequiredPropertiesToItem(XmlElement item)
        {
            base.AddRequiredPropertiesToItem(item);
            // AssignmentId is written only when an assignment was given, so an on_close without
            // one still writes the event name.
            if (this.CurrentAssignment != null)
            {
                XmlItem.SetItemProperty(item, "AssignmentId", this.CurrentAssignment.Id);
            }
        }

        /// <summary>
        /// Gets current assignment.
        /// </summary>
        public new ActivityAssignment CurrentAssignment
        {
            get { return base.CurrentAssignment; }
        }
    }

    /// <summary>
    /// Represents an on_delegate event
    /// </summary>
    public class OnDelegateEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Fixes the event type to OnDelegate. The second constructor lets the escalate and refuse
        /// events reuse this class with their own type.
        /// </summary>
        internal OnDelegateEventArgs(IWorkflowProcessActivity activity, ActivityAssignment assignment, ActivityAssignment toAssignment, string delegateTo)
            : this(activity, WorkflowEvent.OnDelegate, assignment, toAssignment, delegateTo)
        {
        }

        internal OnDelegateEventArgs(IWorkflowProcessActivity activity, WorkflowEvent eventType, ActivityAssignment activityAssignment, ActivityAssignment toActivityAssignment, string delegateTo)
            : base(activity, eventType, activityAssignment, toActivityAssignment, delegateTo)
        {
        }

        internal override void AddRequiredPropertiesToItem(XmlElement item)
        {
            base.AddRequiredPropertiesToItem(item);
            if (this.CurrentAssignment != null)
            {
                XmlItem.SetItemProperty(item, "AssignmentId", this.CurrentAssignment.Id);
            }
            // Written without a null check, so every delegate, escalate and refuse event must be
            // built with a new assignment.
            XmlItem.SetItemProperty(item, "ToAssignmentId", this.NewAssignment.Id);
        }

        /// <summary>
        /// Gets current assignment.
        /// </summary>
        public new ActivityAssignment CurrentAssignment
        {
            get { return base.CurrentAssignment; }
        }

        /// <summary>
        /// Gets new assignment assigned during delegation.
        /// </summary>
        public new ActivityAssignment NewAssignment
        {
            get { return base.NewAssignment; }
        }
    }

    /// <summary>
    /// Represents an on_due event
    /// </summary>
    public class OnDueEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Takes one assignment and no new assignment or delegate target.
        /// </summary>
        internal OnDueEventArgs(IWorkflowProcessActivity activity, ActivityAssignment assignment) : base(activity, WorkflowEvent.OnDue, assignment, null, null)
        {
        }

        internal override void AddRequiredPropertiesToItem(XmlElement item)
        {
            base.AddRequiredPropertiesToItem(item);
            // Written without a null check, so an on_due event needs an assignment.
            XmlItem.SetItemProperty(item, "AssignmentId", this.CurrentAssignment.Id);

        }

        /// <summary>
        /// Gets current assignment.
        /// </summary>
        public new ActivityAssignment CurrentAssignment => base.CurrentAssignment;
    }

    /// <summary>
    /// Represents an on_escalate event
    /// </summary>
    public class OnEscalateEventArgs : OnDelegateEventArgs
    {
        /// <summary>
        /// DelegateTo is null. The item gets AssignmentId and ToAssignmentId through the inherited
        /// override.
        /// </summary>
        internal OnEscalateEventArgs(IWorkflowProcessActivity activity, ActivityAssignment currentAssignment, ActivityAssignment newAssignment) : base(activity, WorkflowEvent.OnEscalate, currentAssignment, newAssignment, null)
        {
        }
    }

    /// <summary>
    /// Represents an on_refuse event
    /// </summary>
    public class OnRefuseEventArgs : OnDelegateEventArgs
    {
        /// <summary>
        /// Same shape as on_escalate: DelegateTo is null, and the inherited override writes both
        /// assignment ids.
        /// </summary>
        internal OnRefuseEventArgs(IWorkflowProcessActivity activity, ActivityAssignment currentAssignment, ActivityAssignment newAssignment) : base(activity, WorkflowEvent.OnRefuse, currentAssignment, newAssignment, null)
        {
        }
    }

    /// <summary>
    /// Represents an on_remind event
    /// </summary>
    public class OnRemindEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// Takes one assignment and no new assignment or delegate target.
        /// </summary>
        internal OnRemindEventArgs(IWorkflowProcessActivity activity, ActivityAssignment assignment) : base(activity, WorkflowEvent.OnRemind, assignment, null, null)
        {
        }

        internal override void AddRequiredPropertiesToItem(XmlElement item)
        {
            base.AddRequiredPropertiesToItem(item);
            // As with on_due, there is no null check here, so an assignment must be supplied.
            XmlItem.SetItemProperty(item, "AssignmentId", this.CurrentAssignment.Id);
        }

        /// <summary>
        /// Gets current assignment.
        /// </summary>
        public new ActivityAssignment CurrentAssignment => base.CurrentAssignment;
    }

    /// <summary>
    /// Both methods map the same nine WorkflowEvent values. Any other value gets
    /// EventSpecificData.None from the first method and null from the second.
    /// </summary>
    internal static class WorkflowEventExtensions
    {
        internal static EventSpecificData ToEventSpecificData(this WorkflowEvent eventType)
        {
            return eventType switch
            {
                WorkflowEvent.OnActivate => EventSpecificData.OnActivate,
                WorkflowEvent.OnAssign => EventSpecificData.OnAssign,
                WorkflowEvent.OnClose => EventSpecificData.OnClose,
                WorkflowEvent.OnDelegate => EventSpecificData.OnDelegate,
                WorkflowEvent.OnDue => EventSpecificData.OnDue,
                WorkflowEvent.OnEscalate => EventSpecificData.OnEscalate,
                WorkflowEvent.OnRefuse => EventSpecificData.OnRefuse,
                WorkflowEvent.OnRemind => EventSpecificData.OnRemind,
                WorkflowEvent.OnVote => EventSpecificData.OnVote,
                _ => EventSpecificData.None,
            };
        }

        internal static string WorkflowEventToString(this WorkflowEvent eventType)
        {
            return eventType switch
            {
                WorkflowEvent.OnActivate => "on_activate",
                WorkflowEvent.OnAssign => "on_assign",
                WorkflowEvent.OnClose => "on_close",
                WorkflowEvent.OnDelegate => "on_delegate",
                WorkflowEvent.OnDue => "on_due",
                WorkflowEvent.OnEscalate => "on_escalate",
                WorkflowEvent.OnRefuse => "on_refuse",
                WorkflowEvent.OnRemind => "on_remind",
                WorkflowEvent.OnVote => "on_vote",
                _ => null,
            };
        }
    }
}
