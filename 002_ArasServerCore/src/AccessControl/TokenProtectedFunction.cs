using System.Globalization;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// A table function in the tokenprotected schema, named after the permission's instance data.
	/// It returns the rows of the item type's table only to a caller that passes the function
	/// protection token, so server code can read columns that are closed to plain queries.
	/// </summary>
	internal class TokenProtectedFunction
	{
		/// <summary>
		/// Placeholder {0} is the sanitized function name and {1} the quoted table name.
		/// </summary>
		private const string TokenProtectedFunctionTemplate =
@"FUNCTION [tokenprotected].{0}
(
	@token NVARCHAR(MAX)
)
RETURNS TABLE
AS
RETURN
(
	SELECT * FROM {1} WHERE @token = [protected].[getProtectionToken]()
)";

		public TokenProtectedFunction(string instanceData)
		{
			InstanceData = instanceData;
		}

		public string InstanceData { get; }

		public string ToSql(string tableName)
		{
			var functionName = SqlQueryHelper.GetSafeDbObjectName(InstanceData);
			return string.Format(CultureInfo.InvariantCulture, TokenProtectedFunctionTemplate, functionName, tableName);
		}
	}
}
