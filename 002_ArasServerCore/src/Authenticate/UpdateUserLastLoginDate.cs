namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Stamps the logged-on user's last login date when the request is a validate-user one.
	/// </summary>
	internal sealed record UpdateUserLastLoginDate(PerformAuthenticationOptions Options) : IAction;
}
