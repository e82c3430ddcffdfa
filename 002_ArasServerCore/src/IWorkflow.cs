/*
 * Declares the workflow contract: starting, instantiating, activating, evaluating, reassigning,
 * cancelling and closing workflows and their activities. Most entry points read an input
 * XmlDocument and write a response XmlDocument. Lower-level helpers work on WorkflowProcess and
 * WorkflowProcessActivity objects and InnovatorDataSet rows. Several operations have overloads
 * that differ only in ref parameters or in taking typed ids.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.Workflow;
using Aras.IOM;

namespace Aras.Server.Core
{
    internal interface IWorkflow
    {
        /// <summary>
        /// Returns the name of the activity assignment table as a string.
        /// </summary>
        string TableActivityAssignment { get; }

        /// <summary>
        /// One isAutoFlag value applies to every activity in the list.
        /// </summary>
        void ActivateActivities(List<WorkflowProcessActivity> activityList, bool isAutoFlag);

        void ActivateActivity_HandleIsAutoActivity(Aras.Workflow.WorkflowProcessActivity activity);

        void CompletePaths(string[] pathIds);
        void ActivateActivity(XmlDocument itemDom);
        void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom);
        void CancelWorkflow(XmlDocument itemDom, XmlDocument responseDom);
        void CloseWorkflow(XmlDocument inDom, XmlDocument responseDom);
        void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom);
        void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom);

        void ActivateActivity_HandleSubflow(WorkflowProcessActivity activity, WorkflowProcess workflowProcessInfo, string sourceItName, string sourceItemId, string sourceItid);

        void CopyRelationshipsFromTemplate(XmlElement sourceItem, string templateId,
            ItemTypeInfo templateRelationship, string relationshipName, string itemPropertyMode);

        void CreateAssignments(WorkflowProcess workflowProcess, InnovatorDataSet rs,
            WorkflowProcessActivity activityThatWeWantToActivate);

        void FillNodeWithNonSystemProps(InnovatorDataSet rs, ItemTypeInfo itemType, XmlElement node);

        void StartWorkflow(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// With ref parameters an implementation may replace the request or response document
        /// objects, not only edit them, so callers should read their variables again after the
        /// call.
        /// </summary>
        void StartDefaultWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);
        void StartNamedWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        /// <summary>
        /// This overload starts a workflow map for several item ids of one item type, without using
        /// XML documents.
        /// </summary>
        void StartWorkflow(ItemTypeInfo itemTypeInfo, IList<string> idlist,
            string workflowMapId);

        void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom);

        void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom,
            bool optimized);

        void InstantiateWorkflow(XmlDocument inDom, XmlDocument outDom);
        void InstantiateWorkflowIfRequired(ItemTypeInfo itemTypeInfo, string itemId);

        void LoadProcessInstance(XmlDocument inDom, XmlDocument outDom);

        /// <summary>
        /// isRequired is a bool, but isDisabled is passed as a string.
        /// </summary>
        ActivityAssignment AddActivityAssignment(
            string sourceId,
            string relatedId,
            string escalateTo,
            string votingWeight,
            bool isRequired,
            string isDisabled);

        /// <summary>
        /// The first method looks up by process id, while GetSpecialIdentitiesId takes an item type
        /// id and an item id.
        /// </summary>
        SpecialIdentities GetSourceItemSpecialIdentities(string processId);
        SpecialIdentities GetSpecialIdentitiesId(string typeId, string id);

        void ExecuteActivityMethodsPromotionsAndSendEmail(
            WorkflowProcess workflowProcess,
            WorkflowEventArgs workflowEventArgs,
            bool ignoreActivityState);
        void ReassignActivity(XmlDocument itemDom, XmlDocument responseDom);
        void ValidateVote(XmlDocument itemDom, XmlDocument responseDom);
        void ValidateWorkflowMap(XmlDocument itemDom, XmlDocument responseDom);

        void EvaluateActivity(XmlDocument itemDom, XmlDocument responseDom);
        void NewWorkflowMap(XmlDocument outDom);

        string GetAliasRelatedId(string sourceId);
    }
}
