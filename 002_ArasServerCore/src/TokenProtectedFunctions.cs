/*
 * Declares an internal contract and a narrower public one that exposes only the protection token,
 * then implements both. Each function's SQL text comes from the permission's
 * TokenProtectedFunction, given the table name for its instance data, and runs with a CREATE or
 * ALTER prefix. Drop checks the schema's statement map first, and regeneration drops and then
 * creates. The initial rebuild compares stored statements with the expected text to create, alter
 * or skip each permission's function.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core
{
	internal interface ITokenProtectedFunctions
	{
		string FunctionProtectionToken { get; }

		void CreateTokenProtectedFunction(IItemTypePermission permission);

		void DropTokenProtectedFunction(string functionName);

		void RegenerateTokenProtectedFunction(IItemTypePermission permission);

		void PerformInitialSqlModulesRebuild(IEnumerable<IItemTypePermission> itemTypePermissions);
	}

	public interface ITokenProtectedFunctionsPublicAPI
	{
		string FunctionProtectionToken { get; }
	}
}

namespace Aras.Server.Core
{
	using System;
	using System.Collections.Generic;
	using Aras.Server.Core.AccessControl;
	using Aras.Server.Core.DBClasses;

	/// <summary>
	/// Keeps one token-protected table function per item type permission in step with its
	/// permission, and gives the token that those functions ask for.
	/// </summary>
	internal class TokenProtectedFunctions : ITokenProtectedFunctions, ITokenProtectedFunctionsPublicAPI
	{
		/// <summary>
		/// Runs the CREATE and ALTER statements and resolves table names.
		/// </summary>
		private readonly IDatabase _database;
		/// <summary>
		/// The token is not kept in a field; every FunctionProtectionToken read asks this cache.
		/// </summary>
		private readonly ICacheTokenProtectedFunctions _cacheTokenProtectedFunctions;
		/// <summary>
		/// Reads function statements in a schema and drops functions.
		/// </summary>
		private readonly ISqlFunctionHelper _sqlFunctionHelper;

		public TokenProtectedFunctions(IDatabase database, ICacheTokenProtectedFunctions cacheTokenProtectedFunctions, ISqlFunctionHelper sqlFunctionHelper)
		{
			_database = database;
			_cacheTokenProtectedFunctions = cacheTokenProtectedFunctions;
			_sqlFunctionHelper = sqlFunctionHelper;
		}

		public string FunctionProtectionToken => _cacheTokenProtectedFunctions.GetFunctionProtectionToken();

		public void CreateTokenProtectedFunction(IItemTypePermission permission)
		{
			// ToSql returns text without a leading verb, so the same text serves CREATE here and
			// ALTER in the rebuild.
			_database.InnDatabase.ExecuteSQL("CREATE " + ToSql(permission));
		}

		/// <summary>
		/// A function that does not exist is left alone.
		/// </summary>
		public void DropTokenProtectedFunction(string functionName)
		{
			// The map is asked only for this one name; a name absent from it means there is
			// nothing to drop.
			if (_sqlFunctionHelper.GetFunctionStatementMap(Constants.TokenprotectedScheme, new[] { functionName }).ContainsKey(functionName))
			{
				_sqlFunctionHelper.DropSqlFunction(Constants.TokenprotectedScheme, functionName);
			}
		}

		public void RegenerateTokenProtectedFunction(IItemTypePermission permission)
		{
			// InstanceData is the name that functions are looked up by in the statement map, and
			// dropping first lets the following CREATE meet no existing function.
			DropTokenProtectedFunction(permission.InstanceData);
			CreateTokenProtectedFunction(permission);
		}

		/// <summary>
		/// Creates the missing functions and alters those whose text differs; functions already as
		/// expected are not touched.
		/// </summary>
		public void PerformInitialSqlModulesRebuild(IEnumerable<IItemTypePermission> itemTypePermissions)
		{
			// One lookup for the whole schema, rather than one per permission.
			var actualStatements = _sqlFunctionHelper.GetFunctionStatementMap(Constants.TokenprotectedScheme);
			// Functions in the schema with no matching permission here are left as they are.
			foreach (var permission in itemTypePermissions)
			{
				// Built once and reused for the expected CREATE text and for the ALTER.
				string sql = ToSql(permission);
				string expectedStatement = "CREATE " + sql;
				// Nothing stored under InstanceData means the function is missing, so it is
				// created.
				if (!actualStatements.TryGetValue(permission.InstanceData, out var actualStatement))
				{
					_database.InnDatabase.ExecuteSQL(expectedStatement);
				}
				else if (!string.Equals(actualStatement, expectedStatement, StringComparison.Ordinal))
				{
					// The comparison is ordinal, so a stored statement that differs from the
					// expected CREATE text even in the case of one letter is altered. An exact
					// match runs no SQL.
					_database.InnDatabase.ExecuteSQL("ALTER " + sql);
				}
			}
		}

		private string ToSql(IItemTypePermission permission)
		{
			var function = permission.GetTokenProtectedFunction();
			// The function carries its own InstanceData, which GetTableName turns into the table
			// name that the SQL text is built around.
			return function.ToSql(_database.InnDatabase.GetTableName(function.InstanceData));
		}
	}
}
