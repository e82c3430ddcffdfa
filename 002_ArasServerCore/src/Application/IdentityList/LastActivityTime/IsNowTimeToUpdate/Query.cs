/*
 * Decides whether a last activity time is old enough to be written again, by adding the configured
 * update interval to it and comparing the result with the current time.
 */
using System;
using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly GetConfigurationQuery _getConfigurationQuery;

		public Query(GetConfigurationQuery getConfigurationQuery)
		{
			_getConfigurationQuery = getConfigurationQuery;
		}

		public Response Ask(Request request)
		{
			return new Response(NowIsTimeToUpdate(request.LastActivityTime, request.CurrentTime));
		}

		private bool NowIsTimeToUpdate(DateTime lastActivityTime, DateTime currentTime)
		{
			TimeSpan lastActivityTimeUpdateInterval = GetLastActivityTimeUpdateInterval();
			DateTime updateBorderTime = lastActivityTime.Add(lastActivityTimeUpdateInterval);

			// The comparison is inclusive. With a last activity of 10:00 and a 5-minute interval
			// the border is 10:05, so 10:05 returns true and 10:04:59 returns false.
			return currentTime >= updateBorderTime;
		}

		private TimeSpan GetLastActivityTimeUpdateInterval()
		{
			var response = _getConfigurationQuery.Ask(new Configuration.Request());

			return response.LastActivityTimeUpdateInterval;
		}
	}
}
