/*
 * Holds one item id and the mutable set of user ids allowed to see it; duplicate user ids collapse
 * in the hash set.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class FetchPermissionsResultItem
	{
		public FetchPermissionsResultItem(string itemId)
		{
			ItemId = itemId;
			UserIds = new HashSet<string>();
		}

		internal string ItemId { get; }

		internal ISet<string> UserIds { get; }
	}
}
