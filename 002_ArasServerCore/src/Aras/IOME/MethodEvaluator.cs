using System;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MethodInvocation;
using Aras.Server.Core.MethodInvocation.Compilers;
using Aras.Server.Core.MethodInvocation.MethodExecution;

namespace Aras.IOME
{
    /// <summary>
    /// Runs server methods: the permission checks and call bookkeeping are the evaluator
    /// implementation's, the method's compiled type comes from the type compiler, and the call
    /// itself goes through the execution delegate of the event kind, with the server's own
    /// connection as the method's connection.
    /// </summary>
    internal class MethodEvaluator : Aras.Server.Core.Abstractions.Internal.IMethodEvaluator
    {
        private readonly IMethodEvaluatorImpl _methodEvaluatorImpl;
        private readonly IServerMethodTypeCompiler _methodTypeCompiler;
        private readonly IMethodExecutionFactory _methodExecutionFactory;
        private readonly IServerConnection _serverConnection;

        public MethodEvaluator(
            ICacheMethod cacheMethod,
            IMethodEvaluatorImpl methodEvaluatorImpl,
            IServerMethodTypeCompiler methodTypeCompiler,
            IMethodExecutionFactory methodExecutionFactory,
            IServerConnection serverConnection)
        {
            CacheMethod = cacheMethod;
            _methodEvaluatorImpl = methodEvaluatorImpl;
            _methodTypeCompiler = methodTypeCompiler;
            _methodExecutionFactory = methodExecutionFactory;
            _serverConnection = serverConnection;
        }

        public ICacheMethod CacheMethod { get; }

        public void ExecuteMethod(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom,
            EventSpecificData eventSpecificData, object eventData, CheckPermissionsMode permissionsMode)
        {
            _methodEvaluatorImpl.ExecuteMethodImplementation(meth, inDom, outDom, eventData, permissionsMode,
                () => DoEval(meth, inDom, outDom, eventSpecificData, eventData));
        }

        /// <summary>
        /// No caller runs a method with typed event arguments alone: the event kind of such a call
        /// is not known here.
        /// </summary>
        public void Invoke<T>(CacheMethodInfo meth, object sender, T eventArgs, CheckPermissionsMode permissionsMode)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A new instance of the method's compiled type for each call.
        /// </summary>
        private void DoEval(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
        {
            Type methodType = _methodTypeCompiler.DoCompile(meth.Id);
            object methodInstance = Activator.CreateInstance(methodType);
            _methodExecutionFactory.GetMethodExecutionLambda(eventSpecificData)
                .Invoke(new MethodExecutionContext(_serverConnection, methodInstance, eventData, inDom, outDom));
        }
    }
}
