/*
 * Serves identity-to-user and user-to-identity maps, either complete or limited to users whose
 * cached record has LogOnEnabled set. All four maps are built together from one loader call on the
 * first request and kept for the life of the instance. The two user-keyed maps are inversions of
 * the identity-keyed ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl;
internal class UserIdentityProvider : IUserIdentityProvider
{
    private readonly IUserIdentityLoader _userIdentityLoader;
    private readonly ICacheInnovatorUser _cacheInnovatorUser;

    private IReadOnlyDictionary<string, ISet<string>> _identityIdUserIds;
    private IReadOnlyDictionary<string, ISet<string>> _identityIdUserIdsLogonEnabled;

    private IReadOnlyDictionary<string, ISet<string>> _userIdIdentityIds;
    private IReadOnlyDictionary<string, ISet<string>> _userIdIdentityIdsLogonEnabled;

    public UserIdentityProvider(IUserIdentityLoader userIdentityLoader, ICacheInnovatorUser cacheInnovatorUser)
    {
        _userIdentityLoader = userIdentityLoader;
        _cacheInnovatorUser = cacheInnovatorUser;
    }

    public IReadOnlyDictionary<string, ISet<string>> GetIdentityIdWithRelatedUserIds(bool excludeUsersUnableToLogin = false)
    {
        // Either getter triggers FillUserIdentitiesCollections, which sets all four fields, so the
        // first call to either one fills both.
        if (_identityIdUserIds == null)
        {
            FillUserIdentitiesCollections();
        }

        return excludeUsersUnableToLogin
            ? _identityIdUserIdsLogonEnabled
            : _identityIdUserIds;
    }

    public IReadOnlyDictionary<string, ISet<string>> GetUserIdWithRelatedIdentityIds(bool excludeUsersUnableToLogin = false)
    {
        if (_userIdIdentityIds == null)
        {
            FillUserIdentitiesCollections();
        }

        return excludeUsersUnableToLogin
            ? _userIdIdentityIdsLogonEnabled
            : _userIdIdentityIds;
    }

    private void FillUserIdentitiesCollections()
    {
        _identityIdUserIds = _userIdentityLoader.GetIdentityIdUserIds();
        _identityIdUserIdsLogonEnabled = RemoveUsersUnableToLogin(_identityIdUserIds);
        _userIdIdentityIds = ReverseDictionary(_identityIdUserIds);
        // The filtered reverse map is inverted from the filtered forward map, so a user who cannot
        // log on has no key in it.
        _userIdIdentityIdsLogonEnabled = ReverseDictionary(_identityIdUserIdsLogonEnabled);
    }

    private static IReadOnlyDictionary<string, ISet<string>> ReverseDictionary(
        IReadOnlyDictionary<string, ISet<string>> source)
    {
        var result = new Dictionary<string, ISet<string>>();

        // For example, {I1: {U1, U2}, I2: {U1}} becomes {U1: {I1, I2}, U2: {I1}}. A key whose set
        // is empty produces no entry.
        foreach (var (k, v) in source)
        {
            foreach (string value in v)
            {
                if (!result.ContainsKey(value))
                {
                    result.Add(value, new HashSet<string>());
                }

                result[value].Add(k);
            }
        }

        return result;
    }

    private IReadOnlyDictionary<string, ISet<string>> RemoveUsersUnableToLogin(IReadOnlyDictionary<string, ISet<string>> identityIdUserIds)
    {
        var result = new Dictionary<string, ISet<string>>();

        foreach (var identityIdPair in identityIdUserIds)
        {
            // Ids for which the cache returns no user, or whose LogOnEnabled is not true, are
            // dropped. The identity key is kept even when its set ends up empty.
            var enabledIds = identityIdPair.Value
                .Where(id => _cacheInnovatorUser.GetUser(id)?.LogOnEnabled == true)
                .ToHashSet();

            result.Add(identityIdPair.Key, enabledIds);
        }

        return result;
    }
}
