namespace Aras.Server.Core
{
    /// <summary>
    /// Runs a database command against the database.
    /// </summary>
    internal interface IDbCommandInvoker
    {
        Task<bool> ExecuteAsync(IDatabase database, IDbCommand dbCommand);
    }
}
