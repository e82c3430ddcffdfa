/*
 * Stores and reads named protected variables through token-guarded database routines, and keeps an
 * in-memory cache in step with the database. A write evicts the cache entry, runs an insert or
 * update stored procedure with the function protection token, and then stores the new value in the
 * cache. A read tries the cache first and falls back to a query against a table function that
 * takes the token as its argument. The base class reaches both paths through the SetVariable and
 * GetVariable overrides.
 */
using System;
using System.Data;
using System.Globalization;
using Aras.Server.Core;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Common
{
    internal class ProtectedDbDistributedSynchronizer : DbDistributedSynchronizer
    {
        public ProtectedDbDistributedSynchronizer(ICacheIdentity cacheIdentity,
            IStorage cacheStorage, IDatabase database,
            Aras.Server.Core.Abstractions.Internal.IInnovatorVariables innovatorVariables,
            ITokenProtectedFunctions tokenProtectedFunctions,
            ITransactionManager transactionManager,
            Aras.Server.Core.Abstractions.Internal.ISecurityPermissions permissions)
            : base(cacheIdentity, cacheStorage, database,
                  innovatorVariables,
                  tokenProtectedFunctions, transactionManager, permissions)
        {
        }

        protected override void SetVariable(string id, string varName, string value, bool add)
        {
            SetVarValue(id, varName, value, add);
        }

        /// <summary>
        /// Rejects a null, empty or whitespace-only value before it touches the cache or the
        /// database. The cache entry is written under id, but reads look it up under
        /// VarNameToId(varName), so the two paths share an entry only when the caller passes the id
        /// that this mapping yields.
        /// </summary>
        internal void SetVarValue(string id, string varName, string value, bool add)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value can't be null", nameof(value));
            // The entry is evicted before the write and refilled only after ExecuteSQL returns, so
            // a failing stored procedure leaves no cached value behind.
            _cacheStorage.RemoveObject(id);
            var innDb = _database.InnDatabase;
            var cmdParams = new InnovatorDBCommandParameterCollection()
            {
                { "@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                { "@variableId", InnovatorDataType.string_, id },
                { "@variableName", InnovatorDataType.string_, varName },
                { "@variableValue", InnovatorDataType.string_, value },
                { "@variableCreatedOn", InnovatorDataType.date_, DateTime.UtcNow }
            };
            // add picks InsertProtectedVariable for a new variable and UpdateProtectedVariable
            // otherwise; both get the same five parameters, including the creation time in UTC.
            string sqlcmd = innDb.QuoteName(add
                ? "InsertProtectedVariable"
                : "UpdateProtectedVariable");
            using (var command = innDb.CreateCommand(sqlcmd, CommandType.StoredProcedure, cmdParams))
            {
                innDb.ExecuteSQL(command);
            }
            _cacheStorage.SetObject(id, value);
        }


        protected override string GetVariable(string varName, string id, out DateTime actual)
        {
            return GetVarValue(varName, out actual);
        }

        /// <summary>
        /// actual stays DateTime.MinValue on a cache hit or when no row is found; only a database
        /// hit sets it from CREATED_ON. Values read from the database are not written back to the
        /// cache.
        /// </summary>
        internal string GetVarValue(string varName, out DateTime actual)
        {
            actual = DateTime.MinValue;
            object value = _cacheStorage.GetObject(VarNameToId(varName));
            if (value != null)
                return value.ToString();

            var cmdParams = new InnovatorDBCommandParameterCollection()
            {
                { "@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                { "@variableName", InnovatorDataType.string_, varName }
            };
            using (var data = _database.InnDatabase.ExecuteSelectCommand(
                "SELECT VALUE, CREATED_ON FROM [innovator].[ProtectedVariable](@accessToken) WHERE NAME = @variableName",
                cmdParams))
            {
                if (!data.Eof)
                {
                    actual = Convert.ToDateTime(data["CREATED_ON"], CultureInfo.InvariantCulture);
                    value = data["VALUE"];
                    // A database NULL in VALUE gives null rather than an empty string.
                    return value == DBNull.Value ? null : value.ToString();
                }
                return null;
            }
        }

        internal override void ClearCache(string key)
        {
            _cacheStorage.RemoveObject(key);
        }
    }
}
