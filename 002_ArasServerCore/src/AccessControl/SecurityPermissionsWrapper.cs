/*
 * Implements ISecurityPermissionsWrapper by building a new IdentityCollectionProvider over the
 * given identity cache on each call and passing the alias identity IDs and direction flag to it
 * unchanged.
 */
using System.Collections.Generic;

using Aras.Server.Core;
using Aras.Server.Security;

namespace Aras.Server.Core.AccessControl
{
	class SecurityPermissionsWrapper : ISecurityPermissionsWrapper
	{
		public List<string> GetIdentitiesCollectionImplementation(ICacheIdentity cacheIdentity, IList<string> aliasIdentityIds, bool fromRelatedToSourceDirection)
		{
			var sessionsComponent = new IdentityCollectionProvider(cacheIdentity);
			return sessionsComponent.GetIdentitiesCollectionFromMembers(aliasIdentityIds, fromRelatedToSourceDirection);
		}
	}
}
