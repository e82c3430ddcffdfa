/*
 * Turns the policies returned by an injected query into a flat list of MacCondition objects. Each
 * public overload builds a FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, with or
 * without an item type id. It passes that context to the query's Ask and hands the returned
 * policies to CollectResult. CollectResult takes each policy's Discover condition and then its Get
 * condition, in order.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacPolicyConditionProvider : IMacPolicyConditionProvider
    {
        private readonly IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext,
                IReadOnlyCollection<MacPolicy>>
            _sqlFindActiveMacPoliciesQuery;

        public MacPolicyConditionProvider(
            IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>>
                sqlFindActiveMacPoliciesQuery)
        {
            _sqlFindActiveMacPoliciesQuery = sqlFindActiveMacPoliciesQuery;
        }

        public IEnumerable<MacCondition> GetActiveMacPoliciesDiscoverAndGetConditions(string itemTypeId)
        {
            var query = new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext(itemTypeId);

            return CollectResult(_sqlFindActiveMacPoliciesQuery.Ask(query));
        }

        public IEnumerable<MacCondition> GetActiveMacPoliciesDiscoverAndGetConditions()
        {
            var query = new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext();

            return CollectResult(_sqlFindActiveMacPoliciesQuery.Ask(query));
        }

        private static List<MacCondition> CollectResult(IEnumerable<MacPolicy> macPolicies)
        {
            var conditions = new List<MacCondition>();

            foreach (MacPolicy policy in macPolicies)
            {
                // When Discover and Get share a RefId, only Discover is added, so that condition
                // is not listed twice. For example, policies with RefIds (a,a) and (b,c) give [a,
                // b, c].
                if (policy.Discover.RefId == policy.Get.RefId)
                {
                    conditions.Add(policy.Discover);
                }
                else
                {
                    conditions.Add(policy.Discover);
                    conditions.Add(policy.Get);
                }
            }

            return conditions;
        }
    }
}
