/*
 * Declares two ways to get MacCondition sequences: one narrowed by an item type id and one
 * unfiltered.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal interface IMacPolicyConditionProvider
    {
        IEnumerable<MacCondition> GetActiveMacPoliciesDiscoverAndGetConditions(string itemTypeId);

        IEnumerable<MacCondition> GetActiveMacPoliciesDiscoverAndGetConditions();
    }
}
