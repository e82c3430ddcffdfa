/*
 * Builds an ItemAccessReport for one item out of five sections. Each section has its own Build
 * method, which stores its result in a field until GetReport combines them. The active permission,
 * discretionary permission and item method sections are delegated to injected builders in a
 * build-then-get order. The item section reads the item type label and item properties, and the
 * mandatory section filters active policies by the item's type. A second round of Build calls
 * overwrites the sections one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Extensions;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
	/// <inheritdoc />
	internal class ItemAccessReportBuilder : IItemAccessReportBuilder
	{
		private ActivePermissionSection _activePermissionSection;

		private IEnumerable<ActiveDacPermission> _activeDacPermissionSection;

		private readonly IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>>
			_sqlFindMacPoliciesByStateQuery;

		private ItemSection _itemSection;

		private ActiveMacPolicySection _activeMacPolicySection;

		private ItemMethodSection _itemMethodSection;

		private readonly ICacheItemType _cacheItemType;

		private readonly IActivePermissionSectionBuilder _activePermissionSectionBuilder;

		private readonly IActiveDacPermissionsBuilder _activeDacPermissionsBuilder;

		private readonly IItemMethodSectionBuilder _itemMethodSectionBuilder;

		public ItemAccessReportBuilder(ICacheItemType cacheItemType, IActivePermissionSectionBuilder activePermissionSectionBuilder,
			IActiveDacPermissionsBuilder activeDacPermissionsBuilder, IItemMethodSectionBuilder itemMethodSectionBuilder,
			IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>>
				sqlFindMacPoliciesByStateQuery)
		{
			_cacheItemType = cacheItemType;
			_activePermissionSectionBuilder = activePermissionSectionBuilder;
			_activeDacPermissionsBuilder = activeDacPermissionsBuilder;
			_cacheItemType = cacheItemType;
			_activePermissionSectionBuilder = activePermissionSectionBuilder;
			_itemMethodSectionBuilder = itemMethodSectionBuilder;
			_sqlFindMacPoliciesByStateQuery = sqlFindMacPoliciesByStateQuery;
		}

		public void BuildItemSection(IOM.Item item)
		{
			// Finds the item type by the name returned from getType, so the report shows the
			// type's label rather than its name.
			var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, item.getType());
			// The identity fields go through GetReportIdentity, while the name and state are raw
			// property strings.
			_itemSection = new ItemSection { ItemTypeLabel = itemTypeInfo.Label, ItemName = item.getProperty("keyed_name"), State = item.getProperty("state"), Creator = item.GetReportIdentity("created_by_id"), Manager = item.GetReportIdentity("managed_by_id"), Owner = item.GetReportIdentity("owned_by_id"), Team = item.GetReportIdentity("team_id") };
		}

		public void BuildActivePermissionSection(IOM.Item item)
		{
			// Regular accesses are built before team accesses on the same builder, and the
			// combined section is read only after both calls.
			_activePermissionSectionBuilder.BuildRegularAccesses(item);
			_activePermissionSectionBuilder.BuildTeamAccesses(item);
			_activePermissionSection = _activePermissionSectionBuilder.GetActivePermissionSection();
		}

		public void BuildActiveDacPermissionSection(IOM.Item item)
		{
			_activeDacPermissionsBuilder.BuildDacPermissions(item);
			// Reads back the permissions that the delegated builder just built for this item.
			_activeDacPermissionSection = _activeDacPermissionsBuilder.GetActiveDacPermission();
		}

		public ItemAccessReport GetReport()
		{
			// Any section whose Build method was not called is null in the report.
			return new ItemAccessReport
			{
				ItemSection = _itemSection,
				ActiveDacPermissionSection = _activeDacPermissionSection,
				ActivePermissionSection = _activePermissionSection,
				ActiveMacPolicySection = _activeMacPolicySection,
				ItemMethodSection = _itemMethodSection
			};

		}

		public void BuildActiveMacPermissionSection(IOM.Item item)
		{
			// A new section is made on every call, so rows from an earlier item are not carried
			// over.
			_activeMacPolicySection = new ActiveMacPolicySection();
			var sqlFindMacPoliciesByStateQueryResult =
				_sqlFindMacPoliciesByStateQuery.Ask(new FindMacPoliciesByStateContext("Active"));

			var macPolicies =
				sqlFindMacPoliciesByStateQueryResult.Where(x =>
					x.AppliedTo != null && x.AppliedTo.Any(c => c.Name == item.getType()));

			// Where and Select are deferred, so the rows are produced from the fetched policy list
			// each time the report's collection is enumerated.
			_activeMacPolicySection.ItemActiveMacPolicyReportRows = macPolicies.Select(x =>
				new ItemActiveMacPolicyReportRow
				{
					Id = x.Id,
					Name = x.Name,
					Description = x.Description,
				});
		}

		public void BuildItemMethodsSection(IOM.Item item)
		{
			// Adds the method rows for this item and then reads back the finished section from the
			// delegated builder.
			_itemMethodSectionBuilder.BuildItemMethodReportRow(item);
			_itemMethodSection = _itemMethodSectionBuilder.GetItemMethodSection();
		}
	}
}
