/*
 * Reports user counts from one aggregate query over the USER table and emits them as a Users
 * group. The mapping list pairs each SQL column alias with its element name and sets the output
 * order. On success each value is read from the result by alias; on any exception every listed
 * element is returned with Error status and the exception type name.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects statistics of users.
	/// </summary>
	internal class UsersStatisticCollector : IStatisticCollector
	{
		/// <summary>
		/// Aliases must match the AS names in the query, and the list order is the order of the
		/// emitted elements.
		/// </summary>
		private static readonly List<(string dbColumnReference, string statisticElementName)> StatisticElementNamesByColumnName = new List<(string dbColumnReference, string statisticElement)>
		{
			("number_of_users", "NumberOfUsers"),
			("number_of_active_users", "NumberOfActiveUsers"),
			("number_of_new_users_since_last_collected_on", "NumberOfNewUsersSinceLastCollectedOn"),
			("number_of_active_users_in_last_1_days", "NumberOfActiveUsersInLast1Days"),
			("number_of_active_users_in_last_15_days", "NumberOfActiveUsersInLast15Days"),
			("number_of_active_users_in_last_30_days", "NumberOfActiveUsersInLast30Days"),
			("number_of_active_users_in_last_60_days", "NumberOfActiveUsersInLast60Days"),
			("number_of_active_users_in_last_90_days", "NumberOfActiveUsersInLast90Days")
		};


		private static string StatisticName { get; } = "Users";
		private StatisticCollectorOptions CollectorOptions { get; }


		internal UsersStatisticCollector(StatisticCollectorOptions collectorOptions)
		{
			CollectorOptions = collectorOptions;
		}


		public StatisticElement Collect(StatisticsContext context)
		{
			try
			{
				var (dbCommand, dbCommandParameterCollection) = GetDbCommand(context);
				var dataSet = CollectorOptions.InnDatabase.ExecuteSelectCommand(dbCommand, dbCommandParameterCollection);

				return CreateAggregateStatisticElement(dataSet);
			}
			catch (Exception exception)
			{
				return CreateAggregateStatisticElement(exception);
			}
		}


		private static (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			// The current time comes from the application server in UTC, not from the database
			// clock.
			var dbCommandParameterCollection = new InnovatorDBCommandParameterCollection
			{
				{ "@last_collected_on", InnovatorDataType.date_, context.LastCollectedOn },
				{ "@utc_now", InnovatorDataType.date_, DateTime.UtcNow },
			};

			// COUNT ignores the NULL from ELSE, so each column counts only rows meeting its
			// condition, all in one scan. DATEDIFF(DAY) counts midnights crossed: a login at 23:00
			// yesterday with now at 01:00 gives 1 and falls in the 1-day count, while a NULL
			// last_login_date counts in none. The new-user count also requires logon enabled and a
			// strictly later created_on.
			var dbCommand =
@"
SELECT
	COUNT(CASE WHEN is_current = '1' THEN 1 ELSE NULL END) AS number_of_users,
	COUNT(CASE WHEN logon_enabled = '1' THEN 1 ELSE NULL END) AS number_of_active_users,
	COUNT(CASE WHEN created_on > @last_collected_on and logon_enabled = '1' THEN 1 ELSE NULL END) AS number_of_new_users_since_last_collected_on,
	COUNT(CASE WHEN DATEDIFF(DAY, last_login_date, @utc_now) <= 1 THEN 1 ELSE NULL END) AS number_of_active_users_in_last_1_days,
	COUNT(CASE WHEN DATEDIFF(DAY, last_login_date, @utc_now) <= 15 THEN 1 ELSE NULL END) AS number_of_active_users_in_last_15_days,
	COUNT(CASE WHEN DATEDIFF(DAY, last_login_date, @utc_now) <= 30 THEN 1 ELSE NULL END) AS number_of_active_users_in_last_30_days,
	COUNT(CASE WHEN DATEDIFF(DAY, last_login_date, @utc_now) <= 60 THEN 1 ELSE NULL END) AS number_of_active_users_in_last_60_days,
	COUNT(CASE WHEN DATEDIFF(DAY, last_login_date, @utc_now) <= 90 THEN 1 ELSE NULL END) AS number_of_active_users_in_last_90_days
FROM innovator.[USER] WITH(NOLOCK);";

			return (dbCommand, dbCommandParameterCollection);
		}


		private static StatisticElement CreateAggregateStatisticElement(Abstractions.Internal.IInnovatorDataSet dataSet)
		{
			var usersStatisticElements = new System.Collections.Generic.List<StatisticElement>();

			// Elements are built in list order, each with Ok status whatever its value.
			foreach (var (dbColumnReference, statisticElementName) in StatisticElementNamesByColumnName)
			{
				// Reads by alias from the current row of the single-row aggregate result.
				var statisticElementValue = dataSet.GetValue<object>(dbColumnReference);
				var usersStatisticElement = new ValueStatisticElement(
					statisticElementName, StatisticElementStatus.Ok, statisticElementValue);

				usersStatisticElements.Add(usersStatisticElement);
			}

			return new AggregateStatisticElement(StatisticName, usersStatisticElements);
		}

		private static StatisticElement CreateAggregateStatisticElement(Exception exception)
		{
			var usersStatisticElements = new List<StatisticElement>();

			foreach (var (_, statisticElementName) in StatisticElementNamesByColumnName)
			{
				// Every element carries the same exception type, and no element reports a partial
				// value.
				var exceptionType = exception.GetType().FullName;
				var usersStatisticElement = new ValueStatisticElement(
					statisticElementName, StatisticElementStatus.Error, exceptionType);

				usersStatisticElements.Add(usersStatisticElement);
			}

			return new AggregateStatisticElement(StatisticName, usersStatisticElements);
		}
	}
}
