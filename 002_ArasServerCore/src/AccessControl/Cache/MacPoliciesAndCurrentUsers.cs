/*
 * Pairs two lookup results: current users keyed by user id, and the active policies that have both
 * get and discover rights.
 */
using System.Collections.Generic;

using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class MacPoliciesAndCurrentUsers
    {
        public MacPoliciesAndCurrentUsers(
            IReadOnlyDictionary<string, MacCurrentUser> macCurrentUserByUserId,
            IReadOnlyCollection<MacPolicy> activeMacPolicyHavingCanGetAndCanDiscover)
        {
            // The collections are stored as passed, without copying or null checks, so this object
            // exposes exactly what the caller built.
            MacCurrentUserByUserId = macCurrentUserByUserId;
            ActiveMacPolicyHavingCanGetAndCanDiscover = activeMacPolicyHavingCanGetAndCanDiscover;
        }

        public IReadOnlyCollection<MacPolicy> ActiveMacPolicyHavingCanGetAndCanDiscover { get; }

        public IReadOnlyDictionary<string, MacCurrentUser> MacCurrentUserByUserId { get; }
    }
}
