namespace Aras.Server.Core.MethodInvocation.MethodExecution
{
    internal interface IMethodEvaluatorImpl
    {
    }
}
