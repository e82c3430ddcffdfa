/*
 * Builds the item access report section that lists the DAC permissions currently applied to an
 * item. BuildReportSection collects the persistent and non-persistent UniDrInfo records whose
 * destination is the item. It passes them, with the item's current state, to the
 * applied-permission query. Each result becomes an ActiveDacPermission by fetching its root item,
 * swapping that item's permission for the subdomain permission, and letting the injected builder
 * compute what that permission grants. The result is kept in a field, so BuildReportSection must
 * run before ApplySectionToReport.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Extensions;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;
using ItemAccessReport = Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models.ItemAccessReport;

namespace Aras.Server.Core
{
    internal class ActiveDacPermissionsBuilder : IItemAccessReportSectionBuilder
    {
        private readonly Innovator _innovator;
        private readonly IQuery<GetPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>> _persistentUniDrInfoQuery;
        private readonly IQuery<GetNonPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>> _nonPersistentUniDrInfoQuery;
        private readonly IQuery<GetAppliedDacPermissionInfoContext, IEnumerable<AppliedDacPermissionInfo>> _getAppliedDacPermissionInfoQuery;
        private readonly IItemAccessReportSectionBuilder _activePermissionSectionBuilder;
        private readonly ICacheLifecycle _cacheLifecycle;

        /// <summary>
        /// Starts empty, so calling ApplySectionToReport before any build gives an empty section
        /// instead of null; each build replaces the whole set.
        /// </summary>
        private IEnumerable<ActiveDacPermission> _activeDacPermissions = Enumerable.Empty<ActiveDacPermission>();

        /// <summary>
        /// Label shown as the state filter when an applied permission has a null or empty
        /// destination lifecycle state id.
        /// </summary>
        private const string AnyStateString = "Any";

        public ActiveDacPermissionsBuilder(
            IServerConnection serverConnection,
            IItemAccessReportSectionBuilder activePermissionSectionBuilder,
            ICacheLifecycle cacheLifecycle,
            IQuery<GetPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>> persistentUniDrInfoQuery,
            IQuery<GetNonPersistentUniDrInfoByDestinationIdContext, IEnumerable<UniDrInfo>> nonPersistentUniDrInfoQuery,
            IQuery<GetAppliedDacPermissionInfoContext, IEnumerable<AppliedDacPermissionInfo>> getAppliedDacPermissionInfoQuery)
        {
            _innovator = new Innovator(serverConnection);
            _activePermissionSectionBuilder = activePermissionSectionBuilder;
            _cacheLifecycle = cacheLifecycle;
            _persistentUniDrInfoQuery = persistentUniDrInfoQuery;
            _nonPersistentUniDrInfoQuery = nonPersistentUniDrInfoQuery;
            _getAppliedDacPermissionInfoQuery = getAppliedDacPermissionInfoQuery;
        }

        public void BuildReportSection(Item item)
        {
            var sourceId = item.getID();
            // The typeId attribute is passed only to the non-persistent query; the persistent one
            // looks records up by destination id alone.
            var sourceTypeId = item.getAttribute("typeId");

            var persistentUniDrInfos = _persistentUniDrInfoQuery.Ask(new GetPersistentUniDrInfoByDestinationIdContext(sourceId));
            var nonPersistentUniDrInfos = _nonPersistentUniDrInfoQuery.Ask(new GetNonPersistentUniDrInfoByDestinationIdContext(sourceId, sourceTypeId));

            // The item's own current state goes into the applied-permission context together with
            // both record sets joined into one sequence.
            var departureItemStateId = item.getProperty("current_state");

            var queryContext = new GetAppliedDacPermissionInfoContext(departureItemStateId, persistentUniDrInfos.Concat(nonPersistentUniDrInfos));
            var appliedDacPermissions = _getAppliedDacPermissionInfoQuery.Ask(queryContext);

            // Sorted by DAC name, then by root item name. ToArray runs the projection once here,
            // so each root item is fetched once per build and not again each time the section is
            // enumerated.
            _activeDacPermissions = appliedDacPermissions
                .Select(GetActiveDacPermission)
                .OrderBy(a => a.DacName)
                .ThenBy(a=>a.RootItemName)
                .ToArray();
        }

        public void ApplySectionToReport(ItemAccessReport report)
        {
            report.ActiveDacPermissionSection = _activeDacPermissions;
        }

        /// <summary>
        /// Fetches the root item with a "get" by id and type. If that fetch fails, it throws
        /// InnovatorServerException with the error DOM, which aborts the whole BuildReportSection
        /// call.
        /// </summary>
        private ActiveDacPermission GetActiveDacPermission(AppliedDacPermissionInfo appliedDacPermission)
        {
            var queryItem = _innovator.newItem();
            queryItem.setAttribute("typeId", appliedDacPermission.DepartureItemTypeId);
            queryItem.setAction("get");
            queryItem.setID(appliedDacPermission.DepartureId);
            queryItem = queryItem.apply();
            if (queryItem.isError())
            {
                throw new InnovatorServerException(queryItem.dom);
            }

            // The original permission is read before it is overwritten, so the report can show the
            // root's own permission beside the subdomain permission. The overwrite changes only
            // this in-memory item, because no apply follows.
            var oldPermissionId = queryItem.getProperty("permission_id");
            var oldPermissionName = queryItem.getPropertyAttribute("permission_id", "keyed_name");
            queryItem.setProperty("permission_id", appliedDacPermission.SubdomainPermissionId);
            queryItem.setPropertyAttribute("permission_id", "keyed_name", appliedDacPermission.SubdomainPermissionName);


            // A throwaway report that only captures ActivePermissionSection. The shared builder is
            // called build-then-apply for each applied permission on the altered item.
            var itemAccessReport = new ItemAccessReport();
            _activePermissionSectionBuilder.BuildReportSection(queryItem);
            _activePermissionSectionBuilder.ApplySectionToReport(itemAccessReport);

            // For example, an empty DestinationLifecycleStateId leaves "Any"; otherwise the
            // state's keyed name comes from the lifecycle cache.
            var appliedStateKeyedName = AnyStateString;
            if (!string.IsNullOrEmpty(appliedDacPermission.DestinationLifecycleStateId))
            {
                appliedStateKeyedName = _cacheLifecycle.GetLCSInfo(appliedDacPermission.DestinationLifecycleStateId).KeyedName;
            }

            return new ActiveDacPermission
            {
                DacId = appliedDacPermission.DacId,
                DacName = appliedDacPermission.DacName,
                DrfId = appliedDacPermission.DrfId,
                DrfName = appliedDacPermission.DrfName,
                RootItemId = appliedDacPermission.DepartureId,
                RootItemTypeId = appliedDacPermission.DepartureItemTypeId,
                RootItemName = queryItem.getProperty("keyed_name"),
                RootItemTypeName = queryItem.getType(),
                RootPermissionId = oldPermissionId,
                RootPermissionName = oldPermissionName,
                ActivePermission = itemAccessReport.ActivePermissionSection,
                AppliedStateFilter = appliedStateKeyedName,
                Team = queryItem.GetReportIdentity("team_id"),
            };
        }
    }
}
