/*
 * Empty base of all event-args types here; the internal constructor keeps subclasses in this
 * assembly.
 */
using Aras.IOM;

namespace Aras.Workflow;

public abstract class WorkflowEventArgs
{
    internal WorkflowEventArgs() { }
}
