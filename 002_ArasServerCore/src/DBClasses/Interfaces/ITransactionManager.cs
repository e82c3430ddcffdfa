/*
 * Controls transactions on an InnovatorDatabase. It can begin, commit and roll back in single or
 * plural form, or run an action in a separate transaction.
 */
using System;

namespace Aras.Server.Core.DBClasses.Interfaces
{
    internal interface ITransactionManager
    {
        InnovatorDatabase InnovatorDatabase { get; }
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        void CommitTransactions();

        void RollbackTransactions();

        void ExecuteInSeparateTransaction(Action<InnovatorDatabase> action);
    }
}
