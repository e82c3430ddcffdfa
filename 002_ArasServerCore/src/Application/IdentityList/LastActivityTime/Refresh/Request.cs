/*
 * Holds the cacheable record whose last activity time may be refreshed and updated in place.
 */
namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh
{
	internal class Request
	{
		public Request(IdentityListInfoCacheable identityListInfoCacheable)
		{
			IdentityListInfoCacheable = identityListInfoCacheable;
		}

		public IdentityListInfoCacheable IdentityListInfoCacheable { get; }
	}
}
