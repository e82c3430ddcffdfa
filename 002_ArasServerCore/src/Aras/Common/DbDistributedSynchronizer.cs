/*
 * Shares one value per atomic action across servers by keeping it in a database variable and
 * guarding writes with a SQL Server application lock. GetLockObject must run first for an action,
 * because Acquire and Release index the static Locker map directly and throw if the entry is
 * missing. Acquire decides whether the caller creates, updates or only uses the value, takes the
 * exclusive lock when a write follows, and stores that choice in the holder. Release writes the
 * value, frees the lock, commits a transaction it opened and drops the cached copy.
 */
using System;
using System.Collections.Concurrent;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Security;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Common
{
    internal class DbDistributedSynchronizer : DistributedSynchronizer, IDistributedSynchronizer
    {
        /// <summary>
        /// Set by StartDbUpdate and read by Release. It is true only when this instance began the
        /// transaction, so Acquire and Release for one action must run on the same instance.
        /// </summary>
        bool _ownDbTransaction;

        protected readonly ICacheIdentity _cacheIdentity;
        protected readonly IStorage _cacheStorage;
        protected readonly IDatabase _database;
        protected readonly IInnovatorVariables _innovatorVariables;
        protected readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        protected readonly ITransactionManager _transactionManager;
        protected readonly ISecurityPermissions _permissions;

        /// <summary>
        /// Mutable box that lets the operation chosen in Acquire survive until Release for the same
        /// action.
        /// </summary>
        private class VariableOperationHolder
        {
            public VariableOperation Operation { get; set; }
        }

        /// <summary>
        /// Static, so every instance in the process shares one holder per action.
        /// </summary>
        private static readonly ConcurrentDictionary<AtomicAction, VariableOperationHolder> Locker
            = new ConcurrentDictionary<AtomicAction, VariableOperationHolder>();

        public DbDistributedSynchronizer(
            ICacheIdentity cacheIdentity,
            IStorage cacheStorage,
            IDatabase database,
            IInnovatorVariables innovatorVariables,
            ITokenProtectedFunctions tokenProtectedFunctions,
            ITransactionManager transactionManager,
            ISecurityPermissions permissions): base(cacheStorage)
        {
            _cacheIdentity = cacheIdentity;
            _cacheStorage = cacheStorage;
            _database = database;
            _innovatorVariables = innovatorVariables;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _transactionManager = transactionManager;
            _permissions = permissions;
        }

        /// <summary>
        /// Discards the timestamp for callers that only need the value.
        /// </summary>
        private string GetVariable(string varName, string id)
        {
            return GetVariable(varName, id, out _);
        }

        /// <summary>
        /// Acquire treats a default value of actual as no timestamp and leaves ActualSince
        /// unchanged in that case.
        /// </summary>
        protected virtual string GetVariable(string varName, string id, out DateTime actual)
        {
            return _innovatorVariables.GetVariableValue(varName, id, null, out actual);
        }

        /// <summary>
        /// Acquire synchronization resource
        /// </summary>
        /// <param name="action">Domain specific action</param>
        /// <returns>Domain specific value if available</returns>
        public override object Acquire(AtomicAction action)
        {
            IDisposable ch = null;

            try
            {
                // When permissions are in use, the Administrators identity is granted for the
                // duration of the call, and the grant handle is disposed in finally.
                if (_permissions.IsDefined)
                {
                    Identity administrator = Identity.GetByName("Administrators", _cacheIdentity);
                    ch = _permissions.GrantIdentity(administrator);
                }

                string varName = action.ToString();

                //check if we should clear cache
                VariableOperation updateKind = GetUpdateKind(action);
                if (updateKind == VariableOperation.Update)
                {
                    ClearCache(varName);
                }

                DateTime localActual;

                string variable = GetVariable(varName, VarNameToId(varName), out localActual);

                // ActualSince is shared across instances, and only a real timestamp overwrites it.
                if (localActual != default(DateTime))
                {
                    ActualSince[varName] = localActual;
                }

                // With the default LifeTime of TimeSpan.MaxValue this branch never runs. With a
                // LifeTime of 10 minutes and a value last current 15 minutes ago, the value is
                // reloaded; null means it is still stale, so the caller must rewrite it under the
                // lock.
                if (ActualSince.ContainsKey(varName) && DateTime.UtcNow - ActualSince[varName] > LifeTime)
                {
                    variable = (string)ResetCache(varName);

                    if (variable == null)
                    {
                        Locker[action].Operation = VariableOperation.Update;
                        StartDbUpdate(varName);
                        return null;
                    }
                }
                // A present value is returned; for CountLicenses the lock is also taken so that
                // Release can write the new count.
                if (variable != null)
                {
                    Locker[action].Operation = updateKind;
                    if (updateKind == VariableOperation.Update)
                    {
                        StartDbUpdate(varName);
                    }
                    return variable;
                }

                // No variable exists yet, so Release will add it instead of updating it.
                Locker[action].Operation = VariableOperation.Create;
                StartDbUpdate(varName);

                return null;
            }
            finally
            {
                ch?.Dispose();
            }
        }

        private void StartDbUpdate(string varName)
        {
            // sp_getapplock defaults to a transaction-owned lock, which needs an open transaction.
            // One is started here only if the caller has none, and the flag records who owns it.
            _ownDbTransaction = !_transactionManager.InnovatorDatabase.HasActiveTransaction;

            if (_ownDbTransaction)
            {
                _transactionManager.BeginTransaction();
            }

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
                {"@var_name", InnovatorDataType.string_, varName},
                {"@str_Exclusive", InnovatorDataType.string_, "Exclusive"}
            };

            // The lock resource is the action name, so all servers writing the same action wait on
            // each other.
            _transactionManager.InnovatorDatabase.ExecuteSQL("exec sp_getapplock @var_name, @str_Exclusive", parameters);
        }

        public void Release(AtomicAction action, object value)
        {
            // UseExisting means Acquire took no lock, so nothing is written or released.
            if (Locker[action].Operation == VariableOperation.UseExisting)
            {
                return;
            }

            IDisposable ch = null;

            try
            {
                if (_permissions.IsDefined)
                {
                    Identity administrator = Identity.GetByName("Administrators", _cacheIdentity);
                    ch = _permissions.GrantIdentity(administrator);
                }

                string varName = action.ToString();
                string varId = VarNameToId(varName);

                // value must not be null because it is converted with ToString. The Create choice
                // makes the variable be added rather than updated.
                SetVariable(varId, varName, value.ToString(), Locker[action].Operation == VariableOperation.Create);

                // Marks the value as current now, so later staleness checks in this process
                // measure from this write.
                ActualSince[varName] = DateTime.UtcNow;

                InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
                {
                    {"@var_name", InnovatorDataType.string_, varName}
                };

                _database.InnDatabase.ExecuteSQL("exec sp_releaseapplock @var_name", parameters);

                // Commits only a transaction this instance opened; a transaction owned by the
                // caller is left open.
                if (_ownDbTransaction && _transactionManager.InnovatorDatabase.HasActiveTransaction)
                {
                    _transactionManager.CommitTransaction();
                }

                ClearCache(varName);

                // Resetting the holder makes a second Release without a new Acquire return early.
                Locker[action].Operation = VariableOperation.UseExisting;
            }
            finally
            {
                ch?.Dispose();
            }
        }

        protected virtual void SetVariable(string id, string varName, string value, bool add)
        {
            _innovatorVariables.SetVariable(id, varName, value, add);
        }

        public object GetValue(AtomicAction action)
        {
            var name = action.ToString();
            // For CountLicenses the cached copy is dropped so that the database value is read.
            if (GetUpdateKind(action) != VariableOperation.UseExisting)
            {
                ClearCache(name);
            }

            return GetVariable(name, VarNameToId(name));
        }

        public object GetValue(string key)
        {
            return GetVariable(key, VarNameToId(key));
        }

        public void PutValue(string key, object value)
        {
            throw new NotImplementedException();
        }

        public object GetLockObject(AtomicAction action)
        {
            return Locker.GetOrAdd(action, CreateLockObject);
        }

        private static VariableOperationHolder CreateLockObject(AtomicAction action)
        {
            return new VariableOperationHolder { Operation = VariableOperation.UseExisting };
        }

        /// <summary>
        /// Reloads from the database and only ever moves ActualSince forward, so an older timestamp
        /// never replaces a newer one. It returns null when the value is older than LifeTime.
        /// </summary>
        public override object ResetCache(string key)
        {
            ClearCache(key);

            DateTime actual;
            var value = _innovatorVariables.GetVariableValue(key, VarNameToId(key), null, out actual);
            if (!ActualSince.ContainsKey(key) || actual > ActualSince[key])
            {
                ActualSince[key] = actual;
            }

            if (DateTime.UtcNow - ActualSince[key] > LifeTime)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Two actions are stored under fixed identifiers; every other action uses its own name as
        /// the id, and cache removal follows the same mapping.
        /// </summary>
        protected static string VarNameToId(string name)
        {
            if (name == AtomicAction.CreatePrivateKey.ToString())
            {
                return "83DECDA1E04E4505B28B17658AD1D934";
            }
            if (name == AtomicAction.CountLicenses.ToString())
            {
                return "240291675754464CB9E0288C17D8A02B";
            }

            return name;
        }

        /// <summary>
        /// Removes the entry under the mapped id, not the raw name used by the base class.
        /// </summary>
        internal override void ClearCache(string key)
        {
            _cacheStorage.RemoveObject(VarNameToId(key));
        }
    }
}
