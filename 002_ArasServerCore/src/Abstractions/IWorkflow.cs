using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Workflow operations of the server method API (CallContext.Workflow).
    /// </summary>
    public interface IWorkflow
    {
        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void InstantiateWorkflow(ref XmlDocument inDom, ref XmlDocument outDom);

        /// <summary>
        /// Creates the activity instances of a workflow from its template.
        /// </summary>
        void InstantiateWorkflowInternal(XmlDocument inDom, XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void ValidateWorkflowMap(ref XmlDocument itemDom, ref XmlDocument responseDom);

        /// <summary>
        /// Starts a cloned instance of a workflow.
        /// </summary>
        void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void CloseWorkflow(ref XmlDocument inDom, ref XmlDocument responseDom);

        void cancelWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void EvaluateActivity(ref XmlDocument itemDom, ref XmlDocument responseDom);

        void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom);

        /// <summary>
        /// Executes all escalations (called from the Lifecycle agent).
        /// </summary>
        void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// Executes all reminders (called from the Lifecycle agent).
        /// </summary>
        void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// Builds the process report from the instance data.
        /// </summary>
        void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom);
    }
}
