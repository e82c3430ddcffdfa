/*
 * Pairs an SQL string with its parameter collection in get-only properties that the constructor
 * sets once.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal class SqlQuery
    {
        public string Sql { get; }
        public InnovatorDBCommandParameterCollection Parameters { get; }

        public SqlQuery(string sql, InnovatorDBCommandParameterCollection parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }
    }
}
