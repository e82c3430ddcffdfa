/*
 * Reuses both OnDelegateEventArgs assignments unchanged; only this assembly can derive from it.
 */
namespace Aras.Workflow;

public abstract class OnRefuseEventArgs : OnDelegateEventArgs
{
    internal OnRefuseEventArgs() { }
}
