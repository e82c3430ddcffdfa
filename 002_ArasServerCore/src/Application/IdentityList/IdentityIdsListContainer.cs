/*
 * Wraps an identity-ids container and keeps an identity-list DB container in step with it.
 * Whenever the set of all identities may have changed, the full list is joined with commas and
 * passed to SetIdentityList. The constructor does this once. SetIdentitiesList,
 * GrantIdentityImplementation and RevokeIdentityImplementation do it after delegating to the inner
 * container, and revoke does so only when the inner call reports a change. The read members only
 * forward: list ids go to the DB container, and everything else goes to the inner container.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Security;

namespace Aras.Server.Core.Application.IdentityList
{
    /// <summary>
    /// The class to take in account the DB identity list anchor.
    /// This list contains all users' identities to quickly determine whether an identity is related to the user or not.
    /// It's useful to determine whether a particular user has access to an item, that has been recorded by another user.
    /// </summary>
    [Serializable]
    internal class IdentityIdsListContainer : IIdentityIdsContainer, IGetIdentityListDb
    {
        private readonly IIdentityIdsContainer _identityIdsContainer;
        private readonly IIdentityListDbContainer _identityListDbManager;

        public IdentityIdsListContainer(IIdentityIdsContainer identityIdsContainer, IIdentityListDbContainer identityListDbManager)
        {
            // Both dependencies are required; a null argument fails here rather than at first use.
            _identityIdsContainer = identityIdsContainer ?? throw new ArgumentNullException(nameof(identityIdsContainer));
            _identityListDbManager = identityListDbManager ?? throw new ArgumentNullException(nameof(identityListDbManager));

            // Seeds the DB container with the list the inner container already holds, so it has a
            // list before any grant or revoke.
            _identityListDbManager.SetIdentityList(GetCommaSeparatedAllIdentitiesList());
        }

        public IReadOnlyCollection<string> AliasIdentitiesList => _identityIdsContainer.AliasIdentitiesList;

        public IReadOnlyCollection<string> AllIdentitiesList => _identityIdsContainer.AllIdentitiesList;

        public string AliasIdentitiesSQLList => _identityIdsContainer.AliasIdentitiesSQLList;

        public string AllIdentitiesSQLList => _identityIdsContainer.AllIdentitiesSQLList;

        public string CurrentIdentityListId => _identityListDbManager.CurrentIdentityListId;

        public void SetIdentitiesList(string[] identityIds)
        {
            // The inner container is updated first, because the comma list below is read back from
            // it.
            _identityIdsContainer.SetIdentitiesList(identityIds);

            _identityListDbManager.SetIdentityList(GetCommaSeparatedAllIdentitiesList());
        }

        public bool GrantIdentityImplementation(Identity identity)
        {
            var result = _identityIdsContainer.GrantIdentityImplementation(identity);

            // The list is pushed whatever the grant returns, unlike revoke below.
            _identityListDbManager.SetIdentityList(GetCommaSeparatedAllIdentitiesList());

            return result;
        }

        public bool RevokeIdentityImplementation(Identity identity)
        {
            var result = _identityIdsContainer.RevokeIdentityImplementation(identity);

            // Only a successful revoke triggers a push; a false result leaves the DB container's
            // list as it was.
            if (result)
            {
                _identityListDbManager.SetIdentityList(GetCommaSeparatedAllIdentitiesList());
            }

            return result;
        }

        public string GetIdentityListId(string identitiesList) => _identityListDbManager.GetIdentityListId(identitiesList);

        public void GetState(out IReadOnlyCollection<string> idsInitial, out IReadOnlyDictionary<string, IdentityGrant> identityGrantById)
        {
            _identityIdsContainer.GetState(out idsInitial, out identityGrantById);
        }

        public bool IdentityListHasId(params string[] ids)
        {
            return _identityIdsContainer.IdentityListHasId(ids);
        }

        private string GetCommaSeparatedAllIdentitiesList()
        {
            // Joins with a bare comma and no spaces: ids A and B give "A,B", and an empty list
            // gives an empty string.
            return string.Join(',', AllIdentitiesList);
        }
    }
}
