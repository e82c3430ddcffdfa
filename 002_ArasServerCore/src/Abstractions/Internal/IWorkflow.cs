using System.Collections.Generic;
using System.Xml;
using Aras.Workflow;

namespace Aras.Server.Core.Abstractions.Internal
{
  /// <summary>
  /// Workflow operations. Most of them take an AML request DOM and write into a response DOM.
  /// </summary>
  internal interface IWorkflow
  {
    string TableActivityAssignment { get; }

    /// <sumamry>
    /// Start a new workflow instance.
    /// </sumamry>
    void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

    /// <sumamry>
    /// Start a new workflow instance.
    /// </sumamry>
    void StartWorkflow(ItemTypeInfo itemTypeInfo, IList<string> idlist, string workflowMapId);

    /// <sumamry>
    /// Validate that the user is allowed to acess the workflow task.
    /// Pass the aml to workflow server to make sure it is from approved location.
    /// Pass the vote to workflow server and close the activity.
    /// </sumamry>
    void ValidateVote(XmlDocument itemDom, XmlDocument responseDom);

    void ValidateWorkflowMap(XmlDocument itemDom, XmlDocument responseDom);

    /// <sumamry>
    /// Activate the activity.
    /// </sumamry>
    void ActivateActivity(XmlDocument itemDom);

    /// <summary>
    /// The isAutoFlag value is passed to every activity in the list.
    /// </summary>
    void ActivateActivities(List<WorkflowProcessActivity> activityList, bool isAutoFlag);

    void CompletePaths(string[] pathIds);

    /// <sumamry>
    /// Cancel the workflow.  Basically abort the whole process instance.
    /// </sumamry>
    void CancelWorkflow(XmlDocument itemDom, XmlDocument responseDom);

    /// <sumamry>
    /// Build the com+ process activity tree from aras database tables.
    /// </sumamry>
    void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom);

    /// <summary>
    /// The optimized flag selects between two ways of building the same result. The overload
    /// without it leaves the choice to the implementation.
    /// </summary>
    void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom, bool optimized);

    void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom);

    void InstantiateWorkflowIfRequired(ItemTypeInfo itemTypeInfo, string itemId);

    void StartNamedWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

    void StartDefaultWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

    void StartWorkflow(XmlDocument itemDom, XmlDocument responseDom);

    /// <sumamry>
    /// Instantiate a new workflow.
    /// </sumamry>
    void InstantiateWorkflow(XmlDocument inDom, XmlDocument outDom);

    /// <sumamry>
    /// Websafe and bridge safe routine for ReAssigning an activity
    /// </sumamry>
    void ReassignActivity(XmlDocument itemDom, XmlDocument responseDom);

    /// <sumamry>
    /// Websafe and bridge safe routine for closing an activity
    /// </sumamry>
    void CloseWorkflow(XmlDocument inDom, XmlDocument responseDom);

    /// <sumamry>
    /// Load the process and return the info for the ProcessInstance.aspx
    /// </sumamry>
    void LoadProcessInstance(XmlDocument inDom, XmlDocument outDom);

    /// <summary>
    /// Unlike the other flags, isDisabled is passed as a string.
    /// </summary>
    ActivityAssignment AddActivityAssignment(string sourceId, string relatedId, string escalateTo, string votingWeight, bool isRequired, string isDisabled);

    void ExecuteActivityMethodsPromotionsAndSendEmail(WorkflowProcess workflowProcess, WorkflowEventArgs workflowEventArgs, bool ignoreActivityState);

    void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom);

    void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom);

    void EvaluateActivity(XmlDocument itemDom, XmlDocument responseDom);

    void NewWorkflowMap(XmlDocument outDom);

    void ActivateActivity_HandleIsAutoActivity(WorkflowProcessActivity activity);

    void ActivateActivity_HandleSubflow(WorkflowProcessActivity activity, WorkflowProcess workflowProcessInfo, string sourceItName, string sourceItemId, string sourceItid);

    /// <summary>
    /// Given a process and an activity instance assignment dataset, this routine excepts two DataTables inside of it called 'Identity' and 'SourceItem' and two 'item' nodes that repsecitvely repsenet contributors and the overall work item the routing is occuring on.
    /// </summary>
    /// <param name="rs">
    /// The DataTable named 'Identity" is a list of potential identities to assign the workitem to
    /// The DataTable named 'SourceItem' are not filled in, but is the part of the Dataset that is returned.
    /// </param>
    void CreateAssignments(WorkflowProcess workflowProcess, InnovatorDataSet rs, WorkflowProcessActivity activityThatWeWantToActivate);

    void CopyRelationshipsFromTemplate(XmlElement sourceItem, string templateId, ItemTypeInfo templateRelationship, string relationshipName, string itemPropertyMode);

    void FillNodeWithNonSystemProps(InnovatorDataSet rs, ItemTypeInfo itemType, XmlElement node);

    string GetAliasRelatedId(string sourceId);
  }
}
