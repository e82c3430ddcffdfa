/*
 * Exposes the server database to callers by forwarding each member to one of three injected
 * objects. Connection, naming and database-selection calls go to the database object, commit and
 * rollback go to the transaction manager, and sequence numbering goes to the sequence object. The
 * class keeps no state of its own beyond a disposed flag, and disposing it disposes only the
 * wrapped database.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using System.Xml;
    using Aras.Server.Core.Abstractions;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.DBClasses.Interfaces;
    using System;
    using System.Data;

    public class DB : CCProxy, IDisposable, Abstractions.IDatabase
    {
        /// <summary>
        /// Backs every property and most methods; it is the only dependency this class disposes.
        /// </summary>
        private readonly IDatabase _database;
        private readonly ISequence _sequence;
        private readonly ITransactionManager _transactionManager;
        /// <summary>
        /// Set on the first Dispose(bool) call so that later calls do nothing, whatever their
        /// argument.
        /// </summary>
        private bool _disposed;

        internal DB(IDatabase database, ISequence sequence, ITransactionManager transactionManager)
        {
            _database = database;
            _sequence = sequence;
            _transactionManager = transactionManager;
        }

        public string DatabaseName => _database.Id;

        public string DatabaseConnectType
        {
            get { return _database.DatabaseConnectType; }
            set { _database.DatabaseConnectType = value; }
        }

        public Dictionary<InnovatorDatabase, int> ActiveDatabases => _database.ActiveDatabases;

        public InnovatorDatabase InnDatabase
        {
            get { return _database.InnDatabase; }
            set { _database.InnDatabase = value; }
        }

        /// <summary>
        /// Returns false on any exception instead of rethrowing, so a caller sees only that
        /// initialization failed and never the cause. The isolation level is always passed as
        /// unspecified.
        /// </summary>
        public bool InitGlobalDBVariables(string dbName)
        {
            try
            {
                _database.InitGlobalDBVariables(dbName, IsolationLevel.Unspecified);

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        public InnovatorDatabase GetDatabase()
        {
            return _database.GetDatabase();
        }

        public InnovatorDatabase GetDatabase(int flag)
        {
            return _database.GetDatabase(flag);
        }

        public void CommitTransactions()
        {
            _transactionManager.CommitTransactions();
        }

        public void RollbackDBTransactions()
        {
            _transactionManager.RollbackTransactions();
        }

        public void CloseDBConnections()
        {
            _database.CloseDBConnections();
        }

        public string GenerateTableName(string itemTypeName)
        {
            return _database.GenerateTableName(itemTypeName);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core. Use Innovator.getNextSequence instead.", true)]
        public void GetNextSequence(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            // The attribute's error flag makes any compiled call to this method a build error. The
            // ref arguments are handed on as plain references, so the sequence object can fill the
            // documents but cannot replace the caller's variables.
            _sequence.GetNextSequence(itemDom, responseDom);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // When disposing is false the database is left alone, but the object is still
                // marked disposed.
                if (disposing)
                {
                    // Only the database is released; the sequence object and transaction manager
                    // are not touched.
                    _database.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
