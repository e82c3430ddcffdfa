/*
 * Records a newly logged-in user. It saves an active-user row keyed by the session id, with both
 * login and last-activity times set to one UTC instant. It then drops a cached ActiveUser item,
 * fires the successful-login event and increments the login metric.
 */
using System;

namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.Diagnostics;

	internal sealed class NewActiveUserHandler : IActionHandler<NewActiveUser>
	{
		private readonly ICache _cache;
		private readonly Metrics _metrics;
		private readonly IDatabase _database;
		private readonly ISystemClock _clock;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly ISystemEventProvider _eventProvider;

		public NewActiveUserHandler(
				ICache cache,
				Metrics metrics,
				IDatabase database,
				ISystemClock clock,
				ILogonUserInfo logonUserinfo,
				ISystemEventProvider eventProvider)
		{
			this._cache = cache;
			this._clock = clock;
			this._metrics = metrics;
			this._database = database;
			this._logonUserInfo = logonUserinfo;
			this._eventProvider = eventProvider;
		}

		public void Invoke(NewActiveUser action)
		{
			// A single clock read makes LoginTime and LastActivityTime equal at creation.
			var dateTimeNow = _clock.UtcNow.DateTime;
			ActiveUserInfo.SaveUserInfo(
				new ActiveUserInfo
				{
					ArasSessionId = action.ArasSessionId,
					LoginName = _logonUserInfo.ArasUser,
					LoginTime = dateTimeNow,
					LastActivityTime = dateTimeNow
				},
				_database.InnDatabase);

			// Removed from the cache after the save, so later reads reload the entry instead of
			// serving the copy from before this login.
			_cache.ClearCachedItemById("ActiveUser", "9D737E8E1F7F48B882CB1B1B1A773D62");

			// Fire off the Login session event
			_eventProvider[EventSpecificData.SuccessfulLogin].Fire(null, new SuccessfulLoginEventArgs(action.AuthInfo.UserName));

			// Increment login counter
			_metrics.UsersLoginsCounter.Increment();
		}
	}
}
