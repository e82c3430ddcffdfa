/*
 * Builds the identity id to user ids map used for search permissions. It starts from alias
 * identities, keeping active aliases whose user exists and has logon enabled. It then expands each
 * identity through the security permissions wrapper and adds that identity's users to every
 * identity returned for it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class UserIdentityLoader : IUserIdentityLoader
    {
        private readonly ICacheIdentity _cacheIdentity;
        private readonly ISecurityPermissionsWrapper _securityPermissionsWrapper;
        private readonly ICacheInnovatorUser _cacheInnovatorUser;

        public UserIdentityLoader(ICacheIdentity cacheIdentity, ISecurityPermissionsWrapper securityPermissionsWrapper, ICacheInnovatorUser cacheInnovatorUser)
        {
            _cacheIdentity = cacheIdentity;
            _securityPermissionsWrapper = securityPermissionsWrapper;
            _cacheInnovatorUser = cacheInnovatorUser;
        }

        public IReadOnlyDictionary<string, ISet<string>> GetIdentityIdUserIds()
        {
            // Keys are the alias ByRelatedId keys, and the SourceId of each active alias is the
            // user id. A user missing from the user cache counts as not logon-enabled and is
            // dropped.
            var collection = _cacheIdentity.GetAliases().ByRelatedId
                .ToDictionary(x => x.Key, x => x.Value
                    .Where(info => info.IsActive)
                    .Select(info => info.SourceId)
                    .Where(userId => _cacheInnovatorUser.GetUser(userId)?.LogOnEnabled ?? false)
                            .ToHashSet());

            var groupsAndRoles = collection.ToDictionary(x => x.Key,
                x => this._securityPermissionsWrapper.GetIdentitiesCollectionImplementation(this._cacheIdentity, new [] { x.Key }, true).ToHashSet());

            // Same dictionary as collection, not a copy. The loop below enlarges it in place;
            // iteration runs over the separate groupsAndRoles map, so that mutation is allowed.
            var userGroupAssignment = collection;

            foreach (var group in groupsAndRoles)
            {
                foreach (var roleId in group.Value)
                {
                    if (!userGroupAssignment.ContainsKey(roleId))
                    {
                        userGroupAssignment[roleId] = new HashSet<string>();
                    }

                    // Example: if identity I1 holds user U1 and the wrapper returns G1 for I1,
                    // then G1 gets U1; G1 is created as an empty set first if it had no alias
                    // users. Because sets grow in place, what a later identity passes on includes
                    // users it gained earlier in the loop, so results follow iteration order.
                    userGroupAssignment[roleId].UnionWith(userGroupAssignment[group.Key]);
                }
            }

            return userGroupAssignment
                .ToDictionary(x => x.Key, x => (ISet<string>)x.Value);
        }
    }
}
