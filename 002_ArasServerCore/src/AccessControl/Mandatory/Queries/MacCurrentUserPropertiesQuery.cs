using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	/// <summary>
	/// Reads the requested properties of every user: user id mapped to property name mapped to the
	/// value, read as the type the context gives for that property.
	/// </summary>
	internal class MacCurrentUserPropertiesQuery : IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
	{
		private const string EscapedIdAliasName = "$ID"; // The $ prefix avoids a collision with a property alias.

		private readonly IDatabase _database;

		public MacCurrentUserPropertiesQuery(IDatabase database)
		{
			_database = database;
		}

		public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentUserPropertiesQueryContext queryContext)
		{
			if (queryContext == null)
			{
				throw new ArgumentNullException(nameof(queryContext));
			}

			var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();
			// With nothing to collect, the result is empty and no query runs.
			if (!queryContext.PropertiesToCollect.Any())
			{
				return result;
			}

			var sbSql = new StringBuilder();
			sbSql.AppendWindowsLine($"SELECT ID '{EscapedIdAliasName}', " + string.Join(", ", queryContext.PropertiesToCollect.Keys.Select(_database.InnDatabase.QuoteName)));
			sbSql.AppendWindowsLine("FROM " + _database.InnDatabase.GetTableName("User"));

			foreach (var user in _database.InnDatabase.ExecuteSelectCommand(sbSql.ToString()).Enumerate())
			{
				var userProperties = new Dictionary<string, object>(queryContext.PropertiesToCollect.Count);
				foreach (var property in queryContext.PropertiesToCollect)
				{
					userProperties.Add(property.Key, user.GetValueOfType(property.Key, property.Value));
				}

				result[user.GetValue<string>(EscapedIdAliasName)] = userProperties;
			}

			return result;
		}
	}
}
