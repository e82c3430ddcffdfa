namespace Aras.Workflow
{
    /// <summary>
    /// A running workflow process, as the workflow service passes it between its steps.
    /// </summary>
    internal interface IWorkflowProcess
    {
    }
}
