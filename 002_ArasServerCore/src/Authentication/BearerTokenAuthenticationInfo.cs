/*
 * Holds authentication info for bearer tokens: the token and its authentication type, with the
 * user's password loaded lazily from the database instead of at construction.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Authentication
{
	internal class BearerTokenAuthenticationInfo : BaseAuthenticateInfo
	{
		private readonly IDatabase _db;
		private readonly ITokenProtectedFunctions _tokenProtectedFunctions;

		internal string AuthenticationType { get; }
		internal string Token { get; }

		internal BearerTokenAuthenticationInfo(string token, string userName, IDatabase db, string authenticationType, ITokenProtectedFunctions tokenProtectedFunctions) : base(userName, null)
		{
			_db = db;
			_tokenProtectedFunctions = tokenProtectedFunctions;

			Token = token;
			AuthenticationType = authenticationType;
		}

		internal override string UserPassword
		{
			get
			{
				// Only the first read runs a query. It reads the password through a
				// token-protected table function filtered by login name and keeps the result in
				// _userPassword for later reads.
				if (_userPassword == null)
				{
					var role = _db.InnDatabase;
					const string sqlBase = "SELECT password FROM [tokenprotected].{0}(@token) WHERE login_name=@user";
					var sql = string.Format(sqlBase, _db.InnDatabase.GetTableName("USER"));
					var parameters = new InnovatorDBCommandParameterCollection
					{
						{"@token", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken},
						{"@user", InnovatorDataType.string_, _userName}
					};
					var dataSet = role.ExecuteSelectCommand(sql, parameters);

					// If no row matches the login name, authentication ends with an error.
					if (dataSet.Eof)
					{
						throw new InnovatorServerException("Invalid user name.");
					}

					_userPassword = dataSet["PASSWORD"].ToString();
				}
				return _userPassword;
			}
		}
	}
}
