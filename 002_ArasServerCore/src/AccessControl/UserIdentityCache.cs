/*
 * Answers which identities a user has and which users an identity has, optionally counting only
 * users who can log on. Each of the four maps is loaded lazily: from this instance's field, else
 * from the shared access control cache, and only when the cache lacks it is it built by the
 * identity provider under a static lock and stored there. The lock, plus a second cache check
 * inside it, keeps concurrent callers from building the same map twice; a caller that loses the
 * race reads the map the other stored.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Cache;

namespace Aras.Server.Core.AccessControl
{
    /// <inheritdoc />
    internal class UserIdentityCache : IUserIdentityCache
    {
        /// <summary>
        /// Static, so one lock per map is shared by every instance; each guards the building of one
        /// cache entry.
        /// </summary>
        private static readonly object SyncUserIdentities = new object();
        private static readonly object SyncUserIdentitiesLogonEnabled = new object();

        private static readonly object SyncIdentityUsers = new object();
        private static readonly object SyncIdentityUsersLogonEnabled = new object();

        /// <summary>
        /// Keys of the four maps in the access control cache; each map is read back by casting the
        /// entry under its own key.
        /// </summary>
        private const string IdentityUsersCollectionKey = "IdentityUsersCollectionKey";
        private const string IdentityUsersLogonEnabledCollectionKey =
            "IdentityUsersLogonEnabledCollectionKey";
        private const string UserIdentitiesCollectionKey = "UserIdentitiesCollectionKey";
        private const string UserIdentitiesLogonEnabledCollectionKey =
            "UserIdentitiesLogonEnabledCollectionKey";

        private readonly IUserIdentityProvider _userIdentityProvider;
        private readonly IAccessControlCache _accessControlCache;

        /// <summary>
        /// Per-instance references to the cached maps; once set they are never cleared here, so
        /// this instance keeps using them for its lifetime.
        /// </summary>
        private IReadOnlyDictionary<string, ISet<string>> _identityUserIdCollection;
        private IReadOnlyDictionary<string, ISet<string>> _identityUserIdLogonEnabledCollection;
        private IReadOnlyDictionary<string, ISet<string>> _userIdentitiesIdCollection;
        private IReadOnlyDictionary<string, ISet<string>> _userIdentitiesIdLogonEnabledCollection;

        public UserIdentityCache(IUserIdentityProvider userIdentityProvider, IAccessControlCache accessControlCache)
        {
            _userIdentityProvider = userIdentityProvider;
            _accessControlCache = accessControlCache;
        }

        /// <inheritdoc />
        public ISet<string> GetIdentityIdsByUserId(string userId, bool excludeUsersUnableToLogon = false)
        {
            // The flag picks the logon-enabled map instead of the full one.
            var identityIds = excludeUsersUnableToLogon ? GetUserIdentitiesLogonEnabled(userId) : GetUserIdentities(userId);

            // A user with no entry yields a new empty set, so callers never get null; an existing
            // entry is the set stored in the cached map itself.
            return identityIds ?? new HashSet<string>();
        }

        /// <inheritdoc />
        public ISet<string> GetUserIdsByIdentityId(string identityId, bool excludeUsersUnableToLogon = false)
        {
            var userIds = excludeUsersUnableToLogon ? GetIdentityUsersLogonEnabled(identityId) : GetIdentityUsers(identityId);

            return userIds ?? new HashSet<string>();
        }

        private ISet<string> GetUserIdentities(string userId)
        {
            // Once the field is set, no cache lookup or lock is needed.
            if (_userIdentitiesIdCollection == null)
            {
                _userIdentitiesIdCollection = (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(UserIdentitiesCollectionKey);
                if (_userIdentitiesIdCollection == null)
                {
                    // Builds the map only if the cache still lacks it; when another caller built
                    // it first, the field stays null here and the ??= reads that caller's map from
                    // the cache.
                    CacheUserIdentitiesCollection();
                    _userIdentitiesIdCollection ??= (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(UserIdentitiesCollectionKey);
                }
            }

            // An unknown user id leaves userIdentities null, which the public method turns into an
            // empty set.
            _userIdentitiesIdCollection.TryGetValue(userId, out var userIdentities);
            return userIdentities;
        }

        private ISet<string> GetUserIdentitiesLogonEnabled(string userId)
        {
            if (_userIdentitiesIdLogonEnabledCollection == null)
            {
                _userIdentitiesIdLogonEnabledCollection = (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(UserIdentitiesLogonEnabledCollectionKey);
                if (_userIdentitiesIdLogonEnabledCollection == null)
                {
                    CacheUserIdentitiesLogonEnabledCollection();
                    _userIdentitiesIdLogonEnabledCollection ??= (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(UserIdentitiesLogonEnabledCollectionKey);
                }
            }

            _userIdentitiesIdLogonEnabledCollection.TryGetValue(userId, out var userIdentities);
            return userIdentities;
        }

        private void CacheUserIdentitiesCollection()
        {
            lock (SyncUserIdentities)
            {
                // Checked again under the lock, because another thread may have filled the cache
                // after the caller's unlocked check.
                if (_accessControlCache.Get(UserIdentitiesCollectionKey) == null)
                {
                    // The map is kept in this instance's field and also added to the shared cache
                    // for other instances.
                    _userIdentitiesIdCollection = _userIdentityProvider.GetUserIdWithRelatedIdentityIds();
                    _accessControlCache.Add(UserIdentitiesCollectionKey, _userIdentitiesIdCollection);
                }
            }
        }

        private void CacheUserIdentitiesLogonEnabledCollection()
        {
            lock (SyncUserIdentitiesLogonEnabled)
            {
                if (_accessControlCache.Get(UserIdentitiesLogonEnabledCollectionKey) == null)
                {
                    // Passing true asks the provider for the logon-enabled variant, stored under
                    // its own key.
                    _userIdentitiesIdLogonEnabledCollection =
                        _userIdentityProvider.GetUserIdWithRelatedIdentityIds(true);
                    _accessControlCache.Add(UserIdentitiesLogonEnabledCollectionKey, _userIdentitiesIdLogonEnabledCollection);
                }
            }
        }

        /// <summary>
        /// Same loading path as GetUserIdentities, for identity ids mapped to user ids, with its
        /// own field, key and lock.
        /// </summary>
        private ISet<string> GetIdentityUsers(string identityId)
        {
            if (_identityUserIdCollection == null)
            {
                _identityUserIdCollection = (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(IdentityUsersCollectionKey);
                if (_identityUserIdCollection == null)
                {
                    CacheIdentityUsersCollection();
                    _identityUserIdCollection ??= (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(IdentityUsersCollectionKey);
                }
            }

            _identityUserIdCollection.TryGetValue(identityId, out var identityUsers);
            return identityUsers;
        }

        /// <summary>
        /// Same loading path again, for identity ids mapped only to users who can log on.
        /// </summary>
        private ISet<string> GetIdentityUsersLogonEnabled(string identityId)
        {
            if (_identityUserIdLogonEnabledCollection == null)
            {
                _identityUserIdLogonEnabledCollection = (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(IdentityUsersLogonEnabledCollectionKey);
                if (_identityUserIdLogonEnabledCollection == null)
                {
                    CacheIdentityUsersLogonEnabledCollection();
                    _identityUserIdLogonEnabledCollection ??= (IReadOnlyDictionary<string, ISet<string>>)_accessControlCache.Get(IdentityUsersLogonEnabledCollectionKey);
                }
            }

            _identityUserIdLogonEnabledCollection.TryGetValue(identityId, out var identityUsers);
            return identityUsers;
        }

        private void CacheIdentityUsersCollection()
        {
            lock (SyncIdentityUsers)
            {
                if (_accessControlCache.Get(IdentityUsersCollectionKey) == null)
                {
                    // Built and cached inside the lock so no second caller rebuilds it.
                    _identityUserIdCollection = _userIdentityProvider.GetIdentityIdWithRelatedUserIds();
                    _accessControlCache.Add(IdentityUsersCollectionKey, _identityUserIdCollection);
                }
            }
        }

        private void CacheIdentityUsersLogonEnabledCollection()
        {
            lock (SyncIdentityUsersLogonEnabled)
            {
                if (_accessControlCache.Get(IdentityUsersLogonEnabledCollectionKey) == null)
                {
                    _identityUserIdLogonEnabledCollection =
                        _userIdentityProvider.GetIdentityIdWithRelatedUserIds(true);
                    _accessControlCache.Add(IdentityUsersLogonEnabledCollectionKey, _identityUserIdLogonEnabledCollection);
                }
            }
        }
    }
}
