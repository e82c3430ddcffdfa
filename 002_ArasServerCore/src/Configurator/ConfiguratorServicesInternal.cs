using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Builds scopes through the scope resolver and solvers through the configurator module.
  /// </summary>
  internal class ConfiguratorServicesInternal : Aras.Server.Configurator.Abstractions.Internal.IConfiguratorServices
  {
    private readonly IConfiguratorModule _configurator;
    private readonly IScopeResolverModule _scopeResolver;

    public ConfiguratorServicesInternal(IConfiguratorModule configurator, IScopeResolverModule scopeResolver)
    {
      _configurator = configurator;
      _scopeResolver = scopeResolver;
    }

    public IScopeSolver CreateSolver(ReadOnlyScope scope)
    {
      return _configurator.CreateSolver(scope.Scope);
    }

    /// <summary>
    /// A null item gives a null scope, as the resolver does.
    /// </summary>
    public ReadOnlyScope GetScope(Item targetScopeItem)
    {
      Scope scope = _scopeResolver.BuildScope(targetScopeItem);
      return scope == null ? null : new ReadOnlyScope(scope);
    }
  }
}
