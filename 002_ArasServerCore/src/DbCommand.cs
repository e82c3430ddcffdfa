/*
 * Base class for database commands. SetDatabase rejects null and must run before Execute, because
 * Execute reads the connection from Database. Batch support defaults to false, so an exclusive
 * invoker runs the command in a single pass.
 */
using System;

namespace Aras.Server.Core
{
    internal abstract class DbCommand : IDbCommand
    {
        protected IInnovatorDatabase Database { get; set; }

        public virtual void SetDatabase(IInnovatorDatabase innovatorDatabase)
        {
            this.Database = innovatorDatabase ?? throw new ArgumentNullException(nameof(innovatorDatabase));
        }

        public abstract void Execute();

        public abstract bool CanExecute();

        public virtual bool IsBatchExecutionSupported
        {
            get
            {
                return false;
            }
        }
    }
}
