namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Runs the work queued on the current transaction (CallContext.Transaction).
    /// </summary>
    public interface ITransaction
    {
        void TransactionExecutePostMethods();

        void TransactionSendPromoteEmails();

        void TransactionSendWorkflowEmails();
    }
}
