/*
 * Wraps another execution factory and memoizes its compiled delegates per event kind. Each kind is
 * built once per instance and reused by later calls.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Concurrent;

namespace Aras.Server.Core.MethodInvocation
{
    internal class CachedMethodExecutionFactory : IMethodExecutionFactory
    {
        private readonly IMethodExecutionFactory _methodExecutionFactory;
        private readonly ConcurrentDictionary<EventSpecificData, Action<MethodExecutionContext>> _cachedLambdas;

        public CachedMethodExecutionFactory()
            : this(new MethodExecutionFactory())
        {
        }

        internal CachedMethodExecutionFactory(IMethodExecutionFactory methodExecutionFactory)
        {
            _methodExecutionFactory = methodExecutionFactory;
            _cachedLambdas = new ConcurrentDictionary<EventSpecificData, Action<MethodExecutionContext>>();
        }

        public Action<MethodExecutionContext> GetMethodExecutionLambda(EventSpecificData eventSpecificData)
        {
            // Under concurrent first calls, GetOrAdd may run the inner factory more than once for
            // the same kind, but only one delegate is stored and every caller gets that one.
            return _cachedLambdas.GetOrAdd(eventSpecificData, e => _methodExecutionFactory.GetMethodExecutionLambda(e));
        }
    }
}
