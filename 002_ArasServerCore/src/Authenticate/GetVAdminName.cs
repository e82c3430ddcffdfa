namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Gets the login name of the virtual administrator.
	/// </summary>
	internal sealed record GetVAdminName() : IAction<string>;
}
