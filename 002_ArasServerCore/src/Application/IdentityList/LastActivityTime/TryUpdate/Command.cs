/*
 * Moves a stored last activity time forward and reads the row back in one SQL batch. Execute
 * builds the SELECT column list from the request, runs the batch through
 * ExecuteAsRegularInSeparateConnectionPool and maps the result to an IdentityListInfo, or to null
 * when the id has no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate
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
			string sqlQuery = GetSqlQuery(request);

			IInnovatorDataSet dataSet = null;
			// The data set is assigned inside the lambda and read only after the call below
			// returns.
			Action action = () => {
				dataSet = _database.InnDatabase.ExecuteSelectCommand(sqlQuery, SqlParameters(request));
			};
			_database.InnDatabase.ExecuteAsRegularInSeparateConnectionPool(action);
				
			IdentityListInfo identityListInfo = ToIdentityListInfo(request, dataSet);

			return new Response(identityListInfo);
		}

		private static InnovatorDBCommandParameterCollection SqlParameters(Request request)
		{
			return new InnovatorDBCommandParameterCollection()
			{
				{ IdentityListId, InnovatorDataType.string_, request.IdentityListInfo.IdentityListId },
				{ NewLastActivityTime, InnovatorDataType.date_, request.IdentityListInfo.LastActivityTime },
			};
		}

		private const string IdentityListId = "@IdentityListId";
		private const string NewLastActivityTime = "@NewLastActivityTime";
		
		private static IdentityListInfo ToIdentityListInfo(Request request, Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet dataSet)
		{
			IdentityListInfo identityListInfo = null;
			if (!dataSet.Eof)
			{
				identityListInfo = new IdentityListInfo {
					IdentityListId = request.IdentityListInfo.IdentityListId,
					LastActivityTime = dataSet.GetValue<DateTime>("LAST_ACTIVITY_TIME"),
					IdentityList = request.IncludeIdentityListToSelect ? dataSet.GetValue<String>("IDENTITY_LIST") : request.IdentityListInfo.IdentityList,
				};
			}

			return identityListInfo;
		}
		
		private static string GetSqlQuery(Request request)
		{
			// Yields "LAST_ACTIVITY_TIME", or "LAST_ACTIVITY_TIME, IDENTITY_LIST" when the flag is
			// set, for the {0} placeholder.
			List<string> selectColumnNames = new List<string> { "LAST_ACTIVITY_TIME" }; 
			if (request.IncludeIdentityListToSelect)
			{
				selectColumnNames.Add("IDENTITY_LIST");	
			}
			string resultColumnNames = string.Join(", ", selectColumnNames);		
			
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, SqlQueryTemplate, resultColumnNames);
		}
		
		/// <summary>
		/// The UPDATE only moves the time forward. A stored time of 10:07 and a new time of 10:05
		/// leave 10:07 in place, and the SELECT then returns 10:07, so callers get the stored value
		/// even when nothing changed.
		/// </summary>
		private static string SqlQueryTemplate => 
		@"UPDATE IdentityListInfo
SET LAST_ACTIVITY_TIME = @NewLastActivityTime
FROM application.IDENTITY_LIST_INFO AS IdentityListInfo WITH (FORCESEEK)
WHERE
	IDENTITY_LIST_ID = @IdentityListId
	AND LAST_ACTIVITY_TIME <= @NewLastActivityTime;

SELECT {0}
FROM application.IDENTITY_LIST_INFO WITH (FORCESEEK)
WHERE IDENTITY_LIST_ID = @IdentityListId";
	}
}
