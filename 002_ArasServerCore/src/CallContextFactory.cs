/*
 * Wraps a new Autofac lifetime scope, taken from the injected factory on each Create call, in a
 * new CallContext.
 */
using System;
using Autofac;

namespace Aras.Server.Core
{
    internal class CallContextFactory : ICallContextFactory
    {
        private readonly Func<ILifetimeScope> _factory;

        public CallContextFactory(Func<ILifetimeScope> factory)
        {
            this._factory = factory;
        }

        public CallContext Create()
        {
            return new CallContext(this._factory());
        }
    }
}
