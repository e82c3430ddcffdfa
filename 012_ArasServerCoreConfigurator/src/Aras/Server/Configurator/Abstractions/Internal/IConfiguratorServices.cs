using Aras.IOM;
using Aras.Server.Core.Configurator;

namespace Aras.Server.Configurator.Abstractions.Internal
{
    /// <summary>
    /// The configurator's services behind the public <see cref="Aras.Server.Core.Abstractions.IConfiguratorServices"/>.
    /// </summary>
    internal interface IConfiguratorServices
    {
        IScopeSolver CreateSolver(ReadOnlyScope scope);

        ReadOnlyScope GetScope(Item targetScopeItem);
    }
}
