/*
 * Builds a MacPolicy from a policy Item whose relationships already carry its conditions,
 * controlled types and exempt identities. Conditions are mapped and indexed by RefId, and the five
 * reference-ID properties then select from that index. Related item IDs are resolved through the
 * item-type and identity caches, and IDs the caches cannot resolve are dropped.
 */
#nullable enable

using Aras.IOM;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacPolicyMapper
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheIdentity _cacheIdentity;

        public MacPolicyMapper(ICacheItemType cacheItemType, ICacheIdentity cacheIdentity)
        {
            _cacheItemType = cacheItemType;
            _cacheIdentity = cacheIdentity;
        }

        public MacPolicy Map(Item macPolicyItem)
        {
            // Uses the same indexing as DataSetMacPolicyMapper: duplicate RefIds throw in
            // ToDictionary, and lookups use GuidModuleInternal's comparer.
            var conditions = macPolicyItem
                .getRelationships("mp_MacCondition")
                .Enumerate()
                .Select(MacConditionMapper.Map)
                .ToDictionary(c => c.RefId, GuidModuleInternal.EqualityComparer);

            var canGetConditionRefId = macPolicyItem.getProperty("can_get", string.Empty);
            // An empty or missing can_get gives MacCondition.Empty, while a reference ID with no
            // matching condition throws KeyNotFoundException. The four slots below follow the same
            // rule.
            var canGet = string.IsNullOrEmpty(canGetConditionRefId) ? MacCondition.Empty : conditions[canGetConditionRefId];

            var canUpdateConditionRefId = macPolicyItem.getProperty("can_update", string.Empty);
            var canUpdate = string.IsNullOrEmpty(canUpdateConditionRefId) ? MacCondition.Empty : conditions[canUpdateConditionRefId];

            var canDeleteConditionRefId = macPolicyItem.getProperty("can_delete", string.Empty);
            var canDelete = string.IsNullOrEmpty(canDeleteConditionRefId) ? MacCondition.Empty : conditions[canDeleteConditionRefId];

            var canDiscoverConditionRefId = macPolicyItem.getProperty("can_discover", string.Empty);
            var canDiscover = string.IsNullOrEmpty(canDiscoverConditionRefId) ? MacCondition.Empty : conditions[canDiscoverConditionRefId];

            var showPermissionsWarningConditionRefId = macPolicyItem.getProperty("show_permissions_warning", string.Empty);
            var showPermissionsWarning = string.IsNullOrEmpty(showPermissionsWarningConditionRefId) ? MacCondition.Empty : conditions[showPermissionsWarningConditionRefId];

            // Item type IDs that TryGetItemType cannot find return null and are filtered out, so
            // AppliedTo may hold fewer entries than there are relationships.
            var appliedTo = macPolicyItem
                .getRelationships("mp_MacPolicyControlledType")
                .Enumerate()
                .Select(ct => ct.getRelatedItemID())
                .Select(i => _cacheItemType.TryGetItemType(CriteriaType.Id, i))
                .Where(t => t != null)
                .ToList();

            // Passes false as the third lookup argument, whereas MacExemptIdentityMapper passes
            // true; identities that are not found are filtered out.
            var exemptIdentities = macPolicyItem
                .getRelationships("mp_MacPolicyExemptIdentity")
                .Enumerate()
                .Select(ct => ct.getRelatedItemID())
                .Select(i => _cacheIdentity.GetIdentityInfo(CriteriaType.Id, i, false))
                .Where(t => t != null)
                .ToList();

            // The ! on appliedTo and exemptIdentities only silences nullable warnings, because the
            // Where filters above have already removed the nulls.
            return new MacPolicy(
                macPolicyItem.getID(),
                macPolicyItem.getProperty("name"),
                macPolicyItem.getProperty("description"),
                canGet,
                canUpdate,
                canDelete,
                canDiscover,
                showPermissionsWarning,
                appliedTo!,
                exemptIdentities!);
        }
    }
}
