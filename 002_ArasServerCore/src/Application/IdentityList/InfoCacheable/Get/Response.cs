/*
 * Holds the cached record whose list text matched the request.
 */
namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Get
{
	internal class Response
	{
		public Response(IdentityListInfoCacheable identityListInfoCacheable)
		{
			IdentityListInfoCacheable = identityListInfoCacheable;
		}

		public IdentityListInfoCacheable IdentityListInfoCacheable { get; }
	}
}
