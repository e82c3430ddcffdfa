/*
 * Tracks which identity ids a caller holds. It starts from snapshots taken from an
 * IdentitiesManager at construction and records later grants and revocations as deviations in a
 * dictionary. ExchangeIdentityGrant is the only method that edits that dictionary, and the grant,
 * revoke and set-list methods all route through it. AllIdentitiesList rebuilds the effective set
 * from the initial snapshot plus those deviations, and the SQL and lookup members read through it
 * or through the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Security
{

    [Serializable]
    class IdentityIdsContainer
    {
       
        readonly IdentitiesManager _identitiesManager;
        /// <summary>
        /// Snapshot of the alias ids at construction, used by SetIdentitiesList as the baseline for
        /// deciding what to grant and what to revoke.
        /// </summary>
        readonly HashSet<string> _initialAliasIdentitiesIds;
        readonly IReadOnlyCollection<string> _allIdentitiesIdsInitial;

        /// <summary>
        /// Holds only deviations from _allIdentitiesIdsInitial: an id in the initial set is stored
        /// only as Revoked, and an id outside it only as Granted; moving an id back to its baseline
        /// removes its entry.
        /// </summary>
        readonly Dictionary<string, IdentityGrant> _identityGrantById;

        internal IReadOnlyCollection<string> AliasIdentitiesList
        {
            get
            {
                return _identitiesManager.AliasIdentitiesList;
            }
        }

        internal IReadOnlyCollection<string> AllIdentitiesList
        {
            get
            {
                // With no deviations, the manager's own list is returned instead of the snapshot.
                if (!_identityGrantById.Any())
                {
                    return _identitiesManager.AllIdentitiesList;
                }

                var list = new HashSet<string>(_allIdentitiesIdsInitial);
                var added = from k in _identityGrantById.Keys where _identityGrantById[k] == IdentityGrant.Granted select k;
                var removed = from k in _identityGrantById.Keys where _identityGrantById[k] == IdentityGrant.Revoked select k;
                list.UnionWith(added);
                list.ExceptWith(removed);
                return new HashSet<string>(list);
            }
        }

        internal string AliasIdentitiesSQLList
        {
            get
            {
                return IdentitiesManager.ToSqlList(_identitiesManager.AliasIdentitiesList);
            }
        }

        internal string AllIdentitiesSQLList
        {
            get
            {
                return IdentitiesManager.ToSqlList(AllIdentitiesList);
            }
        }

        internal IdentityIdsContainer(IdentitiesManager identitiesManager)
        {
            _identitiesManager = identitiesManager;
            _initialAliasIdentitiesIds = new HashSet<string>(identitiesManager.AliasIdentitiesList);
            _allIdentitiesIdsInitial = new HashSet<string>(identitiesManager.AllIdentitiesIdsInitialList);

            _identityGrantById = new Dictionary<string, IdentityGrant>();
        }

        internal void SetIdentitiesList(string[] identityIds)
        {
            if (identityIds != null)
            {
                // Starting from an empty dictionary means the result reflects only identityIds,
                // not earlier grants; a null array leaves the state untouched.
                _identityGrantById.Clear();
                foreach (var identityId in identityIds.Except(_initialAliasIdentitiesIds))
                {
                    ExchangeIdentityGrant(identityId, IdentityGrant.Revoked, IdentityGrant.Granted);
                }
                // Initial alias ids that are absent from the new array are revoked.
                foreach (var identityId in _initialAliasIdentitiesIds.Except(identityIds))
                {
                    ExchangeIdentityGrant(identityId, IdentityGrant.Granted, IdentityGrant.Revoked);
                }
            }
        }

        internal bool GrantIdentityImplementation(Identity identity)
        {
            var id = identity.Id;
            return ExchangeIdentityGrant(id, IdentityGrant.Revoked, IdentityGrant.Granted);
        }

        internal bool RevokeIdentityImplementation(Identity identity)
        {
            var id = identity.Id;
            // Ids in the manager's current alias list cannot be revoked; otherwise this returns
            // true even if the exchange changed nothing.
            if (_identitiesManager.AliasIdentitiesList.Contains(id))
            {
                return false;
            }
            ExchangeIdentityGrant(id, IdentityGrant.Granted, IdentityGrant.Revoked);
            return true;
        }

        /// <summary>
        /// Moves id from oldGrant to newGrant and reports whether anything changed. For example,
        /// with X not in the initial set, granting adds X=Granted and returns true. Granting again
        /// finds Granted rather than Revoked, so it returns false. Revoking then finds Granted and
        /// removes the entry, which restores the baseline.
        /// </summary>
        bool ExchangeIdentityGrant(string id, IdentityGrant oldGrant, IdentityGrant newGrant)
        {
            if (oldGrant == newGrant)
            {
                throw new InvalidOperationException();
            }

            var wasInit = _allIdentitiesIdsInitial.Contains(id);
            if (_identityGrantById.TryGetValue(id, out var currentGrant))
            {
                var clearGrant = wasInit && newGrant == IdentityGrant.Granted
                    || !wasInit && newGrant == IdentityGrant.Revoked;

                if (currentGrant == oldGrant)
                {
                    if (clearGrant)
                    {
                        _identityGrantById.Remove(id);
                    }
                    else
                    {
                        _identityGrantById[id] = newGrant;
                    }
                    return true;
                }
            }
            else
            {
                // No entry means the id is at its baseline, so only a change away from that
                // baseline is recorded.
                if (wasInit && newGrant == IdentityGrant.Revoked || !wasInit && newGrant == IdentityGrant.Granted)
                {
                    _identityGrantById.Add(id, newGrant);
                    return true;
                }
            }
            return false;
        }

        internal void GetState(
            out IReadOnlyCollection<string> idsInitial,
            out IReadOnlyDictionary<string, IdentityGrant> identityGrantById)
        {
            idsInitial = _identitiesManager.AllIdentitiesIdsInitialList.AsReadOnly();
            // Copied so that later changes to the container do not show in the returned state.
            identityGrantById = _identityGrantById.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        internal bool IdentityListHasId(params string[] ids)
        {
            return IdentitiesManager.IdentityListHasId(AllIdentitiesList, ids);
        }
    }
}
