/*
 * Serves two lookups, identity id to user ids and user id to identity ids, from dictionaries held
 * in the shared EnterpriseSearchCache under two keys. Each getter first uses its instance field,
 * then the shared cache. Only if both are empty does it run a locked fill, which stores whichever
 * entry is missing using data from the injected IUserIdentityProvider. A single fill can therefore
 * populate both keys. Entries use a sliding expiration, ten minutes by default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class UserIdentityCache : IUserIdentityCache
    {
        private readonly IUserIdentityProvider _userIdentityProvider;
        private const string _identityUsersCollectionKey = "IdentityUsersCollectionKey";
        private const string _userIdentitiesCollectionKey = "UserIdentitiesCollectionKey";
        private readonly CacheItemPolicy _policy;
        /// <summary>
        /// Per-instance memos of the shared entries. Once assigned they are not reloaded, even if
        /// the cache entry later expires.
        /// </summary>
        private IReadOnlyDictionary<string, ISet<string>> _identityUserIdCollection;
        private IReadOnlyDictionary<string, ISet<string>> _userIdentitiesIdCollection;
        public UserIdentityCache(IUserIdentityProvider userIdentityProvider)
            : this(userIdentityProvider, TimeSpan.FromMinutes(10))
        {
        }

        public UserIdentityCache(IUserIdentityProvider userIdentityProvider, TimeSpan expirationTime)
        {
            _userIdentityProvider = userIdentityProvider;
            _policy = new CacheItemPolicy
                          {
                              SlidingExpiration = expirationTime
                          };
        }

        public ISet<string> GetIdentityIdsByUserId(string userId) 
        {
            if (_userIdentitiesIdCollection == null)
            {
                _userIdentitiesIdCollection = (IReadOnlyDictionary<string, ISet<string>>)EnterpriseSearchCache.Cache.Get(_userIdentitiesCollectionKey);
                if (_userIdentitiesIdCollection == null)
                {
                    FillUserIdentitiesCollections();
                    _userIdentitiesIdCollection = (IReadOnlyDictionary<string, ISet<string>>)EnterpriseSearchCache.Cache.Get(_userIdentitiesCollectionKey);
                }
            } 

            _userIdentitiesIdCollection.TryGetValue(userId, out var identityIds);
            // Unknown ids yield a new empty set. A found set is the cached instance itself, so
            // changing it changes what every reader sees.
            return identityIds ?? new HashSet<string>();
        }
        
        public ISet<string> GetUserIdsByIdentityId(string identityId)
        {
            if (_identityUserIdCollection == null)
            {
                _identityUserIdCollection = (IReadOnlyDictionary<string, ISet<string>>)EnterpriseSearchCache.Cache.Get(_identityUsersCollectionKey);
                if (_identityUserIdCollection == null)
                {
                    FillUserIdentitiesCollections();
                    _identityUserIdCollection = (IReadOnlyDictionary<string, ISet<string>>)EnterpriseSearchCache.Cache.Get(_identityUsersCollectionKey);
            }
            }

            _identityUserIdCollection.TryGetValue(identityId, out var userIds);
            return userIds ?? new HashSet<string>();
        }

        /// <summary>
        /// Static lock shared by all instances, so concurrent fills do not both compute and add the
        /// same entries.
        /// </summary>
        private static readonly object syncPrim = new object();
        private void FillUserIdentitiesCollections()
        {
            lock (syncPrim)
            {
                // Each entry is added only if it is absent and the provider returns non-null. The
                // provider is called again for the value; with UserIdentityProvider that second
                // call returns the dictionary memoized by the first.
                if (EnterpriseSearchCache.Cache.Get(_identityUsersCollectionKey) == null && _userIdentityProvider.GetIdentityIdWithRelatedUserIds() != null)
                {
                    EnterpriseSearchCache.Cache.Add(_identityUsersCollectionKey, _userIdentityProvider.GetIdentityIdWithRelatedUserIds(), _policy);
            }

                if (EnterpriseSearchCache.Cache.Get(_userIdentitiesCollectionKey) == null && _userIdentityProvider.GetUserIdWithRelatedIdentityIds() != null)
                {
                    EnterpriseSearchCache.Cache.Add(_userIdentitiesCollectionKey, _userIdentityProvider.GetUserIdWithRelatedIdentityIds(), _policy);
                }
            }
        }
    }
}
