/*
 * Pairs SQL text with its parameter collection, so a builder can return both in one object.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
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
