namespace Aras.Workflow
{
    /// <summary>
    /// The events of a workflow activity that run activity methods and send e-mails.
    /// </summary>
    public enum WorkflowEvent
    {
        OnActivate,
        OnAssign,
        OnClose,
        OnDelegate,
        OnDue,
        OnEscalate,
        OnRefuse,
        OnRemind,
        OnVote
    }
}
