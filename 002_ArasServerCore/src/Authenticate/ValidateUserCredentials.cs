namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Authentication;

	/// <summary>
	/// Checks the credentials and, when they hold, makes their user the logged-on user.
	/// </summary>
	internal sealed record ValidateUserCredentials(BaseAuthenticateInfo AuthenticateInfo) : IAction;
}
