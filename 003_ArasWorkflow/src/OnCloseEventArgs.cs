/*
 * Subclasses in this assembly must supply the CurrentAssignment that handlers read.
 */
namespace Aras.Workflow;

public abstract class OnCloseEventArgs : WorkflowEventArgs
{
    public abstract ActivityAssignment CurrentAssignment { get; }
    internal OnCloseEventArgs() { }
}
