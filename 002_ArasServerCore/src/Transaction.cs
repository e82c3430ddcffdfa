/*
 * Public transaction facade whose three methods forward to the internal transaction. They run post
 * methods and send promote and workflow emails; this wrapper adds no ordering or state.
 */
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class Transaction : CCProxy, ITransaction
    {
        private readonly Aras.Server.Core.Abstractions.Internal.ITransaction _transaction;

        internal Transaction(Aras.Server.Core.Abstractions.Internal.ITransaction transaction)
        {
            _transaction = transaction;
        }

        /// <inheritdoc />
        public void TransactionExecutePostMethods()
        {
            _transaction.TransactionExecutePostMethods();
        }

        /// <inheritdoc />
        public void TransactionSendPromoteEmails()
        {
            _transaction.TransactionSendPromoteEmails();
        }

        /// <inheritdoc />
        public void TransactionSendWorkflowEmails()
        {
            _transaction.TransactionSendWorkflowEmails();
        }
    }
}
