using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl;

internal class UserIdentityLoader : IUserIdentityLoader
{
    private readonly ICacheIdentity _cacheIdentity;
    private readonly ISecurityPermissionsWrapper _securityPermissionsWrapper;

    public UserIdentityLoader(ICacheIdentity cacheIdentity, ISecurityPermissionsWrapper securityPermissionsWrapper)
    {
        _cacheIdentity = cacheIdentity;
        _securityPermissionsWrapper = securityPermissionsWrapper;
    }

    /// <summary>
    /// Returns a collection that represents pairs: identity ID - identity IDs (including the identity itself)
    /// </summary>
    public IReadOnlyDictionary<string, ISet<string>> GetIdentityIdUserIds()
    {
        // Keys are identity IDs that have aliases; each value holds only the source IDs of active
        // alias links, so an identity whose aliases are all inactive maps to an empty set.
        var memberships = _cacheIdentity.GetAliases()
            .ByRelatedId.ToDictionary(x => x.Key, //Related ID is the ID of the 'identity' and key is the list of aliased identities
                x => (ISet<string>)x.Value.Where(info => info.IsActive)
                    .Select(info => info.SourceId).ToHashSet());

        // For each key, the identity plus every identity it is, directly or through nested
        // membership, part of, as computed by the permissions wrapper.
        var restricted = memberships.ToDictionary(x => x.Key,
            x => _securityPermissionsWrapper.GetIdentitiesCollectionImplementation(_cacheIdentity, [x.Key], true).ToHashSet());

        // This is the same dictionary instance, not a copy, so the loop below mutates memberships
        // in place.
        var membershipsCopy = memberships;
        foreach (var identityIdPairs in restricted)
        {
            //NOTE: identityIdPairs.Value is the union of identityIdPairs.Key and their alias ids + aliases of those alias ids identities
            foreach (var identityId in identityIdPairs.Value)
            {
                // An identity reached only through membership has no entry yet and gets an empty
                // set before the union.
                if (!membershipsCopy.ContainsKey(identityId))
                {
                    membershipsCopy[identityId] = new HashSet<string>();
                }

                // Add aliases member roles for those aliases which are already exists in the dictionary.
                membershipsCopy[identityId].UnionWith(membershipsCopy[identityIdPairs.Key]);
            }
        }

        // Result: each identity maps to the users aliased to it or to any identity nested inside
        // it. Example: user U aliases A, A is a member of B, so B's set gains U.
        return membershipsCopy;
    }
}
