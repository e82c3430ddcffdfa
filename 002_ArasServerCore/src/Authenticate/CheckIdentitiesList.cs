namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Authentication;

	/// <summary>
	/// Refuses the logon of a user who belongs to no identity.
	/// </summary>
	internal sealed record CheckIdentitiesList(BaseAuthenticateInfo AuthenticateInfo) : IAction;
}
