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
    /// implementation's, the method is compiled for the event kind it is run for, and the call
    /// itself goes through the execution delegate of that kind, with the server's own connection
    /// as the method's connection.
    /// </summary>
    internal class MethodEvaluator : Aras.Server.Core.Abstractions.Internal.IMethodEvaluator
    {
        private readonly IMethodEvaluatorImpl _methodEvaluatorImpl;
        private readonly IServerMethodCompiler _methodCompiler;
        private readonly IMethodExecutionFactory _methodExecutionFactory;
        private readonly IServerConnection _serverConnection;

        public MethodEvaluator(
            ICacheMethod cacheMethod,
            IMethodEvaluatorImpl methodEvaluatorImpl,
            IServerMethodCompiler methodCompiler,
            IMethodExecutionFactory methodExecutionFactory,
            IServerConnection serverConnection)
        {
            CacheMethod = cacheMethod;
            _methodEvaluatorImpl = methodEvaluatorImpl;
            _methodCompiler = methodCompiler;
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
        /// Runs a method whose template makes it an event handler of T (its FNCMethod takes the
        /// sender and the event arguments); the method gives its result through the arguments.
        /// </summary>
        public void Invoke<T>(CacheMethodInfo meth, object sender, T eventArgs, CheckPermissionsMode permissionsMode)
        {
            _methodEvaluatorImpl.ExecuteMethodImplementation(meth, BaseXml.CreateNewXMLDocument(), BaseXml.CreateNewXMLDocument(), eventArgs, permissionsMode,
                () =>
                {
                    object methodInstance = Activator.CreateInstance(CompileType(meth, EventSpecificData.None));
                    var handler = (EventHandler<T>)Delegate.CreateDelegate(typeof(EventHandler<T>), methodInstance, ServerMethodInfoProvider.DefaultMethodName);
                    handler(sender, eventArgs);
                });
        }

        /// <summary>
        /// A new instance of the method's compiled type for each call. A kind that has no method
        /// interface of its own (NullData, OnLock, ...) runs the method as a plain one.
        /// </summary>
        private void DoEval(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
        {
            var kind = ServerMethodInfoProvider.HasMethodInterface(eventSpecificData) ? eventSpecificData : EventSpecificData.None;
            object methodInstance = Activator.CreateInstance(CompileType(meth, kind));
            _methodExecutionFactory.GetMethodExecutionLambda(kind)
                .Invoke(new MethodExecutionContext(_serverConnection, methodInstance, eventData, inDom, outDom));
        }

        /// <summary>
        /// The method as it is given (it need not be stored), built for the kind; a build with
        /// errors throws them.
        /// </summary>
        private Type CompileType(CacheMethodInfo meth, EventSpecificData kind)
        {
            var summary = _methodCompiler.CompileMethod(meth, kind, throwOnError: true);
            return summary.Assembly.GetType(summary.TypeName);
        }
    }
}
