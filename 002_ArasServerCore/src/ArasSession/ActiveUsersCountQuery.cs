/*
 * Counts users by grouping the USER table on LOGON_ENABLED and summing the group counts into a
 * total and an active figure.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
namespace Aras.Server.Core.ArasSession
{
	internal class ActiveUsersCountQuery : IActiveUsersCountQuery
	{
		private readonly IDatabase _database;

		public ActiveUsersCountQuery(IDatabase database)
		{
			_database = database;
		}

		public TotalAndActiveUsersCount GetTotalAndActiveUsersCount()
		{
			int totalUsersCount = 0;
			int activeUsersCount = 0;

			const string sql =
@"SELECT LOGON_ENABLED logon_enabled, COUNT(LOGON_ENABLED) count_by_logon_enabled
FROM   innovator.[USER] 
GROUP BY LOGON_ENABLED";

			IInnovatorDataSet dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, new InnovatorDBCommandParameterCollection());
			while (!dataSet.Eof)
			{
				int count = Conversions.ToInteger(dataSet["count_by_logon_enabled"]);
				totalUsersCount += count;

				// Only the group whose logon_enabled converts to 1 counts as active; for example,
				// groups 1→7 and 0→3 give a total of 10 and an active count of 7.
				if (Conversions.ToInteger(dataSet["logon_enabled"]) == 1)
					activeUsersCount += count;

				dataSet.MoveNext();
			}

			return new TotalAndActiveUsersCount(totalUsersCount, activeUsersCount);
		}
	}
}
