/*
 * Runs a command under a named lock on a background task. A static per-process dictionary records
 * which lock keys are being processed, so a second request for a busy key returns false at once
 * instead of queuing. The worker takes a database lock inside a transaction and runs the command
 * while the lock is held. A batch command is rerun pass after pass until it reports that it is
 * done. The dictionary entry and the database lock are released after every pass, even one that
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class ExclusiveDbCommandInvoker : IDbCommandInvoker
    {
        /// <summary>
        /// Counts how many passes in this process currently hold each lock key. A key is present
        /// only while its count is above zero, and every access goes through Sync.
        /// </summary>
        private static readonly Dictionary<string, int> Locks = new Dictionary<string, int>();
        private static readonly object Sync = new object();

        private readonly string _lockKey;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        internal ExclusiveDbCommandInvoker(Microsoft.Extensions.Logging.ILogger logger, string lockKey)
        {
            if (string.IsNullOrEmpty(lockKey))
            {
                throw new ArgumentNullException(nameof(lockKey));
            }

            _lockKey = lockKey;
            _logger = logger;
        }

        public Task<bool> ExecuteAsync(IDatabase database, IDbCommand command)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // This check sees only this process's dictionary; the database lock taken later is
            // what guards across processes.
            if (IsCommandExecuting(_lockKey))
            {
                // some command is executing now; return false to indicate that update wasn't done
                return Task.FromResult(false);
            }
            
            // The work runs on another task, so the caller gets a pending task rather than
            // blocking. The logger and the flag are passed to an overload of StartNew whose code
            // is not shown here.
            var task = Task
                .Factory
                .StartNew(() =>
                    {
                        ProcessCommandExecution(database, command, _lockKey);
                    }, true, _logger, TaskCreationOptions.PreferFairness)
                .ContinueWith(x =>
                    {
                        // Rethrows any exception from the worker, so the returned task faults
                        // instead of resolving. Otherwise the result is true.
                        x.GetAwaiter().GetResult();
                        return true;
                    });

            return task;
        }

        private static bool IsCommandExecuting(string lockKey)
        {
            lock (Sync)
            {
                return Locks.ContainsKey(lockKey);
            }
        }

        private static void ProcessCommandExecution(IDatabase database, IDbCommand command, string lockKey)
        {
            bool executed = true;

            // Each pass gets a fresh connection and transaction, so a batch command commits each
            // chunk of its work separately.
            do
            {
                executed = true;
                using (var dbConnection = new DbConnectionWrapper(database))
                {
                    var connection = dbConnection.Connection;
                    
                    bool lockExist = false;
                    object lockToken = null;
                    ILocker locker = null;

                    try
                    {
                        connection.BeginTransaction();

                        locker = connection.CreateDatabaseLocker();
                        // The lock is taken through the current connection's locker. The command
                        // runs only when TryGetLock sets lockExist; otherwise executed stays true
                        // and the loop ends without running anything.
                        lockToken = locker.TryGetLock(lockKey, ref lockExist);
                        if (lockExist)
                        {
                            lock (Sync)
                            {
                                if (Locks.ContainsKey(lockKey))
                                {
                                    Locks[lockKey]++;
                                }
                                else
                                {
                                    Locks[lockKey] = 1;
                                }
                            }

                            // False means a batch command ran and wants another pass. For example,
                            // a batch command whose CanExecute is true three times and then false
                            // runs in three committed passes, and the fourth pass ends the loop.
                            executed = DoExecute(connection, command);

                            connection.CommitTransaction();
                        }
                    }
                    catch
                    {
                        connection.RollbackTransaction();
                        throw;
                    }
                    finally
                    {
                        // The cleanup runs on success and on exception alike. The count is
                        // decremented and the key is removed at zero, so IsCommandExecuting
                        // reports the key as free again. For example, a count of 1 becomes 0 and
                        // the entry is removed.
                        if (lockExist)
                        {
                            lock (Sync)
                            {
                                if (Locks.ContainsKey(lockKey))
                                {
                                    var count = Locks[lockKey];
                                    --count;
                                    if (count == 0)
                                    {
                                        Locks.Remove(lockKey);
                                    }
                                    else
                                    {
                                        Locks[lockKey] = count;
                                    }
                                }
                            }
                            if (lockToken != null)
                            {
                                locker.ReleaseLock(lockToken);
                            }
                        }
                    }
                }
                // for batch execution it is need to continue execution until the state is false.
            } while (!executed);
        }

        /// <summary>
        /// Returns true when the command should not be run again. That is the case when CanExecute
        /// is false, or when the command ran and does not support batches. It returns false only
        /// when the command ran and supports batching.
        /// </summary>
        private static bool DoExecute(IInnovatorDatabase conn, IDbCommand command)
        {
            bool executed = true;
            
            command.SetDatabase(conn);
            if (command.CanExecute())
            {
                command.Execute();

                if (command.IsBatchExecutionSupported)
                {
                    executed = false;
                }
            }

            return executed;
        }
    }
}
