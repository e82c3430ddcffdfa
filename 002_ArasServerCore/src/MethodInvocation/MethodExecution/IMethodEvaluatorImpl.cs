namespace Aras.Server.Core.MethodInvocation.MethodExecution
{
    /// <summary>
    /// Runs the implementation of a server method.
    /// </summary>
    internal interface IMethodEvaluatorImpl
    {
    }
}
