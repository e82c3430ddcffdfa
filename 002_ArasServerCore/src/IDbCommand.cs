namespace Aras.Server.Core
{
    internal interface IDbCommand
    {
        void SetDatabase(IInnovatorDatabase innovatorDatabase);
        void Execute();
        bool CanExecute();
        bool IsBatchExecutionSupported { get; }
    }
}
