/*
 * Rejects a login whose current user belongs to no identity. Open transactions are rolled back,
 * and the error names the user from the action's authentication info.
 */
namespace Aras.Server.Core.Authenticate
{
	using System.Globalization;
	using Aras.Mediator;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.DBClasses.Interfaces;

	internal sealed class CheckIdentitiesListHandler : IActionHandler<CheckIdentitiesList>
	{
		private readonly IPermissions _permissions;
		private readonly ITransactionManager _transactionManager;

		public CheckIdentitiesListHandler(
				IPermissions _permissions,
				ITransactionManager _transactionManager)
		{
			this._permissions = _permissions;
			this._transactionManager = _transactionManager;
		}

		public void Invoke(CheckIdentitiesList action)
		{
			var authenticateInfo = action.AuthenticateInfo;
			// Only an empty identity list fails. The rollback comes before the throw, so work done
			// so far in the login is discarded rather than left open.
			if (_permissions.CurrentSecurityPermissions.CurrentUserIdentitiesList.Count == 0)
			{
				_transactionManager.RollbackTransactions();
				throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault,
					string.Format(CultureInfo.InvariantCulture, "{0} does not belong to any Identity", authenticateInfo.UserName));
			}
		}
	}
}
