namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Records that the session was used now.
	/// </summary>
	internal sealed record SetLastActivityTime(string ArasSessionId) : IAction;
}
