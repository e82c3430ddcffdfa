/*
 * Declares one method that takes an identity cache, alias identity ids and a direction flag, and
 * returns a list of strings.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface ISecurityPermissionsWrapper
    {
        List<string> GetIdentitiesCollectionImplementation(ICacheIdentity cacheIdentity, IList<string> aliasIdentityIds, bool fromRelatedToSourceDirection);
    }
}
