/*
 * The stored last activity time and the moment to compare it with. Both are compared as given, and
 * DateTime comparison ignores their Kind.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate
{
	internal class Request
	{
		public Request(DateTime lastActivityTime, DateTime currentTime)
		{
			LastActivityTime = lastActivityTime;
			CurrentTime = currentTime;
		}

		public DateTime LastActivityTime { get; }

		public DateTime CurrentTime { get; }
	}
}
