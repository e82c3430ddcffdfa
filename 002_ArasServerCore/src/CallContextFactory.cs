using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class CallContextFactory : ICallContextFactory
    {
        private readonly Func<ICallContextInternal> _factory;

        public CallContextFactory(Func<ICallContextInternal> factory)
        {
            this._factory = factory;
        }

        public CallContext Create()
        {
            return new CallContext(this._factory());
        }
    }
}
