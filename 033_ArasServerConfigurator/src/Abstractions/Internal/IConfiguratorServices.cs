using Aras.IOM;
using Aras.Server.Core.Configurator;

namespace Aras.Server.Configurator.Abstractions.Internal
{
    /// <summary>
    /// The configurator services behind the public
    /// <see cref="Aras.Server.Core.Abstractions.IConfiguratorServices"/>: solvers over a read-only
    /// scope, and scopes loaded from their items.
    /// </summary>
    internal interface IConfiguratorServices
    {
        IScopeSolver CreateSolver(ReadOnlyScope scope);

        ReadOnlyScope GetScope(Item targetScopeItem);
    }
}
