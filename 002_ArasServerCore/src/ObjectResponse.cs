/*
 * Holds an arbitrary object that GetResponse returns unchanged, while EmitResponse throws
 * NotSupportedException unless a subclass overrides it.
 */
using System;

namespace Aras.Server.Core
{
    internal class ObjectResponse : IResponse
    {
        protected Object Response;
        internal ObjectResponse(Object response)
        {
            this.Response = response;
        }
        public virtual Object GetResponse(Object context)
        {
            return this.Response;
        }
        public virtual void EmitResponse(Object context)
        {
            throw new NotSupportedException();
        }
    }
}
