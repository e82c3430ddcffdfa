/*
 * Dispose pattern: the public Dispose forwards to the subclass's Dispose(true), then suppresses
 * finalization.
 */
using System;
using System.Data.Common;
using Aras.Server.Security;
using Aras.IOM;

namespace Aras.Server.Core
{
    abstract class BaseCallContextInternal : IDisposable //internal
    {
        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
