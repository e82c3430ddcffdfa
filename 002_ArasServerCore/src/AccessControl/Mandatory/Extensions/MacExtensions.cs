using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory.Extensions
{
    internal static class MacExtensions
    {
        /// <summary>
        /// Flattens the Can_Get and Can_Discover conditions into an enumerable of <see cref="MacCondition"/>,
        /// adding a policy's condition once when both refer to the same condition
        /// </summary>
        internal static IEnumerable<MacCondition> GetDistinctCanDiscoverAndCanGetConditions(
            this IEnumerable<MacPolicy> macPolicies)
        {
            var conditions = new List<MacCondition>();
            foreach (var macPolicy in macPolicies)
            {
                // Equal reference ids mean both permissions share one condition, which is then
                // added only once.
                if (macPolicy.Discover.RefId == macPolicy.Get.RefId)
                {
                    conditions.Add(macPolicy.Discover);
                }
                else
                {
                    conditions.Add(macPolicy.Discover);
                    conditions.Add(macPolicy.Get);
                }
            }
            // Duplicates are removed only within one policy; the same condition used by two
            // policies appears twice.
            return conditions;
        }
    }
}
