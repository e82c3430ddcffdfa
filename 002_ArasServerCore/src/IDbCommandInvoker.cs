namespace Aras.Server.Core
{
    internal interface IDbCommandInvoker
    {
        Task<bool> ExecuteAsync(IDatabase database, IDbCommand dbCommand);
    }
}
