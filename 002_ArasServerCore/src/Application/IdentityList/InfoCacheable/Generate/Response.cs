/*
 * Holds the cacheable record built from the stored row after the update or create.
 */
namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate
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
