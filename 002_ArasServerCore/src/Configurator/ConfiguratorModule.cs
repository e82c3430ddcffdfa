/*
 * Creates a ScopeSolver for a scope; the one-argument overload sets supportExtendedTermForms to
 * false, and the class declares a cache dependency on CacheableScopeContainer item-type
 * dependencies.
 */
namespace Aras.Server.Core.Configurator
{
  [CacheDependency(CacheSegmentType.Application, typeof(CacheableScopeContainer), nameof(CacheableScopeContainer.GetItemTypeDependencies))]
  internal class ConfiguratorModule : IConfiguratorModule
  {
    public IScopeSolver CreateSolver(Scope scope)
    {
      return CreateSolver(scope, false);
    }

    public IScopeSolver CreateSolver(Scope scope, bool supportExtendedTermForms)
    {
      return new ScopeSolver(scope, supportExtendedTermForms);
    }
  }
}
