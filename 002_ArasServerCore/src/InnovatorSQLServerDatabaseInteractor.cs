using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Aras.Server.Core.DBClasses;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Polly;

namespace Aras.Server.Core
{
    /// <summary>
    /// Handles database interactions relating to transactions and connections
    /// </summary>
    public class InnovatorSQLServerDatabaseInteractor : InnovatorDatabaseInteractor
    {
        private readonly Policy _retryObj;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Gets the database connection state
        /// </summary>
        public override ConnectionState ConnectionState => CurrentConnection?.State ?? ConnectionState.Closed;

        /// <summary>
        /// A value indicating whether there is an active transaction.
        /// </summary>
        public override bool HasActiveTransaction { get; protected set; }

        [ExcludeFromCodeCoverage] // has debug mode enabled, cannot set log level to test this constructor
        internal InnovatorSQLServerDatabaseInteractor(
            string connectionString, 
            IsolationLevel isolationLevel, 
            bool isDebugMode, Microsoft.Extensions.Logging.ILogger logger) 
            : this(connectionString, isolationLevel, isDebugMode)
        {
            _logger = logger;
        }

        [ExcludeFromCodeCoverage] //thin wrapper not designed to be used
        public InnovatorSQLServerDatabaseInteractor(string connectionString, IsolationLevel isolationLevel) 
            : this(connectionString, isolationLevel, false)
        {
            // empty
        }

        [ExcludeFromCodeCoverage] // has debug mode enabled, cannot set log level to test this constructor
        public InnovatorSQLServerDatabaseInteractor(string connectionString, IsolationLevel isolationLevel, bool isDebugMode) 
            : base(connectionString, isolationLevel, isDebugMode)
        {
            // Uses _logger, which is still null here when the logger overload is used, because
            // that overload assigns _logger only after this constructor finishes.
            _retryObj = new RetrySqlObjectProvider(_logger).GetRetryObject();
            VerifyIsTrustedConnection();
        }

        private void VerifyIsTrustedConnection()
        {
            // Records whether the connection string uses Windows integrated security.
            SqlConnectionStringBuilder sqlConnection = new SqlConnectionStringBuilder(ConnectionString);
            IsTrustedConnection = sqlConnection.IntegratedSecurity;
        }

        /// <summary>
        /// Opens a connection to the database.
        /// </summary>
        public override void OpenConnection()
        {
            try
            {
                // A second open on a live connection is an error instead of a no-op.
                if (ConnectionState == ConnectionState.Open)
                {
                    throw new InnovatorDatabaseException("Connection is already opened.");
                }

                if (CurrentConnection == null)
                {
                    CurrentConnection = new SqlConnection(ConnectionString);
                }

                // Open and the isolation reset run as one retried unit, so a retry after the reset
                // fails also calls Open again.
                _retryObj.Execute(() =>
                {
                    this.CurrentConnection.Open();
                    this.SetDefaultIsolationLevel();
                });
            }

            catch (SqlException e)
            {
                // ****  IMPORTANT  ****
                // If transaction isn't valid, then we assume that connection is invalid as well.
                // In this case we don't trying to analyze exception content.
                // We just want to rethrow original exception with existing stack trace
                // for further debug. 
                if (IsDebugMode)
                {
                    throw;
                }

                // Need to analyze exception type. There is some types of exceptions that is really easy to handle and reason.
                // Tt is appropriate to give a client more descriptive message and not give him to handle SqlException
                string catchMessage = e.Message;
                // 4060 and 18456 are SQL Server error numbers; they get fixed messages and the
                // driver text is dropped. Other numbers keep e.Message. No inner exception is
                // attached in either case.
                switch (e.Number)
                {
                    case 4060:
                        catchMessage = "Cannot open database requested by the login. The login failed.";
                        break;

                    case 18456:
                        catchMessage = "Login failed for database user, contact your system administrator.";
                        break;
                }

                throw new InnovatorDatabaseException(catchMessage);
            }

            catch (Exception e)
            {
                // ****  IMPORTANT  ****
                // If transaction isn't valid, then we assume that connection is invalid as well.
                // In this case we don't trying to analyze exception content.
                // We just want to rethrow original exception with existing stack trace
                // for further debug.
                if (IsDebugMode)
                {
                    throw;
                }

                throw new InnovatorDatabaseException(e.Message, e);
            }

            // Reached only without an exception, as a final check that Open left the connection
            // open.
            if (CurrentConnection.State != ConnectionState.Open)
            {
                throw new InnovatorDatabaseException("ADO.Net - Connection with InnovatorServer cannot be created. Check config file.");
            }
        }

        /// <summary>
        /// Resets the session to READ COMMITTED on every open; a pooled connection can still carry
        /// a level set by earlier use.
        /// </summary>
        private void SetDefaultIsolationLevel()
        {
            var command = CurrentConnection.CreateCommand();
            //read committed is the default isolation level
            command.CommandText = "SET TRANSACTION ISOLATION LEVEL READ COMMITTED";
            _retryObj.Execute(() =>
            {
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Closes the connection
        /// </summary>
        public override void CloseConnection()
        {
            try
            {
                if (this.CurrentConnection != null && this.CurrentConnection.State != ConnectionState.Closed)
                {
                    _retryObj.Execute(() => this.CurrentConnection.Close());
                }
                // Transaction state is cleared even if the connection was already closed, but not
                // when Close throws.
                this.HasActiveTransaction = false;
                this.CurrentTransaction = null;
            }
            catch (Exception e)
            {
                // ****  IMPORTANT  ****
                // If transaction isn't valid, then we assume that connection is invalid as well.
                // In this case we don't trying to analyze exception content.
                // We just want to rethrow original exception with existing stack trace
                // for further debug.
                if (IsDebugMode)
                {
                    throw;
                }

                throw new InnovatorDatabaseException(e.Message, e);
            }
        }

        /// <summary>
        /// Begins a transaction with the specified isolation level.
        /// </summary>
        /// <param name="isolationLevel">Transaction isolation level</param>
        public override void BeginTransaction(IsolationLevel isolationLevel)
        {
            try
            {
                // The retry covers BeginTransaction only; HasActiveTransaction becomes true only
                // after it succeeds.
                _retryObj.Execute(() => CurrentTransaction = CurrentConnection.BeginTransaction(isolationLevel));
                HasActiveTransaction = true;
            }
            catch (Exception e)
            {
                throw new InnovatorDatabaseException(e.Message, e);
            }
        }

        /// <summary>
        /// Safe to call without a transaction: it then only clears the flag. If Commit throws, the
        /// flag and transaction stay set.
        /// </summary>
        public override void CommitTransaction()
        {
            try
            {
                if (HasActiveTransaction)
                {
                    CurrentTransaction?.Commit();
                    CurrentTransaction = null;
                }
                HasActiveTransaction = false;
            }
            catch (Exception e)
            {
                throw new InnovatorDatabaseException(e.Message, e);
            }
        }

        public override void RollbackTransaction()
        {
            try
            {
                if (HasActiveTransaction)
                {
                    CurrentTransaction?.Rollback();
                    CurrentTransaction = null;
                }
                HasActiveTransaction = false;
            }
            catch (Exception e)
            {
                throw new InnovatorDatabaseException(e.Message, e);
            }
        }

        /// <summary>
        /// Does nothing when there is no connection or it is already closed, so a transaction flag
        /// can stay set in that case.
        /// </summary>
        public override void RollbackAndClose()
        {
            if (CurrentConnection != null && CurrentConnection.State != ConnectionState.Closed)
            {
                try
                {
                    RollbackTransaction();
                }
                finally
                {
                    CloseConnection();
                }
            }
        }
    }
}
