using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Reads and writes rows of the VARIABLE table. A read by name goes through the variable cache;
    /// a read by id goes through the cache storage under that id, which the distributed
    /// synchronizers clear before they read a value that may have changed.
    /// </summary>
    internal class InnovatorVariables : IInnovatorVariables
    {
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        private readonly Aras.Common.IStorage _cacheStorage;
        private readonly IDatabase _database;

        public InnovatorVariables(ICacheInnovatorVariables cacheInnovatorVariables, Aras.Common.IStorage cacheStorage, IDatabase database)
        {
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _cacheStorage = cacheStorage;
            _database = database;
        }

        /// <summary>
        /// The value of the variable, or defaultValue when no variable has that name.
        /// </summary>
        public string GetVariableValue(string name, string defaultValue)
        {
            return _cacheInnovatorVariables.GetVarInfo(name, null)?.Value ?? defaultValue;
        }

        /// <summary>
        /// As GetVariableValue(name, defaultValue); actual is the time of the last change of the
        /// variable (default when there is none).
        /// </summary>
        public string GetVariableValue(string name, string id, string defaultValue, out DateTime actual)
        {
            var varInfo = _cacheStorage.GetObject(id) as VarInfo;
            if (varInfo == null)
            {
                varInfo = VarInfo.GetInstance(name, id, _database.InnDatabase);
                _cacheStorage.SetObject(id, varInfo);
            }

            actual = varInfo?.Actual ?? default;
            return varInfo?.Value ?? defaultValue;
        }

        /// <summary>
        /// Adds the variable (add) or changes the value of the existing one, then drops its cached
        /// copy.
        /// </summary>
        public void SetVariable(string id, string name, string value, bool add)
        {
            string sql = add
                ? "INSERT INTO [VARIABLE] ([ID], [CONFIG_ID], [NAME], [KEYED_NAME], [VALUE], [CREATED_ON]) VALUES (@id, @id, @name, @name, @value, @now)"
                : "UPDATE [VARIABLE] SET [VALUE] = @value, [MODIFIED_ON] = @now WHERE [ID] = @id";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.string_, id },
                { "@name", InnovatorDataType.string_, name },
                { "@value", InnovatorDataType.string_, value },
                { "@now", InnovatorDataType.date_, DateTime.UtcNow }
            };
            _database.InnDatabase.ExecuteSQL(sql, parameters);
            _cacheStorage.RemoveObject(id);
        }
    }
}
