/*
 * Wraps the internal configurator services behind the public IConfiguratorServices interface,
 * forwarding scope lookup and solver creation unchanged.
 */
using Aras.Server.Core.Configurator;
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
	/// <inheritdoc cref="IConfiguratorServices"/>
	public class ConfiguratorServices : IConfiguratorServices
	{
		private readonly Aras.Server.Configurator.Abstractions.Internal.IConfiguratorServices _configuratorServices;

		internal ConfiguratorServices(Aras.Server.Configurator.Abstractions.Internal.IConfiguratorServices configuratorServices)
		{
			_configuratorServices = configuratorServices;
		}

		/// <inheritdoc cref="IConfiguratorServices.CreateSolver" />
		public IScopeSolver CreateSolver(ReadOnlyScope scope)
		{
			// GetScope and CreateSolver share no state here; each call goes straight to the
			// internal service, so a scope returned by GetScope can be passed to CreateSolver as
			// it is.
			return _configuratorServices.CreateSolver(scope);
		}

		/// <inheritdoc cref="IConfiguratorServices.GetScope(IOM.Item)" />
		public ReadOnlyScope GetScope(IOM.Item targetScopeItem)
		{
			return _configuratorServices.GetScope(targetScopeItem);
		}
	}
}
