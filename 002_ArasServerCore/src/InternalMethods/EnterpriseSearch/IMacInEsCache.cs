/*
 * Declares lookups for a Mac current user by user id and for the active Mac policies having CanGet
 * and CanDiscover for one item type id.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IMacInEsCache
    {
        MacCurrentUser GetMacCurrentUserById(string userId);

        IReadOnlyCollection<MacPolicy> GetActiveMacPoliciesHavingCanGetAndCanDiscover(string itemTypeId);
    }
}
