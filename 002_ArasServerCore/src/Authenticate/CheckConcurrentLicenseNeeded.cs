namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Validates the licence and tells whether it limits the number of users logged on at once.
	/// </summary>
	internal sealed record CheckConcurrentLicenseNeeded() : IAction<bool>;
}
