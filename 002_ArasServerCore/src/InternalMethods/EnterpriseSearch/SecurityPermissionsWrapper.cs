/*
 * Forwards identity expansion to a new IdentityCollectionProvider, built from the given identity
 * cache on each call, and returns its list for the alias identity ids and direction flag.
 */
using System.Collections.Generic;
using Aras.Server.Security;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class SecurityPermissionsWrapper : ISecurityPermissionsWrapper
    {
        public List<string> GetIdentitiesCollectionImplementation(ICacheIdentity cacheIdentity, IList<string> aliasIdentityIds, bool fromRelatedToSourceDirection)
        {
            var collectionProvider = new IdentityCollectionProvider(cacheIdentity);

            return collectionProvider.GetIdentitiesCollectionFromMembers(aliasIdentityIds, fromRelatedToSourceDirection);
        }
    }
}
