namespace Aras.Workflow
{
    /// <summary>
    /// An activity of a running workflow process, as the workflow events see it.
    /// </summary>
    internal interface IWorkflowProcessActivity
    {
        string Id { get; }

        /// <summary>
        /// Runs the activity's methods registered for the event.
        /// </summary>
        void ExecuteActivityMethods(WorkflowEventArgs workflowEventArgs);
    }
}
