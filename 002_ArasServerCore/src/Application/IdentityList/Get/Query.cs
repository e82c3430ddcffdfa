/*
 * Reads one identity-list row by its id. Ask validates the request first, then runs a single
 * SELECT and maps the first row to an IdentityListInfo, or to null when no row matches.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Application.IdentityList.Get
{
	internal class Query : IQuery<Request, Response>
	{
		private const string IdentityListId = "@IdentityListId";

		private readonly IDatabase _database;
		private readonly Validate _validate;

		public Query(IDatabase database, Validate validate)
		{
			_database = database;
			_validate = validate;
		}

		public virtual Response Ask(Request request)
		{
			_validate.Ask(request);

			return new Response(ToIdentityListInfo(_database.InnDatabase.ExecuteSelectCommand(SqlQuery(), SqlParameters(request))));
		}

		private string SqlQuery()
		{
			// The table hint always contains FORCESEEK. Any isolation hints the database returns
			// are appended after a comma, so a returned "X" gives WITH (FORCESEEK, X), while an
			// empty string gives WITH (FORCESEEK).
			string isolationLevelSqlHints = _database.InnDatabase.GetIsolationLevelSqlHintsForCacheQueries(false);

			string isolationLevelWithHintString = "FORCESEEK" + (string.IsNullOrEmpty(isolationLevelSqlHints) ? string.Empty : ", " + isolationLevelSqlHints);

			return $@"SELECT IDENTITY_LIST_ID, LAST_ACTIVITY_TIME, IDENTITY_LIST
FROM application.IDENTITY_LIST_INFO WITH ({isolationLevelWithHintString})
WHERE IDENTITY_LIST_ID = {IdentityListId}";
		}

		private static InnovatorDBCommandParameterCollection SqlParameters(Request request)
		{
			return new InnovatorDBCommandParameterCollection
			{
				{ IdentityListId, InnovatorDataType.string_, request.IdentityListId },
			};
		}

		/// <summary>
		/// Only the current row is read. Eof on an empty result means the id is unknown, and the
		/// caller then receives a Response holding null.
		/// </summary>
		private static IdentityListInfo ToIdentityListInfo(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet dataSet)
		{
			IdentityListInfo identityListInfo = null;
			if (!dataSet.Eof)
			{
				identityListInfo = new IdentityListInfo
				{
					IdentityListId = dataSet.GetValue<string>("IDENTITY_LIST_ID"),
					LastActivityTime = dataSet.GetValue<DateTime>("LAST_ACTIVITY_TIME"),
					IdentityList = dataSet.GetValue<string>("IDENTITY_LIST"),
				};
			}

			return identityListInfo;
		}
	}
}
