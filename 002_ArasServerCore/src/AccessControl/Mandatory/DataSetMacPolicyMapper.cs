/*
 * Builds a MacPolicy from one row of policy data plus three follow-up queries keyed by the policy
 * ID. The row gives the scalar fields and, for each of the five permission slots, the reference ID
 * of a condition. The conditions query supplies those conditions, which are matched by reference
 * ID. The other two queries supply the controlled item types and exempt identities, which are
 * passed on unchanged.
 */
#nullable enable

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class DataSetMacPolicyMapper
    {
        private readonly IQuery<FindMacConditionsByMacPolicyContext, IReadOnlyCollection<MacCondition>> _macConditionsQuery;
        private readonly IQuery<FindMacControlledItemsByMacPolicyContext, IReadOnlyCollection<ItemTypeInfo>> _macControlledItemTypesQuery;
        private readonly IQuery<FindMacExemptIdentitiesByMacPolicyContext, IReadOnlyCollection<IdentityInfo>> _macExemptIdentitiesQuery;

        public DataSetMacPolicyMapper(
            IQuery<FindMacConditionsByMacPolicyContext, IReadOnlyCollection<MacCondition>> macConditionsQuery,
            IQuery<FindMacControlledItemsByMacPolicyContext, IReadOnlyCollection<ItemTypeInfo>> macControlledItemTypesQuery,
            IQuery<FindMacExemptIdentitiesByMacPolicyContext, IReadOnlyCollection<IdentityInfo>> macExemptIdentitiesQuery)
        {
            _macConditionsQuery = macConditionsQuery;
            _macControlledItemTypesQuery = macControlledItemTypesQuery;
            _macExemptIdentitiesQuery = macExemptIdentitiesQuery;
        }

        public MacPolicy? Map(IInnovatorDataSet macPolicyDataSet)
        {
            // ID and NAME are read without a fallback, while the other columns pass string.Empty
            // so that a missing reference ID becomes an empty string.
            var id = (string)macPolicyDataSet["ID"];
            var name = (string)macPolicyDataSet["NAME"];
            var description = (string)macPolicyDataSet["DESCRIPTION", string.Empty];
            var canGetConditionRefId = (string)macPolicyDataSet["CAN_GET", string.Empty];
            var canUpdateConditionRefId = (string)macPolicyDataSet["CAN_UPDATE", string.Empty];
            var canDeleteConditionRefId = (string)macPolicyDataSet["CAN_DELETE", string.Empty];
            var canDiscoverConditionRefId = (string)macPolicyDataSet["CAN_DISCOVER", string.Empty];
            var showPermissionsWarningConditionRefId = (string)macPolicyDataSet["SHOW_PERMISSIONS_WARNING", string.Empty];

            // Indexes the policy's conditions by RefId using GuidModuleInternal's comparer; two
            // conditions with the same RefId make ToDictionary throw ArgumentException.
            var conditions = _macConditionsQuery.Ask(new FindMacConditionsByMacPolicyContext(id))
                .ToDictionary(c => c.RefId, GuidModuleInternal.EqualityComparer);

            // An empty reference ID means the slot has no condition and gets MacCondition.Empty. A
            // non-empty ID that is absent from the dictionary makes the indexer throw
            // KeyNotFoundException. For example, an empty CAN_GET gives MacCondition.Empty, and a
            // CAN_GET equal to a returned condition's RefId gives that condition.
            var canGet = string.IsNullOrEmpty(canGetConditionRefId) ? MacCondition.Empty : conditions![canGetConditionRefId];
            var canUpdate = string.IsNullOrEmpty(canUpdateConditionRefId) ? MacCondition.Empty : conditions![canUpdateConditionRefId];
            var canDelete = string.IsNullOrEmpty(canDeleteConditionRefId) ? MacCondition.Empty : conditions![canDeleteConditionRefId];
            var canDiscover = string.IsNullOrEmpty(canDiscoverConditionRefId) ? MacCondition.Empty : conditions![canDiscoverConditionRefId];
            var showPermissionsWarning = string.IsNullOrEmpty(showPermissionsWarningConditionRefId) ? MacCondition.Empty : conditions![showPermissionsWarningConditionRefId];

            var appliedTo = _macControlledItemTypesQuery.Ask(new FindMacControlledItemsByMacPolicyContext(id));
            var exemptIdentities = _macExemptIdentitiesQuery.Ask(new FindMacExemptIdentitiesByMacPolicyContext(id));

            // Arguments are positional and follow the constructor's order of get, update, delete,
            // discover and warning, so reordering them here would silently swap permissions.
            return new MacPolicy(id, name, description, canGet, canUpdate, canDelete, canDiscover, showPermissionsWarning, appliedTo, exemptIdentities);
        }
    }
}
