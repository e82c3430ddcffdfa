/*
 * Offers CurrentAssignment plus VotePaths, a list of WorkflowProcessPath values whose only public
 * member is Name.
 */
using System.Collections.Generic;

namespace Aras.Workflow;

public abstract class OnVoteEventArgs : WorkflowEventArgs
{
    public abstract IList<WorkflowProcessPath> VotePaths { get; }
    public abstract ActivityAssignment CurrentAssignment { get; }
    internal OnVoteEventArgs() { }
}
