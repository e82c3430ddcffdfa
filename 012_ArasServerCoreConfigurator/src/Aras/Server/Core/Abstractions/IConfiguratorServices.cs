/*
 * Builds a ReadOnlyScope from an Item and creates a solver over that scope.
 */
using Aras.IOM;

namespace Aras.Server.Core.Abstractions
{
    public interface IConfiguratorServices
    {
        Configurator.IScopeSolver CreateSolver(Configurator.ReadOnlyScope scope);

        Configurator.ReadOnlyScope GetScope(Item targetScopeItem);
    }
}
