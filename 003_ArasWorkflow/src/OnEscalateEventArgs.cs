/*
 * Inherits CurrentAssignment and NewAssignment from OnDelegateEventArgs without adding any
 * members.
 */
namespace Aras.Workflow;

public abstract class OnEscalateEventArgs : OnDelegateEventArgs
{
    internal OnEscalateEventArgs() { }
}
