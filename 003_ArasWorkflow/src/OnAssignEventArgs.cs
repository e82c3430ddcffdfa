/*
 * Adds no members to WorkflowEventArgs; only this assembly can subclass it.
 */
namespace Aras.Workflow;

public abstract class OnAssignEventArgs : WorkflowEventArgs
{
    internal OnAssignEventArgs() { }
}
