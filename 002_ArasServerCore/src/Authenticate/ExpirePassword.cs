namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Refuses the logon when the logged-on user's password is older than its identities allow.
	/// </summary>
	internal sealed record ExpirePassword() : IAction;
}
