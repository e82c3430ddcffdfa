/*
 * Answers a password request in three steps. It stores the action on the handler, runs a
 * parameterized select against the token-protected USER table function with the protection token
 * and the requested user name, and returns the PASSWORD column of the current row.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;
namespace Aras.Server.Core.Authentication
{
	/// <summary>
	/// A <see cref="IActionHandler{TAction, TResult}"/> implementation providing an ability to get a user's password.
	/// </summary>
	/// <remarks>See <seealso cref="GetUserPassword"/></remarks>
	internal sealed class GetUserPasswordHandler : IActionHandler<GetUserPassword, string>
	{
		private readonly IDatabase _database;

		private readonly ITokenProtectedFunctions _tokenProtectedFunctions;

		/// <summary>
		/// WithAction sets this on each Invoke and SqlParameters reads it, so the action is shared
		/// state between those steps.
		/// </summary>
		private GetUserPassword _action = default;

		public GetUserPasswordHandler(IDatabase database, ITokenProtectedFunctions tokenProtectedFunctions)
		{
			_database = database;
			_tokenProtectedFunctions = tokenProtectedFunctions;
		}

		public string Invoke(GetUserPassword action) => WithAction(action).Password();

		private string Password() => PasswordFromDataSet(ExecuteSqlCommand());

		private static string PasswordFromDataSet(IInnovatorDataSet dataSet) => dataSet["PASSWORD"].ToString();

		private IInnovatorDataSet ExecuteSqlCommand()
		{
			var dataSet = _database.InnDatabase.ExecuteSelectCommand(SqlQuery(), SqlParameters());
			// No matching row means the login is unknown, which is reported as an "Invalid
			// username." exception.
			if (dataSet.Eof)
				throw new InnovatorServerException("Invalid username.");

			return dataSet;
		}

		/// <summary>
		/// Only the table name is interpolated; the token and the user name are passed as
		/// parameters.
		/// </summary>
		private string SqlQuery() => "SELECT password \r\n" +
									 $"FROM [tokenprotected].{_database.InnDatabase.GetTableName("USER")}(@token) \r\n" +
									 "WHERE login_name=@username";

		private InnovatorDBCommandParameterCollection SqlParameters() => new InnovatorDBCommandParameterCollection
		{
			{ "@token", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
			{ "@username", InnovatorDataType.string_, _action.Username }
		};

		private GetUserPasswordHandler WithAction(GetUserPassword action)
		{
			_action = action;

			return this;
		}
	}
}
