/*
 * Filters which users may keep each item of an enterprise search permission result by applying the
 * mandatory access control policies of the item type. HandleResultWithMacLogic gets from a cache
 * the active policies that have can-get and can-discover conditions. It asks a collector which
 * properties, attributes, x-class classifications, x-property definitions, x-properties and user
 * visibility SQL those conditions need, then loads each kind with one query for all result item
 * IDs. Each policy becomes a lambda plus a set of exempt user IDs, and for every item and user the
 * user is removed unless every policy grants access. The result is changed in place.
 */
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemProperties;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
  /// <summary>
  /// Its fields are set once in the constructor and never reassigned, so no state carries over
  /// between calls to HandleResultWithMacLogic.
  /// </summary>
  internal class MacHandler : IMacHandler
  {
    /// <summary>
    /// Supplies the active policies for an item type and the cached user data used as the current
    /// user in policy checks.
    /// </summary>
    private readonly IMacInEsCache _macInEsCache;
    /// <summary>
    /// Maps an identity ID to user IDs, which turns a policy's exempt identities into exempt users.
    /// </summary>
    private readonly IUserIdentityCache _userIdentityCache;
    private readonly IMacPolicyPropertiesCollector _macPolicyPropertiesCollector;
    private readonly IMacPolicyLambdasCollector _macPolicyLambdasCollector;

    /// <summary>
    /// Each query field loads one kind of data for a batch of item IDs, keyed by item ID, and is
    /// called only when the collected container asks for that kind.
    /// </summary>
    private readonly IQuery<MacCurrentItemPropertiesQueryContext,
      IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentItemPropertiesQuery;
    
    private readonly IQuery<MacCurrentItemAttributesQueryContext,
      IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentItemAttributesQuery;

    private readonly IQuery<XClassClassificationsByItemIdQueryContext,
      IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXClassClassifications;

    private readonly IQuery<XPropertyDefinedByItemIdQueryContext,
      IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXPropertyDefined;

    private readonly IQuery<XPropertiesByItemIdQueryContext,
      IDictionary<string, IReadOnlyDictionary<string, object>>> _fetchXPropertiesByItemId;

    /// <summary>
    /// Returns, per item ID, the set of identity IDs produced by the user visibility policy SQL.
    /// </summary>
    private readonly IQuery<HasUserVisibilityPolicyAccessContext,
      IDictionary<string, ISet<string>>> _hasUserVisibilityQuery;

    public MacHandler(
      IMacInEsCache macInEsCache,
      IUserIdentityCache userIdentityCache,
      IMacPolicyPropertiesCollector macPolicyPropertiesCollector,
      IMacPolicyLambdasCollector macPolicyLambdasCollector,
      IQuery<MacCurrentItemPropertiesQueryContext,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentItemPropertiesQuery,
      IQuery<MacCurrentItemAttributesQueryContext,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentItemAttributesQuery,
      IQuery<XClassClassificationsByItemIdQueryContext,
        IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXClassClassifications,
      IQuery<XPropertyDefinedByItemIdQueryContext,
        IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXPropertyDefined,      
      IQuery<XPropertiesByItemIdQueryContext,
        IDictionary<string, IReadOnlyDictionary<string, object>>> fetchXPropertiesByItemId,
      IQuery<HasUserVisibilityPolicyAccessContext, IDictionary<string, ISet<string>>> hasUserVisibilityQuery)
    {
      _macInEsCache = macInEsCache;
      _userIdentityCache = userIdentityCache;
      _macPolicyPropertiesCollector = macPolicyPropertiesCollector;
      _macPolicyLambdasCollector = macPolicyLambdasCollector;
      _macCurrentItemPropertiesQuery = macCurrentItemPropertiesQuery;
      _macCurrentItemAttributesQuery = macCurrentItemAttributesQuery;
      _fetchXClassClassifications = fetchXClassClassifications;
      _fetchXPropertyDefined = fetchXPropertyDefined;
      _fetchXPropertiesByItemId = fetchXPropertiesByItemId;
      _hasUserVisibilityQuery = hasUserVisibilityQuery;
    }

    /// <summary>
    /// Changes result in place by removing, from each item's UserIds, every user that at least one
    /// policy denies. Items are never removed, even when no users are left.
    /// </summary>
    public void HandleResultWithMacLogic(ItemTypeInfo itemType, FetchPermissionsResult result)
    {
      // With nothing to filter, this return also skips all cache and query work below.
      if (!result.Any())
        return;

      var macPolicies = _macInEsCache.GetActiveMacPoliciesHavingCanGetAndCanDiscover(itemType.Id);
      var macConditions = macPolicies.GetDistinctCanDiscoverAndCanGetConditions();

      // Without distinct conditions the result is left exactly as it came in.
      if (!macConditions.Any())
        return;

      var macPropertiesContainer = _macPolicyPropertiesCollector.CollectItemProperties(macConditions, itemType);

      // Each loader returns null when the container names nothing of its kind. Otherwise it runs
      // one query over all result.ItemIds instead of one query per item.
      var itemPropertiesByItemId = LoadItemProperties(macPropertiesContainer, itemType, result.ItemIds);
      var itemAttributesByItemId = LoadItemAttributes(macPropertiesContainer, itemType, result.ItemIds);
      var xClassClassificationsByItemId = LoadXClassClassifications(macPropertiesContainer, itemType, result.ItemIds);
      var xPropertyDefinedByItemId = LoadXPropertyDefinitions(macPropertiesContainer, itemType, result.ItemIds);
      var xPropertiesByItemId = LoadXProperties(macPropertiesContainer, itemType, result.ItemIds);
      var userVisibilityIdentityIdsByItemId = LoadUserVisibilityIdentities(macPropertiesContainer, result.ItemIds);

      // Policies are compiled once, before the loops, so each lambda and exempt set is reused for
      // every item and user.
      var compiledMacPolicies = GetCompiledMacPolicies(itemType, macPolicies);

      foreach (var item in result)
      {
        var currentItem = CreateCurrentItem(
          item.ItemId, itemPropertiesByItemId, itemAttributesByItemId, xClassClassificationsByItemId,
          xPropertyDefinedByItemId, xPropertiesByItemId, userVisibilityIdentityIdsByItemId);

        // ToList takes a copy, so removing a user inside the loop does not alter the collection
        // being enumerated.
        foreach (var userId in item.UserIds.ToList())
        {
          // Built per user and per item, so a user listed on several items is looked up in the
          // cache again for each one.
          var currentUser = CreateCurrentUser(userId);

          // A user keeps access only if every compiled policy allows it. All stops at the first
          // denial, and an empty policy list keeps everyone.
          var maintainAccess = compiledMacPolicies.All(mpc => mpc.HasAccess(userId, currentItem, currentUser));

          if (!maintainAccess)
            item.UserIds.Remove(userId);
        }
      }
    }

    /// <summary>
    /// Returns properties per item ID, or null when the container is null or lists no properties;
    /// CreateCurrentItem treats null as no data.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> LoadItemProperties(
      MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
    {
      if (propertiesContainer?.Properties != null && propertiesContainer.Properties.Any())
      {
        var context = new MacCurrentItemPropertiesQueryContext(
          propertiesContainer.Properties, itemType, itemIds);

        return _macCurrentItemPropertiesQuery.Ask(context);
      }
      return null;
    }

    /// <summary>
    /// Follows the same pattern as LoadItemProperties, but for attributes, and its context gets the
    /// item type name instead of ItemTypeInfo.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> LoadItemAttributes(
      MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
    {
      if (propertiesContainer?.Attributes != null && propertiesContainer.Attributes.Any())
      {
        var context = new MacCurrentItemAttributesQueryContext(
          propertiesContainer.Attributes, itemIds, itemType.Name);

        return _macCurrentItemAttributesQuery.Ask(context);
      }
      return null;
    }

    /// <summary>
    /// Loads a string-to-bool map per item ID for the collected x-class classification conditions,
    /// or returns null when there are none.
    /// </summary>
    private IDictionary<string, IReadOnlyDictionary<string, bool>> LoadXClassClassifications(
      MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
    {
      if (propertiesContainer?.IsClassifiedByXClassConditions != null &&
          propertiesContainer.IsClassifiedByXClassConditions.Any())
      {
        var context = new XClassClassificationsByItemIdQueryContext(
          itemIds, propertiesContainer.IsClassifiedByXClassConditions, itemType);

        return _fetchXClassClassifications.Ask(context);
      }
      return null;
    }

    /// <summary>
    /// Loads a string-to-bool map per item ID for the collected x-property-defined conditions, or
    /// returns null when there are none.
    /// </summary>
    private IDictionary<string, IReadOnlyDictionary<string, bool>> LoadXPropertyDefinitions(
      MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
    {
      if (propertiesContainer?.IsXPropertyDefinedConditions != null &&
          propertiesContainer.IsXPropertyDefinedConditions.Any())
      {
        var context = new XPropertyDefinedByItemIdQueryContext(
          itemIds, propertiesContainer.IsXPropertyDefinedConditions, itemType);

        return _fetchXPropertyDefined.Ask(context);
      }
      return null;
    }


    private IDictionary<string, IReadOnlyDictionary<string, object>> LoadXProperties(
      MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
    {
      if (propertiesContainer?.XProperties != null && propertiesContainer.XProperties.Any())
      {
        var context = new XPropertiesByItemIdQueryContext(
          itemIds, propertiesContainer.XProperties, itemType);
        
        return _fetchXPropertiesByItemId.Ask(context);
      }
      return null;
    }

    /// <summary>
    /// Unlike the other loaders, the test is a non-empty SQL string. A null container or an empty
    /// or null SQL string yields null.
    /// </summary>
    private IDictionary<string, ISet<string>> LoadUserVisibilityIdentities(
      MacPropertiesContainer propertiesContainer, IEnumerable<string> itemIds)
    {
      if (!string.IsNullOrEmpty(propertiesContainer?.UserVisibilityPolicySql))
      {
        var context = new HasUserVisibilityPolicyAccessContext(itemIds,
          propertiesContainer.UserVisibilityPolicySql);

        return _hasUserVisibilityQuery.Ask(context);
      }
      return null;
    }

    /// <summary>
    /// Pairs each policy's lambda, built for this item type, with the users exempt from it, keeping
    /// the order of macPolicies.
    /// </summary>
    private List<MacPolicyCompiled> GetCompiledMacPolicies(
      ItemTypeInfo itemType, IReadOnlyCollection<MacPolicy> macPolicies)
    {
      return macPolicies.Select(m =>
        new MacPolicyCompiled(
          _macPolicyLambdasCollector.CreateLambdaByMacPolicy(m, itemType),
          GetExemptUsersIds(m))).ToList();
    }

    /// <summary>
    /// A policy ready to evaluate, holding its lambda and the set of users it does not apply to.
    /// </summary>
    private struct MacPolicyCompiled
    {
      private readonly Func<ItemWithProperties, ItemWithProperties, bool> _lambda;
      private readonly HashSet<string> _exemptUsersIds;
      
      public MacPolicyCompiled(Func<ItemWithProperties, ItemWithProperties, bool> lambda, HashSet<string> exemptUsersIds)
      {
        _lambda = lambda;
        _exemptUsersIds = exemptUsersIds;
      }

      public bool HasAccess(string currentUserId, ItemWithProperties currentItem, ItemWithProperties currentUser)
      {
        // Exemption is checked first, so the lambda (item first, then user) runs only for users
        // who are not exempt.
        return _exemptUsersIds.Contains(currentUserId) || _lambda(currentItem, currentUser);
      }
    }

    /// <summary>
    /// Assembles one item's data from the batch maps. A map that is null, or that lacks the ID,
    /// leaves that part null, except the user visibility identities, which default to an empty set.
    /// </summary>
    private static ItemWithProperties CreateCurrentItem(
      string itemId,
      IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> itemPropertiesByItemId,
      IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> itemAttributesByItemId,
      IDictionary<string, IReadOnlyDictionary<string, bool>> xClassClassificationsByItemId,
      IDictionary<string, IReadOnlyDictionary<string, bool>> xPropertyDefinedByItemId,
      IDictionary<string, IReadOnlyDictionary<string, object>> xPropertiesByItemId,
      IDictionary<string, ISet<string>> userVisibilityIdentityIdsByItemId)
    {
      IReadOnlyDictionary<string, object> itemPropertiesCurrentItem = null;
      itemPropertiesByItemId?.TryGetValue(itemId, out itemPropertiesCurrentItem);
      IReadOnlyDictionary<string, object> itemAttributesCurrentItem = null;
      itemAttributesByItemId?.TryGetValue(itemId, out itemAttributesCurrentItem);
      IReadOnlyDictionary<string, bool> xClassClassificationsCurrentItem = null;
      xClassClassificationsByItemId?.TryGetValue(itemId, out xClassClassificationsCurrentItem);
      IReadOnlyDictionary<string, bool> xPropertyDefinedCurrentItem = null;
      xPropertyDefinedByItemId?.TryGetValue(itemId, out xPropertyDefinedCurrentItem);
      IReadOnlyDictionary<string, object> xPropertiesCurrentItem = null;
      xPropertiesByItemId?.TryGetValue(itemId, out xPropertiesCurrentItem);
      ISet<string> userVisibilityIdentitiesCurrentItem = null;
      userVisibilityIdentityIdsByItemId?.TryGetValue(itemId, out userVisibilityIdentitiesCurrentItem);

      // This ensures the item always carries a set, possibly empty, rather than null.
      userVisibilityIdentitiesCurrentItem =
        userVisibilityIdentitiesCurrentItem ?? new HashSet<string>();

      return new ItemWithProperties(
        MergeItemPropertiesWithAttributes(itemPropertiesCurrentItem, itemAttributesCurrentItem),
        xClassClassificationsCurrentItem,
        xPropertyDefinedCurrentItem,
        xPropertiesCurrentItem,
        userVisibilityIdentitiesCurrentItem);
    }

    /// <summary>
    /// Wraps the cached user in the same ItemWithProperties shape as the item, so lambdas read both
    /// the same way; the visibility identity slot is null for users.
    /// </summary>
    private ItemWithProperties CreateCurrentUser(string userId)
    {
      var currentUser = _macInEsCache.GetMacCurrentUserById(userId);

      return new ItemWithProperties(
        currentUser.UserData, currentUser.XClassClassifications,
        currentUser.XPropertyDefinitions, currentUser.XProperties, null);
    }

    /// <summary>
    /// When either map is null, returns the other one, or null if both are null. Otherwise builds a
    /// new dictionary, for example {name:"A"} and {state:"B"} give {name, state}. ToDictionary
    /// throws on a key present in both, so property and attribute names must not overlap.
    /// </summary>
    private static IReadOnlyDictionary<string, object> MergeItemPropertiesWithAttributes(
      IReadOnlyDictionary<string, object> itemProperties, IReadOnlyDictionary<string, object> itemAttributes)
    {
      if (itemProperties == null || itemAttributes == null)
        return itemProperties ?? itemAttributes;

      var mergedProperties =
        itemProperties.Concat(itemAttributes).ToDictionary(p => p.Key, p => p.Value);

      return mergedProperties;
    }

    /// <summary>
    /// Expands each exempt identity into its user IDs through the cache. The hash sets collapse
    /// repeats, so identities I1 and I2 that both contain user U yield U once.
    /// </summary>
    private HashSet<string> GetExemptUsersIds(MacPolicy macPolicy)
    {
      var exemptIdentities = macPolicy.ExemptIdentities
        .Select(x => x.Id).ToHashSet();

      return exemptIdentities.SelectMany(exemptIdent =>
          _userIdentityCache.GetUserIdsByIdentityId(exemptIdent)).ToHashSet();
    }
  }
}
