/*
 * Starts a new session. It assigns a fresh id from the guid module and stores the client IP and
 * the current identity list in session state. When the action asks for it, it dispatches
 * NewActiveUser with that id and the authentication info.
 */
namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Abstractions.Internal;

	internal sealed class InitializeNewSessionHandler : IActionHandler<InitializeNewSession>
	{
		private readonly IGuidModule _guid;
		private readonly IPermissions _permissions;
		private readonly IInnovatorContext _context;
		private readonly IActionProcessor _actionProcessor;

		public InitializeNewSessionHandler(
				IGuidModule guid,
				IInnovatorContext context,
				IPermissions premissions,
				IActionProcessor actionprocessor)
			{
			this._guid = guid;
			this._context = context;
			this._permissions = premissions;
			this._actionProcessor = actionprocessor;
		}

		public void Invoke(InitializeNewSession action)
		{
			string arasSessionId = _guid.NewId();
			_context.Session.ArasSessionId = arasSessionId;
			_context.Session["arasIP"] = _context.ClientIPAddress;
			_context.Session["identityList"] = _permissions.CurrentSecurityPermissions.IdentitiesList;
			if (action.CreateActiveUserRequired)
			{
				// The id just given to the session is passed on, so the active-user record matches
				// the session.
				_actionProcessor.Process(new NewActiveUser(arasSessionId, action.AuthInfo));
			}
		}
	}
}
