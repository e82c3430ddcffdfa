/*
 * Creates identity-id containers either by looking up a user in the database or from alias and
 * full identity lists already given. Both paths build an IdentitiesManager and wrap it in an
 * in-memory identity list container. That container is paired with the injected database container
 * inside an IdentityIdsListContainer.
 */
using Aras.Server.Core;
using Aras.Server.Core.Application.IdentityList;

namespace Aras.Server.Security
{
    internal class IdentitiesContainerFactory : IIdentitiesContainerFactory
    {
        private readonly ICacheIdentity _cache;
        private readonly IIdentityListDbContainer _identityListDbContainer;

        public IdentitiesContainerFactory(IIdentityListDbContainer identityListDbContainer, ICacheIdentity cache)
        {
            _cache = cache;
            _identityListDbContainer = identityListDbContainer;
        }

        public IIdentityIdsContainer Create(IInnovatorDatabase db, string userId)
        {
            var identitiesManager = IdentitiesManager.Create(db, _cache, userId);
            return CreateIdentityIdsContainer(identitiesManager);
        }

        public IIdentityIdsContainer Create(IEnumerable<string> aliasIdentitiesList, IEnumerable<string> allIdentitiesList)
        {
            var identitiesManager = IdentitiesManager.Create(aliasIdentitiesList, allIdentitiesList);
            return CreateIdentityIdsContainer(identitiesManager);
        }

        private IIdentityIdsContainer CreateIdentityIdsContainer(IdentitiesManager identitiesManager)
        {
            // Every container this factory creates shares the same injected database container
            // instance; only the in-memory part differs.
            return new IdentityIdsListContainer(new IdentityListMemoryContainer(identitiesManager), _identityListDbContainer);
        }
    }
}
