/*
 * Holds the loader's identity-to-users map and its inversion, user-to-identities. Both are
 * computed together once per instance, on the first call to either getter, and the same objects
 * are returned afterwards.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class UserIdentityProvider : IUserIdentityProvider
    {
        private readonly IUserIdentityLoader _userIdentityLoader;
        private IReadOnlyDictionary<string, ISet<string>> _identityIdUserIdsCollection;
        private IReadOnlyDictionary<string, ISet<string>> _userIdIdentityIdsCollection;
        public UserIdentityProvider(IUserIdentityLoader userIdentityLoader)
        {
            _userIdentityLoader = userIdentityLoader;
        }

        public IReadOnlyDictionary<string, ISet<string>> GetIdentityIdWithRelatedUserIds()
        {
            if (_identityIdUserIdsCollection == null)
            {
                FillUserIdentitiesCollections();
            }

            return _identityIdUserIdsCollection;
        }

        public IReadOnlyDictionary<string, ISet<string>> GetUserIdWithRelatedIdentityIds()
        {
            if (_userIdIdentityIdsCollection == null)
            {
                FillUserIdentitiesCollections();
            }

            return _userIdIdentityIdsCollection;
        }

        private void FillUserIdentitiesCollections()
        {
            // The loader result is kept as it is; only the inverse is built here.
            _identityIdUserIdsCollection = _userIdentityLoader.GetIdentityIdUserIds();
            var userIdentitiesIdCollection = new Dictionary<string, ISet<string>>();

            // Inversion example: {G1: {U1, U2}, G2: {U1}} becomes {U1: {G1, G2}, U2: {G1}}.
            // Identities with no users appear nowhere in the inverse.
            foreach (var identityUserIds in _identityIdUserIdsCollection)
            {
                foreach (var userId in identityUserIds.Value)
                {
                    if (!userIdentitiesIdCollection.ContainsKey(userId))
                    {
                        userIdentitiesIdCollection.Add(userId, new HashSet<string>());
                    }

                    userIdentitiesIdCollection[userId].Add(identityUserIds.Key);
                }
            }

            _userIdIdentityIdsCollection = userIdentitiesIdCollection;
        }
    }
}
