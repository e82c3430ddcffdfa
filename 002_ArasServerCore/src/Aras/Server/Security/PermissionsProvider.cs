/*
 * Supplies the Permissions object for the current user and caches it per provider instance.
 * GetPermissions reuses the cached object or builds one from the container held in the session,
 * and returns null if none is held. SetPermissions instead builds a container from the database
 * and stores it with the holder, so later providers can rebuild it from the session.
 */
using Aras.Server.Core;
using Aras.Server.Core.Application.IdentityList;

namespace Aras.Server.Security
{
    internal class PermissionsProvider : IPermissionsProvider
    {
        private readonly IIdentityIdsContainerHolder _identityIdsContainerHolder;
        private readonly IIdentitiesContainerFactory _identitiesContainerFactory;

        private Permissions _permissions;

        public PermissionsProvider(IIdentityIdsContainerHolder identityIdsContainerHolder,
            IIdentitiesContainerFactory identitiesContainerFactory)
        {
            _identityIdsContainerHolder = identityIdsContainerHolder;
            _identitiesContainerFactory = identitiesContainerFactory;
        }

        /// <summary>
        /// While nothing is cached, each call asks the holder again, so a container stored later is
        /// picked up.
        /// </summary>
        public Permissions GetPermissions() => _permissions ?? InitPermissionsFromContainer();

        /// <summary>
        /// The database is queried only when neither the cache nor the holder yields permissions.
        /// </summary>
        public Permissions SetPermissions(IInnovatorDatabase db, string userId) =>
            GetPermissions() ?? InitPermissionsFromFactory(db, userId);

        private Permissions InitPermissionsFromFactory(IInnovatorDatabase db, string userId)
        {
            var identityIdsContainer = _identitiesContainerFactory.Create(db, userId);
            _identityIdsContainerHolder.Hold(identityIdsContainer);
            _permissions = new Permissions(identityIdsContainer);
            return _permissions;
        }

        private Permissions InitPermissionsFromContainer()
        {
            var container = _identityIdsContainerHolder.Container;
            if (container != null)
            {
                _permissions = new Permissions(container);
            }

            return _permissions;
        }
    }
}
