using System;
using System.Collections.Concurrent;
using Autofac;

namespace Aras.Mediator.Autofac
{
    /// <summary>
    /// Resolves the handler for an action's runtime type from the lifetime scope the processor was
    /// resolved in and invokes it. An action type without a registered handler fails with the
    /// container's ComponentNotRegisteredException.
    /// </summary>
    internal sealed class AutofacActionProcessor : IActionProcessor
    {
        private static readonly ConcurrentDictionary<Type, Dispatcher> Dispatchers = new ConcurrentDictionary<Type, Dispatcher>();

        private static readonly ConcurrentDictionary<(Type, Type), object> ResultDispatchers = new ConcurrentDictionary<(Type, Type), object>();

        private readonly ILifetimeScope _lifetimeScope;

        public AutofacActionProcessor(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }

        public void Process(IAction action)
        {
            var dispatcher = Dispatchers.GetOrAdd(
                action.GetType(),
                actionType => (Dispatcher)Activator.CreateInstance(typeof(Dispatcher<>).MakeGenericType(actionType)));
            dispatcher.Process(_lifetimeScope, action);
        }

        public TResult Process<TResult>(IAction<TResult> action)
        {
            var dispatcher = (ResultDispatcher<TResult>)ResultDispatchers.GetOrAdd(
                (action.GetType(), typeof(TResult)),
                key => Activator.CreateInstance(typeof(ResultDispatcher<,>).MakeGenericType(key.Item1, key.Item2)));
            return dispatcher.Process(_lifetimeScope, action);
        }

        /// <summary>
        /// Made once per action type, so the handler interface is closed over that type by the
        /// compiler and its Invoke is called directly: a handler's exception reaches the caller
        /// as it was thrown.
        /// </summary>
        private abstract class Dispatcher
        {
            public abstract void Process(ILifetimeScope lifetimeScope, IAction action);
        }

        private sealed class Dispatcher<TAction> : Dispatcher
        {
            public override void Process(ILifetimeScope lifetimeScope, IAction action)
            {
                lifetimeScope.Resolve<IActionHandler<TAction>>().Invoke((TAction)action);
            }
        }

        private abstract class ResultDispatcher<TResult>
        {
            public abstract TResult Process(ILifetimeScope lifetimeScope, IAction<TResult> action);
        }

        private sealed class ResultDispatcher<TAction, TResult> : ResultDispatcher<TResult>
        {
            public override TResult Process(ILifetimeScope lifetimeScope, IAction<TResult> action)
            {
                return lifetimeScope.Resolve<IActionHandler<TAction, TResult>>().Invoke((TAction)action);
            }
        }
    }
}
