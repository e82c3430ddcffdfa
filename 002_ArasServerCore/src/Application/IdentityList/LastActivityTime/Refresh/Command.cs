/*
 * Keeps a cached identity-list record's last activity time current without writing to the database
 * on every call. Execute validates the request and takes the current UTC time. Only when the
 * update interval has passed does it ask the database to move the stored time forward, and it then
 * copies the time the database reports back into the cacheable object it was given.
 */
using System;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh
{
	internal class Command : ICommand<Request>
	{
		private readonly Validate _validate;
		private readonly Query _isNowTimeToUpdateQuery;
		private readonly Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command _tryUpdateCommand;
		private readonly ISystemClock _systemClock;

		public Command(
			Validate validate,
			Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Query isNowTimeToUpdateQuery,
			Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command tryUpdateCommand,
			ISystemClock systemClock)
		{
			_validate = validate;
			_isNowTimeToUpdateQuery = isNowTimeToUpdateQuery;
			_tryUpdateCommand = tryUpdateCommand;
			_systemClock = systemClock;
		}

		public virtual void Execute(Request request)
		{
			_validate.Ask(request);

			DateTime currentTime = _systemClock.UtcNow.UtcDateTime;
			IdentityListInfoCacheable identityListInfo = request.IdentityListInfoCacheable;
			// Uses the time held in the cacheable record, so calls made within the interval do no
			// database work.
			if (IsNowTimeToUpdate(identityListInfo.LastActivityTime, currentTime))
			{
				IdentityListInfo updatedIdentityListInfo = TryUpdate(request, currentTime);

				// The database may hold a later time than currentTime if another writer stored
				// one. The value read back is the one used, so the cached copy takes the stored
				// row's value.
				UpdateOriginalIdentityInfo(identityListInfo, updatedIdentityListInfo.LastActivityTime);
			}
		}

		private bool IsNowTimeToUpdate(DateTime lastActivityTime, DateTime currentTime)
		{
			var request = new Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Request(lastActivityTime, currentTime);
			Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Response response = _isNowTimeToUpdateQuery.Ask(request);

			return response.IsNowTimeToUpdate;
		}

		private IdentityListInfo TryUpdate(Request request, DateTime currentTime)
		{
			IdentityListInfo identityListInfoToUpdate = IdentityListInfoToUpdate(request.IdentityListInfoCacheable, currentTime);

			Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Request updateRequest = new Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Request(
				identityListInfoToUpdate);
			Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Response updateResponse = _tryUpdateCommand.Execute(updateRequest);

			return updateResponse.IdentityListInfo;
		}

		/// <summary>
		/// Builds a fresh record that carries the current time as the new activity time; the
		/// cacheable record itself changes only after the database answers.
		/// </summary>
		private static IdentityListInfo IdentityListInfoToUpdate(IdentityListInfoCacheable identityListInfoCacheable, DateTime lastActivityTime)
		{
			return new IdentityListInfo
			{
				IdentityListId = identityListInfoCacheable.IdentityListId,
				LastActivityTime = lastActivityTime,
				IdentityList = identityListInfoCacheable.IdentityList,
			};
		}

		/// <summary>
		/// Changes the caller's object in place, so every holder of that instance sees the new
		/// time.
		/// </summary>
		private static void UpdateOriginalIdentityInfo(IdentityListInfoCacheable identityListInfoCacheable, DateTime lastActivityTimeToUpdate)
		{
			identityListInfoCacheable.LastActivityTime = lastActivityTimeToUpdate;
		}
	}
}
