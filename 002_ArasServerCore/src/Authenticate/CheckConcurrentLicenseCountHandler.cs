/*
 * Rejects a login when the concurrent license pool is full. It counts the active users recorded in
 * the database and compares that number with the configured maximum.
 */
namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.DBClasses.Interfaces;

	internal sealed class CheckConcurrentLicenseCountHandler : IActionHandler<CheckConcurrentLicenseCount>
	{
		private readonly ITransactionManager _transactionManager;
		private readonly IInnovatorServerConfig _serverConfig;

		public CheckConcurrentLicenseCountHandler(
				ITransactionManager _transactionManager,
				IInnovatorServerConfig _serverConfig)
		{
			this._transactionManager = _transactionManager;
			this._serverConfig = _serverConfig;
		}

		public void Invoke(CheckConcurrentLicenseCount action)
			{
			int count = ActiveUserInfo.GetCountFromIndex(_transactionManager.InnovatorDatabase);
			// Fails when no seat is left. For example, MaxCount 10 with 10 active users gives 0.
			// Open transactions are rolled back before the exception is thrown.
			if(_serverConfig.GetLicenseConfig().MaxCount - count <= 0)
			{
				_transactionManager.RollbackTransactions();
				throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "No more licenses available");
			}
		}
	}
}
