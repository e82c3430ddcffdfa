/*
 * Carries two assignments, current and new; OnEscalateEventArgs and OnRefuseEventArgs inherit both
 * unchanged.
 */
namespace Aras.Workflow;

public abstract class OnDelegateEventArgs : WorkflowEventArgs
{
    public abstract ActivityAssignment CurrentAssignment { get; }
    public abstract ActivityAssignment NewAssignment { get; }
    internal OnDelegateEventArgs() { }
}
