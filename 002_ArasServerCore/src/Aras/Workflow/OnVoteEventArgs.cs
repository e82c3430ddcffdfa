/*
 * Carries the on_vote event for one activity, with the assignment that is voting and the paths it
 * may vote on. When the event is written to an item, it adds the first path's name as Path and the
 * assignment id when one is set. VotePaths exposes the paths as a read-only list over the array
 * passed in.
 */
using Aras.Server.Core;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Aras.Workflow
{
    /// <summary>
    /// Represents an on_vote event
    /// </summary>
    public class OnVoteEventArgs : WorkflowEventArgs
    {
        private readonly WorkflowProcessPath[] _pathsToVote;

        internal OnVoteEventArgs(
            IWorkflowProcessActivity currentActivity,
            ActivityAssignment currentAssignment,
            WorkflowProcessPath[] pathsToVote) : base(currentActivity, WorkflowEvent.OnVote, currentAssignment, null, null)
        {
            _pathsToVote = pathsToVote;
        }

        internal override void AddRequiredPropertiesToItem(XmlElement item)
        {
            base.AddRequiredPropertiesToItem(item);
            // Only the first entry's name is written, so the array must hold at least one path.
            XmlItem.SetItemProperty(item, "Path", VotePaths[0].Name);
            if (CurrentAssignment != null)
            {
                XmlItem.SetItemProperty(item, "AssignmentId", CurrentAssignment.Id);
            }
        }

        /// <summary>
        /// Gets array of paths user can vote on.
        /// </summary>
        public IList<WorkflowProcessPath> VotePaths
        {
            get
            {
                // Each get wraps the same array in a new ReadOnlyCollection, so callers cannot
                // replace entries but still see the array's current contents.
                return new ReadOnlyCollection<WorkflowProcessPath>(_pathsToVote);
            }
        }

        /// <summary>
        /// Gets current assignment.
        /// </summary>
        public new ActivityAssignment CurrentAssignment
        {
            get
            {
                return base.CurrentAssignment;
            }
        }
    }
}
