/*
 * Carries the item ids to check and the SQL that a visibility policy access check uses.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class HasUserVisibilityPolicyAccessContext
	{
		public IEnumerable<string> ItemIds { get; }
		public string Sql { get; }

		public HasUserVisibilityPolicyAccessContext(IEnumerable<string> itemIds, string sql)
		{
			ItemIds = itemIds;
			Sql = sql;
		}
	}
}
