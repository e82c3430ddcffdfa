using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Builds the scope that a scope item names through its builder method.
	/// </summary>
	internal interface IScopeResolverModule
	{
		Scope BuildScope(Item item);
	}
}
