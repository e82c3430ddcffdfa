/*
 * Read-only holder that pairs Mac current users keyed by user id with the active Mac policies
 * having CanGet and CanDiscover. The constructor stores both references as given, without copying
 * them or checking for null.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache
{
    internal class MacPoliciesAndCurrentUsers
    {
        public IReadOnlyCollection<MacPolicy> ActiveMacPolicyHavingCanGetAndCanDiscover { get; }
        public IReadOnlyDictionary<string, MacCurrentUser> MacCurrentUserByUserId { get; }

        public MacPoliciesAndCurrentUsers(IReadOnlyDictionary<string, MacCurrentUser> macCurrentUserByUserId,
            IReadOnlyCollection<MacPolicy> activeMacPolicyHavingCanGetAndCanDiscover)
        {
            MacCurrentUserByUserId = macCurrentUserByUserId;
            ActiveMacPolicyHavingCanGetAndCanDiscover = activeMacPolicyHavingCanGetAndCanDiscover;
        }
    }
}
