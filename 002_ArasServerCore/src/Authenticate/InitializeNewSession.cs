namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Authentication;

	/// <summary>
	/// Starts a new server session for the logged-on user, recording it as an active user when
	/// CreateActiveUserRequired is set.
	/// </summary>
	internal sealed record InitializeNewSession(bool CreateActiveUserRequired, BaseAuthenticateInfo AuthInfo) : IAction;
}
