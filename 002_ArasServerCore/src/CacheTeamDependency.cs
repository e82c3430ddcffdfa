/*
 * Registers the team identities list in the Metadata segment, tied to the item-type region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheTeamDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<TeamIdentitiesList>(
                    TeamIdentitiesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
