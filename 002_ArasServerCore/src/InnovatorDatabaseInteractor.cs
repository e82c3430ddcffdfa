using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Aras.Server.Core
{
    /// <summary>
    /// Owns one connection and its current transaction. Disposing it closes the connection.
    /// </summary>
    public abstract class InnovatorDatabaseInteractor : IInnovatorDatabaseCommonInteractions, IDisposable
    {
        #region Properties

        public abstract bool HasActiveTransaction { get; protected set; }

        public abstract ConnectionState ConnectionState { get; }

        #endregion

        #region Methods

        public abstract void OpenConnection();

        public abstract void CloseConnection();

        public abstract void BeginTransaction(IsolationLevel isolationLevel);

        public abstract void CommitTransaction();

        public abstract void RollbackTransaction();

        public abstract void RollbackAndClose();

        #endregion

        #region  Properties

        public string ConnectionString { get; protected set; }

        public bool IsDebugMode { get; protected set; }

        internal ApplicationIntent ApplicationIntent { get; init; }

        /// <summary>
        /// The parameterless BeginTransaction uses this level.
        /// </summary>
        public IsolationLevel DbIsolationLevel { get; set; }

        /// <summary>
        /// The connection that is created in OpenConnection method offered to be vivible fro derived classes
        /// and provide abiltily to work with SqlConnection and SqlClient dirrectly
        /// </summary>
        public SqlConnection CurrentConnection { get; protected set; }

        /// <summary>
        /// The transaction that is created in BeginConnection method offered to be vivible fro derived classes
        /// and provide abiltily to work with SqlTransaction and SqlClient dirrectly
        /// </summary>
        public SqlTransaction CurrentTransaction { get; protected set; }

        internal virtual string ImpersonateWindowsIdentity { get; set; }

        internal virtual bool IsTrustedConnection { get; set; }

        private bool _disposed = false;

        #endregion

        #region  .ctors

        protected InnovatorDatabaseInteractor(string connectionString, IsolationLevel isolationLevel)
            : this(connectionString, isolationLevel, false) { }

        protected InnovatorDatabaseInteractor(string connectionString, IsolationLevel isolationLevel, bool isDebugMode)
        {
            ConnectionString = connectionString;
            DbIsolationLevel = isolationLevel;
            IsDebugMode = isDebugMode;
        }

        #endregion

        #region Methods

        public void BeginTransaction()
        {
            BeginTransaction(DbIsolationLevel);
        }

        #region Dispose

        /// <summary>
        /// Closes the connection only on the first explicit Dispose; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    CloseConnection();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #endregion
    }

}
