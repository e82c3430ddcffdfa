/*
 * Holds the row read by id, or null when no row matched.
 */
namespace Aras.Server.Core.Application.IdentityList.Get
{
	internal class Response
	{
		public Response(IdentityListInfo identityListInfo)
		{
			IdentityListInfo = identityListInfo;
		}

		public IdentityListInfo IdentityListInfo { get; }
	}
}
