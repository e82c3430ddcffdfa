namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Saved state of a <see cref="SatBooleanVariableContext"/>.
	/// </summary>
	internal interface ISatBooleanVariableContextStateSnapshot
	{
	}
}
