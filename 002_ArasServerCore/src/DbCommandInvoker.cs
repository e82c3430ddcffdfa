/*
 * Runs one command in a transaction on a connection it opens from the database. It begins the
 * transaction, hands the connection to the command, executes and commits. On any exception it
 * rolls back and rethrows from the call itself rather than through the task. On success it returns
 * an already completed task with true. CanExecute is not consulted here.
 */
using System.Threading.Tasks;

namespace Aras.Server.Core
{
    internal class DbCommandInvoker : IDbCommandInvoker
    {
        public Task<bool> ExecuteAsync(IDatabase database, IDbCommand dbCommand)
        {
            using (var dbConnection = new DbConnectionWrapper(database))
            {
                var connection = dbConnection.Connection;
                
                try
                {
                    connection.BeginTransaction();
                    
                    dbCommand.SetDatabase(connection);
                    dbCommand.Execute();
                    
                    connection.CommitTransaction();

                    return Task.FromResult(true);
                }
                catch
                {
                    connection.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}
