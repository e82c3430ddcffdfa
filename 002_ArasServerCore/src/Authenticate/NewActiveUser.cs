namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Authentication;

	/// <summary>
	/// Records the session as an active user and fires the successful login event.
	/// </summary>
	internal sealed record NewActiveUser(string ArasSessionId, BaseAuthenticateInfo AuthInfo) : IAction;
}
