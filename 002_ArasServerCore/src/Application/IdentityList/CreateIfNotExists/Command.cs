/*
 * Inserts an identity-list row and its member rows in one SQL batch, but only when no row with
 * that id exists yet. Execute builds the parameters from the request's IdentityListInfo, runs the
 * batch through ExecuteAsRegularInSeparateConnectionPool and wraps the count that ExecuteSQL
 * returns in a Response.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList.CreateIfNotExists
{
	internal class Command : ICommand<Request, Response>
	{
		private readonly IDatabase _database;

		public Command(IDatabase database)
		{
			_database = database;
		}

		public virtual Response Execute(Request request)
		{
			int numberOfRowsUpdated = 0;
			// The lambda writes into the captured local, which is read only after the call below
			// returns; it stays 0 if the action is not run.
			Action action = () => {
				numberOfRowsUpdated = _database.InnDatabase.ExecuteSQL(SqlQuery, SqlParameters(request));
			};
			_database.InnDatabase.ExecuteAsRegularInSeparateConnectionPool(action);

			return new Response(numberOfRowsUpdated);
		}

		private static InnovatorDBCommandParameterCollection SqlParameters(Request request)
		{
			return new InnovatorDBCommandParameterCollection()
			{
				{ IdentityListId, InnovatorDataType.string_, request.IdentityListInfo.IdentityListId },
				{ LastActivityTime, InnovatorDataType.date_, request.IdentityListInfo.LastActivityTime },
				{ IdentityList, InnovatorDataType.text_, request.IdentityListInfo.IdentityList },
			};
		}

		private const string IdentityListId = "@IdentityListId";
		private const string LastActivityTime = "@LastActivityTime";
		private const string IdentityList = "@IdentityList";
		
		/// <summary>
		/// XLOCK with HOLDLOCK keeps an exclusive lock on the looked-up key while the batch runs,
		/// so two callers with the same id cannot both pass the NOT EXISTS check and insert twice.
		/// When the row already exists, nothing is inserted.
		/// </summary>
		private static string SqlQuery => 
@"IF NOT EXISTS 
	(SELECT * FROM application.IDENTITY_LIST_INFO WITH (XLOCK, HOLDLOCK, FORCESEEK)
	WHERE IDENTITY_LIST_ID = @IdentityListId)
BEGIN
	INSERT application.IDENTITY_LIST_INFO (IDENTITY_LIST_ID, LAST_ACTIVITY_TIME, IDENTITY_LIST)
	VALUES (@IdentityListId, @LastActivityTime, @IdentityList);

	INSERT INTO application.IDENTITY_LIST 
	SELECT @IdentityListId, ID FROM innovator.GenerateTableOfIDs(@IdentityList)
END";
	}
}
