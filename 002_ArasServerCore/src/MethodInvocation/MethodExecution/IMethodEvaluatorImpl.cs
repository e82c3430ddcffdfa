using System;
using System.Xml;
using Aras.IOME;

namespace Aras.Server.Core.MethodInvocation.MethodExecution
{
    /// <summary>
    /// Runs the implementation of a server method.
    /// </summary>
    internal interface IMethodEvaluatorImpl
    {
        void ExecuteMethodImplementation(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom, object eventData, CheckPermissionsMode permissionsMode, Action doEvalAction);
    }
}
