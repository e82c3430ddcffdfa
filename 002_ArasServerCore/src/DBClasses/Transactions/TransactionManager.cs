/*
 * Routes transaction calls either to the current Innovator database or to every active database
 * connection. The single-database methods read InnDatabase on each call.
 * ExecuteInSeparateTransaction swaps that field for the length of one action, so code inside the
 * action uses the new connection. RollbackTransactions clears the server caches before rolling
 * back the database connections, and reports any failure from either step as one server fault.
 */
using System;

namespace Aras.Server.Core.DBClasses.Transactions
{
    /// <summary>
    ///  Transaction manager class
    /// </summary>
    internal class TransactionManager : Interfaces.ITransactionManager
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;

        public TransactionManager(ICache cache, IDatabase database)
        {
            _cache = cache;
            _database = database;
        }

        /// <summary>
        /// This is resolved on every access rather than stored. While ExecuteInSeparateTransaction
        /// has swapped the database in, Begin, Commit and Rollback here act on the separate
        /// connection.
        /// </summary>
        public InnovatorDatabase InnovatorDatabase
        {
            get { return _database.InnDatabase; }
        }

        public void BeginTransaction()
        {
            InnovatorDatabase.BeginTransaction();
        }

        public void CommitTransaction()
        {
            InnovatorDatabase.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            InnovatorDatabase.RollbackTransaction();
        }

        /// <summary>
        /// Commits only the connections that report an open transaction, which skips idle
        /// connections in the active set.
        /// </summary>
        public void CommitTransactions()
        {
            foreach (var Connection in _database.ActiveDatabases.Keys)
            {
                if (Connection.HasActiveTransaction)
                {
                    Connection.CommitTransaction();
                }
            }
        }

        public void RollbackTransactions()
        {
            try
            {
                // The caches are rolled back first. If that throws, the database rollback is
                // skipped and the error is rethrown as a general server fault carrying only the
                // original message.
                _cache.RollBackAllServerCaches();
                RollbackDBTransactions();
            }
            catch (Exception exc)
            {
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, exc.Message);
            }
        }

        /// <summary>
        /// Opens a new connection and makes it the current InnDatabase. The action then runs inside
        /// its own begin and commit. Any exception rolls back that transaction and is rethrown
        /// unchanged.
        /// </summary>
        public void ExecuteInSeparateTransaction(Action<InnovatorDatabase> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            using (var database = _database.GetDatabaseOrThrowException(DatabaseGetType.OpenConnection))
            {
                var prevInnDatabase = _database.InnDatabase;
                _database.InnDatabase = database;
                try
                {
                    _database.InnDatabase.BeginTransaction();

                    action(_database.InnDatabase);

                    _database.InnDatabase.CommitTransaction();
                }
                catch
                {
                    _database.InnDatabase.RollbackTransaction();
                    throw;
                }
                finally
                {
                    // The previous database is restored in every case, before the using block
                    // disposes the separate connection, so later calls never see a disposed
                    // connection.
                    _database.InnDatabase = prevInnDatabase;
                }
            }
        }

        private void RollbackDBTransactions()
        {
            foreach (var Connection in _database.ActiveDatabases.Keys)
            {
                if (Connection.HasActiveTransaction)
                {
                    Connection.RollbackTransaction();
                }
            }
        }
    }
}
