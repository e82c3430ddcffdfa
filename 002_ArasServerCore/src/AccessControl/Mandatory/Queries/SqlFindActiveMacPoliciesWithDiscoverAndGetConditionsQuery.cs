using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class SqlFindActiveMacPoliciesWithDiscoverAndGetConditionsQuery : IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>>
	{
		private readonly IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> _sqlFindMacPoliciesByStateQuery;

		public SqlFindActiveMacPoliciesWithDiscoverAndGetConditionsQuery(IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> sqlFindMacPoliciesByStateQuery)
		{
			_sqlFindMacPoliciesByStateQuery = sqlFindMacPoliciesByStateQuery;
		}

		public IReadOnlyCollection<MacPolicy> Ask(FindActiveMacPoliciesWithDiscoverAndGetConditionsContext context)
		{
			// Keeps only policies in the "Active" state that have both a non-empty Discover and a
			// non-empty Get condition; a policy missing either is dropped. With an item type id, a
			// policy not applied to that item type is dropped too.
			return _sqlFindMacPoliciesByStateQuery.Ask(new FindMacPoliciesByStateContext("Active")).Where(x => x.Discover.IsEmpty == false && x.Get.IsEmpty == false)
				.Where(x => context.ItemTypeId == null || x.AppliedTo.Any(itemType => string.Equals(itemType.Id, context.ItemTypeId, System.StringComparison.OrdinalIgnoreCase))).ToList();
		}
	}
}
