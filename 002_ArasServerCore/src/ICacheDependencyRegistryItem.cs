/*
 * Contract for a unit that adds its cache registrations to a given registrar.
 */
namespace Aras.Server.Core
{
    internal interface ICacheDependencyRegistryItem
    {
        void Register(ICacheDependenciesRegistrar registrar);
    }
}
