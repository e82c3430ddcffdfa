/*
 * Holds a SQL text together with the parameter collection it must be executed with; both are set
 * once in the constructor and exposed read-only.
 */
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty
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
