/*
 * Base for runnable database commands: subclasses fill Parameters, then run either a row-returning
 * query or an update, and free their resources through Dispose(bool).
 */
using System;

namespace Aras.Server.Core
{
    internal abstract class InnovatorDBCommand : IDisposable
    {
        protected InnovatorDBCommand()
        {

        }

        internal InnovatorDBCommandParameterCollection Parameters = new InnovatorDBCommandParameterCollection();

        internal abstract InnovatorDataSet ExecuteReader();
        internal abstract int ExecuteUpdater();
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
