/*
 * Loads the active mandatory access control policies that carry discover and get conditions,
 * together with the per-user data those conditions need, into one shared cache entry and serves
 * both from it. Each public method first calls FillMacPoliciesAndCurrentUsers, which takes the
 * snapshot from the instance field, then from the shared access control cache, and builds it only
 * when both are empty. Building runs under a static lock. It queries the policies, collects the
 * user properties, item attributes and x-properties their conditions reference, runs one query for
 * each kind, and merges the results per user id into MacCurrentUser objects. The result is kept on
 * the instance and added to the cache under a fixed key.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XCurrentUser;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Cache;

namespace Aras.Server.Core.AccessControl
{
	internal class ActiveMacPoliciesWithUsersCache : IActiveMacPoliciesWithUsersCache
	{
		private static readonly object SyncObject = new object();
		private const string ActiveMacPoliciesWithUsersCacheKey = "ActiveMacPoliciesWithUsersCacheKey";

		private readonly IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserPropertiesQuery;
		private readonly IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserItemAttributesQuery;
		private readonly IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>> _sqlFindActiveMacPoliciesQuery;
		private readonly IMacPolicyPropertiesCollector _macPolicyPropertiesCollector;
		private readonly IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> _xCurrentUserDataQuery;
		private readonly IAccessControlCache _accessControlCache;
		
		/// <summary>
		/// Once loaded, this snapshot is reused by this instance and never re-read, even if the
		/// shared cache entry changes.
		/// </summary>
		private MacPoliciesAndCurrentUsers _macPoliciesAndCurrentUsers;

		public ActiveMacPoliciesWithUsersCache(
			IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserPropertiesQuery,
			IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserItemAttributesQuery,
			IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>> sqlFindActiveMacPoliciesQuery,
			IMacPolicyPropertiesCollector macPolicyPropertiesCollector,
			IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> xCurrentUserDataQuery,
			IAccessControlCache accessControlCache)
		{
			_macCurrentUserPropertiesQuery = macCurrentUserPropertiesQuery;
			_sqlFindActiveMacPoliciesQuery = sqlFindActiveMacPoliciesQuery;
			_macPolicyPropertiesCollector = macPolicyPropertiesCollector;
			_macCurrentUserItemAttributesQuery = macCurrentUserItemAttributesQuery;
			_xCurrentUserDataQuery = xCurrentUserDataQuery;
			_accessControlCache = accessControlCache;
		}
		
		public MacCurrentUser GetMacCurrentUserById(string userId)
		{
			FillMacPoliciesAndCurrentUsers();

			MacCurrentUser macCurrentUser;

			_macPoliciesAndCurrentUsers.MacCurrentUserByUserId.TryGetValue(userId, out macCurrentUser);

			// Users absent from the snapshot get an empty MacCurrentUser rather than null, so
			// callers need no null check.
			return macCurrentUser ?? new MacCurrentUser();
		}

		private IReadOnlyCollection<MacPolicy> GetActiveMacPoliciesHavingDiscoverAndGetConditions()
		{
			var queryContext = new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext();

			return _sqlFindActiveMacPoliciesQuery.Ask(queryContext);
		}

		public IReadOnlyCollection<MacPolicy> GetActiveMacPoliciesHavingCanGetAndCanDiscover(string itemTypeId)
		{
			FillMacPoliciesAndCurrentUsers();

			// Keeps only the cached policies whose AppliedTo list contains the item type id, and
			// returns a new list on every call.
			return _macPoliciesAndCurrentUsers.ActiveMacPolicyHavingCanGetAndCanDiscover
				.Where(macPolicy => macPolicy.AppliedTo.Any(itemTypeInfo => itemTypeInfo.Id == itemTypeId))
				.ToList();
		}
		
		private void FillMacPoliciesAndCurrentUsers()
		{
			if (_macPoliciesAndCurrentUsers == null)
			{
				_macPoliciesAndCurrentUsers = (MacPoliciesAndCurrentUsers)_accessControlCache.Get(ActiveMacPoliciesWithUsersCacheKey);

				if (_macPoliciesAndCurrentUsers == null)
				{
					CacheMacPoliciesAndCurrentUsers();

					// If another thread built the entry while this one waited for the lock,
					// CacheMacPoliciesAndCurrentUsers leaves the field null, so the entry is read
					// from the cache here.
					if (_macPoliciesAndCurrentUsers == null)
					{
						_macPoliciesAndCurrentUsers = (MacPoliciesAndCurrentUsers) _accessControlCache.Get(ActiveMacPoliciesWithUsersCacheKey);
					}
				}
			}
		}

		private void CacheMacPoliciesAndCurrentUsers()
		{
			lock (SyncObject)
			{
				// This second check inside the lock means only the first thread to get here runs
				// the queries; later ones find the entry and skip building.
				if (_accessControlCache.Get(ActiveMacPoliciesWithUsersCacheKey) == null)
				{
					var activeMacPolicies = GetActiveMacPoliciesHavingDiscoverAndGetConditions();
					var macConditions = activeMacPolicies.GetDistinctCanDiscoverAndCanGetConditions();
					var macPropertiesContainer = _macPolicyPropertiesCollector.CollectUserProperties(macConditions);

					var xCurrentUserContext = new XCurrentUserQueryContext(
						macPropertiesContainer.IsClassifiedByXClassConditions,
						macPropertiesContainer.IsXPropertyDefinedConditions,
						macPropertiesContainer.XProperties
					);

					var xCurrentUserMacCurrentUserByUserId = _xCurrentUserDataQuery.Ask(xCurrentUserContext);

					var macCurrentUserContext = new MacCurrentUserPropertiesQueryContext(macPropertiesContainer.Properties);
					var macCurrentUserPropertiesByUserId = _macCurrentUserPropertiesQuery.Ask(macCurrentUserContext);

					var macCurrentUserItemAttributesContext =
						new MacCurrentUserItemAttributesQueryContext(macPropertiesContainer.Attributes);

					var macCurrentUserItemAttributesByUserId = _macCurrentUserItemAttributesQuery.Ask(macCurrentUserItemAttributesContext);

					// Property rows and item attribute rows for the same user id are grouped and
					// flattened into one dictionary; ToDictionary throws if both sources return
					// the same key for one user.
					foreach (var macPoliciesAndCurrentUsers in macCurrentUserPropertiesByUserId.Concat(macCurrentUserItemAttributesByUserId).GroupBy(e => e.Key))
					{
						var combinedData = macPoliciesAndCurrentUsers.SelectMany(keyValuePair => keyValuePair.Value)
							.ToDictionary(valueValue => valueValue.Key, valueValue => valueValue.Value);

						var userId = macPoliciesAndCurrentUsers.Key;
						// Users returned only by the property or attribute queries are added to
						// the x-current-user dictionary, so the final map covers users from all
						// three queries.
						if (!xCurrentUserMacCurrentUserByUserId.TryGetValue(userId, out var macCurrentUser))
						{
							macCurrentUser = new MacCurrentUser();
							xCurrentUserMacCurrentUserByUserId[userId] = macCurrentUser;
						}
						macCurrentUser.UserData = combinedData;
					}

					var readOnlyMacCurrentUserByUserId = new ReadOnlyDictionary<string, MacCurrentUser>(xCurrentUserMacCurrentUserByUserId);
					_macPoliciesAndCurrentUsers = new MacPoliciesAndCurrentUsers(readOnlyMacCurrentUserByUserId, activeMacPolicies);
					_accessControlCache.Add(ActiveMacPoliciesWithUsersCacheKey, _macPoliciesAndCurrentUsers);
				}
			}
		}
	}
}
