/*
 * Exposes a single abstract CurrentAssignment, like the due and close variants.
 */
namespace Aras.Workflow;

public abstract class OnRemindEventArgs : WorkflowEventArgs
{
    public abstract ActivityAssignment CurrentAssignment { get; }
    internal OnRemindEventArgs() { }
}
