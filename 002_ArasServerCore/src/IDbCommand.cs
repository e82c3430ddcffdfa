namespace Aras.Server.Core
{
    /// <summary>
    /// A database command that can run alone or in a batch.
    /// </summary>
    internal interface IDbCommand
    {
        void SetDatabase(IInnovatorDatabase innovatorDatabase);
        void Execute();
        bool CanExecute();
        bool IsBatchExecutionSupported { get; }
    }
}
