/*
 * Adds an ES_UserMapping item for each user that has no mapping row yet. Main creates an Innovator
 * over the server connection and stores the database handle in fields. It then calls
 * GetNewUserIds, which reads the unmapped user ids. UpdateUserMapping then submits add requests
 * for those ids in batches, while holding the ES administrator identity. The fields are set at the
 * start of Main because both helpers read them, so the helpers only work after Main has begun.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace Aras.Server.Core.EnterpriseSearch
{
	// A method created for synchronization of missing users in ES_UserMapping.

	internal class EnterpriseSearchSynchronizeUserMappingHandler : IInternalMethod
	{
		/// <summary>
		/// Largest number of ids sent in one AML request; for example, 250 missing ids go out as
		/// batches of 100, 100 and 50.
		/// </summary>
		private const int Paging = 100;
		private readonly IDatabase _database;
		private readonly Aras.IOM.IServerConnection _serverConnection;
		private Innovator _innovator;
		private InnovatorDatabase _innovatorDatabase;
		private readonly Aras.Server.Core.Abstractions.Internal.ISecurityPermissions _secPermissions;

		public EnterpriseSearchSynchronizeUserMappingHandler(IDatabase database, Aras.IOM.IServerConnection serverConnection, Aras.Server.Core.Abstractions.Internal.ISecurityPermissions secPermissions)
		{
			_database = database;
			_serverConnection = serverConnection;
			_secPermissions = secPermissions;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			_innovator = new Innovator(_serverConnection);
			_innovatorDatabase = _database.InnDatabase;

			var missingUserIds = GetNewUserIds();

			if (missingUserIds.Any())
			{
				UpdateUserMapping(missingUserIds);
			}
		}

		private void UpdateUserMapping(List<string> userIds)
		{
			if (userIds == null || userIds.Count == 0)
			{
				return;
			}

			// The elevated identity is held for all batches and released when the using block
			// ends.
			using (_secPermissions.GrantIdentity(SysIdentities.EsAdministrator))
			{
				int index = 0;

				while (index < userIds.Count)
				{
					// Math.Min keeps the final range inside the list, so a short last batch takes
					// only the remaining ids.
					List<string> pagedIds = userIds.GetRange(index, Math.Min(Paging, userIds.Count - index));
					StringBuilder queryBuilder = new StringBuilder("<AML>");
					foreach (string pagedId in pagedIds)
					{
						// SecurityElement.Escape replaces XML special characters in the id so the
						// value cannot break the AML markup.
						queryBuilder.Append(string.Format(CultureInfo.InvariantCulture, "<Item type='ES_UserMapping' action='add'><user_id>{0}</user_id></Item>", SecurityElement.Escape(pagedId)));
					}

					queryBuilder.Append("</AML>");

					_innovator.applyAML(queryBuilder.ToString());

					index += pagedIds.Count;
				}
			}
		}

		private List<string> GetNewUserIds()
		{
			var missingUserList = new List<string>();
			// The left join yields a NULL USER_ID exactly when a user has no mapping row, so only
			// unmapped users are selected.
			var query = "SELECT [USER].ID FROM innovator.[USER] " +
					"LEFT JOIN innovator.ES_USERMAPPING ON [USER].ID = USER_ID " +
						"WHERE USER_ID IS NULL";
			try
			{
				var dataSet = _innovatorDatabase.ExecuteSelectCommand(query);

				while (!dataSet.Eof)
				{
					string userId = (string)dataSet["ID"];
					missingUserList.Add(userId);
					dataSet.MoveNext();
				}
			}
			catch
			{
				// Any failure while querying or reading rows surfaces as this one server
				// exception, and the original exception is not attached.
				throw new InnovatorServerException("Unable to find missing users in user mapping.");
			}
			return missingUserList;
		}
	}
}
