using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Workflow operations of the public API; each takes an AML request DOM and writes into a
    /// response DOM.
    /// </summary>
    public interface IWorkflow
    {
        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void InstantiateWorkflow(ref XmlDocument inDom, ref XmlDocument outDom);

        void InstantiateWorkflowInternal(XmlDocument inDom, XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void ValidateWorkflowMap(ref XmlDocument itemDom, ref XmlDocument responseDom);

        void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void CloseWorkflow(ref XmlDocument inDom, ref XmlDocument responseDom);

        void cancelWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void EvaluateActivity(ref XmlDocument itemDom, ref XmlDocument responseDom);

        void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom);

        void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom);

        void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom);

        void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom);
    }
}
