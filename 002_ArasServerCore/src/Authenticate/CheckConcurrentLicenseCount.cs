namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Refuses the logon when every licensed seat is taken.
	/// </summary>
	internal sealed record CheckConcurrentLicenseCount() : IAction;
}
