/*
 * Declares a database connection with SQL dialect helpers, transaction control and command
 * execution. Parameterized commands take an InnovatorDBCommandParameterCollection, which callers
 * build up; ConvertDotNetDateToSqlDate and GetUniqueParameterName also receive that collection.
 */
namespace Aras.Server.Core
{
    /// <summary>
    /// A database connection with its SQL dialect helpers.
    /// </summary>
    public interface IInnovatorDatabase
    {
        string QuoteName(string name);
        string GetTableName(ItemTypeInfo itemType);
        string sqlNull();
        string ConvertDotNetDateToSqlDate(DateTime dt, InnovatorDBCommandParameterCollection dbCmdParams);
        bool TableExists(string tableName);
        bool TableColumnExists(string tableName, string columnName);
        string GetNextSequenceValue(string criteriaColumn, string criteriaValue);
        string EngineEdition { get; }
        string DatabaseServerName { get; }
        ILocker CreateDatabaseLocker();
        string GetIsolationLevelSqlHintsForCacheQueries(bool fullStatement = true);
        void CloseConnection();
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        InnovatorDataSet ExecuteSelectCommand(string cmdText);
        /// <summary>
        /// Same as the overload above, but with parameters bound from the collection.
        /// </summary>
        InnovatorDataSet ExecuteSelectCommand(string cmdText, InnovatorDBCommandParameterCollection cmdParameterCollection);
        int ExecuteSQL(string cmdText, InnovatorDBCommandParameterCollection cmdParameterCollection);
        string GetTableName(string name);

        /// <summary>
        /// idsList and selectWithParameterName are passed by ref, so the call can replace the
        /// caller's strings as well as returning its answer.
        /// </summary>
        bool IsIdListStandard(ref string idsList, string dbCmdParameterName, ref string selectWithParameterName);

        string GetUniqueParameterName(string tableName, string propName, InnovatorDBCommandParameterCollection dbParameters);
    }
}
