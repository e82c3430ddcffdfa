/*
 * Same shape as the close and remind variants: one abstract CurrentAssignment.
 */
namespace Aras.Workflow;

public abstract class OnDueEventArgs : WorkflowEventArgs
{
    public abstract ActivityAssignment CurrentAssignment { get; }
    internal OnDueEventArgs() { }
}
